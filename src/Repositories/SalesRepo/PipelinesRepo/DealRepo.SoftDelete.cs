/*
 * Soft-deletes a deal by stamping its deletion time inside a read-committed transaction, then
 * records the deletion as an outgoing email: it builds a Graph message and adds an Email row, a
 * chat message and an email log, and writes an activity log through AddActivityLog. The acting
 * user is found by matching dto.ModifiedBy to a user email, and the login id comes from that
 * user's login whose refresh token equals dto.AuthToken. A missing user or deal returns a
 * not-found response, and any exception rolls back and returns an error response. On success the
 * response carries the new email id and the deal mapped to GetAllDealsResponseType.
 */
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Response;
using AutoMapper;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class DealRepo : IDealRepo
    {
        public async Task<DynamicResponseType<DeleteDealResponseType>> SoftDelete(MoveToBoardDto dto)
        {
            // The not-found returns leave without committing, so disposing this transaction at the
            // end of the using scope discards any uncommitted work.
            using var con = await par.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted);
            try
            {
                var user = await par.Users.FirstOrDefaultAsync(u => u.Email == dto.ModifiedBy);
                if (user == null)
                    return Drt.Nf<DeleteDealResponseType>("No user found.");

                // First throws when no login matches both the user and the token, and the catch
                // turns that into an error response. The id is kept as text and parsed back with
                // Guid.Parse for the email log, which succeeds only if that text is a GUID.
                var loginId = par.Logins
                    .First(l => l.UserId == user.Id && l.RefreshToken == dto.AuthToken).Id.ToString();

                // FindAsync looks up the deal by primary key and returns an already tracked
                // instance before querying the database.
                var deal = await par.Deals.FindAsync(dto.DealId);
                if (deal == null)
                    return Drt.Nf<DeleteDealResponseType>("No deal found.");

                // The row is kept and only DeletedAt is set, using local time, whereas the chat
                // message below uses UTC.
                deal.DeletedAt = DateTime.Now;

                var response = new DeleteDealResponseType();

                par.Deals.Update(deal);
                // This write happens inside the open transaction, so other connections under
                // read-committed do not see it until the commit below.
                await par.SaveChangesAsync();

                var from = dto.ModifiedBy!;
                var subject = $"Deal '{deal.Title}' was deleted";
                var body = $"<p>Deal '{deal.Title}' was deleted successfully.</p>";

                var msg = new Microsoft.Graph.Models.Message
                {
                    From = new Microsoft.Graph.Models.Recipient
                    {
                        EmailAddress = new Microsoft.Graph.Models.EmailAddress { Address = from }
                    },

                    Subject = subject,

                    Body = new Microsoft.Graph.Models.ItemBody
                    {
                        ContentType = Microsoft.Graph.Models.BodyType.Text,
                        Content = body
                    },

                    ConversationId = "5e563f52-a2d0-4af1-a262-7d26bf1b35b2",

                    ToRecipients =
                    [
                        new Microsoft.Graph.Models.Recipient
                        {
                            EmailAddress = new Microsoft.Graph.Models.EmailAddress { Address = "recipient.one@mail.example" }
                        },
                        new Microsoft.Graph.Models.Recipient
                        {
                            EmailAddress = new Microsoft.Graph.Models.EmailAddress { Address = "recipient.two@mail.example" }
                        }
                    ]
                };

                string str = "MSG_CLIENT_001";

                // The returned entry's Entity.Id links the email log to this email and becomes
                // NewEmailId in the response.
                var loggedEmail = await par.Emails.AddAsync(new Email
                {
                    RelatedTo = "Ticket",
                    RelatedId = deal.Id,
                    From = from!,
                    To = "customer@example.com",
                    Subject = subject,
                    Body = body,
                    Provider = "Microsoft Graph",
                    IsIncoming = false,
                    ReceivedAt = DateTime.Now,
                    AccountId = user.Id.ToString(),
                    DeliveryStatus = "Delivered",
                    Tag = EmailTag.Subscribed,
                    FolderId = Guid.NewGuid(),
                    ExternalId = Guid.Parse("11111111-1111-1111-1111-111111111111")
                });

                await par.ChatMessages.AddAsync(new ChatMessage
                {
                    UserId = user.Id,
                    CreatedAt = DateTime.UtcNow,
                    Message = body,
                    ThreadId = str
                });

                await par.EmailLogs.AddAsync(new EmailLog
                {
                    DeliveryType = DeliveryType.Outgoing,
                    EmailMessageId = loggedEmail.Entity.Id,
                    LoggedAt = DateTime.Now,
                    LoggedAs = user.Email,
                    LoginId = Guid.Parse(loginId),
                    ReceiverId = user.Id.ToString(),
                    SenderId = user.Id.ToString(),
                    UserId = user.Id,
                    Status = DeliveryStatus.Sent
                });

                // The email id is passed as the related record, so the activity log points at the
                // logged email rather than the deal.
                await AddActivityLog(user.Id, loginId, "Soft Delete", "Email", "Sent", "Success", loggedEmail.Entity.Id, null);

                await con.CommitAsync();

                response.NewEmailId = loggedEmail.Entity.Id.ToString();
                response.Deal = _mapper.Map<GetAllDealsResponseType>(deal);

                return Drt.Success("Successfully deleted deal.", response);
            }
            catch (Exception ex)
            {
                // Rolling back discards the deal update and everything added in this transaction,
                // and the exception text is returned in the error message.
                await con.RollbackAsync();
                return Drt.Er<DeleteDealResponseType>($"Unexpected Error Occurred {ex.Message}");
            }
        }
    }
}
