/*
 * Manages the mail accounts that users connect: checking whether an address is already stored,
 * adding an account, and updating its settings, password, pipeline link and team sharing.
 * Passwords are stored through EncryptionHelper, and before a new or changed password is stored
 * the code signs in to the IMAP server with it through MailKit, returning 500 if that fails.
 * AddEmails and UpdateEmail each run in one database transaction that commits after the final save
 * and rolls back when an exception reaches the outer catch. Personal accounts are owned by the
 * signed-in user and shared ones by the account id from ExtractParentId.
 */
using obnora.Configurations;
using obnora.DTO.Mails;
using obnora.Models;
using obnora.Services.Global;
using obnora.Services.Mail;
using IMailService = obnora.Services.Mail.IMailService;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using System.Net.Mail;
using System.Security.Claims;
using System.Text.Json;
using System;
using Microsoft.EntityFrameworkCore;
using Google.Apis.Requests;
using FluentValidation.Results;
using System.Collections.Generic;

/// <summary>
/// Provides services for retrieving and processing email data.
/// </summary>
public partial class EmailService
{
    /// <summary>
    /// Shared database context; AddEmails and UpdateEmail open their transactions on it.
    /// </summary>
    private readonly DatabaseContext _context;
    private readonly IMailService _mailService;
    /// <summary>
    /// Token reader giving the signed-in user's id.
    /// </summary>
    private readonly IJwtToken _jwtToken;
    private readonly ILogger<EmailService> _logger;
    private readonly IConfiguration _configuration;
    private readonly IGoogleCloudStorageService _storageService;
    private readonly ConnectAndAuthenticateEmailClient _emailClientHelper;

    public EmailService(DatabaseContext dbContext, IMailService mailService, IJwtToken jwtToken, ILogger<EmailService> logger, IConfiguration configuration, 
            IGoogleCloudStorageService storageService, ConnectAndAuthenticateEmailClient emailClientHelper)
    {
        _context = dbContext;
        _mailService = mailService;
        _jwtToken = jwtToken;
        _logger = logger;
        _configuration = configuration;
        _storageService = storageService;
        _emailClientHelper = emailClientHelper;
    }

    /// <summary>
    /// Checks if an email is already used or not.
    /// </summary>
    /// <param name="email">The email address to check.</param>
    /// <returns>ResponseType object with StatusCode, message and Data which contains the boolean variable if email already exist or not.</returns>
    public async Task<CheckEmailResponse> CheckEmailExists(string email)
    {
        // Created before the try so the catch can fill the same object.
        var response = new CheckEmailResponse();
        try
        {
            // Check if the email address already exists
            var existingEmail = await _context.Emails.FirstOrDefaultAsync(e => e.UserEmail == email);
            // The lookup is an exact UserEmail match across every stored account, whoever owns it;
            // EmailExists mirrors whether a row came back.
            response.Data = new CheckEmailData{ EmailExists = existingEmail != null };

            if (existingEmail != null)
            {
                // An existing address is reported as 400, a free one as 200, so callers can branch
                // on either the status or EmailExists.
                response.StatusCode = 400;
                response.Message = "Email already exists.";
            }
            else
            {
                response.StatusCode = 200;
                response.Message = "This email can be used.";
            }
            return response;
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
            // On failure EmailExists is reported false, so StatusCode must be checked before
            // relying on it.
            response.Data = new CheckEmailData { EmailExists = false };
            return response;
        }
    }

    /// <summary>
    /// Adds a new email configuration for the authenticated user.
    /// </summary>
    /// <param name="dto">Email configuration details.</param>
    /// <returns>ResponseType indicating the operation status.</returns>
    public async Task<ResponseType> AddEmails(AddEmailDto dto)
    {
        var response = new ResponseType();
        // The transaction covers the email row and its team links so they are committed together.
        var transaction = await _context.Database.BeginTransactionAsync();

        try
        {
            var userId = _jwtToken.ExtractUserId();
            var extractParentId = new ExtractParentId(_context);
            var parentUserId = await extractParentId.GetParentIdAsync(userId);
            // dto.Password is encrypted at once; only the encrypted form is put on the entity.
            var encryptedPassword = EncryptionHelper.Encrypt(dto.Password);
            var email = new Email
            {
                UserEmail = dto.Email,
                Password = encryptedPassword,
                IMAPServer = dto.IMAPServer,
                IMAPPort = dto.IMAPPort,
                SMTPServer = dto.SMTPServer,
                SMTPPort = dto.SMTPPort,
                AccessType = dto.AccessType
            };

            // Personal accounts are owned by the signed-in user; any other access type is owned by
            // the account's parent id.
            if (dto.AccessType == EmailAccessType.Personal)
            {
                email.UserId = userId;
            }
            else
            {
                email.UserId = parentUserId;
            }

            // The credentials are checked by signing in to the IMAP server before anything is
            // added; UseSSL is not set from the dto, so the Email type's default value decides it.
            // Signing in with Decrypt of the stored ciphertext also confirms it turns back into a
            // working password.
            using (var client = new ImapClient())
            {
                try
                {
                    await client.ConnectAsync(email.IMAPServer, email.IMAPPort, email.UseSSL);
                    var decryptedPassword = EncryptionHelper.Decrypt(email.Password);
                    await client.AuthenticateAsync(email.UserEmail, decryptedPassword);
                }
                catch (Exception)
                {
                    // Any connect or sign-in failure, server and port errors included, gets this
                    // credentials message and returns before the email row is added.
                    response.StatusCode = 500;
                    response.Message = "Your email or password is incorrect. Make sure your password is google app generated.";
                    return response;
                }
            }

            _context.Emails.Add(email);

            // Team links are made only for Shared accounts with a TeamIds list; a personal account
            // ignores TeamIds.
            if (dto.AccessType == EmailAccessType.Shared && dto.TeamIds != null)
            {
                foreach (var teamId in dto.TeamIds)
                {
                    var emailTeam = new EmailTeam
                    {
                        EmailId = email.Id,
                        TeamId = teamId
                    };
                    _context.EmailTeams.Add(emailTeam);
                }
            }

            // One save writes the email and its links, and the commit then makes them permanent.
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();

            response.StatusCode = 200;
            response.Message = "Authentication successful! Email added.";
            return response;
        }
        catch (Exception ex)
        {
            // Rolling back undoes the save if it already ran, as when the commit itself fails.
            await transaction.RollbackAsync();
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }

    /// <summary>
    /// Updates an existing email configuration for the authenticated user.
    /// </summary>
    /// <param name="dto">Updated email configuration details.</param>
    /// <returns>ResponseType indicating the operation status.</returns>
    public async Task<ResponseType> UpdateEmail(Guid emailId, UpdateEmailDto dto)
    {
        var response = new ResponseType();
        var transaction = await _context.Database.BeginTransactionAsync();

        try
        {
            var authUserId = _jwtToken.ExtractUserId();
            // Only an email whose UserId equals the signed-in user's id is found, so a shared
            // account stored under the parent id is editable here only by that parent user;
            // EmailTeams are loaded for the Personal branch below.
            var emailData = await _context.Emails
                .Include(e => e.EmailTeams)
                .Where(e => e.UserId == authUserId && e.Id == emailId)
                .FirstOrDefaultAsync();

            if (emailData == null)
            {
                // No email of this user exists with the provided Id
                return new ResponseType { StatusCode = 404, Message = "No such email exist with the provided Id." };
            }

            // AccessType and both receipt flags are always overwritten; server and port fields
            // change only when the dto sends them.
            emailData.AccessType = dto.AccessType;
            emailData.IsDeliveryReceipt = dto.IsDeliveryReceipt;
            emailData.IsReadReceipt = dto.IsReadReceipt;
            
            if (dto.IMAPServer != null)
            {
                emailData.IMAPServer = dto.IMAPServer;
            }

            if (dto.IMAPPort != null)
            {
                emailData.IMAPPort = dto.IMAPPort.Value;
            }

            if (dto.SMTPServer != null)
            {
                emailData.SMTPServer = dto.SMTPServer;
            }

            if (dto.SMTPPort != null)
            {
                emailData.SMTPPort = dto.SMTPPort.Value;
            }

            // The pipeline link is processed only when PipelineId is sent; a malformed id throws
            // in Guid.Parse and ends in the outer catch with a rollback.
            if (dto.PipelineId != null)
            {
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(authUserId);
                // The pipeline must belong to the user's account, otherwise 404 before anything is
                // written.
                if (!await _context.Pipelines.AnyAsync(query => query.Id == Guid.Parse(dto.PipelineId) && query.UserId == parentId)) return new ResponseType { StatusCode = 404, Message = "No such pipeline exist with the provided Id." };
                // At most one pipeline is unlinked here, the first whose LinkedAccountId is this
                // email; its three link fields are cleared and saved inside the transaction.
                var oldLinkedPipeline = await _context.Pipelines.Where(query => query.LinkedAccountId == emailData.Id).FirstOrDefaultAsync();
                if (oldLinkedPipeline != null)
                {
                    oldLinkedPipeline.LinkedAccountId = null;
                    oldLinkedPipeline.LinkedEmailAddress = null;
                    oldLinkedPipeline.LinkedProvider = null;
                    _context.Pipelines.Update(oldLinkedPipeline);
                    await _context.SaveChangesAsync();
                }

                // The email records the chosen pipeline as well, so the link is held on both rows.
                emailData.PipelineId = Guid.Parse(dto.PipelineId);

                // The target pipeline then gets this email's id, address and provider: with the
                // email linked to pipeline P and pipeline Q chosen, P is cleared and Q filled.
                var linkedPipeline = await _context.Pipelines.Where(query => query.Id == Guid.Parse(dto.PipelineId)).FirstOrDefaultAsync();
                if (linkedPipeline != null)
                {
                    linkedPipeline.LinkedAccountId = emailData.Id;
                    linkedPipeline.LinkedEmailAddress = emailData.UserEmail;
                    linkedPipeline.LinkedProvider = emailData.EmailServiceProvider;
                    _context.Pipelines.Update(linkedPipeline);
                    await _context.SaveChangesAsync();
                }
            }

            // A null or empty Password keeps the stored one; a new one is tested against the IMAP
            // server using any server and port already updated above.
            if (dto.Password != null && dto.Password != "")
            {
                var encryptedPassword = EncryptionHelper.Encrypt(dto.Password);

                using (var client = new ImapClient())
                {
                    try
                    {
                        await client.ConnectAsync(emailData.IMAPServer, emailData.IMAPPort, emailData.UseSSL);
                        var decryptedPassword = EncryptionHelper.Decrypt(encryptedPassword);
                        await client.AuthenticateAsync(emailData.UserEmail, decryptedPassword);
                    }
                    catch (Exception)
                    {
                        // A failed sign-in returns 500 without committing, and the new password is
                        // not set on the entity.
                        response.StatusCode = 500;
                        response.Message = "Your email or password is incorrect. Make sure your password is google app generated.";
                        return response;
                    }
                }

                emailData.Password = encryptedPassword;
            }
            
            // Update marks the whole email row as modified, so every column is written on the next
            // save.
            _context.Emails.Update(emailData);

            // Switching to Personal deletes every team link of this email; the loaded EmailTeams
            // only decide whether the query is needed.
            if (dto.AccessType == EmailAccessType.Personal)
            {
                // Delete emailTeams
                if (emailData.EmailTeams.Any()) 
                {
                    var emailTeams = await _context.EmailTeams.Where(a => a.EmailId == emailId).ToListAsync();
                    _context.EmailTeams.RemoveRange(emailTeams);
                }
            }

            // For Shared with a TeamIds list the links are diffed: with current teams A and B and
            // requested B and C, A's link is removed, C's is added and B's stays. A null TeamIds
            // leaves the links as they are.
            if (dto.AccessType == EmailAccessType.Shared && dto.TeamIds != null)
            {
                // Handling EmailTeams
                var currentTeamIds = _context.EmailTeams.Where(a => a.EmailId == emailId).Select(a => a.TeamId).ToList();
                var newTeamIdsList = dto.TeamIds.ToList();

                var teamIdToDelete = currentTeamIds.Except(newTeamIdsList).ToArray();
                var newTeamIds = newTeamIdsList.Except(currentTeamIds).ToArray();

                foreach (var element in teamIdToDelete)
                {
                    var emailTeam = await _context.EmailTeams.Where(a => a.TeamId == element && a.EmailId == emailId).FirstOrDefaultAsync();
                    _context.EmailTeams.Remove(emailTeam);
                }
                // Removals are saved before the new links are attached.
                await _context.SaveChangesAsync();

                foreach (var teamId in newTeamIds)
                {
                    var emailTeam = new EmailTeam
                    {
                        EmailId = emailData.Id,
                        TeamId = teamId
                    };
                    _context.EmailTeams.Update(emailTeam);
                }
            }

            // The final save writes the email row and the new links, and the commit then covers
            // every earlier save of this call too.
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();

            response.StatusCode = 200;
            response.Message = "Email updated successfully!";
            return response;
        }
        catch (Exception ex)
        {
            // Rollback also undoes the pipeline relinking and team removals saved earlier in this
            // call.
            await transaction.RollbackAsync();
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }
}
