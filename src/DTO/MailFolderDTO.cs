/*
 * A mail folder's id and name plus a list of unsigned message UIDs.
 */
namespace obnora.DTO
{
    public class MailFolderDto
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public List<uint> UIDs { get; set; }
    }
}
