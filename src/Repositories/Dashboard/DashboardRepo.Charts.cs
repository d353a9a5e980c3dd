using Microsoft.EntityFrameworkCore;
using obnora.DTO;
using obnora.DTO.Dashboard;
using obnora.DTO.Emails.Dashboard;
using obnora.DTO.Reports;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace obnora.Repositories.Dashboard
{
    // Members of DashboardRepo that the interface, the controller and the other pieces call and no copy holds.
    public partial class DashboardRepo
    {
        private const string DASHBOARD_DATA = "DashboardData", OPEN_TICKETS = "OpenTickets", TEAM_AVG_RESPONSE = "TeamAverageResponse",
            USER_AVG_RESPONSE = "UserAverageResponse", USER_REVENUE = "UserRevenue";

        private static IContainer HeaderCell(IContainer container) => container.Background(Colors.Black).PaddingVertical(4);
        private static IContainer CellContent(IContainer container) => container.PaddingVertical(4);

        public Task<ResponseType> GetKPIDetails(DTO.Pagination.PaginationFilter paginationFilter, DashboardKPIDetailDto dto) => FetchKPIDetailData(dto, paginationFilter);

        // Runs on Hangfire: gathers the chosen reports for the user and writes them as a file under Reports:ExportFolder.
        public async Task<ResponseType> ExportAnalyticsAndReportsData(ReportsDto dto)
        {
            var filters = new DashboardFilteringDto { FilterBy = dto.FilterBy, StartDate = dto.StartDate, EndDate = dto.EndDate, PipelineIds = dto.PipelineIds };
            var team = new UserDashboardResolutionTimeRequest { TeamId = dto.TeamId ?? "", FilterBy = dto.FilterBy, StartDate = dto.StartDate, EndDate = dto.EndDate };
            var data = new Dictionary<string, object>();
            // Keeps only successful, non-null results. A failing report is left out of the file
            // without an error. A repeated option overwrites the same key.
            async Task Add(string key, Task<ResponseType> call) { var r = await call; if (r.StatusCode == 200 && r.Data != null) data[key] = r.Data; }
            // Null options give an empty file.
            foreach (var option in dto.ReportOptions ?? [])
            {
                // Pipeline stats put two entries in the file.
                if (option == ReportOptionsEnum.PiplineStats) { await Add(DASHBOARD_DATA, GetDashboardData(filters, dto.UserId, true)); await Add(USER_REVENUE, GetUsersRevenue(filters, dto.UserId, true)); }
                if (option == ReportOptionsEnum.OpenTicketsByPriority) await Add(OPEN_TICKETS, OpenTicketByPriorityAsync(new OpenTicketByPriorityDto { PipelineIds = dto.PipelineIds, FilterBy = dto.FilterBy, StartDate = dto.StartDate, EndDate = dto.EndDate }, dto.UserId, true));
                // Team reports are skipped without a team, so the "" TeamId above is never sent.
                if (option == ReportOptionsEnum.AverageHandlingTime && dto.TeamId != null) await Add(TEAM_AVG_RESPONSE, GetTeamAverageResponseAndResolutionTimeAsync(team, dto.UserId, true));
                if (option == ReportOptionsEnum.TicketsByUser && dto.TeamId != null) await Add(USER_AVG_RESPONSE, GetUserAverageResponseAndResolutionTimeAsync(team, dto.UserId, true));
            }
            // Any format other than PDF gets 501, but only after every chosen report has already
            // been queried.
            if (dto.ExportOptions != ExportOptionsEnum.PDF)
                return new ResponseType { StatusCode = 501, Message = "Only the PDF export is built." };
            var response = await ExportAnalyticsAndReportsDataToPDF(data);
            if (response.StatusCode != 200) return response;
            var folder = Path.Combine(_config["Reports:ExportFolder"] ?? Path.GetTempPath(), dto.UserId.ToString());
            Directory.CreateDirectory(folder);
            // The PDF result's Data must expose a string FileName and a byte[] FileContents.
            // Otherwise the dynamic casts throw here, and this method does not catch that.
            dynamic file = response.Data!;
            await File.WriteAllBytesAsync(Path.Combine(folder, (string)file.FileName), (byte[])file.FileContents);
            _logger.LogInformation("Report {File} written for user {UserId}", (string)file.FileName, dto.UserId);
            return response;
        }

        // Open tickets (not on a "Closed" board) of the user's view, counted by priority.
        public async Task<ResponseType> OpenTicketByPriorityAsync(OpenTicketByPriorityDto dto, Guid userId = default, bool isExportingReportData = false)
        {
            try
            {
                // An export runs outside a request and has no token. The timezone is therefore
                // fixed, and the user comes from the argument.
                var timezone = isExportingReportData ? "America/Los_Angeles" : _jwtToken.ExtractTimezone();
                var authUserId = isExportingReportData ? userId : _jwtToken.ExtractUserId();
                var (start, end) = (DateTime.MinValue, DateTime.MaxValue);
                if (dto.FilterBy != null) (start, end, _, _) = GetFilteredDates(dto.FilterBy, isExportingReportData);
                // Explicit dates win over FilterBy. The end is the last tick of the end day: an
                // end date of the 10th gives 23:59:59.9999999 on the 10th.
                if (dto.StartDate != null && dto.EndDate != null) (start, end) = (dto.StartDate.Value.Date, dto.EndDate.Value.Date.AddDays(1).AddTicks(-1));
                // MinValue means no period was chosen. The MinValue/MaxValue bounds are then kept
                // as they are and not converted.
                if (start != DateTime.MinValue) (start, end) = (_timezoneHelper.ConvertToUtc(start, timezone), _timezoneHelper.ConvertToUtc(end, timezone));
                var deals = VisibleDeals(authUserId, await GetParentIdAsync(authUserId), await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "Dashboard"))
                    .Where(d => d.Board.Name != "Closed" && d.CreatedAt >= start && d.CreatedAt <= end);
                // A malformed pipeline id makes Guid.Parse throw, and the catch below turns that
                // into 500.
                if (dto.PipelineIds is { Count: > 0 }) { var ids = dto.PipelineIds.Select(Guid.Parse).ToList(); deals = deals.Where(d => ids.Contains(d.Board.PipelineId)); }
                // An empty or unparsable user id means no user filter.
                if (Guid.TryParse(dto.UserId, out var user)) deals = deals.Where(d => d.DealUsers!.Any(du => du.UserId == user));
                var byPriority = await deals.GroupBy(d => d.TicketPriority).Select(g => new { g.Key, Count = g.Count() }).ToListAsync();
                var priorities = new[] { TicketPriorityStatusEnum.Low, TicketPriorityStatusEnum.Medium, TicketPriorityStatusEnum.High };
                // The order is fixed as Low, Medium, High, and a missing priority counts 0. Any
                // other priority value is dropped. Categories then read like "Low Priority (3)".
                var counts = priorities.Select(p => byPriority.FirstOrDefault(x => x.Key == p)?.Count ?? 0).ToArray();
                return new ResponseType
                {
                    StatusCode = 200, Message = "Open tickets by priority fetched successfully.",
                    Data = new OpenTicketsByPriorityResponse { Counts = counts, Categories = priorities.Select((p, i) => $"{p} Priority ({counts[i]})").ToArray() }
                };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }

        /// <summary>
        /// The account owner, or a user with "All" visibility, sees every deal owned by the parent
        /// account. "Team" adds deals shared with any of the user's teams to the deals they are
        /// assigned to. Any other level sees assigned deals only. Deleted deals never appear.
        /// </summary>
        private IQueryable<Deal> VisibleDeals(Guid authUserId, Guid parentId, Utils.Enums.RoleEnums.VisibilityLevel visibility)
        {
            var deals = _dbContext.Deals.Include(d => d.Board).Where(d => !d.IsDeleted);
            if (parentId == authUserId || visibility == Utils.Enums.RoleEnums.VisibilityLevel.All) return deals.Where(d => d.UserId == parentId);
            // This is left as a query, so it runs inside the outer deal query rather than on its
            // own.
            var teamIds = _dbContext.UserTeams.Where(x => x.UserId == authUserId).Select(x => x.TeamId);
            return visibility == Utils.Enums.RoleEnums.VisibilityLevel.Team
                ? deals.Where(d => d.DealTeams!.Any(dt => teamIds.Contains(dt.TeamId)) || d.DealUsers!.Any(du => du.UserId == authUserId))
                : deals.Where(d => d.DealUsers!.Any(du => du.UserId == authUserId));
        }

        // Pipelines of the user's view with their sub-pipelines, the number and value of their deals in the period.
        public async Task<ResponseType> GetPipelineAndDeals(DashboardFilteringDto dto, string? search, int? sort)
        {
            try
            {
                var timezone = _jwtToken.ExtractTimezone();
                var authUserId = _jwtToken.ExtractUserId();
                var (start, end) = (DateTime.MinValue, DateTime.MaxValue);
                if (dto.FilterBy != null) (start, end, _, _) = GetFilteredDates(dto.FilterBy);
                if (dto.StartDate != null && dto.EndDate != null) (start, end) = (dto.StartDate.Value.Date, dto.EndDate.Value.Date.AddDays(1).AddTicks(-1));
                if (start != DateTime.MinValue) (start, end) = (_timezoneHelper.ConvertToUtc(start, timezone), _timezoneHelper.ConvertToUtc(end, timezone));
                var deals = await VisibleDeals(authUserId, await GetParentIdAsync(authUserId), await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "Dashboard"))
                    .Where(d => d.CreatedAt >= start && d.CreatedAt <= end).Select(d => new { d.Id, d.Name, d.Amount, Board = d.Board.Name, d.Board.PipelineId }).ToListAsync();
                // Only pipelines with at least one deal in the period can appear.
                var pipelineIds = deals.Select(d => d.PipelineId).Distinct().ToList();
                var pipelines = await _dbContext.Pipelines.AsNoTracking().Where(p => pipelineIds.Contains(p.Id)).ToListAsync();
                // An id matches either the pipeline itself or its parent, so choosing a parent
                // keeps its sub-pipelines.
                if (dto.PipelineIds is { Count: > 0 }) pipelines = pipelines.Where(p => dto.PipelineIds.Contains(p.Id.ToString()) || dto.PipelineIds.Contains(p.ParentId.ToString()!)).ToList();
                if (!string.IsNullOrEmpty(search)) pipelines = pipelines.Where(p => p.Name!.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
                var cards = pipelines.Select(p =>
                {
                    // The counts cover only deals on this pipeline's own boards. Sub-pipeline
                    // deals are not added to the parent.
                    var own = deals.Where(d => d.PipelineId == p.Id).ToList();
                    return new { PipelineId = p.Id, PipelineName = p.Name, p.ParentId, NoOfDeals = own.Count, Value = own.Sum(d => d.Amount ?? 0), Deals = own };
                });
                // A sort of 1 orders by deal count, highest first. Any other value, including
                // null, orders by name.
                cards = sort == 1 ? cards.OrderByDescending(c => c.NoOfDeals) : cards.OrderBy(c => c.PipelineName);
                return new ResponseType { StatusCode = 200, Message = "Pipelines and deals fetched successfully.", Data = cards.ToList() };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }

        private async Task<ResponseType> FetchStagesByPipeline(string pipelineId)
        {
            try
            {
                // A malformed id throws and is returned as 500. Stages come in board Index order.
                var stages = await _dbContext.Boards.Where(b => b.PipelineId == Guid.Parse(pipelineId) && !b.IsDeleted).OrderBy(b => b.Index)
                    .Select(b => new { b.Id, b.Name, b.PipelineId }).ToListAsync();
                // A pipeline with no live boards is reported as 404, not as an empty list.
                if (stages.Count == 0) return new ResponseType { StatusCode = 404, Message = "No stages found for this pipeline." };
                return new ResponseType { StatusCode = 200, Message = "Stages fetched successfully.", Data = stages };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }

        private static object dealDataMaper(IGrouping<string?, Deal> group) => new
        {
            PipelineName = group.Key,
            Count = group.Count(),
            Deals = group.Select(d => new { d.Id, d.Name, d.TicketId, Board = d.Board?.Name, Priority = d.TicketPriority.ToString(), d.CreatedAt }).ToList()
        };

        public async Task<ResponseType> GetUsers()
        {
            var parentId = await GetParentIdAsync(_jwtToken.ExtractUserId());
            // The parent account and every user under it.
            var users = await _dbContext.Users.Where(u => u.Id == parentId || u.ParentId == parentId).OrderBy(u => u.Name)
                .Select(u => new { u.Id, u.Name, u.Email }).ToListAsync();
            return new ResponseType { StatusCode = 200, Message = "Users fetched successfully.", Data = users };
        }

        public async Task<ResponseType> GetTeams()
        {
            var parentId = await GetParentIdAsync(_jwtToken.ExtractUserId());
            var teams = await _dbContext.Teams.Where(t => t.UserId == parentId).OrderBy(t => t.Name).Select(t => new { t.Id, t.Name }).ToListAsync();
            return new ResponseType { StatusCode = 200, Message = "Teams fetched successfully.", Data = teams };
        }

        // Hours after which a mail counts as not responded (the user's setting, 72 by default).
        public async Task<ResponseType> GetEmailNotResponedSetting()
        {
            var authUserId = _jwtToken.ExtractUserId();
            var setting = await _dbContext.UserSettings.FirstOrDefaultAsync(s => s.UserId == authUserId);
            // A user without a settings row gets 72 hours.
            return new ResponseType { StatusCode = 200, Message = "Setting fetched successfully.", Data = new { NotRespondedHours = setting?.NotRespondedHours ?? 72 } };
        }

        // The e-mail charts count the messages that the connected accounts keep in the database.
        private async Task<(List<EmailMessage> messages, List<ClosedMessage> closed)?> EmailData(EmailKpiDto dto)
        {
            var authUserId = _jwtToken.ExtractUserId();
            var timezone = _jwtToken.ExtractTimezone();
            var parentId = await GetParentIdAsync(authUserId);
            // The user's own accounts plus the parent's accounts marked Shared.
            var accounts = _dbContext.Emails.Where(e => e.UserId == authUserId || (e.UserId == parentId && e.AccessType == EmailAccessType.Shared));
            // An unknown or foreign account id leaves no accounts, and the callers answer 404.
            if (Guid.TryParse(dto.EmailAccountKpiId, out var accountId)) accounts = accounts.Where(e => e.Id == accountId);
            var ids = await accounts.Select(e => e.Id).ToListAsync();
            // Null means no account. The callers turn it into 404.
            if (ids.Count == 0) return null;
            var (start, end) = (DateTime.MinValue, DateTime.MaxValue);
            if (dto.FilterBy != null) (start, end, _, _) = GetFilteredDates(dto.FilterBy);
            // These strings are parsed with the current culture. An unparsable value throws, which
            // the callers return as 500.
            if (dto.StartDate != null && dto.EndDate != null) (start, end) = (DateTime.Parse(dto.StartDate).Date, DateTime.Parse(dto.EndDate).Date.AddDays(1).AddTicks(-1));
            if (start != DateTime.MinValue) (start, end) = (_timezoneHelper.ConvertToUtc(start, timezone), _timezoneHelper.ConvertToUtc(end, timezone));
            var messages = await _dbContext.EmailMessages.Where(m => ids.Contains(m.EmailId) && m.CreatedAt >= start && m.CreatedAt <= end).ToListAsync();
            // Closed records are not limited to the period. They only count through a matching
            // MessageId of a message in the period.
            var closed = await _dbContext.ClosedMessages.Where(m => ids.Contains(m.EmailId) && m.IsClosed).ToListAsync();
            return (messages, closed);
        }

        private static ResponseType NoAccounts() => new() { StatusCode = 404, Message = "No email account found on the server!" };

        public async Task<ResponseType> GetEmailKpisAsync(EmailKpiDto emailKpiDto)
        {
            try
            {
                // Matches only when EmailData returned a value.
                if (await EmailData(emailKpiDto) is not var (messages, closed)) return NoAccounts();
                var received = messages.Where(m => !m.IsSent).ToList();
                // A received message counts as unopened when it has no closed record.
                var unopened = received.Count(m => !closed.Any(c => c.MessageId == m.MessageId));
                return new ResponseType { StatusCode = 200, Message = "Message details fetched successfully!", Data = new { totalCount = new[] { received.Count, unopened } } };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.Message }; }
        }

        public async Task<ResponseType> GetEmailClosedKpisAsync(EmailKpiDto emailKpiDto)
        {
            try
            {
                if (await EmailData(emailKpiDto) is not var (messages, closed)) return NoAccounts();
                var received = messages.Where(m => !m.IsSent).ToList();
                var closedCount = received.Count(m => closed.Any(c => c.MessageId == m.MessageId));
                // The second number is the received messages still open: 10 received with 4 closed
                // gives [4, 6].
                return new ResponseType { StatusCode = 200, Message = "Closed messages fetched successfully!", Data = new { totalCount = new[] { closedCount, received.Count - closedCount } } };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.Message }; }
        }

        public async Task<ResponseType> GetEmailAnalysisKpisAsync(EmailKpiDto emailKpiDto)
        {
            try
            {
                if (await EmailData(emailKpiDto) is not var (messages, _)) return NoAccounts();
                return new ResponseType { StatusCode = 200, Message = "Email analysis fetched successfully!", Data = new { Received = messages.Count(m => !m.IsSent), Sent = messages.Count(m => m.IsSent) } };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.Message }; }
        }
    }
}
