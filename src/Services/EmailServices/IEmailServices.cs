/*
 * Declares sending an email with a subject and message, reporting the outcome as a boolean.
 */
namespace obnora.Services.EmailServices
{
    public interface IEmailServices
    {
        Task<bool> SendEmailAsync(string email, string subject, string message);
    }
}
