/*
 * Two-valued choice, All or Selected, for the scope of an email message search.
 */
namespace obnora.DTO.Emails
{
    public enum SearchMessageType
    {
        All,
        Selected
    }

}
