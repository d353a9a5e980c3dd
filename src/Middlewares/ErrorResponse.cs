namespace obnora.Middlewares
{
    // The body of an error answer that a controller builds itself (ImportDealController's 404 of the sample file).
    public class ErrorResponse(int statusCode, string message)
    {
        public int StatusCode { get; } = statusCode;
        public string Message { get; } = message;
    }
}
