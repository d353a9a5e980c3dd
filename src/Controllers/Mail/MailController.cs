/*
 * Exposes mailbox features under api/Email by handing each action to EmailService. These features
 * are managing mail accounts, sending now or later, drafts, replies and forwards, and browsing,
 * filtering, moving, marking and deleting messages by folder. Most actions return the service
 * result directly and never call StatusCode, unlike the repository-backed controllers. Only the
 * filter action does work of its own: it reads the current user's id from the JWT before calling
 * the service. Messages are addressed by an account id (EmailId), a folder name and a uid.
 */
using obnora.Configurations;
using obnora.DTO.Mails;
using obnora.DTO.Pagination;
using obnora.Utils.TokenClaims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Mail
{
    [ApiController]
    [Route("api/Email")]
    [Authorize]
    public class MailController : ControllerBase
    {
        private readonly ILogger<MailController> _logger;
        private readonly EmailService _emailService;
        private readonly DatabaseContext _dbContext;
        private readonly IJwtToken _jwtToken;
        public MailController(ILogger<MailController> logger, EmailService emailService, DatabaseContext dbContext, IJwtToken jwtToken)
        {
            _logger = logger;
            _emailService = emailService;
            _dbContext = dbContext;
            _jwtToken = jwtToken;
        }
        /// <summary>
        /// The address to check is taken from the query string and handed to the service as is.
        /// </summary>
        [HttpGet("check-email-exists")]
        public async Task<Object> EmailExists([FromQuery] string email)
        {
            var response = await _emailService.CheckEmailExists(email);
            return response;
        }

        [HttpPost("add")]
        public async Task<Object> AddEmails([FromBody] AddEmailDto dto)
        {
            var response = await _emailService.AddEmails(dto);
            return response;
        }

        [HttpPut("update/{emailId}")]
        public async Task<Object> UpdateEmail(Guid emailId, [FromBody] UpdateEmailDto dto)
        {
            var response = await _emailService.UpdateEmail(emailId, dto);
            return response;
        }

        [HttpGet("get-email-ddl")]
        public async Task<Object> GetEmailDDL()
        {
            var response = await _emailService.GetEmailsForDDL();
            return response;
        }

        [HttpGet("get-mail-listing")]
        public async Task<Object> GetUserMailList([FromQuery] PaginationFilter paginationFilter, string? search, string? order, string? sortBy)
        {
            var response = await _emailService.GetUserEmailsForListing(paginationFilter, search, order, sortBy);
            return response;
        }

        /// <summary>
        /// [FromForm] makes this action read form fields rather than a JSON body. The draft, reply
        /// and forward actions bind the same way.
        /// </summary>
        [HttpPost("send")]
        public async Task<Object> SendEmail([FromForm] SendEmails sendEmails)
        {
            var response = await _emailService.SendEmails(sendEmails);
            return response;
        }

        /// <summary>
        /// Binds its model from the form like the send action; any scheduling lives in the
        /// service's SendEmailsLater.
        /// </summary>
        [HttpPost("send-later")]
        public async Task<Object> SendEmailLaterAsync([FromForm] SendEmailsLater sendEmailsLater)
        {
            var response = await _emailService.SendEmailsLater(sendEmailsLater);
            return response;
        }

        /// <summary>
        /// The emailId, uid and FolderName query values together locate one message in one folder
        /// of one account.
        /// </summary>
        [HttpGet("email-detail")]
        public async Task<Object> EmailDetail(Guid emailId, string uid, string FolderName)
        {
            var response = await _emailService.EmailDetails(emailId, uid, FolderName);
            return response;
        }

        /// <summary>
        /// Takes the same three values as the detail action, but asks the service only for that
        /// message's attachments.
        /// </summary>
        [HttpGet("get-attachments")]
        public async Task<Object> GetEmailAttachmentAsync(Guid EmailId, string uid, string folderName)
        {
            var response = await _emailService.GetEmailAttachments(EmailId, uid, folderName);
            return response;
        }

        /// <summary>
        /// Unlike the other actions, this one reads the signed-in user's id from the JWT claims and
        /// passes it to the service with the paging values. Paging defaults to page 1 with 20 items
        /// when omitted.
        /// </summary>
        [HttpPost("filter")]
        public async Task<Object> FilterEmails(Guid EmailId, string folder, string? searchQuery, int? sortBy, FilterBy filterBy, int pageNumber = 1, int pageSize = 20)
        {
            var currentUserId = _jwtToken.ExtractUserId();
            var results = await _emailService.FilterEmails(EmailId, folder, pageNumber, pageSize, currentUserId, searchQuery, sortBy, filterBy);
            // Only results.Data is kept. It is wrapped in a new object whose StatusCode field is
            // fixed at 200, so other members of the service result are not returned.
            object data = results.Data;
            return new { StatusCode = 200, Data = data };
        }

        [HttpGet("get-all-folders")]
        public async Task<Object> GetAllFolders(Guid EmailId)
        {
            var response = await _emailService.GetAllFolders(EmailId);
            return response;
        }

        /// <summary>
        /// The folder is named by FolderName, and paging uses the same defaults as the filter
        /// action: page 1, 20 per page.
        /// </summary>
        [HttpGet("get-all-folders_mails")]
        public async Task<Object> GetAllFoldersMails(Guid EmailId, string FolderName, int pageNumber = 1, int pageSize = 20)
        {
            var response = await _emailService.GetAllFoldersMails(EmailId, FolderName, pageNumber, pageSize);
            return response;
        }
        /// <summary>
        /// uniqueId binds as a uint here, so a non-numeric or negative value fails model binding
        /// with a 400. The read-status action takes its uniqueId as a string instead.
        /// </summary>
        [HttpPost("change-folder")]
        public async Task<Object> ChangeEmailFolder(uint uniqueId, Guid EmailId, string sourceFolderName, string destinationFolderName)
        {
            var response = await _emailService.ChangeEmailFolder(uniqueId, EmailId, sourceFolderName, destinationFolderName);
            return response;
        }

        /// <summary>
        /// Deletion is keyed only by the EmailId query value; no folder or uid is supplied.
        /// </summary>
        [HttpDelete("delete")]
        public async Task<Object> DeleteEmailAsync(Guid EmailId)
        {
            var response = await _emailService.DeleteEmails(EmailId);
            return response;
        }

        [HttpPost("EmailReadStatus")]

        public async Task<Object> ChangeEmailReadStatus(Guid EmailId, string uniqueId, string sourceFolderName, bool markAsRead)
        {
            // markAsRead is forwarded unchanged and chooses the read state to set on the message
            // found by EmailId, uniqueId and sourceFolderName.
            var response = await _emailService.ChangeEmailReadStatus(EmailId, uniqueId, sourceFolderName, markAsRead);
            return response;
        }
        /// <summary>
        /// Reuses the SendEmails form model, so a draft is posted with the same fields as a message
        /// that is sent.
        /// </summary>
        [HttpPost("savedraft")]

        public async Task<Object> SaveEmailAsDraft([FromForm] SendEmails sendEmails)
        {
            var response = await _emailService.SaveEmailAsDraft(sendEmails);

            return response;
        }

        [HttpPost("reply-email")]
        public async Task<Object> ReplyToEmail([FromForm] ReplyDto replyDto)
        {
            var response = await _emailService.ReplyToEmail(replyDto);
            return response;
        }

        [HttpPost("forward-email")]
        public async Task<Object> ForwardEmail([FromForm] ForwardDto forwardDto)
        {
            var response = await _emailService.ForwardEmail(forwardDto);
            return response;
        }
    }
}
