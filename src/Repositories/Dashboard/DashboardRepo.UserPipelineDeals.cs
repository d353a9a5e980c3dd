/*
 * Builds dashboard deal and pipeline views for one org role, scoped by the role's visibility level
 * (Self, Team or Global) and a date window. Both methods load the role and then read the
 * organization's timezone, plus display settings in the pipeline method, falling back to defaults
 * when they are not set. They then reach deals or pipelines through the user's own assignments and
 * through the teams the user belongs to. GetUserDealsData returns a flat list of deals, optionally
 * narrowed to won, open or lost boards. GetUserPipelines returns pipelines with nested child
 * pipelines and deals, with amounts and dates already formatted as strings. All dates shown are
 * converted through _timeZoneService into the organization's timezone.
 */
using Azure;
using obnora.Data;
using obnora.DTO.Dashboard;
using obnora.DTO.Emails;
using obnora.DTO.Emails.Dashboard;
using obnora.Models;
using obnora.Services.Dashboard;
using obnora.Services.Emails;
using obnora.Services.JwtTokenService;
using obnora.Utils.Enums;
using Google.Apis.Storage.v1.Data;
using HtmlAgilityPack;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.Graph;
using Microsoft.Graph.Me.Messages.Item.Forward;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.SendMail;
using Microsoft.Kiota.Abstractions;
using MimeKit.Text;
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using VisibilityLevel = obnora.Utils.Enums.RoleEnums.VisibilityLevel;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        /// <summary>
        /// Returns deals created or updated inside the window that the role may see. Self and Team
        /// roles see only deals linked to the user or their teams. Global roles see deals by
        /// pipeline membership, and super admins see every deal. DealStatus can then narrow the
        /// result to one board outcome.
        /// </summary>
        public async Task<List<DashboardDealDto>> GetUserDealsData(Guid userId, string DealStatus, DateTime startDate, DateTime endDate, bool isSuperAdmin)
        {
            // Stretches endDate to the last millisecond of its day so the inclusive upper bound
            // covers the whole end day; a midnight endDate becomes 23:59:59.999 of the same day.
            // If endDate already carries a time of day, the added hours push the bound into the
            // next day, so callers pass a bare date.
            var EndDate = endDate.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(999);

            // Loads the org role. Its OrganizationId and Role.VisibilityLevel drive every later
            // step, so userId must identify an existing role.
            var user = await _context.OrgRoles.Where(o => o.Id == userId).FirstOrDefaultAsync();

            // Organization timezone used for every date conversion in this method; falls back to
            // "ET" when the organization has none set.
            var userTimezone = await _context.Organizations
                     .Where(o => o.Id == user.OrganizationId)
                     .Select(o => o.Timezone)
                     .FirstOrDefaultAsync() ?? "ET";

            // Team ids of the role, used to reach deals assigned to a team rather than to the user
            // directly.
            var userTeams = await _context.TeamRoles
                .Where(t => t.OrgRoleId == userId)
                .Select(t => t.TeamId)
                .ToListAsync();

            // Deals on which the user is listed directly.
            var userDealIds = await _context.DealUsers
                       .Where(du => du.UserId == userId)
                       .Select(d => d.DealId)
                       .ToListAsync();

            // Deals assigned to any of the user's teams. If the user has no teams, the Contains
            // filter matches nothing and this list is empty.
            var teamDealIds = await _context.DealTeams
                .Where(dt => userTeams.Contains(dt.TeamId))
                .Select(dt => dt.DealId)
                .ToListAsync();

            // Union of direct and team deal ids with duplicates removed, so a deal assigned both
            // to the user and to one of their teams is matched once. Only the Self and Team
            // branches filter by this set.
            var allDealIds = userDealIds.Concat(teamDealIds).Distinct().ToList();

            // Self visibility is limited to deals in allDealIds, and assignees are reported as
            // user names.
            if (user.Role.VisibilityLevel == VisibilityLevel.Self)
            {
                // A deal qualifies when either its creation or its last update falls within
                // [startDate, EndDate]. Because && binds tighter than ||, each pair of bounds is
                // checked together; a deal created before the window but updated inside it is
                // included.
                var query = _context.Deals
                    .Include(d => d.Board)
                        .ThenInclude(p => p.Pipeline)
                    .Include(d => d.DealUsers)
                        .ThenInclude(dua => dua.User)
                            .ThenInclude(r => r.Role)
                     .Where(d =>
                     allDealIds.Contains(d.Id) &&
                     (
                     d.CreatedAt >= startDate && d.CreatedAt <= EndDate ||
                     d.UpdatedAt >= startDate && d.UpdatedAt <= EndDate
                 ));

                // Status is decided by board name: "wondeals" keeps the Won board, "opendeals"
                // keeps every board other than Won and Lost, and "lossdeals" keeps Lost. Any other
                // DealStatus value leaves the query unfiltered, so all boards are returned.
                if (DealStatus == "wondeals")
                {
                    query = query.Where(d => d.Board.Name == "Won");
                }
                else if (DealStatus == "opendeals")
                {
                    query = query.Where(d => d.Board.Name != "Won" && d.Board.Name != "Lost");

                }
                else if (DealStatus == "lossdeals")
                {
                    query = query.Where(d => d.Board.Name == "Lost");
                
                }

                // Runs the query; the DTO mapping below happens in memory on the loaded entities,
                // including the timezone conversions.
                var deals = await query.ToListAsync();

                // ClosingDate is converted only when the deal has one and otherwise gets the
                // default of the DTO's ClosingDate type. CreatedDate is always converted.
                // Assignees are the names of the users linked to the deal.
                return deals
                    .Select(d => new DashboardDealDto
                    {
                        DealId = d.Id,
                        DealName = d.Name,
                        Amount = d.Amount,
                        ClosingDate = d.ClosingDate.HasValue ? _timeZoneService.ConvertToLocalTime(d.ClosingDate.Value, userTimezone) : default,
                        CreatedDate = _timeZoneService.ConvertToLocalTime(d.CreatedAt, userTimezone),
                        PipelineName = d.Board.Pipeline.Name,
                        BoardName = d.Board.Name,
                        Assignees = d.DealUsers.Select(u => u.User.Name).ToList()
                    })
                    .ToList();
            }

            else if (user.Role.VisibilityLevel == VisibilityLevel.Team)
            {
                // Team visibility uses the same id set and date window as Self. It loads DealTeams
                // instead of DealUsers, because assignees here are reported as team names.
                var query = _context.Deals
                    .Include(d => d.Board)
                        .ThenInclude(p => p.Pipeline)
                    .Include(d => d.DealTeams)
                        .ThenInclude(dt => dt.Team)
                    .Where(d => (allDealIds.Contains(d.Id)) &&
                     (
                     d.CreatedAt >= startDate && d.CreatedAt <= EndDate ||
                     d.UpdatedAt >= startDate && d.UpdatedAt <= EndDate
                     ));
                // Same status mapping by board name as the Self branch.
                if (DealStatus == "wondeals")
                {
                    query = query.Where(d => d.Board.Name == "Won");
                }
                else if (DealStatus == "opendeals")
                {
                    query = query.Where(d => d.Board.Name != "Won" && d.Board.Name != "Lost");

                }
                else if (DealStatus == "lossdeals")
                {
                    query = query.Where(d => d.Board.Name == "Lost");

                }
                // Loads the filtered deals before mapping them in memory.
                var deals = await query.ToListAsync();

                // ClosingDate is read through .Value with no HasValue check here. Assignees lists
                // the names of the teams linked to the deal.
                return deals
                    .Select(d => new DashboardDealDto
                    {
                        DealId = d.Id,
                        DealName = d.Name,
                        Amount = d.Amount,
                        ClosingDate = _timeZoneService.ConvertToLocalTime(d.ClosingDate.Value, userTimezone),
                        CreatedDate = _timeZoneService.ConvertToLocalTime(d.CreatedAt, userTimezone),
                        PipelineName = d.Board.Pipeline.Name,
                        BoardName = d.Board.Name,
                        Assignees = d.DealTeams.Select(t => t.Team.Name).ToList()
                    })
                    .ToList();
            }

            else if (user.Role.VisibilityLevel == VisibilityLevel.Global)
            {
                // Global visibility starts from every deal in the date window, not from
                // allDealIds. Pipeline membership is applied below, and only for users who are not
                // super admins.
                var query = _context.Deals
                    .Include(d => d.Board)
                        .ThenInclude(p => p.Pipeline)
                    .Include(d => d.DealUsers)
                        .ThenInclude(du => du.User)
                            .ThenInclude(r => r.Role)
                    .Where(d =>
                     d.CreatedAt >= startDate && d.CreatedAt <= EndDate ||
                     d.UpdatedAt >= startDate && d.UpdatedAt <= EndDate
                );

                // Super admins skip this block, so for them only the date window and the status
                // filter apply.
                if (isSuperAdmin == false)
                {
                    // The role's team ids, re-read for the pipeline membership test.
                    var teamIds = await _context.TeamRoles
                                 .Where(tu => tu.OrgRoleId == userId)
                                 .Select(tu => tu.TeamId)
                                 .ToListAsync();

                    // Id of the organization's team named "Users". A deal whose pipeline lists
                    // this id is treated as visible to the current user.
                    var userTeamGuid = await _context.Teams
                        .Where(o => o.OrganizationId == user.OrganizationId && o.Name == "Users")
                        .Select(o => o.Id)
                        .FirstOrDefaultAsync();

                    if (teamIds != null)
                    {
                        // A deal stays when its board's pipeline lists the user in PipelineUsers,
                        // lists one of the user's teams in PipelineTeams, or lists the "Users"
                        // team id in either collection.
                        query = query.Where(
                            d => d.Board.Pipeline.PipelineUsers.Any(pt => pt.UserId == userId) ||
                                 d.Board.Pipeline.PipelineTeams.Any(pte => teamIds.Contains(pte.TeamId)) ||
                                 d.Board.Pipeline.PipelineTeams.Any(pte => pte.TeamId == userTeamGuid) ||
                                 d.Board.Pipeline.PipelineUsers.Any(pt => pt.UserId == userTeamGuid)
                        );
                    }
                    else
                    {
                        query = query.Where(
                            d => d.Board.Pipeline.PipelineUsers.Any(pt => pt.UserId == userId) ||
                                 d.Board.Pipeline.PipelineTeams.Any(pte => pte.TeamId == userTeamGuid) ||
                                 d.Board.Pipeline.PipelineUsers.Any(pt => pt.UserId == userTeamGuid)
                        );
                    }
                }

                    // Status is applied after the membership filter. Chained Where calls combine
                    // with AND, so their order doesn't change the result.
                    if (DealStatus == "wondeals")
                    {
                        query = query.Where(d => d.Board.Name == "Won");
                    }
                    else if (DealStatus == "opendeals")
                    {
                        query = query.Where(d => d.Board.Name != "Won" && d.Board.Name != "Lost");

                    }
                    else if (DealStatus == "lossdeals")
                    {
                        query = query.Where(d => d.Board.Name == "Lost");

                    }
                // Loads the filtered deals.
                var deals = await query.ToListAsync();

                // Assignees are user names, as in the Self branch.
                return deals
                    .Select(d => new DashboardDealDto
                    {
                        DealId = d.Id,
                        DealName = d.Name,
                        Amount = d.Amount,
                        ClosingDate = _timeZoneService.ConvertToLocalTime(d.ClosingDate.Value, userTimezone),
                        CreatedDate = _timeZoneService.ConvertToLocalTime(d.CreatedAt, userTimezone),
                        PipelineName = d.Board.Pipeline.Name,
                        BoardName = d.Board.Name,
                        Assignees = d.DealUsers.Select(u => u.User.Name).ToList()
                    })
                    .ToList();
            }

            // Reached only when the visibility level is none of Self, Team or Global.
            return new List<DashboardDealDto>();
        }

        /// <summary>
        /// Builds the user's pipeline list with formatted totals and nested child pipelines, and
        /// returns it in a ServiceResult sorted by formatted creation date. Self visibility starts
        /// from pipelines reached through the user's deals and keeps each of them. Every other
        /// level starts from top-level pipelines and keeps only those left with at least one deal
        /// after filtering.
        /// </summary>
        public async Task<ServiceResult> GetUserPipelines(Guid userId, DateTime startDate, DateTime endDate)
        {
            // Org role whose organization settings and visibility level shape the whole result.
            var user = await _context.OrgRoles.Where(o => o.Id == userId).FirstOrDefaultAsync();

            // Timezone for all date conversions; "ET" when the organization has none set.
            var userTimezone = await _context.Organizations
                     .Where(o => o.Id == user.OrganizationId)
                     .Select(o => o.Timezone)
                     .FirstOrDefaultAsync() ?? "ET";

            // Format string applied to every formatted date. It defaults to "g", the general short
            // date and short time pattern.
            var userDateFormat = await _context.Organizations
                     .Where(o => o.Id == user.OrganizationId)
                     .Select(o => o.DateFormat)
                     .FirstOrDefaultAsync() ?? "g";

            // Currency source; only its first character is used, as the prefix of every amount
            // string. It falls back to "$" when no currency is configured.
            var userCurrency = await _context.Organizations
                    .Where(o => o.Id == user.OrganizationId)
                                    .Select(o => o.IntegrationConfiguration.Currency)
                                    .FirstOrDefaultAsync() ?? "$";

            // Organization teams other than "Admins" and "SuperAdmin". This list is used only to
            // decide whether the Global membership filter applies.
            var teams = await _context.Teams
                .Where(o => o.OrganizationId == user.OrganizationId && o.Name != "Admins" && o.Name != "SuperAdmin")
                .ToListAsync();

            // Team ids of the role.
            var userTeams = await _context.TeamRoles
                .Where(t => t.OrgRoleId == userId)
                .Select(t => t.TeamId)
                .ToListAsync();

            // teamIds holds the same ids as userTeams and is the list used in every later filter.
            var teamIds = userTeams.ToList();

            // Id of the organization's "Users" team. It is matched against pipeline links and
            // against both DealUsers and DealTeams below.
            var userTeamGuid = await _context.Teams
                    .Where(o => o.OrganizationId == user.OrganizationId && o.Name == "Users")
                    .Select(o => o.Id)
                    .FirstOrDefaultAsync();

            // Pipelines of deals the user is directly assigned to, following deal to board to
            // pipeline.
            var userAssociatedPipelines = await _context.DealUsers
                .Where(du => du.UserId == userId)
                .Select(du => du.Deal.Board.Pipeline)
                .Distinct()
                .ToListAsync();

            // Pipelines of deals assigned to any of the user's teams.
            var teamAssociatedPipelines = await _context.DealTeams
                .Where(dt => teamIds.Contains(dt.TeamId))
                .Select(dt => dt.Deal.Board.Pipeline)
                .Distinct()
                .ToListAsync();

            var pipelines = new List<Pipeline>();

            // Merged pipeline set with duplicates removed; only the Self branch uses it.
            pipelines = userAssociatedPipelines.Concat(teamAssociatedPipelines).Distinct().ToList();

            // Output rows; every branch appends to this list before the final sort.
            var myPipelines = new List<PipelineWithDealsDto>();

            // Self visibility iterates each pipeline reached through the user's or their teams'
            // deals.
            if (user.Role.VisibilityLevel == VisibilityLevel.Self)
            {
                foreach (var p in pipelines)
                {
                    // Leaf pipeline: its own boards hold the deals.
                    if (p.Children == null || !p.Children.Any())
                    {
                        // Deals on the pipeline's boards that fall in the window by calendar day
                        // (.Date on both sides, so times of day are ignored) and that link to the
                        // user, to one of their teams, or to the "Users" team.
                        var totalDeals = p.Boards.SelectMany(b => b.Deals)
                            .Where(d => (d.CreatedAt.Date >= startDate.Date && d.CreatedAt.Date <= endDate.Date) ||
                                       (d.UpdatedAt.Date >= startDate.Date && d.UpdatedAt.Date <= endDate.Date)
                            )
                            .Where(deals => deals.DealUsers.Any(du => du.UserId == userId) ||
                            deals.DealTeams.Any(dt => teamIds.Contains(dt.TeamId)) ||
                             deals.DealUsers.Any(du => du.UserId == userTeamGuid) ||
                            deals.DealTeams.Any(dt => dt.TeamId == userTeamGuid)
                            )
                            .ToList();

                        // Sum skips null amounts and yields 0 for an empty set. With amounts 1500
                        // and null and the default "$", Value is "$1,500.00" under a culture using
                        // comma grouping; a pipeline with no matching deals shows "$0.00". A deal
                        // without an amount renders as the currency character alone.
                        var dto = new PipelineWithDealsDto
                        {
                            PipelineId = p.Id,
                            PipelineName = p.Name,
                            Value = $"{userCurrency[0]}{totalDeals.Sum(d => d.Amount)?.ToString("N2")}",
                            NoOfDeals = totalDeals.Count(),
                            CreatedDate = _timeZoneService.ConvertToLocalTime(p.CreatedAt, userTimezone).ToString(userDateFormat),
                            ChildPipelines = new List<ChildPipelinesDto>(),
                            Deals = totalDeals
                                .Select(deal => new PipelineWithDealsDto
                                {
                                    DealId = deal.Id,
                                    DealName = deal.Name,
                                    Amount = $"{userCurrency[0]}{deal.Amount?.ToString("N2")}",
                                    BoardName = deal.Board.Name,
                                    ClosingDate = _timeZoneService.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormat),
                                    CreatedDate = _timeZoneService.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormat),
                                    Assignees = deal.DealUsers.Any() ? deal.DealUsers.Select(u => u.User.Name).ToList() : deal.DealTeams.Select(t => t.Team.Name).ToList()
                                })
                                .ToList()
                        };
                        // Added even when totalDeals is empty, so every pipeline reached through
                        // the user's deals is listed.
                        myPipelines.Add(dto);
                    }
                    else
                    {
                        // Parent pipeline: totals come only from its children's boards, using the
                        // same window and membership filter; deals on the parent's own boards are
                        // not counted.
                        var totalDeals = p.Children.SelectMany(c => c.Boards.SelectMany(b => b.Deals)
                            .Where(d => (d.CreatedAt.Date >= startDate.Date && d.CreatedAt.Date <= endDate.Date) ||
                                       (d.UpdatedAt.Date >= startDate.Date && d.UpdatedAt.Date <= endDate.Date)
                            )
                           .Where(deals => deals.DealUsers.Any(du => du.UserId == userId) ||
                            deals.DealTeams.Any(dt => teamIds.Contains(dt.TeamId)) ||
                             deals.DealUsers.Any(du => du.UserId == userTeamGuid) ||
                            deals.DealTeams.Any(dt => dt.TeamId == userTeamGuid)
                            ))
                            .ToList();

                        // Each child's Value, count and deal list repeat the leaf filter on that
                        // child's boards, so the children's figures add up to the parent's totals.
                        // Children with no matching deals are still listed, with a value of
                        // "$0.00" and a count of 0.
                        var dto = new PipelineWithDealsDto
                        {
                            PipelineId = p.Id,
                            PipelineName = p.Name,
                            Value = $"{userCurrency[0]}{totalDeals.Sum(d => d.Amount)?.ToString("N2")}",
                            NoOfDeals = totalDeals.Count(),
                            CreatedDate = _timeZoneService.ConvertToLocalTime(p.CreatedAt, userTimezone).ToString(userDateFormat),
                            ChildPipelines = p.Children.Select(child => new ChildPipelinesDto
                            {
                                PipelineId = child.Id,
                                PipelineName = child.Name,
                                Value = $"{userCurrency[0]}{child.Boards.SelectMany(b => b.Deals).Where(d => (d.CreatedAt.Date >= startDate.Date && d.CreatedAt.Date <= endDate.Date) || (d.UpdatedAt.Date >= startDate.Date && d.UpdatedAt.Date <= endDate.Date)).Where(deals => deals.DealUsers.Any(du => du.UserId == userId) || deals.DealTeams.Any(dt => teamIds.Contains(dt.TeamId)) || deals.DealUsers.Any(du => du.UserId == userTeamGuid) || deals.DealTeams.Any(dt => dt.TeamId == userTeamGuid)).Sum(d => d.Amount)?.ToString("N2")}",
                                NoOfDeals = child.Boards.SelectMany(b => b.Deals).Where(d => (d.CreatedAt.Date >= startDate.Date && d.CreatedAt.Date <= endDate.Date) || (d.UpdatedAt.Date >= startDate.Date && d.UpdatedAt.Date <= endDate.Date)).Where(deals => deals.DealUsers.Any(du => du.UserId == userId) || deals.DealTeams.Any(dt => teamIds.Contains(dt.TeamId)) || deals.DealUsers.Any(du => du.UserId == userTeamGuid) || deals.DealTeams.Any(dt => dt.TeamId == userTeamGuid)).Count(),
                                CreatedDate = _timeZoneService.ConvertToLocalTime(child.CreatedAt, userTimezone).ToString(userDateFormat),
                                Deals = child.Boards
                                    .SelectMany(b => b.Deals.Where(d => (d.CreatedAt.Date >= startDate.Date && d.CreatedAt.Date <= endDate.Date) ||
                                       (d.UpdatedAt.Date >= startDate.Date && d.UpdatedAt.Date <= endDate.Date)
                            )
                                      .Where(deals => deals.DealUsers.Any(du => du.UserId == userId) ||
                            deals.DealTeams.Any(dt => teamIds.Contains(dt.TeamId)) ||
                             deals.DealUsers.Any(du => du.UserId == userTeamGuid) ||
                            deals.DealTeams.Any(dt => dt.TeamId == userTeamGuid)
                            ))
                                    .Select(deal => new PipelineWithDealsDto
                                    {
                                        DealId = deal.Id,
                                        DealName = deal.Name,
                                        Amount = $"{userCurrency[0]}{deal.Amount?.ToString("N2")}",
                                        BoardName = deal.Board.Name,
                                        ClosingDate = _timeZoneService.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormat),
                                        CreatedDate = _timeZoneService.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormat),
                                        Assignees = deal.DealUsers.Any() ? deal.DealUsers.Select(u => u.User.Name).ToList() : deal.DealTeams.Select(t => t.Team.Name).ToList()
                                    })
                                    .ToList()
                            }).ToList(),
                            Deals = p.Children.SelectMany(c => c.Boards.SelectMany(b => b.Deals))
                                      .Where(d => (d.CreatedAt.Date >= startDate.Date && d.CreatedAt.Date <= endDate.Date) ||
                                       (d.UpdatedAt.Date >= startDate.Date && d.UpdatedAt.Date <= endDate.Date)
                            )
                                      .Where(deals => deals.DealUsers.Any(du => du.UserId == userId) ||
                            deals.DealTeams.Any(dt => teamIds.Contains(dt.TeamId)) ||
                             deals.DealUsers.Any(du => du.UserId == userTeamGuid) ||
                            deals.DealTeams.Any(dt => dt.TeamId == userTeamGuid)
                            )
                            .Select(deal => new PipelineWithDealsDto
                            {
                                DealId = deal.Id,
                                DealName = deal.Name,
                                Amount = $"{userCurrency[0]}{deal.Amount?.ToString("N2")}",
                                BoardName = deal.Board.Name,
                                ClosingDate = _timeZoneService.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormat),
                                CreatedDate = _timeZoneService.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormat),
                                Assignees = deal.DealUsers.Any() ? deal.DealUsers.Select(u => u.User.Name).ToList() : deal.DealTeams.Select(t => t.Team.Name).ToList()
                            })
                            .ToList()
                        };
                        // Parent rows are added whether or not any child has deals.
                        myPipelines.Add(dto);
                    }
                }
            }

            else
            {
                // Team, Global and any other level start from boards of top-level pipelines
                // (IsChild false). Child pipelines are reached later through each parent's
                // Children.
                var query = _context.Boards
                    .Include(d => d.Pipeline)
                    .Where(
                            d => d.Pipeline.IsChild == false
                            );

                // Only Global roles can have their pipelines narrowed at this stage; Team roles
                // are filtered inside the loop.
                if (user.Role.VisibilityLevel == VisibilityLevel.Global)
                {
                    // The membership filter applies only when the user's first team role points to
                    // a team missing from teams, such as an Admins or SuperAdmin team or a team
                    // outside the organization. Otherwise a Global user keeps every top-level
                    // pipeline. First() needs at least one team role on the user.
                    if (teams.Any(t => t.Id == user.TeamRoles.First().TeamId).Equals(false))
                    {
                        // Same membership rules as the Global branch of GetUserDealsData, applied
                        // to each board's pipeline.
                        query = query.Where(
                            d =>
                                d.Pipeline.PipelineUsers.Any(pt => pt.UserId == userId)
                             || d.Pipeline.PipelineTeams.Any(pte => teamIds.Contains(pte.TeamId))
                                || d.Pipeline.PipelineTeams.Any(pte => pte.TeamId == userTeamGuid)
                                 || d.Pipeline.PipelineUsers.Any(pt => pt.UserId == userTeamGuid)
                        );

                    }
                }

                // boards ends up holding the distinct Pipeline entities behind the matching
                // boards.
                var boards = await query
                    .Select(p => p.Pipeline)
                    .Distinct()
                    .ToListAsync();

                // Maps a pipeline to a DealsWithPipelinesDto. Value and NoOfDeals cover every deal
                // on the pipeline, or on its children when it has any, with no date window. The
                // Deals lists, however, are limited to the window by calendar day. Assignees fall
                // back to team names when a deal has no users. The loop reads its ChildPipelines
                // and Deals, and recomputes Value and NoOfDeals from the merged lists.
                Func<Pipeline, DealsWithPipelinesDto> byPipeline = (Pipeline p) =>
                {
                    return new DealsWithPipelinesDto
                    {
                        PipelineId = p.Id,
                        PipelineName = p.Name,
                        CreatedDate = _timeZoneService.ConvertToLocalTime(p.CreatedAt, userTimezone).ToString(userDateFormat),
                        Value = $"{userCurrency[0]}{(p.Children.Any() ? p.Children.SelectMany(child => child.Boards.SelectMany(b => b.Deals)).Sum(d => d.Amount)?.ToString("N2") : p.Boards.SelectMany(b => b.Deals).Sum(d => d.Amount)?.ToString("N2"))}",

                        NoOfDeals = p.Children.Any() ? p.Children.SelectMany(child => child.Boards.SelectMany(b => b.Deals)).Count() : p.Boards.SelectMany(b => b.Deals).Count(),

                        ChildPipelines = p.Children.Select(child => new ChildPipelinesDto
                        {
                            PipelineId = child.Id,
                            PipelineName = child.Name,
                            NoOfDeals = child.Boards.SelectMany(b => b.Deals).Count(),
                            Value = $"{userCurrency[0]}{child.Boards.SelectMany(b => b.Deals).Sum(d => d.Amount)?.ToString("N2")}",
                            CreatedDate = _timeZoneService.ConvertToLocalTime(child.CreatedAt, userTimezone).ToString(userDateFormat),

                            Deals = child.Boards.SelectMany(b => b.Deals).Where(d =>
                            (d.CreatedAt.Date >= startDate.Date && d.CreatedAt.Date <= endDate.Date) ||
                               (d.UpdatedAt.Date >= startDate.Date && d.UpdatedAt.Date <= endDate.Date)
                            ).Select(deal => new PipelineWithDealsDto
                            {
                                DealId = deal.Id,
                                DealName = deal.Name,
                                BoardName = deal.Board.Name,
                                Amount = $"{userCurrency[0]}{deal.Amount?.ToString("N2")}",
                                ClosingDate = _timeZoneService.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormat),
                                CreatedDate = _timeZoneService.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormat),
                                Assignees = deal.DealUsers.Any() ? deal.DealUsers.Select(u => u.User.Name).ToList() : deal.DealTeams.Select(t => t.Team.Name).ToList()
                            }).ToList()

                        }).ToList(),

                        Deals = p.Boards
                        .SelectMany(b => b.Deals)
                            .Where(d => (d.CreatedAt.Date >= startDate.Date && d.CreatedAt.Date <= endDate.Date) ||
                                       (d.UpdatedAt.Date >= startDate.Date && d.UpdatedAt.Date <= endDate.Date)
                            )
                        .Select(deal => new PipelineWithDealsDto
                        {
                            DealId = deal.Id,
                            DealName = deal.Name,
                            BoardName = deal.Board.Name,
                            Amount = $"{userCurrency[0]}{deal.Amount?.ToString("N2")}",
                            ClosingDate = _timeZoneService.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormat),
                            CreatedDate = _timeZoneService.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormat),
                            Assignees = deal.DealUsers.Any() ? deal.DealUsers.Select(u => u.User.Name).ToList() : deal.DealTeams.Select(t => t.Team.Name).ToList()
                        }).ToList()

                    };
                };
                // Each top-level pipeline is filtered for the visibility level, merged with
                // freshly selected deals, deduplicated, and kept only if it ends with at least one
                // deal.
                foreach (var p in boards)
                {
                    // The Team path needs the pipeline to list the user or one of their teams; the
                    // else path serves Global and any other level.
                    if (user.Role.VisibilityLevel == VisibilityLevel.Team)
                    {
                        // Pipelines that list neither the user nor any of their teams are skipped
                        // entirely for Team roles.
                        if (p.PipelineUsers.Any(pt => pt.UserId == userId)
                        || p.PipelineTeams.Any(pte => teamIds.Contains(pte.TeamId)))
                        {
                            // Full pipeline view, narrowed in the next step.
                            var pipelines1 = byPipeline(p);

                            // Keeps the children and top-level deals from byPipeline that have a
                            // DealUsers row whose UserId is in teamIds, or a DealTeams row for one
                            // of the user's teams. A child is kept whole if any one of its deals
                            // matches. Each _context Any call runs from in-memory LINQ, so it
                            // issues its own database query per deal tested.
                            var filteredPipeline = new PipelineWithDealsDto
                            {
                                PipelineId = pipelines1.PipelineId,
                                PipelineName = pipelines1.PipelineName,
                                CreatedDate = pipelines1.CreatedDate,
                                Value = pipelines1.Value,
                                NoOfDeals = pipelines1.NoOfDeals,

                                ChildPipelines = pipelines1.ChildPipelines.Where(child =>
                                    child.Deals.Any(deal =>
                                        _context.DealUsers.Any(du =>
                                            du.DealId == deal.DealId
                                            && teamIds.Contains(du.UserId)))
                                    || child.Deals.Any(deal =>
                                       _context.DealTeams.Any(dt =>
                                           dt.DealId == deal.DealId
                                           && teamIds.Contains(dt.TeamId)))).ToList(),
                                Deals = pipelines1.Deals.Where(deal =>
                                        _context.DealUsers.Any(du =>
                                            du.DealId == deal.DealId
                                            && teamIds.Contains(du.UserId))
                                    || _context.DealTeams.Any(dt =>
                                           dt.DealId == deal.DealId
                                           && teamIds.Contains(dt.TeamId))).ToList()
                            };
                            // Rebuilds the row from p so that every child of p is listed. A
                            // child's deals are its filtered byPipeline deals followed by window
                            // deals on its boards linked to the user's teams. GroupBy DealId then
                            // keeps the first occurrence, so a deal found both ways appears once.
                            // Child rows carry only id, name and deals.
                            var addDealsToPipeline = new PipelineWithDealsDto
                            {
                                PipelineId = p.Id,
                                PipelineName = p.Name,
                                CreatedDate = _timeZoneService.ConvertToLocalTime(p.CreatedAt, userTimezone).ToString(userDateFormat),
                                ChildPipelines = p.Children.Select(child => new ChildPipelinesDto
                                {
                                    PipelineId = child.Id,
                                    PipelineName = child.Name,
                                    Deals = filteredPipeline.ChildPipelines.Where(c => c.PipelineId == child.Id).SelectMany(c => c.Deals).Concat(child.Boards.SelectMany(b => b.Deals).Where(d => (d.CreatedAt.Date >= startDate.Date && d.CreatedAt.Date <= endDate.Date) ||
                                       (d.UpdatedAt.Date >= startDate.Date && d.UpdatedAt.Date <= endDate.Date)
                                        ).Where(deals => deals.DealUsers.Any(du => teamIds.Contains(du.UserId)) ||
                                        deals.DealTeams.Any(dt => teamIds.Contains(dt.TeamId))
                                        )
                                        .Select(deal => new PipelineWithDealsDto
                                        {
                                            DealId = deal.Id,
                                            DealName = deal.Name,
                                            Amount = $"{userCurrency[0]}{deal.Amount?.ToString("N2")}",
                                            BoardName = deal.Board.Name,
                                            ClosingDate = _timeZoneService.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormat),
                                            CreatedDate = _timeZoneService.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormat),
                                            Assignees = deal.DealUsers.Any() ? deal.DealUsers.Select(u => u.User.Name).ToList() : deal.DealTeams.Select(t => t.Team.Name).ToList()
                                        })
                                        .ToList()).GroupBy(x => x.DealId).Select(g => g.First()).ToList()
                                }).ToList(),
                                Deals = filteredPipeline.Deals.Concat(p.Boards.SelectMany(b => b.Deals).Where(d => (d.CreatedAt.Date >= startDate.Date && d.CreatedAt.Date <= endDate.Date) ||
                                       (d.UpdatedAt.Date >= startDate.Date && d.UpdatedAt.Date <= endDate.Date)
                                    ).Where(deals => deals.DealUsers.Any(du => teamIds.Contains(du.UserId)) ||
                                    deals.DealTeams.Any(dt => teamIds.Contains(dt.TeamId))
                                    )
                                    .Select(deal => new PipelineWithDealsDto
                                    {
                                        DealId = deal.Id,
                                        DealName = deal.Name,
                                        Amount = $"{userCurrency[0]}{deal.Amount?.ToString("N2")}",
                                        BoardName = deal.Board.Name,
                                        ClosingDate = _timeZoneService.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormat),
                                        CreatedDate = _timeZoneService.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormat),
                                        Assignees = deal.DealUsers.Any() ? deal.DealUsers.Select(u => u.User.Name).ToList() : deal.DealTeams.Select(t => t.Team.Name).ToList()
                                    })
                                    .ToList()).GroupBy(x => x.DealId).Select(g => g.First()).ToList()
                            };

                            // Recomputes Value by parsing each deal's formatted Amount after
                            // trimming the leading currency character; missing or unparsable
                            // amounts count as 0. "$1,234.50" plus "$100.00" gives 1334.50 under a
                            // culture with comma grouping, so Value becomes "$1334.50", without
                            // the N2 grouping used elsewhere.
                            addDealsToPipeline.Value = userCurrency[0].ToString() + (addDealsToPipeline.Deals.Sum(d => decimal.TryParse(d.Amount?.TrimStart(userCurrency[0]), out var amount) ? amount : 0) +
                            addDealsToPipeline.ChildPipelines.SelectMany(c => c.Deals)
                                           .Sum(d => decimal.TryParse(d.Amount?.TrimStart(userCurrency[0]), out var amount) ? amount : 0));

                            // Count covers the merged top-level deals plus all merged child deals.
                            addDealsToPipeline.NoOfDeals = addDealsToPipeline.ChildPipelines.SelectMany(c => c.Deals).Count() + addDealsToPipeline.Deals.Count();

                            // Pipelines left with no deals after filtering are omitted.
                            if (addDealsToPipeline.Deals.Count() > 0 || addDealsToPipeline.ChildPipelines.SelectMany(c => c.Deals).Count() > 0)
                            {
                                myPipelines.Add(addDealsToPipeline);
                            }
                        }
                    }
                    else
                    {
                        // For Global and any other non-Self, non-Team level, byPipeline output is
                        // narrowed to deals on which the user is directly a DealUser.
                        var pipelines2 = byPipeline(p);

                        // A child is kept when any of its deals has a DealUsers row for userId,
                        // and top-level deals need the same row. Team links are not considered on
                        // this path.
                        var filteredPipeline = new PipelineWithDealsDto
                        {
                            PipelineId = pipelines2.PipelineId,
                            PipelineName = pipelines2.PipelineName,
                            CreatedDate = pipelines2.CreatedDate,
                            Value = pipelines2.Value,
                            NoOfDeals = pipelines2.NoOfDeals,

                            ChildPipelines = pipelines2.ChildPipelines.Where(child =>
                                child.Deals.Any(deal =>
                                    _context.DealUsers.Any(du =>
                                        du.DealId == deal.DealId
                                        && du.UserId == userId))).ToList(),
                            Deals = pipelines2.Deals.Where(deal =>
                                        _context.DealUsers.Any(du =>
                                            du.DealId == deal.DealId
                                            && du.UserId == userId)).ToList()
                        };

                        // Same merge as the Team path, but the extra deals are window deals on p's
                        // boards, or on each child's boards, with the user as a direct DealUser.
                        // GroupBy DealId drops the repeats.
                        var addDealsToPipeline = new PipelineWithDealsDto
                        {
                            PipelineId = p.Id,
                            PipelineName = p.Name,
                            CreatedDate = _timeZoneService.ConvertToLocalTime(p.CreatedAt, userTimezone).ToString(userDateFormat),

                            ChildPipelines = p.Children.Select(child => new ChildPipelinesDto
                            {
                                PipelineId = child.Id,
                                PipelineName = child.Name,
                                Deals = filteredPipeline.ChildPipelines.Where(c => c.PipelineId == child.Id).SelectMany(c => c.Deals).Concat(child.Boards.SelectMany(b => b.Deals).Where(d => (d.CreatedAt.Date >= startDate.Date && d.CreatedAt.Date <= endDate.Date) ||
                                       (d.UpdatedAt.Date >= startDate.Date && d.UpdatedAt.Date <= endDate.Date)
                                    ).Where(deals => deals.DealUsers.Any(du => du.UserId == userId))
                                    .Select(deal => new PipelineWithDealsDto
                                    {
                                        DealId = deal.Id,
                                        DealName = deal.Name,
                                        Amount = $"{userCurrency[0]}{deal.Amount?.ToString("N2")}",
                                        BoardName = deal.Board.Name,
                                        ClosingDate = _timeZoneService.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormat),
                                        CreatedDate = _timeZoneService.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormat),
                                        Assignees = deal.DealUsers.Any() ? deal.DealUsers.Select(u => u.User.Name).ToList() : deal.DealTeams.Select(t => t.Team.Name).ToList()
                                    })
                                    .ToList()).GroupBy(x => x.DealId).Select(g => g.First()).ToList()
                            }).ToList(),
                            Deals = filteredPipeline.Deals.Concat(p.Boards.SelectMany(b => b.Deals).Where(d => (d.CreatedAt.Date >= startDate.Date && d.CreatedAt.Date <= endDate.Date) ||
                                       (d.UpdatedAt.Date >= startDate.Date && d.UpdatedAt.Date <= endDate.Date)
                                    ).Where(deals => deals.DealUsers.Any(du => du.UserId == userId))
                                    .Select(deal => new PipelineWithDealsDto
                                    {
                                        DealId = deal.Id,
                                        DealName = deal.Name,
                                        Amount = $"{userCurrency[0]}{deal.Amount?.ToString("N2")}",
                                        BoardName = deal.Board.Name,
                                        ClosingDate = _timeZoneService.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormat),
                                        CreatedDate = _timeZoneService.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormat),
                                        Assignees = deal.DealUsers.Any() ? deal.DealUsers.Select(u => u.User.Name).ToList() : deal.DealTeams.Select(t => t.Team.Name).ToList()
                                    })
                                    .ToList()).GroupBy(x => x.DealId).Select(g => g.First()).ToList()
                        };

                        // Same parse-and-sum total as the Team path, so the result is a plain
                        // decimal string after the currency character.
                        addDealsToPipeline.Value = userCurrency[0].ToString() + (addDealsToPipeline.Deals.Sum(d => decimal.TryParse(d.Amount?.TrimStart(userCurrency[0]), out var amount) ? amount : 0) +
                        addDealsToPipeline.ChildPipelines.SelectMany(c => c.Deals)
                                           .Sum(d => decimal.TryParse(d.Amount?.TrimStart(userCurrency[0]), out var amount) ? amount : 0));

                        // Top-level plus child deal count after merging.
                        addDealsToPipeline.NoOfDeals = addDealsToPipeline.ChildPipelines.SelectMany(c => c.Deals).Count() + addDealsToPipeline.Deals.Count();

                        // Dropped when neither the pipeline nor any child has a deal left.
                        if (addDealsToPipeline.Deals.Count() > 0 || addDealsToPipeline.ChildPipelines.SelectMany(c => c.Deals).Count() > 0)
                        {
                            myPipelines.Add(addDealsToPipeline);
                        }
                    }
                }
            }
            // Sorts by the formatted CreatedDate string, so the order is textual and depends on
            // the field order of userDateFormat.
            var sortedPipelines = myPipelines.OrderBy(p => p.CreatedDate).ToList();
            // Reports success on every path that reaches here; the payload is the sorted list,
            // which may be empty.
            return new ServiceResult(true, "Pipelines retrieved successfully", sortedPipelines);
        }
    }
}
