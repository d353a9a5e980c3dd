/*
 * Request wrapping one optional token string.
 */
namespace obnora.DTO
{
    public class CreateAuthTokenRequest
    {
        public string? Token { get; set; }
    }
}
