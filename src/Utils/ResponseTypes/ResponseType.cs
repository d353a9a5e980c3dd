namespace obnora.Utils.ResponseTypes
{
    public class ResponseType
    {
        public int StatusCode { get; set; }
        public string Message { get; set; } = string.Empty;
        public object? Data { get; set; }
        public bool Success { get; set; }
    }

    public class DynamicResponseType<T>
    {
        public int StatusCode { get; set; }
        public string Message { get; set; } = string.Empty;
        public T? Data { get; set; }
    }
}
