/*
 * Envelopes for API answers: ResponseType carries an untyped payload with a success flag and
 * optional errors, and DynamicResponseType carries a typed payload.
 */
namespace obnora.Utils.ResponseTypes
{
    public class ResponseType
    {
        public int StatusCode { get; set; }
        public string Message { get; set; } = string.Empty;
        public object? Data { get; set; }
        /// <summary>
        /// Callers set this apart from StatusCode; nothing here keeps the two consistent.
        /// </summary>
        public bool Success { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public object? Errors { get; set; } // validation failures of a 400 (DealRepo); left out of the answer when none
    }

    public class DynamicResponseType<T>
    {
        public int StatusCode { get; set; }
        public string Message { get; set; } = string.Empty;
        public T? Data { get; set; }
    }
}
