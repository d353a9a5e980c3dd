/*
 * Builds two dashboard responses wrapped in ResponseType objects. The first is a filtered,
 * name-ordered list of pipelines with their active sub-pipelines. The second is an .xlsx workbook
 * assembled from whichever dashboard datasets are present in a keyed dictionary. Both methods turn
 * exceptions into a 500 response instead of throwing. The pipeline list is narrowed in memory
 * after one load, and each export sheet is added only when its key exists.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using obnora.DTO;
using obnora.DTO.Dashboard;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using NPOI.XSSF.UserModel;
using static obnora.Utils.Enums.RoleEnums;
using static obnora.Utils.Enums.Statuses;

namespace obnora.Repositories.Dashboard;

using Pipeline = obnora.Models.Pipeline;

public partial class DashboardRepo : IDashboardRepo
{
    /// <summary>
    /// userTeamId is optional. An empty or non-GUID value skips the team narrowing, and Team
    /// visibility narrows further to the caller's own team memberships. Returns 404 when nothing
    /// survives the filters.
    /// </summary>
    public async Task<ResponseType> GetPipelinesListAsync(Guid userId, VisibilityLevel visibility, string userTeamId)
    {
        ResponseType response;
        response = new ResponseType();
        try
        {
            List<Pipeline> pipelines;
            List<Guid> teamIds = new List<Guid>();
            Guid? userteamGuid = default(Guid?);
            Guid parsedTeamId;
            if (!string.IsNullOrEmpty(userTeamId) && Guid.TryParse(userTeamId, out parsedTeamId))
            {
                userteamGuid = parsedTeamId;
            }
            if (visibility == VisibilityLevel.Team)
            {
                // Membership team ids are loaded only for Team visibility. For other levels the
                // list stays empty and is never used.
                teamIds = await _dbContext.UserTeams.Where(x => x.UserId == userId).Select(x => x.TeamId).ToListAsync();
            }
            // Loads every pipeline with teams, users and children's teams and users. AsSplitQuery
            // issues separate queries per include instead of one wide join. All filtering below
            // then runs in memory on this result.
            pipelines = await (from p in _dbContext.Pipelines.AsNoTracking().AsSplitQuery().Include(p => p.PipelineTeams).ThenInclude(p => p.Team).Include(p => p.PipelineUsers).ThenInclude(p => p.User).Include(p => p.Children).ThenInclude(c => c.PipelineTeams).Include(p => p.Children).ThenInclude(c => c.PipelineUsers)
                    orderby p.Name
                    select p).ToListAsync();
            List<Pipeline> filteredPipelines;
            // Keeps pipelines with at least one active, undeleted team and at least one active,
            // undeleted user. That user must also meet either the fenlaTixId-with-email condition
            // or have an AadObjectId.
            filteredPipelines = pipelines.Where(p => p.PipelineTeams.Any(pt => pt.Team != null && pt.Team.Status == Ouch_Ticket_statuses.Active && pt.Team.DeletedOn == null) && p.PipelineUsers.Any(pu => pu.User != null && pu.User.Status == Ouch_User_statuses.Active && pu.User.DeletedOn == null && (pu.User.fenlaTixId != null && (pu.User.Email?.Contains("@partner-one.example") == false || pu.User.Email?.Contains("@partner-two.example") == false) || pu.User.AadObjectId != null))).ToList();
            if (userteamGuid.HasValue)
            {
                // A pipeline matches the requested team if the team is assigned to it directly or
                // to any of its children.
                filteredPipelines = filteredPipelines.Where(p => p.PipelineTeams.Any(pt => pt.TeamId == userteamGuid) || p.Children.Any(c => c.PipelineTeams.Any(pt => pt.TeamId == userteamGuid))).ToList();
            }
            if (visibility == VisibilityLevel.Team)
            {
                // Same parent-or-child match as above, but against any of the user's membership
                // teams. When both filters apply, a pipeline must pass both.
                filteredPipelines = filteredPipelines.Where(p => p.PipelineTeams.Any(pt => teamIds.Any(t => t == pt.TeamId)) || p.Children.Any(c => c.PipelineTeams.Any(pt => teamIds.Any(t => t == pt.TeamId)))).ToList();
            }
            var pipelineDtos = filteredPipelines.Select(p => new
                {
                    Id = p.PipelineId,
                    Name = p.Name,
                    SubPipelines = (from sub in p.Children
                        where sub.Status == Ouch_Ticket_statuses.Active && sub.DeletedOn == null
                        select new
                        {
                            Id = sub.PipelineId,
                            Name = sub.Name
                        }).ToList()
                }).OrderBy(p => p.Name).ToList();
            // An empty result after filtering gives 404 rather than 200 with an empty list.
            if (!pipelineDtos.Any())
            {
                response.StatusCode = 404;
                response.Message = "Pipelines not found!";
                return response;
            }
            response.StatusCode = 200;
            response.Message = "Pipelines fetched successfully!";
            response.Data = pipelineDtos;
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            // Prefers the inner exception's message, which for EF failures usually carries the
            // database error.
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }
        return response;
    }

    [ExcludeFromCodeCoverage]
    [Description("API which exports Widgets and Tabular data to Excel")]
    public async Task<ResponseType> UpdateExcelAsync(Dictionary<string,object> responseDataList)
    {
        ResponseType responseFromLogic;
        try
        {
            var workbook = new XSSFWorkbook();
            // Each section adds one sheet only when its key is present, so the workbook holds
            // between zero and five sheets in this order.
            if (responseDataList.TryGetValue(DASHBOARD_DATA, out var square))
            {
                List<obnora.DTO.Dashboard.TicketMetric> list;
                // A value that is not a TicketMetric sequence becomes an empty list, so the sheet
                // is still created with headers only.
                list = (square is IEnumerable<obnora.DTO.Dashboard.TicketMetric> ticketMetrics) ? ticketMetrics.ToList() : null;
                if (list == null)
                {
                    list = new List<obnora.DTO.Dashboard.TicketMetric>();
                }
                List<obnora.DTO.Dashboard.TicketMetric> ticketMetrics2 = list;
                EmbedSheet(workbook, "Dashboard Data", ticketMetrics2, new string[2] { "Name", "Count" });
            }
            if (responseDataList.TryGetValue(OPEN_TICKETS, out var closedTickets))
            {
                // Reads exactly the first three categories and counts. A null or mismatched value,
                // or fewer than three entries, throws and ends in the catch with a 500.
                var closedTicketsCount = closedTickets as OpenTicketsByPriorityResponse;
                var data = new[]
                {
                    new { Priority = closedTicketsCount.Categories[0], Count = closedTicketsCount.Counts[0] },
                    new { Priority = closedTicketsCount.Categories[1], Count = closedTicketsCount.Counts[1] },
                    new { Priority = closedTicketsCount.Categories[2], Count = closedTicketsCount.Counts[2] }
                };

                EmbedSheet(workbook, "Open Tickets by priority", data, new string[2] { "Priority", "Count" });
            }
            if (responseDataList.TryGetValue(TEAM_AVG_RESPONSE, out var avgResolution))
            {
                var teamAverageResolutions = avgResolution as TeamAverageResolutionResponse;

                // The single response object is wrapped in a one-item list so it can go through
                // the same sheet-building call as the row lists.
                EmbedSheet(workbook, "Team Average resolution time", new List<TeamAverageResolutionResponse>(1){ teamAverageResolutions }, new string[2] { "Metric", "Value" });
            }
            if (responseDataList.TryGetValue(USER_AVG_RESPONSE, out var userAvgResponseTime))
            {
                var userAvgResponseTimes = userAvgResponseTime as List<ResolutionResponseResult>;

                var reportData = userAvgResponseTimes.Select(x => new
                {
                    User = x.UserName ?? "Unknown",
                    AvgResponse = x.AverageResponseTime,
                    AvgResolution = x.AverageResolutionTime
                });
                EmbedSheet(workbook, "User Average resolution time", reportData,
                new string[3] { "User", "Average Response Time", "Average Resolution Time" });
            }

            if (responseDataList.TryGetValue(USER_REVENUE, out var UserAvgReVenue))
            {
                var userAvgResolutionTimes = UserAvgReVenue as UserRevenueResponse;
                var revenues = userAvgResolutionTimes.Data;
                // Rows follow Xaxis, and a missing revenue becomes 0. For example, three dates
                // with two revenues give a third row with Revenue 0.
                var reportData = userAvgResolutionTimes.Xaxis.Select((date, i) => new
                {
                    Date = date,
                    Revenue = i < revenues.Count ? revenues[i] : 0d
                });
                EmbedSheet(workbook, "User Revenue Response", reportData,
                new string[2] { "Date", "Revenue" });
            }

            // The workbook is written and closed before the bytes are copied out, so Content holds
            // the full .xlsx.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                workbook.Write(memoryStream, false);
                workbook.Close();
                var fileBytes = memoryStream.ToArray();
                responseFromLogic = new ResponseType
                {
                    StatusCode = 200,
                    Message = "Excel report generated successfully.",
                    Data = new
                    {
                        FileName = $"Analytics_Report_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                        ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                        Content = fileBytes
                    }
                };
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a cast or index error above, returns 500 with no file data.
            responseFromLogic = new ResponseType
            {
                StatusCode = 500,
                Message = $"Export failed: {ex.Message}"
            };
        }
        return responseFromLogic;
    }
}
