/*
 * Links one email message, by account and message ID, to several organizations at once.
 */
namespace obnora.DTO.Global.ListDto.OrganizationDtos
{
    public class AttachEmailToOrganizationsDto
    {
        public List<Guid> OrganizationIds { get; set; }
        public int UniqueMessageId { get; set; }
        public Guid EmailAccountId { get; set; }
    }
}
