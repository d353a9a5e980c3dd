/*
 * Serves email-account, contact-suggestion and label lookups, each scoped to the signed-in user
 * and that user's parent account. Every method reads the user id from the JWT, resolves the parent
 * account, and where visibility applies, asks GetVisibilityLevel for the module's level to choose
 * among an owner/All query, a team query and a personal query. Results come back as a
 * ResponseType: 200 with data, 404 when nothing matches, or 500 with the exception message. The
 * database context and the token reader injected through the constructor are the only shared
 * state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using obnora.Configurations;
using obnora.DTO.Emails.Custom;
using obnora.Models;
using obnora.Responses.emails;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Emails
{
    public partial class EmailConfigurationService : IEmailConfigurationService
    {
        /// <summary>
        /// This context is shared by all methods and by the helper objects built on it for each
        /// call.
        /// </summary>
        private readonly DatabaseContext _context;

        private readonly IJwtToken _jwt;

        public EmailConfigurationService(DatabaseContext _context, IJwtToken jwt)
        {
            this._context = _context;
            _jwt = jwt;
        }

        public async Task<ResponseType> FetchConfiguredEmailAsync()
        {
            var response = new ResponseType();
            try
            {
                // The id claim is stringified and parsed again, so a token without a valid GUID
                // throws here and the method returns 500.
                var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString());

                // The parent id marks the top-level account; a user whose own id equals it is
                // treated as the owner.
                ExtractParentId obj = new(_context);
                Guid parentId = await obj.GetParentIdAsync(authUserId);

                GetVisibilityLevel visibilityObj = new(_context);
                // Visibility is looked up for the "Accounts" module, and that module's setting
                // decides which of the three queries runs below.
                RoleEnums.VisibilityLevel visibility = await visibilityObj.GetVisibilityAsync(authUserId, "Accounts");

                List<Email> accountEmails = new();

                // Owners and All-visibility users see their own accounts plus the parent's Shared
                // accounts. Only this branch loads Labels, so the shape of the returned data
                // depends on the branch taken.
                if (authUserId == parentId || visibility == RoleEnums.VisibilityLevel.All)
                {
                    accountEmails = await _context.Emails
                    .AsNoTracking()
                    .Where(x => x.UserId == authUserId ||
                        (x.UserId == parentId && x.AccessType == Utils.Enums.EmailAccessType.Shared)
                    )
                    .Include(x => x.Labels)
                    .ToListAsync();
                }
                else if (visibility == RoleEnums.VisibilityLevel.Team)
                {
                    // Get the teams of the user
                    var userTeamIds = await _context.UserTeams
                        .Where(x => x.UserId == authUserId)
                        .Select(x => x.TeamId)
                        .ToListAsync();

                    // Fetch the emails shared with the user's teams and the user's personal ones
                    accountEmails = await _context.Emails
                        .AsNoTracking()
                        .Include(x => x.EmailTeams)
                        .Where(x =>
                            (x.EmailTeams.Any(et => userTeamIds.Contains(et.TeamId)) && x.AccessType == EmailAccessType.Shared)
                            || (x.UserId == authUserId && x.AccessType == EmailAccessType.Personal)
                        )
                        .ToListAsync();
                }
                else
                {
                    // The lowest scope returns only the caller's own Personal accounts, with no
                    // related collections loaded.
                    accountEmails = await _context.Emails
                    .AsNoTracking()
                    .Where(x => x.UserId == authUserId && x.AccessType == Utils.Enums.EmailAccessType.Personal)
                    .ToListAsync();
                }

                // An empty result is reported as 404 instead of 200 with an empty list, so callers
                // must treat 404 as "none configured".
                if (!accountEmails.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "No email configured yet!";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Email configurations fetched successfully!";
                response.Data = accountEmails;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        public async Task<ResponseType> HasAnyActiveAccountAsync(Guid pipelineId, Guid dealId)
        {
            var response = new ResponseType();
            try
            {
                var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString());
                ExtractParentId obj = new(_context);
                Guid parentId = await obj.GetParentIdAsync(authUserId);

                // The first email row linked to the pipeline is taken, provided the pipeline
                // belongs to the parent account. Whether such a row exists alone decides between
                // 200 and 404.
                Email? account = await _context.Emails.Where(query => query.PipelineId == pipelineId && query.Pipeline!.UserId == parentId)
                    .FirstOrDefaultAsync();

                if (account == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No email account is linked with this ticket/pipeline!";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "The email account is currently active and is connected!";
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

        public async Task<ResponseType> LoadPipelineAccountDetailAsync(Guid pipelineId)
        {
            var response = new ResponseType();
            try
            {
                var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString());
                ExtractParentId obj = new(_context);
                Guid parentId = await obj.GetParentIdAsync(authUserId);

                // The Pipeline row itself is returned, not the email account, and only when it has
                // a LinkedAccountId and is owned by the parent account.
                Pipeline? account = await _context.Pipelines
                    .Where(query => query.Id == pipelineId && query.LinkedAccountId.HasValue && query.UserId == parentId)
                    .FirstOrDefaultAsync();

                if (account == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No email account configured yet!";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Configured email account fetched successfully!";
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

        public async Task<ResponseType> ContactSuggestionAsync()
        {
            var response = new ResponseType();
            try
            {
                var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString());
                ExtractParentId obj = new(_context);

                Guid parentId = await obj.GetParentIdAsync(authUserId);

                GetVisibilityLevel visibilityObj = new(_context);
                // Organizations and contacts are scoped by two separate visibility settings, so a
                // user can see one list at a wider level than the other.
                RoleEnums.VisibilityLevel visibility = await visibilityObj.GetVisibilityAsync(authUserId, "Organizations");
                RoleEnums.VisibilityLevel contactVisibility = await visibilityObj.GetVisibilityAsync(authUserId, "Contacts");

                List<ContactSuggestionResponse> organizations = [];

                if (parentId == authUserId || visibility == RoleEnums.VisibilityLevel.All)
                {
                    organizations = await _context.Organizations.AsNoTracking()
                       .Where(o => o.UserId == parentId)
                       .OrderByDescending(c => c.CreatedAt)
                       .Select(query => new ContactSuggestionResponse
                       {
                           Id = query.Id,
                           Name = query.Name,
                           Email = query.Email,

                       })
                    .ToListAsync();
                }
                else if (visibility == RoleEnums.VisibilityLevel.Team)
                {
                    var TeamIds = await _context.UserTeams
                        .Where(x => x.UserId == authUserId)
                        .Select(x => x.TeamId)
                        .ToListAsync();

                    // At team level, organizations also match on CreatedById, while the contact
                    // query for the same level below does not.
                    organizations = await _context.Organizations.AsNoTracking()
                   .Where(o =>
                       o.OrganizationTeams.Any(ot => TeamIds.Contains(ot.TeamId)) ||
                       o.OrganizationUsers.Any(ou => ou.UserId == authUserId) ||
                       o.CreatedById == authUserId
                   )
                   .OrderByDescending(c => c.CreatedAt)
                   .Select(query => new ContactSuggestionResponse
                   {
                       Id = query.Id,
                       Name = query.Name,
                       Email = query.Email,
                   })
                   .ToListAsync();
                }
                else
                {
                    organizations = await _context.Organizations.AsNoTracking()
                        .Where(o => o.OrganizationUsers.Any(ou => ou.UserId == authUserId) || o.CreatedById == authUserId)
                        .OrderByDescending(c => c.CreatedAt)
                        .Select(query => new ContactSuggestionResponse
                        {
                            Id = query.Id,
                            Name = query.Name,
                            Email = query.Email,
                        })
                        .ToListAsync();
                }

                List<ContactSuggestionResponse> contacts = new();

                if (parentId == authUserId || contactVisibility == RoleEnums.VisibilityLevel.All)
                {
                    // Owners and All-visibility users receive every contact under the parent
                    // account, newest first; Name holds only the first name.
                    contacts = await _context.Contacts.AsNoTracking()
                        .Where(c => c.UserId == parentId).
                        OrderByDescending(c => c.CreatedAt)
                        .Select(query => new ContactSuggestionResponse
                        {
                            Id = query.Id,
                            Name = query.FirstName,
                            Email = query.Email
                        })
                        .ToListAsync();
                }
                else if (contactVisibility == RoleEnums.VisibilityLevel.Team)
                {
                    var TeamIds = await _context.UserTeams
                        .Where(x => x.UserId == authUserId)
                        .Select(x => x.TeamId)
                        .ToListAsync();

                    contacts = await _context.Contacts.AsNoTracking()
                        .Where(c => c.ContactTeams.Any(ct => TeamIds.Contains(ct.TeamId))
                        || (c.ContactUsers.Any(cu => cu.UserId == authUserId)))
                        .OrderByDescending(c => c.CreatedAt)
                        .Select(query => new ContactSuggestionResponse
                        {
                            Id = query.Id,
                            Name = query.FirstName,
                            Email = query.Email
                        })
                        .ToListAsync();
                }
                else
                {
                    // The lowest contact scope matches only contacts where the caller appears in
                    // ContactUsers.
                    contacts = await _context.Contacts.AsNoTracking()
                        .Where(c => c.ContactUsers.Any(cu => cu.UserId == authUserId))
                        .OrderByDescending(c => c.CreatedAt)
                        .Select(query => new ContactSuggestionResponse
                        {
                            Id = query.Id,
                            Name = query.FirstName,
                            Email = query.Email
                        })
                        .ToListAsync();
                }

                // 404 is returned only when both lists are empty; a single non-empty list is
                // enough for 200.
                if (!organizations.Any() && !contacts.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "No such contacts found!";
                    return response;
                }

                // Contacts come first and organizations follow; each keeps its own newest-first
                // order, and the combined list is not re-sorted. Entries carry no field saying
                // which table they came from.
                List<ContactSuggestionResponse> combined = contacts.Concat(organizations).ToList();
                response.StatusCode = 200;
                response.Message = "Contacts fetched successfully!";
                response.Data = combined;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        public async Task<ResponseType> CreateLabelAsync(CreateLabelDto createLabelDto)
        {
            var response = new ResponseType();
            try
            {
                var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString());
                ExtractParentId obj = new(_context);
                Guid parentId = await obj.GetParentIdAsync(authUserId);

                // The account must belong to the caller or to the parent account; access type is
                // not checked here.
                Email? account = await _context.Emails.Where(query => query.Id == createLabelDto.AccountId && (query.UserId == authUserId || query.UserId == parentId)).FirstOrDefaultAsync();
                if (account == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such account found on the server!";
                    return response;
                }

                // A new label starts with all counters at zero and is attached to the verified
                // account.
                Label label = new Label
                {
                    ChildFolderCount = 0,
                    DisplayName = createLabelDto.FolderName,
                    Color = createLabelDto.Color,
                    TotalItemCount = 0,
                    UnreadItemCount = 0,
                    EmailId = account.Id
                };
                _context.Labels.Add(label);
                // The tracked label instance is returned after saving, so the response reflects
                // whatever values the save assigned.
                await _context.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Custom label created successfully!";
                response.Data = label;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }

        public async Task<ResponseType> FetchLabelsAsync(FetchLabelDto fetchLabelDto)
        {
            var response = new ResponseType();
            try
            {
                var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString());
                ExtractParentId obj = new(_context);
                Guid parentId = await obj.GetParentIdAsync(authUserId);

                // The subquery keeps only labels of an account owned by the caller or the parent,
                // so an unknown account, someone else's account and an account with no labels all
                // produce the same 404.
                List<Label> labels = await _context.Labels.Where(query => query.EmailId == fetchLabelDto.AccountId
                    && _context.Emails.Any(e => e.Id == query.EmailId && (e.UserId == authUserId || e.UserId == parentId))).ToListAsync();
                if (labels.Count == 0)
                {
                    response.StatusCode = 404;
                    response.Message = "No labels found on the server!";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Custom label fetched successfully!";
                response.Data = labels;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }
    }
}
