/*
 * Manages the signed-in user's Outlook mail accounts and creates or edits their messages through
 * Microsoft Graph. Each account row stores an access token and a refresh token.
 * GenerateAccessTokenAsync exchanges an authorization code for tokens and creates or updates the
 * row. CheckEmailAccount returns a usable access token and refreshes it through RequestTokenAsync
 * when it is close to expiry. The draft, update and toggle methods call CheckEmailAccount first,
 * pass on its status and message when it is not 200, and otherwise build a GraphServiceClient from
 * the returned token; every public method except OpenCloseMessagesAsync reports failures through a
 * ResponseType and turns exceptions into status 500.
 */
using obnora.Utils.Config;
using Microsoft.Extensions.Options;
using MimeKit;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.IdentityModel.JsonWebTokens;
using obnora.Configurations;
using obnora.DTO.Emails;
using obnora.DTO.Emails.Custom;
using obnora.Models;
using obnora.Repositories.Emails;
using obnora.Repositories.SalesRepo.PipelinesRepo;
using obnora.Responses.emails;
using obnora.Utils.Enums;
using obnora.Utils.TokenClaims;
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;

namespace obnora.Services.Emails
{
    public partial class OutlookEmailService : IEmailService
    {
        /// <summary>
        /// Static, so every instance of the service sends its token requests through one shared
        /// HttpClient instead of creating a new one for each call.
        /// </summary>
        private static readonly HttpClient TokenClient = new();
        /// <summary>
        /// EF Core context through which all account, pipeline and message-link changes are saved;
        /// SaveChangesAsync commits whatever was modified on tracked rows.
        /// </summary>
        private readonly DatabaseContext _context;
        /// <summary>
        /// Supplies the caller's user id, which the account lookups filter on.
        /// </summary>
        private readonly IJwtToken _jwtToken;
        private readonly IDealLogRepo _dealLogRepo;
        /// <summary>
        /// OpenCloseMessagesAsync passes its work straight to this service.
        /// </summary>
        private readonly IEmailConfigurationService _emailConfiguration;
        /// <summary>
        /// Only the Outlook section is read, in RequestTokenAsync.
        /// </summary>
        private readonly IConfiguration _configuration;

        public OutlookEmailService(DatabaseContext context, IJwtToken jwtToken, IDealLogRepo dealLogRepo,
            IEmailConfigurationService emailConfiguration, IConfiguration configuration)
        {
            _context = context;
            _jwtToken = jwtToken;
            _dealLogRepo = dealLogRepo;
            _emailConfiguration = emailConfiguration;
            _configuration = configuration;
        }

        // The Microsoft identity platform's token endpoint (Outlook:TokenEndpoint): an authorization code or a refresh token for tokens.
        private async Task<(bool Ok, JsonElement Body)> RequestTokenAsync(Dictionary<string, string> form)
        {
            // Client id, secret, redirect URI and scope are added to the caller's form, so callers
            // supply only the grant type and the code or refresh token. Missing keys become empty
            // strings. The default scope includes offline_access, which the identity platform
            // requires before it issues a refresh token.
            var outlook = _configuration.GetSection("Outlook");
            form["client_id"] = outlook["ClientId"] ?? "";
            form["client_secret"] = outlook["ClientSecret"] ?? "";
            form["redirect_uri"] = outlook["RedirectUri"] ?? "";
            form["scope"] = outlook["Scopes"] ?? "offline_access Mail.ReadWrite Mail.Send User.Read";
            using var reply = await TokenClient.PostAsync(outlook["TokenEndpoint"], new FormUrlEncodedContent(form));
            // The body is parsed whatever the status, so an error reply's error_description
            // reaches the caller. A body that is not JSON throws, and the try blocks of every
            // calling public method turn that into a 500.
            var body = JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement;
            // Ok requires both a success status and an access_token property; the parsed body is
            // returned in either case.
            return (reply.IsSuccessStatusCode && body.TryGetProperty("access_token", out _), body);
        }

        /// <summary>
        /// Returns null when the body is not an object or lacks the field. A default JsonElement,
        /// as passed when a refresh is skipped, has kind Undefined and also gives null.
        /// </summary>
        private static string? TokenField(JsonElement body, string name) =>
            body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) ? value.GetString() : null;

        // The account's access token for Graph (Data), refreshed through the token endpoint when it has expired.
        private async Task<dynamic> CheckEmailAccount(Guid accountId)
        {
            var response = new ResponseType();
            var userId = _jwtToken.ExtractUserId();
            var parentId = await new obnora.Utils.Helper.ExtractParentId(_context).GetParentIdAsync(userId);
            // The account is visible if the caller owns it, or if it is shared and is either owned
            // by the caller's parent user or linked to a team that the caller belongs to. EF Core
            // translates the nested Any calls into SQL.
            var account = await _context.Emails.FirstOrDefaultAsync(query => query.Id == accountId && (query.UserId == userId
                || (query.AccessType == EmailAccessType.Shared && (query.UserId == parentId || query.EmailTeams!.Any(et => _context.UserTeams.Any(ut => ut.TeamId == et.TeamId && ut.UserId == userId))))));
            // An account owned by someone the caller cannot reach gives the same 404 as one that
            // does not exist.
            if (account == null)
            {
                response.StatusCode = 404;
                response.Message = "No such email account found!";
                return response;
            }
            // A disconnected account is rejected before its token is examined.
            if (!account.IsConnected || string.IsNullOrEmpty(account.AccessToken))
            {
                response.StatusCode = 401;
                response.Message = "The email account is disconnected! Please reconnect it from the email accounts tab.";
                return response;
            }

            var handler = new JsonWebTokenHandler();
            // Only tokens readable as JWTs are checked for expiry; any other token is returned
            // unchanged. The one-minute margin also refreshes a token that would expire during the
            // Graph call: one valid until 10:00:30, checked at 10:00:00, is refreshed because
            // 10:00:30 <= 10:01:00.
            if (handler.CanReadToken(account.AccessToken) && handler.ReadJsonWebToken(account.AccessToken).ValidTo <= DateTime.UtcNow.AddMinutes(1))
            {
                // Without a stored refresh token no request is made, and ok is false, which leads
                // to the 401 below.
                var (ok, token) = string.IsNullOrEmpty(account.RefreshToken) ? (false, default)
                    : await RequestTokenAsync(new() { ["grant_type"] = "refresh_token", ["refresh_token"] = account.RefreshToken });
                if (!ok)
                {
                    response.StatusCode = 401;
                    response.Message = "The access token has expired! Please reconnect the email account.";
                    return response;
                }
                account.AccessToken = TokenField(token, "access_token");
                // A refresh reply may omit refresh_token, so the stored one is kept in that case.
                account.RefreshToken = TokenField(token, "refresh_token") ?? account.RefreshToken;
                // Saved so that later calls reuse the new token instead of refreshing again.
                await _context.SaveChangesAsync();
            }

            response.StatusCode = 200;
            response.Message = "Email account is connected!";
            // Data holds the bare token string, which callers read dynamically and pass to
            // SimpleTokenCredential.
            response.Data = account.AccessToken;
            return response;
        }

        public async Task<ResponseType> GenerateAccessTokenAsync(GenerateAccessTokenDto generateAccessTokenDto)
        {
            var response = new ResponseType();
            try
            {
                // Completes sign-in by trading the authorization code for tokens; a failed
                // exchange stops here with 400.
                var (ok, token) = await RequestTokenAsync(new() { ["grant_type"] = "authorization_code", ["code"] = generateAccessTokenDto.AuthorizationCode });
                if (!ok)
                {
                    response.StatusCode = 400;
                    response.Message = TokenField(token, "error_description") ?? "Invalid authorization code!";
                    return response;
                }

                var accessToken = TokenField(token, "access_token");
                // This client asks only for User.Read, which is enough to read the signed-in
                // profile and learn the mailbox address.
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(new SimpleTokenCredential(accessToken!), new[] { "User.Read" }), Settings.GraphBaseUrl);
                var me = await graphClient.Me.GetAsync();
                // Falls back to the user principal name when Mail is null, and to an empty string
                // when both are missing.
                var address = me?.Mail ?? me?.UserPrincipalName ?? "";

                var userId = _jwtToken.ExtractUserId();
                // Matching on address and caller means a repeated sign-in with the same mailbox
                // updates the existing row instead of adding a duplicate, while another user who
                // connects that mailbox gets a separate row.
                var account = await _context.Emails.FirstOrDefaultAsync(query => query.UserEmail == address && query.UserId == userId);
                if (account == null)
                {
                    // New accounts start out personal, with "outlook" as the provider.
                    account = new Email { UserEmail = address, UserId = userId, CreatedById = userId, EmailServiceProvider = "outlook", AccessType = EmailAccessType.Personal };
                    _context.Emails.Add(account);
                }
                account.AccessToken = accessToken;
                // Unlike the refresh path, this overwrites the stored refresh token even when the
                // reply has none.
                account.RefreshToken = TokenField(token, "refresh_token");
                // CheckEmailAccount accepts the account only while this flag is true.
                account.IsConnected = true;
                await _context.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Access token generated successfully!";
                response.Data = account;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Matches only rows owned by the caller, so the configure, disconnect and reconnect paths
        /// ignore the shared-access rules that CheckEmailAccount applies.
        /// </summary>
        private Task<Email?> FindOwnAccountAsync(string emailAddress)
        {
            var userId = _jwtToken.ExtractUserId();
            return _context.Emails.FirstOrDefaultAsync(query => query.UserEmail == emailAddress && query.UserId == userId);
        }

        public async Task<ResponseType> ConfigureEmailAsync(ConfigureEmailDto configureEmailDto)
        {
            var response = new ResponseType();
            try
            {
                var account = await FindOwnAccountAsync(configureEmailDto.EmailAddress);
                if (account == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such email account found! Please sign in with the account first.";
                    return response;
                }
                // A PipelineId that does not parse as a GUID is treated like an unknown id and
                // gives the same 404.
                var pipeline = Guid.TryParse(configureEmailDto.PipelineId, out var pipelineId) ? await _context.Pipelines.FindAsync(pipelineId) : null;
                if (pipeline == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such pipeline found!";
                    return response;
                }
                // The link is written on both sides: the account points at the pipeline, and the
                // pipeline copies the account's id, address and provider. One SaveChangesAsync
                // stores both.
                account.PipelineId = pipeline.Id;
                pipeline.LinkedAccountId = account.Id;
                pipeline.LinkedEmailAddress = account.UserEmail;
                pipeline.LinkedProvider = account.EmailServiceProvider;
                await _context.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Email has been configured successfully!";
                response.Data = account;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        public async Task<ResponseType> UpdateEmailConfigurationAsync(UpdateEmailConfigurationDto updateEmailConfiguration)
        {
            var response = new ResponseType();
            try
            {
                var userId = _jwtToken.ExtractUserId();
                // Only the owner can change an account's configuration; users with shared access
                // get 404.
                var account = await _context.Emails.FirstOrDefaultAsync(query => query.Id == updateEmailConfiguration.AccountId && query.UserId == userId);
                if (account == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such email account found!";
                    return response;
                }
                // A null DTO field keeps the stored value, so this method cannot set PipelineId
                // back to null.
                account.AccessType = updateEmailConfiguration.AccessType ?? account.AccessType;
                account.IsReadReceipt = updateEmailConfiguration.IsReadReceipt ?? account.IsReadReceipt;
                account.IsDeliveryReceipt = updateEmailConfiguration.IsDeliveryReceipt ?? account.IsDeliveryReceipt;
                account.PipelineId = updateEmailConfiguration.PipelineId ?? account.PipelineId;
                // UpdatedAt is stamped even when every field in the DTO is null.
                account.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Email configuration has been updated successfully!";
                response.Data = account;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Shared by disconnect and reconnect. Both act only on the caller's own account, found by
        /// address.
        /// </summary>
        private async Task<ResponseType> SetConnectedAsync(string emailAddress, bool connected, string? accessToken, string message)
        {
            var response = new ResponseType();
            try
            {
                var account = await FindOwnAccountAsync(emailAddress);
                if (account == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such email account found!";
                    return response;
                }
                account.IsConnected = connected;
                // A null token keeps the stored one, so a disconnected account still holds its
                // token; CheckEmailAccount refuses it because of IsConnected.
                account.AccessToken = accessToken ?? account.AccessToken;
                await _context.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = message;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        public Task<ResponseType> DisconnectEmailAsync(DisconnectEmailDto disconnectEmailDto) =>
            SetConnectedAsync(disconnectEmailDto.EmailAddress, false, null, "Email has been disconnected successfully!");

        /// <summary>
        /// Reconnecting stores the supplied access token when it is not null and marks the account
        /// connected.
        /// </summary>
        public Task<ResponseType> ReconnectEmailAsync(ReconnectEmailDto reconnectEmailDto) =>
            SetConnectedAsync(reconnectEmailDto.EmailAddress, true, reconnectEmailDto.AccessToken, "Email has been reconnected successfully!");

        private static List<Recipient> Recipients(string? addresses) =>
            (addresses ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(address => new Recipient { EmailAddress = new EmailAddress { Address = address } }).ToList();

        /// <summary>
        /// Maps a Graph message to the list DTO; a null Importance becomes an empty string through
        /// Nullable ToString.
        /// </summary>
        private static ListMessageResponse DraftResponse(Message result) => new()
        {
            Id = result.Id,
            IsRead = result.IsRead,
            IsDraft = result.IsDraft,
            ConversationId = result.ConversationId,
            Importance = result.Importance.ToString(),
            CreatedDateTime = result.CreatedDateTime,
            From = result.From?.EmailAddress,
            ToRecipients = result.ToRecipients,
            Subject = result.Subject,
            BodyContent = result.Body?.Content
        };

        public async Task<ResponseType> CreateDraftMessageAsync(CreateDraftMessageDto createDraftMessageDto)
        {
            var response = new ResponseType();
            try
            {
                // The check result is dynamic, so StatusCode, Message and Data are resolved at run
                // time.
                dynamic account = await CheckEmailAccount(createDraftMessageDto.AccountId);
                if (account.StatusCode != 200)
                {
                    response.StatusCode = account.StatusCode;
                    response.Message = account.Message;
                    return response;
                }
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(new SimpleTokenCredential(account.Data), new[] { "Mail.ReadWrite" }), Settings.GraphBaseUrl);
                // Posting to the mailbox's messages collection without sending it creates a draft;
                // the body is sent as HTML.
                Message result = await graphClient.Me.Messages.PostAsync(new Message
                {
                    Subject = createDraftMessageDto.Subject,
                    Importance = createDraftMessageDto.Importance,
                    Body = new ItemBody { ContentType = BodyType.Html, Content = createDraftMessageDto.BodyContent },
                    ToRecipients = Recipients(createDraftMessageDto.ToRecipientAddress)
                });

                // A link row is written only when both the attachment id and the type are given. A
                // type other than deal, organization or contact still saves a row, carrying only
                // the message and account ids.
                if (createDraftMessageDto.AttachmentId.HasValue && !string.IsNullOrEmpty(createDraftMessageDto.AttachmentType))
                {
                    var link = new EmailMessage { MessageId = result.Id, EmailId = createDraftMessageDto.AccountId };
                    // Lower-cased so that, for example, "Deal" matches the case below.
                    switch (createDraftMessageDto.AttachmentType.ToLower())
                    {
                        case "deal": link.DealId = createDraftMessageDto.AttachmentId; break;
                        case "organization": link.OrganizationId = createDraftMessageDto.AttachmentId; break;
                        case "contact": link.ContactId = createDraftMessageDto.AttachmentId; break;
                    }
                    _context.EmailMessages.Add(link);
                    // Saved after the Graph call, so a failure here leaves the draft in the
                    // mailbox without a link row and returns 500.
                    await _context.SaveChangesAsync();
                }

                response.StatusCode = 200;
                response.Message = "A draft message has been created!";
                response.Data = DraftResponse(result);
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        public async Task<ResponseType> UpdateMessageAsync(UpdateMessageDto updateMessageDto)
        {
            var response = new ResponseType();
            try
            {
                dynamic account = await CheckEmailAccount(updateMessageDto.AccountId);
                if (account.StatusCode != 200)
                {
                    response.StatusCode = account.StatusCode;
                    response.Message = account.Message;
                    return response;
                }
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(new SimpleTokenCredential(account.Data), new[] { "Mail.ReadWrite" }), Settings.GraphBaseUrl);
                // Subject and Importance are always set on the patch. Body and recipients are
                // added only when given, and an empty recipient string sends an empty list.
                var changes = new Message { Subject = updateMessageDto.Subject, Importance = updateMessageDto.Importance };
                if (updateMessageDto.BodyContent != null)
                    changes.Body = new ItemBody { ContentType = BodyType.Html, Content = updateMessageDto.BodyContent };
                if (updateMessageDto.ToRecipientAddress != null)
                    changes.ToRecipients = Recipients(updateMessageDto.ToRecipientAddress);
                // Patches the message by id; the returned message is mapped the same way as a new
                // draft.
                Message result = await graphClient.Me.Messages[updateMessageDto.Id].PatchAsync(changes);

                response.StatusCode = 200;
                response.Message = "The message has been updated successfully!";
                response.Data = DraftResponse(result);
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        // Flag and report toggle a named property of each message, as pin and block do.
        private async Task<ResponseType> ToggleMessagePropertyAsync(MessageIdsDto dto, string propertyId, string on, string off, string message)
        {
            var response = new ResponseType();
            try
            {
                dynamic account = await CheckEmailAccount(dto.AccountId);
                if (account.StatusCode != 200)
                {
                    response.StatusCode = account.StatusCode;
                    response.Message = account.Message;
                    return response;
                }
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(new SimpleTokenCredential(account.Data), new[] { "Mail.ReadWrite" }), Settings.GraphBaseUrl);
                // Each id costs one GET and one PATCH, in order. An exception on any id ends the
                // loop with 500, and ids already patched stay changed.
                foreach (var id in dto.Ids)
                {
                    // The filtered expand loads only the one extended property named by
                    // propertyId.
                    var current = await graphClient.Me.Messages[id].GetAsync(config =>
                        config.QueryParameters.Expand = new[] { $"singleValueExtendedProperties($filter=id eq '{propertyId}')" });
                    // If the stored value equals on, off is written; otherwise on is written,
                    // including when the property is absent. For flags, "flagged" becomes
                    // "unflagged", and a message without the property becomes "flagged".
                    var value = current?.SingleValueExtendedProperties?.FirstOrDefault()?.Value == on ? off : on;
                    var changes = new Message
                    {
                        SingleValueExtendedProperties = [new SingleValueLegacyExtendedProperty { Id = propertyId, Value = value }]
                    };
                    // Only the flag property also sets the message's standard follow-up flag so
                    // that it matches; the report toggle changes the extended property alone.
                    if (propertyId.EndsWith("isFlagged"))
                        changes.Flag = new FollowupFlag { FlagStatus = value == on ? FollowupFlagStatus.Flagged : FollowupFlagStatus.NotFlagged };
                    await graphClient.Me.Messages[id].PatchAsync(changes);
                }

                response.StatusCode = 200;
                response.Message = message;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Toggles the isFlagged property between "flagged" and "unflagged" for each id.
        /// </summary>
        public Task<ResponseType> FlagMessagesAsync(FlagMessageDto flagMessageDto) =>
            ToggleMessagePropertyAsync(flagMessageDto, "String {df18bdfc-c65f-4996-8038-3e641aa8b695} Name isFlagged", "flagged", "unflagged",
                "The message(s) flag status has been updated successfully!");

        /// <summary>
        /// Toggles the IsReported property between "reported" and "unreported" for each id.
        /// </summary>
        public Task<ResponseType> ReportMessagesAsync(ReportMessageDto reportMessageDto) =>
            ToggleMessagePropertyAsync(reportMessageDto, "String {05b6e2a9-f000-48d9-bed9-9792093ac8b5} Name IsReported", "reported", "unreported",
                "The message(s) report status has been updated successfully!");

        // Open/closed is kept per message in ClosedMessages, which the message lists read.
        public Task<ResponseType> OpenCloseMessagesAsync(OpenCloseMessageDto openCloseMessageDto) =>
            _emailConfiguration.OpenCloseMessage(openCloseMessageDto);
    }
}
