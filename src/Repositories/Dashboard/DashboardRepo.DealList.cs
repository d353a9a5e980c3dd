/*
 * Builds one page of deal rows for a dashboard list. GetDealListAsync filters the deals the caller
 * can reach, then sorts and pages them in the database. It then flattens each loaded deal into a
 * dynamic object. GetPropertyName turns member lambdas into names, so most row keys follow the
 * model's property names, camel-cased by ToCamelCase. Board, pipeline, users, teams, labels,
 * channels, company, custom fields and activity logs are loaded eagerly in the same query, so the
 * flattening loop finds them already loaded.
 */
using System.Dynamic;
using System.Linq.Expressions;
using obnora.Models;
using obnora.Utils.Helper;
using Microsoft.EntityFrameworkCore;
using static obnora.Utils.Enums.RoleEnums;
using obnora.Utils;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo
    {
        public async Task<(List<dynamic>? report, int totalRows)> GetDealListAsync(
            Guid authUserId, VisibilityLevel visibility, List<Guid>? userTeamIds, string sortKey, string sortDir, string userTimezone,
            Guid? boardId, Guid? pipelineId, Guid? dealId, DateTime? startDate, DateTime? endDate)
        {
            // A deal is reachable when the caller is one of its users or when any of its teams is
            // in userTeamIds.
            var baseQuery = appDbContext.Deals
                .Include(d => d.Board)
                    .ThenInclude(b => b.Pipeline)
                .Include(d => d.DealCustomFieldValues)
                    .ThenInclude(d => d.CustomField)
                .Include(d => d.DealChannels)
                    .ThenInclude(d => d.Channel)
                .Include(d => d.Company)
                .Include(d => d.DealTeams)
                    .ThenInclude(t => t.Team)
                .Include(d => d.Labels)
                .Include(d => d.DealUsers)
                    .ThenInclude(u => u.User)
                .Include(d => d.ActivityLogs)
                .Where(d => d.DealUsers.Any(du => du.UserId == authUserId) || d.DealTeams.Any(dt => userTeamIds!.Contains(dt.TeamId)));

            if (boardId != null)
                baseQuery = baseQuery.Where(d => d.BoardId == boardId);

            if (dealId != null)
                baseQuery = baseQuery.Where(d => d.Id == dealId);

            if (pipelineId != null)
                baseQuery = baseQuery.Where(d => d.Board.PipelineId == pipelineId);

            // The date window applies only when both bounds are given, and it includes deals
            // created exactly on either bound.
            if (startDate != null && endDate != null)
                baseQuery = baseQuery.Where(d => d.CreatedAt >= startDate && d.CreatedAt <= endDate);

            // Apply sorting
            baseQuery = sortKey switch
            {
                "DealTitle" => sortDir == "asc" ? baseQuery.OrderBy(d => d.Name) : baseQuery.OrderByDescending(d => d.Name),
                "CreatedDate" => sortDir == "asc" ? baseQuery.OrderBy(d => d.CreatedAt) : baseQuery.OrderByDescending(d => d.CreatedAt),
                _ => sortDir == "asc" ? baseQuery.OrderBy(d => d.CreatedAt) : baseQuery.OrderByDescending(d => d.CreatedAt)
            };

            // Any sortDir other than "asc" sorts descending, and an unknown sortKey sorts by
            // creation date. The count runs before paging, so totalRows covers every match. The
            // page itself comes from PageNumber and PageSize; for example, page 3 of size 20 skips
            // 40 rows and takes 20.
            int totalRows = await baseQuery.CountAsync();
            var deals = await baseQuery
                .Skip((PageNumber - 1) * PageSize)
                .Take(PageSize)
                .ToListAsync();

            List<dynamic>? rows = [];

            foreach (var d in deals)
            {
                // Each row is an ExpandoObject, and TryAdd keeps the first value if a key repeats.
                ExpandoObject eo = new();

                eo.TryAdd(GetPropertyName<Deal>(d => d.Id).ToCamelCase(), d.Id);
                eo.TryAdd(GetPropertyName<Deal>(d => d.TicketId).ToCamelCase(), d.TicketId);
                eo.TryAdd(GetPropertyName<Deal>(d => d.Name).ToCamelCase(), d.Name);
                eo.TryAdd(nameof(Deal.CreatedDate).ToCamelCase(), d.CreatedAt);
                eo.TryAdd(nameof(DealForecast.ForecastValue).ToCamelCase(), d.DealForecastValues);
                eo.TryAdd(GetPropertyName<Deal>(d => d.Value).ToCamelCase(), d.Value);
                eo.TryAdd(GetPropertyName<Deal>(d => d.Order).ToCamelCase(), d.Order);
                // Only the first label and the first channel link go into the row, and each is
                // null when the deal has none.
                eo.TryAdd(GetPropertyName<Deal>(d => d.Label).ToCamelCase(), d.Labels.FirstOrDefault());
                eo.TryAdd(GetPropertyName<DealChannel>(d => d.Channel).ToCamelCase(), d.DealChannels.FirstOrDefault());
                eo.TryAdd(GetPropertyName<Deal>(d => d.TicketPriority).ToCamelCase(), d.TicketPriority.ToString());
                eo.TryAdd(GetPropertyName<Deal>(d => d.Status).ToCamelCase(), d.Status);
                eo.TryAdd(GetPropertyName<Deal>(d => d.DealUsers).ToCamelCase(), d.DealUsers.Select(d => d.User.Name));
                eo.TryAdd(GetPropertyName<Deal>(d => d.DealTeams).ToCamelCase(), d.DealTeams.Select(d => d.Team.Name));
                eo.TryAdd(GetPropertyName<Deal>(d => d.UpdatedAt).ToCamelCase(), d.UpdatedAt);
                eo.TryAdd(nameof(d.ExpectedClosureDate).ToCamelCase(), d.ExpectedClosureDate);
                // These two keys are written as literals, not camel-cased. Logs that are not
                // system generated count as actions, and the rest count as activities.
                eo.TryAdd("ActionsCount", d.ActivityLogs.Count(a => !a.SystemGenerated));
                eo.TryAdd("ActivitiesCount", d.ActivityLogs.Count(a => a.SystemGenerated));
                eo.TryAdd(GetPropertyName<Deal>(d => d.Company).ToCamelCase(), d.Company);
                eo.TryAdd(GetPropertyName<Deal>(d => d.ClosedAt).ToCamelCase(), d.ClosedAt);
                // The board is reduced to its id and name plus a nested pipeline id and name.
                eo.TryAdd(nameof(Deal.Board).ToCamelCase(), new
                {
                    d.Board.Id,
                    d.Board.Name,
                    Pipeline = new { d.Board.Pipeline.Id, d.Board.Pipeline.Name }
                });
                eo.TryAdd(nameof(d.RotValues).ToCamelCase(), d.RotValues);

                // Select is deferred, so custom field values are serialized through
                // JsonHelper.TrySerializeObject each time the row's sequence is enumerated.
                var customFields = d.DealCustomFieldValues.Select(d => new
                {
                    fieldName = d.CustomField.Name,
                    fieldType = d.CustomField.FieldType,
                    value = JsonHelper.TrySerializeObject(d.Value)
                });

                eo.TryAdd(GetPropertyName<Deal>(d => d.OrderIndex).ToCamelCase(), d.OrderIndex);
                eo.TryAdd(GetPropertyName<Deal>(d => d.DealCustomFieldValues).ToCamelCase(), customFields);

                rows.Add(eo);
            }

            return (rows, totalRows);
        }

        #region Helpers

        /// <summary>
        /// Returns the member name in a lambda such as d =&gt; d.Name. A value-type member such as
        /// d =&gt; d.Id is wrapped in a boxing conversion, a UnaryExpression, and is unwrapped in
        /// the second branch. Any other body, such as a method call, throws ArgumentException.
        /// </summary>
        static string GetPropertyName<T>(Expression<Func<T, object>> expression)
        {
            if (expression.Body is MemberExpression memberExpression)
            {
                return memberExpression.Member.Name;
            }

            // Handle UnaryExpression (for non-nullable types being boxed as object)
            if (expression.Body is UnaryExpression unaryExpression && unaryExpression.Operand is MemberExpression operand)
            {
                return operand.Member.Name;
            }

            throw new ArgumentException("Invalid expression for property.");
        }

        #endregion
    }
}
