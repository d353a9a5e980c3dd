/*
 * Pushes fresh dashboard data to every SignalR connection that has subscribed to dashboard
 * updates. Subscriptions come from a static registry on the hub. They are grouped by user and by a
 * string key built from their filters, so data is fetched once per distinct user and filter pair
 * and sent to every connection in that pair. For each group, a claims principal for that user is
 * put on the HTTP context around the repository call, and the original user or context is restored
 * afterwards. Errors are logged and swallowed both for the whole run and for each group, so one
 * failing group does not stop the rest.
 */
using obnora.SignalRHub.DashboardHub;
using obnora.Repositories.Dashboard;
using obnora.Utils.ResponseTypes;
using obnora.Configurations;
using obnora.Utils.TokenClaims;
using obnora.Models;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace obnora.Services
{
    /// <summary>
    /// Keeps no per-call state of its own; the shared state it touches is the hub's connection
    /// registry and the accessor's HttpContext, which it overwrites for a while.
    /// </summary>
    public class DashboardChangeNotificationService : IDashboardChangeNotificationService
    {
        private readonly IHubContext<DashboardHub> _hubContext;
        private readonly IDashboardRepo _dashboardRepo;
        private readonly ILogger<DashboardChangeNotificationService> _logger;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public DashboardChangeNotificationService(
            IHubContext<DashboardHub> hubContext,
            IDashboardRepo dashboardRepo,
            ILogger<DashboardChangeNotificationService> logger,
            IHttpContextAccessor httpContextAccessor)
        {
            _hubContext = hubContext;
            _dashboardRepo = dashboardRepo;
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
        }

        public async Task NotifyDashboardUpdateAsync()
        {
            try
            {
                _logger.LogInformation("Starting dashboard update notification process");

                // The registry is read through a static member, so it is shared across the process
                // rather than per request; an empty result ends the run before any data is
                // fetched.
                var connections = DashboardHub.GetAllSubscribedConnections();
                
                if (!connections.Any())
                {
                    _logger.LogInformation("No subscribed connections found, skipping dashboard update notification");
                    return;
                }

                _logger.LogInformation("Found {ConnectionCount} subscribed connection(s) for dashboard updates", connections.Count);

                // Anonymous-type keys compare by value, so connections of one user whose filters
                // give the same key share a group, even when their PipelineIds come in different
                // orders, because GetFilterKey sorts them.
                var connectionsByUserAndFilter = connections
                    .GroupBy(c => new { c.UserId, FilterKey = GetFilterKey(c.Filters) })
                    .ToList();

                _logger.LogInformation("Grouped connections into {GroupCount} unique user/filter combination(s)", connectionsByUserAndFilter.Count());

                var tasks = new List<Task>();

                foreach (var group in connectionsByUserAndFilter)
                {
                    // Members of a group share a key, so the first connection's filters stand in
                    // for all of them; Timezone is not in the key, so the first connection's
                    // Timezone is used for the whole group.
                    var firstConnection = group.First();
                    // A group whose filters are null has an empty key and gets no update.
                    if (firstConnection.Filters != null)
                    {
                        await SendDashboardUpdateToGroup(group, firstConnection); // one after another: the groups share the scoped DatabaseContext
                    }
                }

                await Task.WhenAll(tasks);

                _logger.LogInformation("Completed dashboard update notification process for all connections");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error notifying dashboard updates");
            }
        }

        private async Task SendDashboardUpdateToGroup(IGrouping<object, DashboardConnection> group, DashboardConnection connection)
        {
            try
            {
                // Create claims for the user
                var claims = new List<Claim>
                {
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", connection.UserId.ToString()),
                    new Claim("Timezone", connection.Timezone),
                    new Claim("DateFormat", "dd MMMM, yyyy"), // Default format
                    new Claim("TimeFormat", "HH:mm:ss"), // Default format
                    new Claim("Currency", "USD") // Default currency
                };

                // The non-empty "Bearer" authentication type makes the identity count as
                // authenticated; the claims carry the connection's user id and timezone plus fixed
                // date, time and currency values rather than any per-user settings.
                var identity = new ClaimsIdentity(claims, "Bearer");
                var principal = new ClaimsPrincipal(identity);

                // Store original HttpContext user
                var originalContext = _httpContextAccessor.HttpContext;
                // Captured before any change so the finally block can put it back; both may be
                // null when no HTTP request is in progress.
                var originalUser = originalContext?.User;

                try
                {
                    // Set the user context for claims extraction
                    if (originalContext == null)
                    {
                        // With no ambient context, a throwaway DefaultHttpContext is created only
                        // to carry the principal.
                        _httpContextAccessor.HttpContext = new DefaultHttpContext
                        {
                            User = principal
                        };
                    }
                    else
                    {
                        // Inside a request the live context's User is overwritten, so that request
                        // sees this principal until the finally block runs.
                        originalContext.User = principal;
                    }

                    _logger.LogDebug("Fetching dashboard data for user {UserId} with filter: {FilterKey}", 
                        connection.UserId, GetFilterKey(connection.Filters));

                    // Get dashboard data for this user with their filters
                    var dashboardResponse = await _dashboardRepo.GetDashboardData(
                        connection.Filters, 
                        connection.UserId, 
                        false);

                    // A non-200 status or null data skips this group without sending anything, and
                    // the finally block still restores the context.
                    if (dashboardResponse.StatusCode != 200 || dashboardResponse.Data == null)
                    {
                        _logger.LogWarning("Failed to get dashboard data for user {UserId} with filters. Status: {StatusCode}", 
                            connection.UserId, dashboardResponse.StatusCode);
                        return;
                    }

                    // Every connection id in the group gets the same payload, because all of them
                    // share one user and filter key.
                    var connectionIds = group.Select(c => c.ConnectionId).ToList();

                    _logger.LogInformation("Sending dashboard update to {ConnectionCount} connection(s) for user {UserId}", 
                        connectionIds.Count, connection.UserId);

                    // Send update to all connections in this group (same user + filter combination)
                    await _hubContext.Clients.Clients(connectionIds).SendAsync("DashboardDataUpdated", dashboardResponse.Data);

                    _logger.LogDebug("Successfully sent dashboard update to {ConnectionCount} connection(s) for user {UserId}", 
                        connectionIds.Count, connection.UserId);
                }
                finally
                {
                    // Restore original context
                    if (originalContext != null && originalUser != null)
                    {
                        // If the original context existed but its User was null, nothing is
                        // restored and the principal stays on that context.
                        originalContext.User = originalUser;
                    }
                    else if (originalContext == null)
                    {
                        // Removes the temporary context so later code on this flow does not see
                        // it.
                        _httpContextAccessor.HttpContext = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps one group's failure from reaching the loop, so the remaining
                // groups are still processed.
                _logger.LogError(ex, "Error sending dashboard update to group for user {UserId}", connection.UserId);
            }
        }

        /// <summary>
        /// Null filters give an empty key. Otherwise, with both dates null and PipelineIds {3, 1},
        /// the key is "_", "_", FilterBy, "_", then "1,3". Null and empty PipelineIds both give an
        /// empty last part, so they share a key.
        /// </summary>
        private string GetFilterKey(DTO.Dashboard.DashboardFilteringDto? filters)
        {
            if (filters == null)
                return string.Empty;

            // Create a unique key based on filter values
            var pipelineIds = filters.PipelineIds != null 
                ? string.Join(",", filters.PipelineIds.OrderBy(x => x))
                : string.Empty;
            
            // Dates use a fixed yyyy-MM-dd format so equal dates always give the same text; a null
            // date leaves its part empty but keeps the underscore separators.
            return $"{filters.StartDate?.ToString("yyyy-MM-dd")}_{filters.EndDate?.ToString("yyyy-MM-dd")}_{filters.FilterBy}_{pipelineIds}";
        }
    }
}
