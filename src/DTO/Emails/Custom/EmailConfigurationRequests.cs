/*
 * Requests for labels, for attaching a message to a deal, organization or contact, for searching
 * messages across accounts, and for opening or closing messages. Inheritance carries the shared
 * ids. Each label request extends FetchLabelDto for AccountId, and each attach request extends
 * AttachMessageDto for the message and account. RemoveFromLabelDto reuses MoveToLabelDto
 * unchanged.
 */
namespace obnora.DTO.Emails.Custom
{
    // Requests of the api/emails routes served by EmailConfigurationService; the fields are the ones it reads.
    public class FetchLabelDto
    {
        public Guid AccountId { get; set; }
    }

    public class CreateLabelDto : FetchLabelDto
    {
        public string? FolderName { get; set; }
        public string? Color { get; set; }
    }

    public class MoveToLabelDto : FetchLabelDto
    {
        public Guid LabelId { get; set; }
        /// <summary>
        /// MessageIds defaults to an empty array, so an omitted list binds as no messages rather
        /// than null.
        /// </summary>
        public string[] MessageIds { get; set; } = [];
    }

    public class RemoveFromLabelDto : MoveToLabelDto { }

    public class AttachMessageDto
    {
        public string? MessageId { get; set; }
        public Guid EmailAccountId { get; set; }
    }

    public class AttachDealDto : AttachMessageDto
    {
        public Guid DealId { get; set; }
    }

    public class AttachOrganizationDto : AttachMessageDto
    {
        public Guid OrganizationId { get; set; }
    }

    public class AttachContactDto : AttachMessageDto
    {
        public Guid ContactId { get; set; }
    }

    public class SearchEmailAccountMessageDto
    {
        public string Query { get; set; } = string.Empty;
        public obnora.DTO.Emails.SearchMessageType Type { get; set; }
        public List<Guid> AccountIds { get; set; } = [];
    }

    // Both the Outlook service and EmailConfigurationService take it.
    public class OpenCloseMessageDto : obnora.DTO.Emails.MessageIdsDto { }
}
