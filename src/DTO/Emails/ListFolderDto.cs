/*
 * Adds nothing to the base, so a folder listing carries only the account and provider.
 */
namespace obnora.DTO.Emails
{
    public class ListFolderDto : EmailAccessTokenDto { }
}
