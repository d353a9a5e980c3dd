/*
 * Produces contact analytics for the signed-in user: how many contacts fall in a date window, how
 * many are active or inactive, and how many deals each contact has. Each public method works out
 * the window from a preset filter or from explicit start and end dates, then hands it to a private
 * query method. Explicit dates win over the preset. The query methods read the user id and
 * timezone from the token, resolve the parent account and the visibility level, and move the
 * window to UTC. They then restrict rows to the parent's contacts, the user's teams, or the user's
 * own assignments. Results come back in a ResponseType with status 200, or 500 if an exception was
 * caught.
 */
using obnora.Configurations;
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.DTO.Analytics.ModuleAnalytics.Contact;
using obnora.Utils.Enums;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Enums.RoleEnums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Analytics.ModuleAnalytics
{
    public class ContactAnalyticsRepo : IContactAnalyticsRepo
    {
        /// <summary>
        /// Queried directly and also handed to the ExtractParentId and GetVisibilityLevel helpers,
        /// so every lookup in one request shares this context.
        /// </summary>
        private readonly DatabaseContext _context;
        private readonly IJwtToken _jwt;
        private readonly ITimezoneHelper _timezoneHelper;
        private readonly IAnalyticsSharedRepo _analyticsSharedRepo;

        public ContactAnalyticsRepo(DatabaseContext _context, IJwtToken _jwt, ITimezoneHelper _timezoneHelper, IAnalyticsSharedRepo _analyticsSharedRepo)
        {
            this._context = _context;
            this._jwt = _jwt;
            this._timezoneHelper = _timezoneHelper;
            this._analyticsSharedRepo = _analyticsSharedRepo;
        }
        /// <summary>
        /// Returns total, active and inactive contact counts for the resolved window.
        /// </summary>
        public async Task<ResponseType> GetContactCounts(ModuleAnalyticsFilter dto)
        {
            try
            {
                string currency = _jwt.ExtractCurrency();
                // If neither FilterBy nor both explicit dates are given, both bounds stay at
                // MinValue. The window then collapses to the first day of the calendar before
                // timezone conversion.
                DateTime startDate = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;
                DateTime previousStartDate = DateTime.MinValue;
                DateTime previousEndDate = DateTime.MinValue;

                if (dto.FilterBy != null)
                {
                    (startDate, endDate, previousStartDate, previousEndDate) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                }

                // Both dates must be present. If only one is supplied it is ignored, and the
                // preset window, if any, stays in force.
                if (dto.StartDate.HasValue && dto.EndDate.HasValue)
                {
                    // Building a new DateTime keeps only the calendar day and gives Unspecified
                    // kind, whatever kind the input had.
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    // Makes the end inclusive of its whole day. An end date at 14:00 becomes
                    // 23:59:59.9999999 of that same day.
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                    (previousStartDate, previousEndDate) = _analyticsSharedRepo.GetPreviousPeriod(startDate, endDate);
                }

                //Contact On Current Period
                ContactCountDto current_ContactCount = await ContactsCount(startDate, endDate);

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = new
                    {
                        totalContacts = current_ContactCount.TotalContacs,
                        activeContacts = current_ContactCount.ActiveContacts,
                        inActiveContacts = current_ContactCount.InActiveContacts,
                    }
                };
            }
            catch (Exception ex)
            {
                // Reports the immediate inner exception's message when one exists, otherwise the
                // outer message.
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }

        }
        /// <summary>
        /// Loads the visible contacts touched in the window into memory and counts them by their
        /// IsActive flag.
        /// </summary>
        private async Task<ContactCountDto> ContactsCount(DateTime startDate, DateTime endDate)
        {
            var userTimezone = _jwt.ExtractTimezone();
            var authUserId = _jwt.ExtractUserId();
            var extractParentId = new ExtractParentId(_context);
            var parentId = await extractParentId.GetParentIdAsync(authUserId);
            // Visibility is looked up for the "Module Based Analytics" feature specifically. It
            // selects which of the three queries below runs.
            VisibilityLevel visibilityLevel = await new GetVisibilityLevel(_context).GetVisibilityAsync(authUserId, "Module Based Analytics");

            // Both bounds are taken as days in the user's timezone and converted to UTC.
            // Truncating with Date here undoes any time part.
            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            // Re-expanding to end of day is idempotent. An end already at 23:59:59.9999999 maps to
            // the same instant.
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            var contactsQuery = new List<Models.Contact>();

            // The account owner, whose parent id is its own id, or a user with All visibility sees
            // every contact owned by the parent account. A contact counts if it was created or
            // updated within the window, so an old contact edited in the window is included.
            if (parentId == authUserId || visibilityLevel == VisibilityLevel.All)
            {
                var contacts = await _context.Contacts
                    .Where(c => c.UserId == parentId &&
                        ((c.CreatedAt >= startDate && c.CreatedAt <= endDate) ||
                         (c.UpdatedAt >= startDate && c.UpdatedAt <= endDate)))
                    .ToListAsync();

                contactsQuery = contacts;
            }
            else
            {
                // Team visibility includes any contact linked to at least one team the user
                // belongs to. A user with no teams gets an empty id list and therefore no
                // contacts.
                if (visibilityLevel == VisibilityLevel.Team)
                {
                    var userTeamIds = await _context.UserTeams
                        .Where(ut => ut.UserId == authUserId)
                        .Select(ut => ut.TeamId)
                        .ToListAsync();

                    var contacts = await _context.Contacts
                        .Include(c => c.ContactTeams)
                        .Where(c => c.ContactTeams.Any(ct => userTeamIds.Contains(ct.TeamId)) &&
                            ((c.CreatedAt >= startDate && c.CreatedAt <= endDate) ||
                             (c.UpdatedAt >= startDate && c.UpdatedAt <= endDate)))
                        .ToListAsync();

                    contactsQuery = contacts;
                }
                else
                {
                    // Every level other than All and Team falls here and sees only contacts
                    // assigned directly to the user.
                    var contacts = await _context.Contacts
                        .Include(c => c.ContactUsers)
                        .Where(c => c.ContactUsers.Any(cu => cu.UserId == authUserId) &&
                            ((c.CreatedAt >= startDate && c.CreatedAt <= endDate) ||
                             (c.UpdatedAt >= startDate && c.UpdatedAt <= endDate)))
                        .ToListAsync();

                    contactsQuery = contacts;
                }
            }

            // Returns the same zeros that counting an empty list would produce.
            if (!contactsQuery.Any())
            {
                return new ContactCountDto
                {
                    TotalContacs = 0,
                    ActiveContacts = 0,
                    InActiveContacts = 0
                };
            }

            // Active and inactive counts always sum to the total, because each contact's IsActive
            // is either true or false.
            return new ContactCountDto
            {
                TotalContacs = contactsQuery.Count(),
                ActiveContacts = contactsQuery.Count(x => x.IsActive),
                InActiveContacts = contactsQuery.Count(x => !x.IsActive),
            };
        }
        /// <summary>
        /// Returns, for each visible contact, the number of distinct deals linked to it, along with
        /// a bare list of those numbers.
        /// </summary>
        public async Task<ResponseType> GetContactsAnalysis(ModuleAnalyticsFilter dto)
        {
            try
            {
                string currency = _jwt.ExtractCurrency();
                DateTime startDate = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;
                DateTime previousStartDate = DateTime.MinValue;
                DateTime previousEndDate = DateTime.MinValue;

                if (dto.FilterBy != null)
                {
                    (startDate, endDate, previousStartDate, previousEndDate) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                }

                if (dto.StartDate.HasValue && dto.EndDate.HasValue)
                {
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                    (previousStartDate, previousEndDate) = _analyticsSharedRepo.GetPreviousPeriod(startDate, endDate);
                }

                (List<ContactAnalysisDto> contactAnalysisDtos, List<int> dealsCounts) = await ContactsAnalysis(startDate, endDate);

                // dealsCounts is parallel to analysis. Index i of dealsCounts equals
                // analysis[i].Deals.
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = new
                    {
                        dealsCounts = dealsCounts,
                        analysis = contactAnalysisDtos
                    }
                };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }
        /// <summary>
        /// Starts from contact-deal links rather than contacts, so a contact with no linked deal
        /// never appears in the result. Grouping then happens in memory after the filtered rows are
        /// loaded.
        /// </summary>
        private async Task<(List<ContactAnalysisDto>, List<int>)> ContactsAnalysis(DateTime startDate, DateTime endDate)
        {
            var userTimezone = _jwt.ExtractTimezone();
            var authUserId = _jwt.ExtractUserId();
            var extractParentId = new ExtractParentId(_context);
            var parentId = await extractParentId.GetParentIdAsync(authUserId);
            VisibilityLevel visibilityLevel = await new GetVisibilityLevel(_context).GetVisibilityAsync(authUserId, "Module Based Analytics");

            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            var response = new List<ContactAnalysisDto>();

            // Start a query on the ContactDeals table.
            var dealsQuery = _context.ContactDeals
                .AsNoTracking()
                    .Include(cd => cd.Contact)
                        .ThenInclude(cd => cd.ContactTeams)
                    .Include(cd => cd.Contact)
                        .ThenInclude(c => c.ContactUsers)
                    .Include(cd => cd.Deal)
                .AsQueryable();

            // Filter by date using the creation or update timestamp of the associated Contact or Deal.
            dealsQuery = dealsQuery.Where(cd =>
                ((cd.Contact.CreatedAt >= startDate && cd.Contact.CreatedAt <= endDate) ||
                 (cd.Contact.UpdatedAt >= startDate && cd.Contact.UpdatedAt <= endDate))
                 || ((cd.Deal.CreatedAt >= startDate && cd.Deal.CreatedAt <= endDate) ||
                 (cd.Deal.UpdatedAt >= startDate && cd.Deal.UpdatedAt <= endDate)));

            // The date filter above keeps a link if either its contact or its deal was created or
            // updated in the window. Visibility then narrows by owner, team or direct assignment,
            // mirroring the contact-count rules.
            if (parentId == authUserId || visibilityLevel == VisibilityLevel.All)
            {
                // Full visibility: contacts owned by the parent account.
                dealsQuery = dealsQuery.Where(cd => cd.Contact.UserId == parentId);
            }
            else if (visibilityLevel == VisibilityLevel.Team)
            {
                // Team ids are loaded first so the filter below compares against a fixed list
                // inside the query.
                var userTeamIds = await _context.UserTeams
                    .Where(ut => ut.UserId == authUserId)
                    .Select(ut => ut.TeamId)
                    .ToListAsync();
                // Team-based visibility.
                dealsQuery = dealsQuery.Where(cd => cd.Contact.ContactTeams.Any(ct => userTeamIds.Contains(ct.TeamId)));
            }
            else if (visibilityLevel == VisibilityLevel.Self)
            {
                // Self-visibility.
                dealsQuery = dealsQuery.Where(cd => cd.Contact.ContactUsers.Any(cu => cu.UserId == authUserId));
            }

            // Projection that flattens the join.
            var flatProjection = await dealsQuery
                .Select(cd => new
                {
                    cd.ContactId,
                    cd.Contact.FirstName,
                    cd.Contact.LastName,
                    Deal = cd.Deal
                })
                .ToListAsync();

            // Groups rows per contact. Repeated Deal values within a group are removed before
            // counting. The name concatenates the first and last names with a space; a null part
            // becomes empty, so first name "Ana" with a null last name yields "Ana ".
            response = flatProjection
                .GroupBy(cd => new { cd.ContactId, cd.FirstName, cd.LastName })
                .Select(g => new ContactAnalysisDto
                {
                    Name = g.Key.FirstName + " " + g.Key.LastName,
                    Deals = g
                            .Select(x => x.Deal)
                            .Distinct()
                            .Count()
                })
                .ToList();

            // Extracts the per-contact deal counts in the same order as the response list.
            var count = response.Select(c => c.Deals).ToList();
            return (response, count);
        }
    }
}
