using obnora.Abstracts.Analytics.ModuleAnalytics;
using obnora.Data;
using obnora.DTOs.Response.Analytics.ModuleAnalytics.PipelineAnalytics;
using obnora.DTOs.Response.Global;
using obnora.Models;
using obnora.Utils.Constants;
using obnora.Utils.GlobalErrorHandler.Exceptions.Http;
using obnora.Utils.GlobalErrorHandler.ExceptionTypes.Http;
using obnora.Utils.Helper;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;

namespace obnora.Repositories.Analytics.ModuleAnalytics;

public partial class PipelineAnalyticsRepo : IPipelineAnalyticsRepo
{
    private int CountFilteredDeals(IEnumerable<Deal> deals, DateTime startDate, DateTime endDate, List<Guid>? userTeamIds, Guid? authUserId)
    {
        return deals.Count(d =>
            (userTeamIds == null ||
             d.DealTeams.Any(dt => userTeamIds.Contains(dt.TeamId)) ||
             !authUserId.HasValue || d.DealUsers.Any(du => du.UserId == authUserId)) &&
            (TimeRange.IsWithinDateRange(d.CreatedAt, startDate, endDate) ||
             TimeRange.IsWithinDateRange(d.UpdatedAt, startDate, endDate))
        );
    }
}
