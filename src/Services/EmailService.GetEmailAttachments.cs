/*
 * Copies every attachment of one IMAP message into storage and returns a name, MIME type and URL
 * for each. The account row is looked up and access is checked through CanAccessEmail. The message
 * is read from the first server folder whose name contains the requested one. Plain MIME parts are
 * decoded and attached messages are written out whole; both are uploaded through the storage
 * service under a per-account path, with GetAttachmentFileName supplying the file name. The first
 * failed upload stops with 409, and any exception, including an unparseable uid, yields 500.
 */
using System.Net.Mail;
using System.Runtime.CompilerServices;
using AutoMapper;
using obnora.Configurations;
using obnora.DTO;
using obnora.DTO.Mails;
using obnora.Models;
using obnora.Repositories;
using obnora.Services.Global;
using obnora.Utils;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Google.Apis.Storage.v1.Data;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using MimeKit;
using MimeKit.Text;
using Newtonsoft.Json;
using Org.BouncyCastle.Utilities;
using File = System.IO.File;
using UniqueId = MailKit.UniqueId;


public partial class EmailService
{
    public  async Task<ResponseType> GetEmailAttachments(Guid EmailId,string uid,string folderName)
    {
        var response = new ResponseType();
        List<GetEmailAttachmentDto> attachments = new List<GetEmailAttachmentDto>();
        try
        {
            var userEmail = await _context.Emails.FirstOrDefaultAsync(e=>e.Id == EmailId);
            // The uid is parsed before the account check, so a malformed uid throws and is
            // reported as 500 even when the account does not exist.
            var messageUid = UniqueId.Parse(uid);

            // A missing account and denied access get the same 400 answer.
            if (userEmail == null || !await CanAccessEmail(userEmail.Id))
            {
                response.StatusCode = 400;
                response.Message = "No email configurations found for the user.";
                return response;
            }

            using (var client = new ImapClient())
            {
                var decryptedPassword = EncryptionHelper.Decrypt(userEmail.Password);

                // With UseSSL the connection is TLS from the start; otherwise it is upgraded with
                // STARTTLS.
                await client.ConnectAsync(userEmail.IMAPServer, userEmail.IMAPPort, userEmail.UseSSL ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls);
                await client.AuthenticateAsync(userEmail.UserEmail, decryptedPassword);

                // Only folders under the first personal namespace are searched.
                var folders =await client.GetFoldersAsync(client.PersonalNamespaces[0]);

                // The match is a case-insensitive substring test on the full folder name, so
                // "Sent" also matches any longer name containing it. The server's listing order
                // then decides which folder wins.
                var targetFolder = folders.FirstOrDefault(folder => folder.FullName.Contains(folderName, StringComparison.OrdinalIgnoreCase));

                if (targetFolder==null)
                {
                    response.StatusCode=404;
                    response.Message ="Folder not found!";
                    return response;
                }

                await targetFolder.OpenAsync(FolderAccess.ReadOnly);

                var message = await targetFolder.GetMessageAsync(messageUid);

                // Loop through attachments
                foreach (var attachment in message.Attachments)
                {
                    // Only MimePart and MessagePart attachments are handled; any other kind is
                    // passed over without an entry.
                    if (attachment is MimePart mimePart)
                    {
                        using var stream = new MemoryStream();
                        await mimePart.Content.DecodeToAsync(stream);
                        // Decoding leaves the buffer positioned at its end, so it is rewound
                        // before being wrapped as an upload.
                        stream.Position = 0;

                        var fileName = GetAttachmentFileName(mimePart.FileName, "unnamed-attachment");

                        var formFile = new FormFile(stream,0,stream.Length,"attachment",fileName)
                        {
                            Headers= new HeaderDictionary(),
                            ContentType = mimePart.ContentType.MimeType
                        };

                        // Files go under the configured attachments root, then the account id,
                        // then the file name, so two attachments with the same name in one account
                        // share one path.
                        var filePath = $"{_configuration["FilePaths:EmailAttachments"]}/{EmailId}/{fileName}";
                        dynamic uploadResponse = await _storageService.UploadAsync(formFile, filePath);

                        // Any non-200 upload ends the call at once with 409, and attachments
                        // handled earlier in the loop are not returned.
                        if(uploadResponse.StatusCode != 200)
                        {
                            response.StatusCode = 409;
                            response.Message = "Unable to upload file, please try again later.";
                            return response;
                        }

                        // The URL comes from a second storage call on the same path, whereas the
                        // attached-message branch takes the Url of the upload response.
                        var attachment_ = new GetEmailAttachmentDto
                        {
                            FileName = fileName,
                            ContentType = mimePart.ContentType.MimeType,
                            Url = await _storageService.GetAsync(filePath,30)
                        };

                        attachments.Add(attachment_);
                    }
                    else if (attachment is MessagePart rfc822)
                    {
                        using var stream = new MemoryStream();
                        // The attached message is written out whole, so it can be stored as an
                        // .eml file.
                        await rfc822.Message.WriteToAsync(stream);
                        stream.Position = 0;

                        // Its name comes from the Content-Type name parameter, falling back to
                        // "attached-message.eml".
                        var fileName = GetAttachmentFileName(rfc822.ContentType.Name, "attached-message.eml");

                        var formFile = new FormFile(stream,0,stream.Length,"attachment",fileName)
                        {
                            Headers = new HeaderDictionary(),
                            ContentType = rfc822.ContentType.MimeType
                        };

                        var filePath = $"{_configuration["FilePaths:EmailAttachments"]}/{EmailId}/{fileName}";
                        dynamic uploadResponse = await _storageService.UploadAsync(formFile,filePath);

                        if(uploadResponse.StatusCode != 200)
                        {
                            response.StatusCode = 409;
                            response.Message = "Unable to upload file, please try again later.";
                            return response;
                        }

                        var attachment_ = new GetEmailAttachmentDto
                        {
                            FileName = fileName,
                            ContentType = rfc822.ContentType.MimeType,
                            Url = (string)uploadResponse.Url
                        };
                        attachments.Add(attachment_);


                    }


                }

                // Disconnect runs only on success; early returns and exceptions leave the client
                // to the using block.
                await client.DisconnectAsync(true);
            }
            response.StatusCode = 200;
            response.Message = "Attachments fetched successfully.";
            response.Data = attachments;
            return response;
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = $"An error occurred while downloading the file: {ex.Message}";
            return response;
        }
    }

    /// <summary>
    /// Keeps only the part after the last '/' or '\' as the name used in the storage path. With no
    /// slash, LastIndexOfAny gives -1, so the whole name is kept. For example, "docs/report.pdf"
    /// becomes "report.pdf", while "a/.." ends as ".." and "dir/" as empty; both of those give the
    /// fallback, as does a null or empty name.
    /// </summary>
    private static string GetAttachmentFileName(string? name, string fallback)
    {
        if (string.IsNullOrEmpty(name))
            return fallback;

        var fileName = name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        return string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == ".." ? fallback : fileName;
    }

}
