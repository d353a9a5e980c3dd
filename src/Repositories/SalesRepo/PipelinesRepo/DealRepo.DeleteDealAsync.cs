/*
 * Deletes one deal owned by the caller's parent account, together with its dependent rows, inside
 * a database transaction, then writes an audit entry. The caller's user id comes from the token
 * and is mapped to a parent id. The deal is loaded with twelve child collections in one query, the
 * children and then the deal are marked for removal, and one save followed by a commit applies
 * them. A missing deal gives 404; an exception gives 500 with the inner exception's message when
 * there is one.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto;
using obnora.Models;
using obnora.Services;
using obnora.Utils.Extensions;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using AutoMapper;
using Newtonsoft.Json;
using Microsoft.IdentityModel.Tokens;
using obnora.Utils.Helper;
using obnora.Utils.Enums;
using obnora.Utils.Enums.RoleEnums;
using static obnora.Utils.Enums.Pipelines;
using obnora.DTO.Auth ;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using Microsoft.AspNetCore.SignalR;
using Hangfire;
using System.Security.Claims;
using obnora.DTO.Sales.PipelineDto.DealDto;
using obnora.Utils;
using Azure;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class DealRepo : IDealRepo
    {
        /// <summary>
        /// These three properties give local names to the injected context, token service and audit
        /// log repository; the method below uses only these names.
        /// </summary>
        private obnora.Configurations.DatabaseContext _ticketingSystemDbContext => _context;
        private obnora.Utils.TokenClaims.IJwtToken _userClaimService => _jwt;
        private obnora.Repositories.GlobalModulesRepo.IAuditLogRepo _auditLogService => _auditLogRepo;
        // ==================== DELETE TICKET ==================== //
        public async Task<DynamicResponseType<DeleteDealResponseType>> DeleteDealAsync(Guid dealId)
        {
            var response = new DynamicResponseType<DeleteDealResponseType>();

            // The transaction starts outside the try so the catch can roll it back; the using
            // declaration disposes it when the method returns.
            using var transaction = await _ticketingSystemDbContext.Database.BeginTransactionAsync();

            try
            {
                var userId = _userClaimService.ExtractUserId();
                var extractParentId = new ExtractParentId(_ticketingSystemDbContext);
                // Deals are matched on this parent id, not the caller's own id, so users under the
                // same parent can delete each other's deals.
                var parentId = await extractParentId.GetParentIdAsync(userId);

                // Every child collection must be loaded for its RemoveRange below to see its rows;
                // AsSingleQuery fetches the deal and all of them in one SQL statement.
                var ticket = await _ticketingSystemDbContext.Deals
                               .Include(c => c.Notes)
                               .Include(d => d.Attachments)
                               .Include(d => d.DealTeams)
                               .Include(d => d.DealUsers)
                               .Include(d => d.ContactDeals)
                               .Include(d => d.Activities)
                               .Include(d => d.DealCustomFields)
                               .Include(d => d.DealTags)
                               .Include(d => d.DealLogs)
                               .Include(d => d.EmailMessages)
                               .Include(d => d.DealReasons)
                               .Include(d => d.ReasonRemarks)
                               .AsSingleQuery()
                               .FirstOrDefaultAsync(deal => deal.Id == dealId && deal.UserId == parentId);

                // A deal that exists but has another owner also lands here, so the caller cannot
                // tell it apart from a missing id.
                if (ticket == null)
                {
                    response.StatusCode = 404;
                    response.Message = $"Ticket with ID '{dealId}' not found!";
                    return response;
                }

                // Remove related entities
                if (ticket.Notes.Any()) _ticketingSystemDbContext.Notes.RemoveRange(ticket.Notes);
                if (ticket.Attachments.Any()) _ticketingSystemDbContext.Attachments.RemoveRange(ticket.Attachments);
                if (ticket.DealTeams.Any()) _ticketingSystemDbContext.DealTeams.RemoveRange(ticket.DealTeams);
                if (ticket.DealUsers.Any()) _ticketingSystemDbContext.DealUsers.RemoveRange(ticket.DealUsers);
                if (ticket.ContactDeals.Any()) _ticketingSystemDbContext.ContactDeals.RemoveRange(ticket.ContactDeals);
                if (ticket.Activities.Any())
                {
                    var activityIds = ticket.Activities.Select(a => a.Id).ToList();
                    _ticketingSystemDbContext.Activities.RemoveRange(ticket.Activities);
                }
                if (ticket.DealCustomFields.Any()) _ticketingSystemDbContext.DealCustomFields.RemoveRange(ticket.DealCustomFields);
                if (ticket.DealTags.Any()) _ticketingSystemDbContext.DealTags.RemoveRange(ticket.DealTags);
                if (ticket.DealLogs.Any()) _ticketingSystemDbContext.DealLogs.RemoveRange(ticket.DealLogs);
                if (ticket.EmailMessages.Any()) _ticketingSystemDbContext.EmailMessages.RemoveRange(ticket.EmailMessages);
                // The null-forgiving operators assume these two collections are filled by the
                // Include calls above.
                if (ticket.DealReasons!.Any()) _ticketingSystemDbContext.DealReasons.RemoveRange(ticket.DealReasons!);
                if (ticket.ReasonRemarks!.Any()) _ticketingSystemDbContext.ReasonRemarks.RemoveRange(ticket.ReasonRemarks!);

                // The name is read before removal so the audit message can still quote it.
                var ticketName = ticket.Name;

                // Finally remove the ticket itself
                _ticketingSystemDbContext.Deals.Remove(ticket);

                // One save sends every delete; EF Core orders the commands so that dependent rows
                // go before the deal they point to.
                await _ticketingSystemDbContext.SaveChangesAsync();
                await transaction.CommitAsync();

                // Log the deletion
                await _auditLogService.CreateAuditLog(userId, "Delete", "Ticket", $"Deleted ticket: {ticketName}", null, "Deal", dealId);

                // Success is reported only after the commit and the audit entry have both
                // finished.
                response.StatusCode = 200;
                response.Message = "Ticket deleted successfully!";
            }
            catch (Exception err)
            {
                // This undoes any deletes that were sent before the failure.
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                // For example, a foreign key error usually arrives wrapped in an update exception,
                // and the inner message is the one passed back.
                response.Message = err.InnerException?.Message ?? err.Message;
            }

            return response;
        }


    }
}
