namespace obnora.Utils.ResponseTypes
{
    // The 400 answer of the custom field checks: errors by field label.
    public class ValidationErrorResponse
    {
        public int Status { get; set; }
        public bool customFieldErrors { get; set; }
        public string? title { get; set; }
        public Dictionary<string, List<string>> Errors { get; set; } = new();
    }
}
