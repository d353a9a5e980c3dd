using obnora.Utils.Enums;

// Foreign (helper G1 owns the mail DTOs): the members that pribera-ticketing-system-api/Services/Communications/9a.EmailService.cs reads.
namespace obnora.DTO.Mails
{
    public class CheckEmailData
    {
        public bool EmailExists { get; set; }
    }

    public class CheckEmailResponse
    {
        public int StatusCode { get; set; }
        public string Message { get; set; } = string.Empty;
        public CheckEmailData? Data { get; set; }
    }

    public class AddEmailDto
    {
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string? IMAPServer { get; set; }
        public int IMAPPort { get; set; }
        public string? SMTPServer { get; set; }
        public int SMTPPort { get; set; }
        public EmailAccessType AccessType { get; set; }
        public IList<Guid>? TeamIds { get; set; }
    }

    public class UpdateEmailDto
    {
        public string? Password { get; set; }
        public string? IMAPServer { get; set; }
        public int? IMAPPort { get; set; }
        public string? SMTPServer { get; set; }
        public int? SMTPPort { get; set; }
        public EmailAccessType AccessType { get; set; }
        public bool IsDeliveryReceipt { get; set; }
        public bool IsReadReceipt { get; set; }
        public string? PipelineId { get; set; }
        public IList<Guid>? TeamIds { get; set; }
    }

    public class FetchEmailsDto
    {
        public string? Subject { get; set; }
        public string? From { get; set; }
        public string? Body { get; set; }
    }
}
