/*
 * Links one message, given by an int Id and its email account, to several contacts.
 */
namespace obnora.DTO.Global.ListDto.ContactDtos
{
    public class AttachEmailToContactsDto
    {
        public List<Guid> ContactsIds { get; set; }
        public int UniqueMessageId { get; set; }
        public Guid EmailAccountId { get; set; }
    }
}
