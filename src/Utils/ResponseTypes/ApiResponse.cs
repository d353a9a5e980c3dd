namespace obnora.Utils.ResponseTypes
{
    // Plain answers of the dashboard export route.
    public class ApiResponse<T>(T message)
    {
        public T Message { get; set; } = message;
    }

    public class ApiErrorResponse<T, TError>(T message, TError error)
    {
        public T Message { get; set; } = message;
        public TError Error { get; set; } = error;
    }
}
