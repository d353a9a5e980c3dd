/*
 * Holds a required message, subject and time, all stored as strings.
 */
namespace obnora.DTO
{
    public class PdfResolutionResponseResult
    {
        public required string Message { get; set; }
        public required string Subject { get; set; }
        public required string Time { get; set; }
    }
}
