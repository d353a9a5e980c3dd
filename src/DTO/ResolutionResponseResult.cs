/*
 * Holds a required message, subject and time as strings; SubCategory defaults to General Inquiry
 * and General.
 */
namespace obnora.DTO
{
    public class ResolutionResponseResult
    {
        public required string Message { get; set; }
        public required string Subject { get; set; }
        public required string Time { get; set; }
    }

    public class SubCategory
    {
        public string category { get; set; } = "General Inquiry";
        public string subCategory { get; set; } = "General";
    }

}
