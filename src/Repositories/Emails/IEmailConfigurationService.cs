/*
 * Declares asynchronous email-account operations: reading the configured account, contact
 * suggestions, label management, linking messages to deals, organizations and contacts, opening or
 * closing a message, and pipeline-scoped message lookups. Each call returns a ResponseType
 * wrapper.
 */
using obnora.DTO.Emails;
using obnora.DTO.Emails.Custom;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Emails
{
    public interface IEmailConfigurationService
    {
        Task<ResponseType> FetchConfiguredEmailAsync();
        Task<ResponseType> ContactSuggestionAsync();
        Task<ResponseType> CreateLabelAsync(CreateLabelDto createLabelDto);
        Task<ResponseType> FetchLabelsAsync(FetchLabelDto fetchLabelDto);
        Task<ResponseType> MoveToLabelAsync(MoveToLabelDto moveToLabelDto);
        Task<ResponseType> RemoveMessageFromLabelAsync(RemoveFromLabelDto removeFromLabelDto);
        Task<ResponseType> AttachDealAsync(AttachDealDto attachDealDto);
        /// <summary>
        /// Detaching reuses AttachDealDto, so attach and detach receive the same request shape.
        /// </summary>
        Task<ResponseType> DetachDealAsync(AttachDealDto attachDealDto);
        Task<ResponseType> AttachOrganizationAsync(AttachOrganizationDto attachOrganizationDto);
        Task<ResponseType> DetachOrganizationAsync(AttachOrganizationDto attachOrganizationDto);
        Task<ResponseType> AttachContactAsync(AttachContactDto attachContactDto);
        Task<ResponseType> DetachContactAsync(AttachContactDto attachContactDto);
        Task<ResponseType> OpenCloseMessage(OpenCloseMessageDto openCloseMessageDto);
        #region deal pipelines
        Task<ResponseType> PipelineListWithBoardsAsync();
        /// <summary>
        /// Messages for a deal are narrowed by a free-form type string.
        /// </summary>
        Task<ResponseType> ListDealMessagesAsync(Guid dealId, string type);
        Task<ResponseType> SearchAccountMessageAsync(SearchEmailAccountMessageDto searchEmailAccountMessageDto);
        /// <summary>
        /// Takes both a pipeline id and a deal id, and the answer comes back inside the
        /// ResponseType wrapper, not as a bool.
        /// </summary>
        Task<ResponseType> HasAnyActiveAccountAsync(Guid pipelineId, Guid dealId);
        Task<ResponseType> LoadPipelineAccountDetailAsync(Guid pipelineId);
        #endregion
    }
}
