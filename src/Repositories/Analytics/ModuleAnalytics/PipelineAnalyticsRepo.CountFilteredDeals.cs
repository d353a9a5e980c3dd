/*
 * Counts in-memory deals that pass an access check and were created or updated within an inclusive
 * date range.
 */
using obnora.Models;
using obnora.Utils.Helper;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;

namespace obnora.Repositories.Analytics.ModuleAnalytics;

public partial class PipelineAnalyticsRepo : IPipelineAnalyticsRepo
{
    private int CountFilteredDeals(IEnumerable<Deal> deals, DateTime startDate, DateTime endDate, List<Guid>? userTeamIds, Guid? authUserId)
    {
        // Any one access clause admits a deal, so a null authUserId admits all deals even when
        // userTeamIds is given; a deal created earlier still counts if updated within the range.
        return deals.Count(d =>
            (userTeamIds == null ||
             d.DealTeams.Any(dt => userTeamIds.Contains(dt.TeamId)) ||
             !authUserId.HasValue || d.DealUsers.Any(du => du.UserId == authUserId)) &&
            ((d.CreatedAt >= startDate && d.CreatedAt <= endDate) ||
             (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate))
        );
    }
}
