/*
 * Keeps a process-wide registry of dashboard SignalR connections and lets each client opt in to
 * updates with a set of filters. OnConnectedAsync resolves the caller's Guid from its claims and
 * aborts the connection when none is found. Otherwise it stores a DashboardConnection carrying the
 * user's saved timezone. SubscribeToDashboard and UnsubscribeFromDashboard set or clear Filters on
 * that stored entry, and the static queries treat a non-null Filters as subscribed.
 * OnDisconnectedAsync removes the entry, so subscribing only works between connect and disconnect.
 */
using Microsoft.AspNetCore.SignalR;
using System.Security.Claims;
using System.Collections.Concurrent;
using obnora.DTO.Dashboard;
using obnora.Configurations;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.SignalRHub.DashboardHub
{
    public class DashboardHub : Hub
    {
        private readonly DatabaseContext _context;
        private readonly IJwtToken _jwtToken;
        /// <summary>
        /// Static because SignalR creates a new hub instance for each invocation. This dictionary,
        /// keyed by connection id, is the only state carried from OnConnectedAsync to later calls,
        /// and it lives only in this process's memory.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DashboardConnection> _connections = new();

        public DashboardHub(DatabaseContext context, IJwtToken jwtToken)
        {
            _context = context;
            _jwtToken = jwtToken;
        }

        public override async Task OnConnectedAsync()
        {
            var userId = GetUserIdFromContext();
            // Guid.Empty means no usable user claim. The abort happens before anything is stored,
            // so such a connection never appears in the static queries.
            if (userId == Guid.Empty)
            {
                Context.Abort();
                return;
            }

            // Get user's timezone
            var user = await _context.Users
                .Include(u => u.Setting)
                .FirstOrDefaultAsync(u => u.Id == userId);

            var userTimezone = user?.Setting?.TimeZone ?? "America/Los_Angeles";

            var connection = new DashboardConnection
            {
                ConnectionId = Context.ConnectionId,
                UserId = userId,
                Timezone = userTimezone,
                ConnectedAt = DateTime.UtcNow
            };

            // If the id were already present, TryAdd would keep the existing entry and drop this
            // one.
            _connections.TryAdd(Context.ConnectionId, connection);
            
            await base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception? exception)
        {
            _connections.TryRemove(Context.ConnectionId, out _);
            await base.OnDisconnectedAsync(exception);
        }

        public async Task SubscribeToDashboard(DashboardFilteringDto filters)
        {
            // No entry exists if OnConnectedAsync aborted the connection, so the caller gets an
            // Error message rather than an exception.
            if (!_connections.TryGetValue(Context.ConnectionId, out var connection))
            {
                await Clients.Caller.SendAsync("Error", "Connection not found. Please reconnect.");
                return;
            }

            // Update connection with filters
            connection.Filters = filters;
            connection.SubscribedAt = DateTime.UtcNow;
            
            await Clients.Caller.SendAsync("Subscribed", "Successfully subscribed to dashboard updates");
        }

        public async Task UnsubscribeFromDashboard()
        {
            if (_connections.TryGetValue(Context.ConnectionId, out var connection))
            {
                // The entry stays registered but drops out of both static queries. The
                // Unsubscribed reply is sent even when no entry existed.
                connection.Filters = null;
            }

            await Clients.Caller.SendAsync("Unsubscribed", "Successfully unsubscribed from dashboard updates");
        }

        /// <summary>
        /// Returns a snapshot with one entry per subscribed connection, so a user with several
        /// connections gets several entries.
        /// </summary>
        public static List<DashboardConnection> GetConnectionsForUser(Guid userId)
        {
            return _connections.Values
                .Where(c => c.UserId == userId && c.Filters != null)
                .ToList();
        }

        public static List<DashboardConnection> GetAllSubscribedConnections()
        {
            return _connections.Values
                .Where(c => c.Filters != null)
                .ToList();
        }

        /// <summary>
        /// Checks NameIdentifier first and then "Uid". The value must parse as a Guid, and a
        /// missing identity, an unparseable value or any exception yields Guid.Empty.
        /// </summary>
        private Guid GetUserIdFromContext()
        {
            try
            {
                var claimsIdentity = Context.User?.Identity as ClaimsIdentity;
                if (claimsIdentity == null) return Guid.Empty;

                // Try multiple common claim types
                var userClaim = claimsIdentity.FindFirst(ClaimTypes.NameIdentifier) ??
                               claimsIdentity.FindFirst("Uid");

                if (userClaim != null && Guid.TryParse(userClaim.Value, out var userId))
                    return userId;
            }
            catch { }

            return Guid.Empty;
        }

    }

    public class DashboardConnection
    {
        public string ConnectionId { get; set; } = string.Empty;
        public Guid UserId { get; set; }
        public string Timezone { get; set; } = "America/Los_Angeles";
        public DashboardFilteringDto? Filters { get; set; }
        public DateTime ConnectedAt { get; set; }
        public DateTime? SubscribedAt { get; set; }
    }
}
