/*
 * Broadcasts ticket events to every connected client. Each new connection sends a confirmation to
 * all clients, not just the one that connected, and SendNewTicketCreationMessage relays an event
 * with a null payload to all of them.
 */
using obnora.Configurations;
using Microsoft.AspNetCore.SignalR;

namespace obnora.SignalRHub.TicketHub
{
    public class TicketCreationHub(DatabaseContext context) : Hub
    {
        private readonly DatabaseContext _context = context;

        public override async Task OnConnectedAsync()
        {
            await Clients.All.SendAsync("TicketingHubConnection", "Ticket notification has been connected successfully!");

        }

        public async Task SendNewTicketCreationMessage()
        {
            await Clients.All.SendAsync("ReceivedSecretNotificationFromPrivateUser", null);
        }

        private async Task<Models.User> GetCurrentUser()
        {
            var userId = 0;
            var claimsIdentity = Context.User?.Identity as System.Security.Claims.ClaimsIdentity;
            var uidClaim = claimsIdentity?.FindFirst("Uid");
            // The id is read from the "Uid" claim as an int. A missing or unparseable claim, or a
            // value of 0, returns null before any database lookup.
            if (uidClaim != null && int.TryParse(uidClaim.Value, out var uid))
            {
                userId = uid;
            }
            if(userId == 0)
            {
                return null;
            }

            var user = await _context.Users.FindAsync(userId);
            return user;
        }
    }

}
