/*
 * Exposes HTTP endpoints under api/emails for mailbox work and for linking mail to pipeline
 * records. Most actions take a request DTO, turn its Provider into a string key, ask the injected
 * factory for the IEmailService behind that key, forward the DTO to the matching method, and
 * answer with the status code the service put in its response, using the whole response as the
 * body. A second group of actions skips provider selection and calls IEmailConfigurationService
 * directly. One action resolves the MX record of an address's domain and maps the host text to a
 * provider name. Requests share no state beyond the two injected dependencies.
 */
using obnora.DTO.Emails;
using obnora.DTO.Emails.Custom;
using obnora.Repositories.Emails;
using obnora.Services.Emails;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Email
{
    /// <summary>
    /// With ApiController, complex parameters bind from the request body. A request whose model
    /// state is invalid gets an automatic 400 before any action code runs, so the services see only
    /// DTOs that passed binding and validation.
    /// </summary>
    [ApiController]
    [Route("api/emails")]
    public class EmailController : ControllerBase
    {
        /// <summary>
        /// Chooses an IEmailService implementation per request. The key is exactly what
        /// Provider.ToString() returns, so the registration must accept those strings. What an
        /// unknown key yields depends on the registered delegate, not on this class.
        /// </summary>
        private readonly Func<string, IEmailService> _emailServiceFactory;
        /// <summary>
        /// Serves the actions that do not depend on a mail provider, such as labels, deal,
        /// organization and contact links, pipeline lookups and contact suggestions.
        /// </summary>
        private readonly IEmailConfigurationService _emailConfiguration;

        /// <summary>
        /// Both dependencies come from dependency injection. A new controller is built per request,
        /// so the fields live only for that request.
        /// </summary>
        public EmailController(Func<string, IEmailService> emailServiceFactory, IEmailConfigurationService emailConfiguration)
        {
            _emailServiceFactory = emailServiceFactory;
            _emailConfiguration = emailConfiguration;
        }

        /// <summary>
        /// This is the first provider-dispatched action, and most actions down to
        /// OpenCloseMessagesAsync follow the same three steps: resolve the service, await the call,
        /// and mirror the result.
        /// </summary>
        [HttpPost("configure-email")]
        public async Task<IActionResult> ConfigureEmailAsync(ConfigureEmailDto configureEmailDto)
        {
            // There is no try/catch here. An exception from the factory or the service leaves the
            // action and is handled by the framework's exception pipeline, not turned into a
            // response by this class.
            var emailService = _emailServiceFactory(configureEmailDto.Provider.ToString());
            var response = await emailService.ConfigureEmailAsync(configureEmailDto);
            // The service decides the HTTP status. For example, a response object with StatusCode
            // 404 becomes a 404 reply whose body still carries that 404 along with the service's
            // other fields.
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("generate-access-token")]
        public async Task<IActionResult> GenerateAccessTokenAsync(GenerateAccessTokenDto generateAccessTokenDto)
        {
            // Unlike most provider actions, this one catches failures from both the factory lookup
            // and the service call. A thrown exception becomes a 500 reply instead of propagating.
            try
            {
                var emailService = _emailServiceFactory(generateAccessTokenDto.Provider.ToString());
                var response = await emailService.GenerateAccessTokenAsync(generateAccessTokenDto);
                return StatusCode(response.StatusCode, response);
            }
            catch (Exception ex)
            {
                // The error body is an anonymous object holding only the exception message, which
                // has a different shape from the service response. Clients of this route must
                // handle both shapes.
                return StatusCode(StatusCodes.Status500InternalServerError, new { message = ex.Message });
            }
        }

        [HttpPost("update-email-configuration")]
        public async Task<IActionResult> UpdateEmailConfigurationAsync(UpdateEmailConfigurationDto updateEmailConfigurationDto)
        {
            // Resolves the service from the provider named in the update DTO. The update is
            // therefore handled by that provider's implementation, whatever was stored before.
            var emailService = _emailServiceFactory(updateEmailConfigurationDto.Provider.ToString());
            var response = await emailService.UpdateEmailConfigurationAsync(updateEmailConfigurationDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("disconnect-email")]
        public async Task<IActionResult> DisconnectEmailAsync(DisconnectEmailDto disconnectEmailDto)
        {
            // Disconnect and reconnect each pick their service by the DTO's provider. A reconnect
            // must name the same provider the account was configured with to reach the same
            // implementation.
            var emailService = _emailServiceFactory(disconnectEmailDto.Provider.ToString());
            var response = await emailService.DisconnectEmailAsync(disconnectEmailDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("reconnect-email")]
        public async Task<IActionResult> ReconnectEmailAsync(ReconnectEmailDto reconnectEmailDto)
        {
            var emailService = _emailServiceFactory(reconnectEmailDto.Provider.ToString());
            var response = await emailService.ReconnectEmailAsync(reconnectEmailDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("list-folders")]
        public async Task<IActionResult> ListFoldersAsync(ListFolderDto listFolderDto)
        {
            // Folder listing and single-folder lookup are both POST actions, so their filters
            // arrive in the body instead of the query string.
            var emailService = _emailServiceFactory(listFolderDto.Provider.ToString());
            var response = await emailService.ListFoldersAsync(listFolderDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("get-folder")]
        public async Task<IActionResult> GetFolderAsync(GetFolderDto getFolderDto)
        {
            var emailService = _emailServiceFactory(getFolderDto.Provider.ToString());
            var response = await emailService.GetFolderAsync(getFolderDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("list-messages")]
        public async Task<IActionResult> ListMessagesAsync(ListMessageDto listMessageDto)
        {
            // Message listing, thread lookup and single-message fetch differ only in the DTO type
            // and the service method each one calls.
            var emailService = _emailServiceFactory(listMessageDto.Provider.ToString());
            var response = await emailService.ListMessagesAsync(listMessageDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("get-message-threads")]
        public async Task<IActionResult> GetMessageThreadsAsync(GetMessageThreadDto getMessageDto)
        {
            var emailService = _emailServiceFactory(getMessageDto.Provider.ToString());
            var response = await emailService.GetMessageThreadsAsync(getMessageDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("get-message")]
        public async Task<IActionResult> GetMessageAsync(GetMessageDto getMessageDto)
        {
            var emailService = _emailServiceFactory(getMessageDto.Provider.ToString());
            var response = await emailService.GetMessageAsync(getMessageDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("create-draft-message")]
        public async Task<IActionResult> CreateDraftMessageAsync(CreateDraftMessageDto createDraftMessageDto)
        {
            // The draft-creation, update, delete, send and scheduling actions that follow all hand
            // their DTO to the provider service unchanged. Any checks on message ids or schedule
            // times happen inside the service.
            var emailService = _emailServiceFactory(createDraftMessageDto.Provider.ToString());
            var response = await emailService.CreateDraftMessageAsync(createDraftMessageDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("update-message")]
        public async Task<IActionResult> UpdateMessageAsync(UpdateMessageDto updateMessageDto)
        {
            var emailService = _emailServiceFactory(updateMessageDto.Provider.ToString());
            var response = await emailService.UpdateMessageAsync(updateMessageDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("delete-messages")]
        public async Task<IActionResult> DeleteMessagesAsync(DeleteMessageDto deleteMessageDto)
        {
            var emailService = _emailServiceFactory(deleteMessageDto.Provider.ToString());
            var response = await emailService.DeleteMessagesAsync(deleteMessageDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("send-draft-message")]
        public async Task<IActionResult> SendDraftMessageAsync(SendDraftMessageDto sendDraftMessageDto)
        {
            var emailService = _emailServiceFactory(sendDraftMessageDto.Provider.ToString());
            var response = await emailService.SendDraftMessageAsync(sendDraftMessageDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("schedule-send")]
        public async Task<IActionResult> ScheduleSendMessageAsync(ScheduleSendMessageDto scheduleSendMessageDto)
        {
            var emailService = _emailServiceFactory(scheduleSendMessageDto.Provider.ToString());
            var response = await emailService.ScheduleSendMessageAsync(scheduleSendMessageDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("update-email-importance")]
        public async Task<IActionResult> UpdateEmailImportanceAsync(MarkAsImportantDto markAsImportantDto)
        {
            // The route name and DTO name differ, but the action still dispatches on the DTO's
            // Provider like the others.
            var emailService = _emailServiceFactory(markAsImportantDto.Provider.ToString());
            var response = await emailService.UpdateEmailImportanceAsync(markAsImportantDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("create-draft-reply")]
        public async Task<IActionResult> CreateDraftReplyAsync(CreateDraftReplyDto createDraftReplyDto)
        {
            // Reply, reply-all and forward each create a draft through a separate service method.
            // The DTO type decides which fields the service receives.
            var emailService = _emailServiceFactory(createDraftReplyDto.Provider.ToString());
            var response = await emailService.CreateDraftReplyAsync(createDraftReplyDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("create-draft-reply-all")]
        public async Task<IActionResult> CreateDraftReplyAllAsync(CreateDraftReplyAllDto createDraftReplyAllDto)
        {
            var emailService = _emailServiceFactory(createDraftReplyAllDto.Provider.ToString());
            var response = await emailService.CreateDraftReplyAllAsync(createDraftReplyAllDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("create-forward")]
        public async Task<IActionResult> CreateForwardAsync(CreateForwardMessageDto createForwardMessageDto)
        {
            var emailService = _emailServiceFactory(createForwardMessageDto.Provider.ToString());
            var response = await emailService.CreateForwardAsync(createForwardMessageDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("move-message")]
        public async Task<IActionResult> MoveMessageAsync(MoveMessageDto moveMessageDto)
        {
            var emailService = _emailServiceFactory(moveMessageDto.Provider.ToString());
            var response = await emailService.MoveMessageAsync(moveMessageDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("recover-messages")]
        public async Task<IActionResult> RecoverMessagesAsync(RecoverMessageDto recoverMessageDto)
        {
            // Recovering and moving messages are separate service calls, and each resolves its own
            // service instance from the factory.
            var emailService = _emailServiceFactory(recoverMessageDto.Provider.ToString());
            var response = await emailService.RecoverMessagesAsync(recoverMessageDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("search-messages")]
        public async Task<IActionResult> SearchMessageAsync(SearchMessageDto searchMessageDto)
        {
            // Searches through the provider service. SearchAccountMessageAsync further down
            // searches through the configuration service instead.
            var emailService = _emailServiceFactory(searchMessageDto.Provider.ToString());
            var response = await emailService.SearchMessageAsync(searchMessageDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("create-mail-folder")]
        public async Task<IActionResult> CreateMailFolderAsync(CreateMailFolderDto createMailFolderDto)
        {
            var emailService = _emailServiceFactory(createMailFolderDto.Provider.ToString());
            var response = await emailService.CreateMailFolderAsync(createMailFolderDto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// The guid constraint means a path segment that is not a Guid does not match this route at
        /// all. Only the DTO is passed to the service.
        /// </summary>
        [HttpPut("update-mail-folder/{id:guid}")]
        public async Task<IActionResult> UpdateMailFolderAsync(Guid id, UpdateMailFolderDto dto)
        {
            var emailService = _emailServiceFactory(dto.Provider.ToString());
            var response = await emailService.UpdateMailFolderAsync(dto);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// Declared as HTTP PUT, so clients must send PUT to reach it. The same guid route
        /// constraint applies to the id segment.
        /// </summary>
        [HttpPut("delete-mail-folder/{id:guid}")]
        public async Task<IActionResult> DeleteMailFolderAsync(Guid id, DeleteMailFolderDto dto)
        {
            var emailService = _emailServiceFactory(dto.Provider.ToString());
            var response = await emailService.DeleteMailFolderAsync(dto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("add-attachment")]
        public async Task<IActionResult> AddAttachmentAsync(AddAttachmentDto addAttachmentDto)
        {
            // Adding and listing attachments go through the provider service chosen by each DTO's
            // Provider.
            var emailService = _emailServiceFactory(addAttachmentDto.Provider.ToString());
            var response = await emailService.AddAttachmentAsync(addAttachmentDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("list-attachments")]
        public async Task<IActionResult> ListAttachmentsAsync(ListAttachmentDto listAttachmentDto)
        {
            var emailService = _emailServiceFactory(listAttachmentDto.Provider.ToString());
            var response = await emailService.ListAttachmentsAsync(listAttachmentDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("block-messages")]
        public async Task<IActionResult> BlockMessageAsync(BlockMessageDto blockMessageDto)
        {
            // The block, pin, flag, report, read/unread and open/close actions that follow share
            // the dispatch pattern. Each forwards its DTO to a method of the same name.
            var emailService = _emailServiceFactory(blockMessageDto.Provider.ToString());
            var response = await emailService.BlockMessageAsync(blockMessageDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("pin-messages")]
        public async Task<IActionResult> PinMessagesAsync(PinMessageDto requestDto)
        {
            var emailService = _emailServiceFactory(requestDto.Provider.ToString());
            var response = await emailService.PinMessagesAsync(requestDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("flag-messages")]
        public async Task<IActionResult> FlagMessagesAsync(FlagMessageDto requestDto)
        {
            var emailService = _emailServiceFactory(requestDto.Provider.ToString());
            var response = await emailService.FlagMessagesAsync(requestDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("report-messages")]
        public async Task<IActionResult> ReportMessagesAsync(ReportMessageDto requestDto)
        {
            var emailService = _emailServiceFactory(requestDto.Provider.ToString());
            var response = await emailService.ReportMessagesAsync(requestDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("read-unread-messages")]
        public async Task<IActionResult> MarkMessageReadUnreadAsync(MarkMessageReadUnreadDto markMessageDto)
        {
            var emailService = _emailServiceFactory(markMessageDto.Provider.ToString());
            var response = await emailService.MarkMessageReadUnreadAsync(markMessageDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("open-close-messages")]
        public async Task<IActionResult> OpenCloseMessagesAsync(OpenCloseMessageDto requestDto)
        {
            var emailService = _emailServiceFactory(requestDto.Provider.ToString());
            var response = await emailService.OpenCloseMessagesAsync(requestDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("resolve-email-server")]
        public async Task<IActionResult> ResolveEmailServerAsync(ResolveEmailDto resolveEmailDto)
        {
            try
            {
                var domain = resolveEmailDto.Email.Split('@')[1];

                // Builds a DNS request with a single question for the domain's MX records in the
                // Internet class.
                var request = new Bdev.Net.Dns.Request();
                request.AddQuestion(new Bdev.Net.Dns.Question(domain, Bdev.Net.Dns.DnsType.MX, Bdev.Net.Dns.DnsClass.IN));

                // The name server is read from configuration key Dns:NameServer on each call
                // through RequestServices. A missing or malformed value makes IPAddress.Parse
                // throw, which ends in the 500 branch.
                var nameServer = System.Net.IPAddress.Parse(HttpContext.RequestServices.GetRequiredService<IConfiguration>()["Dns:NameServer"]!);

                // The lookup call is synchronous, and the method contains no await, so the whole
                // action runs on the request thread and returns an already completed task.
                var response = Bdev.Net.Dns.Resolver.Lookup(request, nameServer, true);
                // Only the first answer is used, in the order the server returned them. With no
                // answers, FirstOrDefault gives null, the dereference on the next line throws, and
                // the caller receives a 500 carrying that exception's message.
                var answer = response.Answers.FirstOrDefault();
                // The record's string form is searched as plain text, so matching depends on how
                // the DNS library formats MX records.
                var mxRecord = answer!.Record.ToString();

                // Starts from "custom" and tests the substrings in order, and the first hit wins.
                // For example, record text containing "mail.protection.outlook.com" yields
                // "outlook". Contains is case-sensitive, so a host in upper case falls through to
                // "custom".
                string provider = "custom";
                if (mxRecord.Contains("outlook.com")) provider = "outlook";
                else if (mxRecord.Contains("google.com")) provider = "google";
                else if (mxRecord.Contains("yahoodns")) provider = "yahoo";
                else if (mxRecord.Contains("icloud.com")) provider = "icloud";

                var data = new
                {
                    provider = provider,
                };

                // Success always returns 200 with a fixed message and the provider inside data,
                // unlike the other actions, which take their status from a service response.
                return StatusCode(200, new { message = "DNS resolved successfully!", data = data });
            }
            catch (Exception ex)
            {
                // Every failure in the resolution path, whether parsing, configuration, DNS or a
                // missing answer, collapses into this single 500 with the exception message.
                return StatusCode(500, new { message = ex.Message });
            }
        }

        [HttpGet("fetch-configured-emails")]
        public async Task<IActionResult> FetchConfiguredEmailAsync()
        {
            // Takes no parameters, so which accounts are returned is decided entirely inside the
            // configuration service.
            var response = await _emailConfiguration.FetchConfiguredEmailAsync();
            return StatusCode(response.StatusCode, response);
        }
        
        /// <summary>
        /// The two route values have no guid constraint, so they are bound by model binding. With
        /// ApiController, a value that does not parse as a Guid yields an automatic 400.
        /// </summary>
        [HttpGet("is-linked-with-message/{pipelineId}/{dealId}")]
        public async Task<IActionResult> HasAnyActiveAccountAsync(Guid pipelineId, Guid dealId)
        {
            var response =await _emailConfiguration.HasAnyActiveAccountAsync(pipelineId, dealId);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpGet("load-pipeline-account-details/{pipelineId}")]
        public async Task<IActionResult> LoadPipelineAccountDetailAsync(Guid pipelineId)
        {
            // Only the pipeline id from the route is passed. The service returns its own status
            // code, which is mirrored as-is.
            var response = await _emailConfiguration.LoadPipelineAccountDetailAsync(pipelineId);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpGet("contact-suggestions")]
        public async Task<IActionResult> ContactSuggestionAsync()
        {
            var response = await _emailConfiguration.ContactSuggestionAsync();
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpPost("create-labels")]
        public async Task<IActionResult> CreateLabelAsync(CreateLabelDto createLabelDto)
        {
            // Creating and fetching labels are both POST actions handled by the configuration
            // service, so no provider is chosen and the DTOs carry no Provider lookup here.
            var response = await _emailConfiguration.CreateLabelAsync(createLabelDto);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpPost("fetch-labels")]
        public async Task<IActionResult> FetchLabelsAsync(FetchLabelDto fetchLabelDto)
        {
            var response = await _emailConfiguration.FetchLabelsAsync(fetchLabelDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("move-to-label")]
        public async Task<IActionResult> MoveToLabelAsync(MoveToLabelDto moveToLabelDto)
        {
            // Moving a message to a label and removing it from one are separate service calls.
            // This controller does not check that the message or the label exists.
            var response = await _emailConfiguration.MoveToLabelAsync(moveToLabelDto);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost("remove-from-label")]
        public async Task<IActionResult> RemoveMessageFromLabelAsync(RemoveFromLabelDto removeFromLabelDto)
        {
            var response = await _emailConfiguration.RemoveMessageFromLabelAsync(removeFromLabelDto);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpPost("attach-deal")]
        public async Task<IActionResult> AttachDealAsync(AttachDealDto attachDealDto)
        {
            var response = await _emailConfiguration.AttachDealAsync(attachDealDto);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpPost("detach-deal")]
        public async Task<IActionResult> DetachDealAsync(AttachDealDto attachDealDto)
        {
            // Detach takes the same AttachDealDto as attach, so both requests use one body shape.
            // The organization and contact pairs below follow the same pattern.
            var response = await _emailConfiguration.DetachDealAsync(attachDealDto);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpPost("attach-organization")]
        public async Task<IActionResult> AttachOrganizationAsync(AttachOrganizationDto attachOrganizationDto)
        {
            var response = await _emailConfiguration.AttachOrganizationAsync(attachOrganizationDto);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpPost("detach-organization")]
        public async Task<IActionResult> DetachOrganizationAsync(AttachOrganizationDto attachOrganizationDto)
        {
            var response = await _emailConfiguration.DetachOrganizationAsync(attachOrganizationDto);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpPost("attach-contact")]
        public async Task<IActionResult> AttachContactAsync(AttachContactDto attachContactDto)
        {
            var response = await _emailConfiguration.AttachContactAsync(attachContactDto);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpPost("detach-contact")]
        public async Task<IActionResult> DetachContactAsync(AttachContactDto attachContactDto)
        {
            var response = await _emailConfiguration.DetachContactAsync(attachContactDto);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpGet("pipeline-list-with-boards")]
        public async Task<IActionResult> PipelineListWithBoardsAsync()
        {
            // Takes no parameters. Everything about the returned pipelines and boards is decided
            // by the configuration service.
            var response = await _emailConfiguration.PipelineListWithBoardsAsync();
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpGet("list-attached-messages/{dealId:guid}")]
        public async Task<IActionResult> ListDealMessagesAsync(Guid dealId, string type)
        {
            var response = await _emailConfiguration.ListDealMessagesAsync(dealId, type);
            return StatusCode(response.StatusCode, response);
        }
        
        [HttpPost("search-account-messages")]
        public async Task<IActionResult> SearchAccountMessageAsync(SearchEmailAccountMessageDto searchEmailAccountMessageDto)
        {
            // This search runs through the configuration service without provider dispatch, in
            // contrast to search-messages above, which picks an IEmailService from the DTO.
            var response = await _emailConfiguration.SearchAccountMessageAsync(searchEmailAccountMessageDto);
            return StatusCode(response.StatusCode, response);
        }
    }
}
