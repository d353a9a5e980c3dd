/*
 * Loads one deal with its board, pipeline, teams, users, contacts, tags, type, reasons, custom
 * fields and product, and flattens it into a response DTO. The JWT supplies the caller's id, which
 * is resolved to a parent id used as the ownership filter, plus the timezone and date format
 * applied to the displayed dates. A miss gives 404, a hit gives 200 with data, and any exception
 * gives 500 with the innermost available message.
 */
using obnora.DTO;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.Models;
using obnora.Services;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using FluentValidation;
using FluentValidation.Results;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Data;
using Task = System.Threading.Tasks.Task;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class DealRepo : IDealRepo
    {
        /// <summary>
        /// Alias over _context, so the query code below reads the database context through this
        /// name.
        /// </summary>
        private obnora.Configurations.DatabaseContext _dbContext => _context;
        /// <summary>
        /// Alias over _jwt, the source of the user id, timezone and date format claims.
        /// </summary>
        private obnora.Utils.TokenClaims.IJwtToken _userIdFromJwtClaimService => _jwt;


        /// <summary>
        /// Both ids must match: the deal id alone is not enough, because the query also requires
        /// the deal's board to sit in the given pipeline.
        /// </summary>
        public async Task<DynamicResponseType<GetDealResponseDto>> GetById(Guid dealId, Guid pipelineId)
        {
            var response = new DynamicResponseType<GetDealResponseDto>();
            try
            {
                // The query compares deal.UserId with the id resolved from this user, not with the
                // caller's own id, so ownership is checked at whatever level ExtractParentId
                // returns.
                var userId = _userIdFromJwtClaimService.ExtractUserId();
                var parentIdHelper = new ExtractParentId(_dbContext);
                var parentId = await parentIdHelper.GetParentIdAsync(userId);

                // Timezone and format are read once and reused for every converted and formatted
                // date in the mapping.
                var userTimezone = _userIdFromJwtClaimService.ExtractTimezone();
                var userDateFormate = _userIdFromJwtClaimService.ExtractDateFormat();

                // AsNoTracking keeps this read-only load out of the change tracker. AsSplitQuery
                // sends separate SQL for the many collection includes, so rows are not multiplied
                // across teams, users, contacts, tags and fields. DealReasons is included twice so
                // that both its Reason and its ReasonRemark get loaded.
                var deal = await _dbContext.Deals
                .AsNoTracking()
                .Include(query => query.Board)
                    .ThenInclude(query => query.Pipeline)
                .Include(d => d.DealTeams)
                    .ThenInclude(d => d.Team)
                .Include(d => d.DealUsers)
                    .ThenInclude(d => d.User)
                .Include(d => d.ContactDeals)
                    .ThenInclude(dc => dc.Contact)
                    .ThenInclude(c => c.Organization)
                .Include(d => d.Organization)
                .Include(query => query.DealTags)
                    .ThenInclude(query => query.Tag)
                 .Include(d => d.DealType)
                .Include(d => d.DealReasons)
                    .ThenInclude(d => d.Reason)
                .Include(d => d.DealReasons)
                    .ThenInclude(d => d.ReasonRemark)
                .Include(d => d.DealCustomFields)
                    .ThenInclude(dcf => dcf.CustomFieldDeal)
                .Include(d => d.Product)
                .Include(d => d.ReasonRemarks)
                .AsSplitQuery()
                    .FirstOrDefaultAsync(query => query.Id == dealId && query.UserId == parentId && query.Board.PipelineId == pipelineId);

                // Null covers three cases alike: no deal with that id, a deal owned by another
                // parent, or a deal whose board belongs to a different pipeline.
                if (deal == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Ticket not found!";
                    return response;
                }

                // ClosingDate is converted to the user's timezone and formatted, while
                // _closingDate keeps the stored date as yyyy-MM-dd without conversion.
                // LastModifiedOn formats UpdatedAt as stored, unlike FormattedUpdatedAt. Remarks
                // takes the newest ReasonRemark by CreatedAt. Missing related entities map to
                // Guid.Empty and empty strings rather than nulls. Each custom field becomes its
                // own one-entry dictionary. DealReasons keeps only the last loaded reason, or null
                // when there is none.
                var result = new GetDealResponseDto
                {
                    Id = deal.Id,
                    Name = deal.Name,
                    PipelineName = deal.Board?.Pipeline?.Name ?? "",
                    Amount = deal.Amount?.ToString() ?? "",
                    Description = deal.Description,
                    ProductName = deal.Product?.Name ?? string.Empty,
                    Status = deal.Board?.Name ?? string.Empty,
                    Remarks = deal.ReasonRemarks?.OrderByDescending(x => x.CreatedAt).FirstOrDefault()?.Remarks ?? string.Empty,
                    ClosingDate = deal.ClosingDate.HasValue ? _timezoneHelper.ConvertToLocalTime(deal.ClosingDate.Value, userTimezone).ToString(userDateFormate) : "",
                    _closingDate = deal.ClosingDate.HasValue ? deal.ClosingDate.Value.ToString("yyyy-MM-dd") : "",
                    CreatedAt = _timezoneHelper.ConvertToLocalTime(deal.CreatedAt, userTimezone),
                    UpdatedAt = _timezoneHelper.ConvertToLocalTime(deal.UpdatedAt, userTimezone),
                    FormattedCreatedAt = _timezoneHelper.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(userDateFormate),
                    FormattedUpdatedAt = _timezoneHelper.ConvertToLocalTime(deal.UpdatedAt, userTimezone).ToString(userDateFormate),
                    Index = deal.Index,
                    Recipient = deal.Recipient,
                    LastModifiedOn = deal.UpdatedAt.ToString(userDateFormate),
                    LinkedMessageId = deal.LinkedMessageId,
                    LinkedConversationId = deal.LinkedConversationId,
                    LinkedFolderId = deal.LinkedFolderId,
                    CountryCode = deal.CountryCode,
                    PhoneNumber = deal.PhoneNumber,
                    BoardId = deal.BoardId,
                    HasNewMessage = deal.HasNewMessage,
                    TicketId = deal.TicketId,
                    Priority = (int?)deal.TicketPriority,
                    Board = deal.Board == null ? null : new BoardDealViewResponseDto
                    {
                        Color = deal.Board.Color,
                        Id = deal.Board.Id,
                        Name = deal.Board.Name
                    },
                    DealType = deal.DealType == null ? null : new DealTypeViewResponseDto
                    {
                        Id = deal.DealTypeId,
                        Name = deal.DealType?.Name ?? "",
                    },
                    Organization = deal.Organization == null ? null : new GetDealContactOrganizationResponseDto
                    {
                        Id = deal.Organization.Id,
                        Name = deal.Organization.Name,
                        PhoneNumber = deal.Organization.PhoneNumber,
                        Website = deal.Organization.Website,
                        Description = deal.Organization.Description,
                        Address = deal.Organization.Address,
                        Email = deal.Organization.Email
                    },
                    Teams = deal.DealTeams?.Select(dt => new GetDealTeamResponseDto
                    {
                        Id = dt.Team?.Id ?? Guid.Empty,
                        Name = dt.Team?.Name ?? "",
                    }).ToList() ?? [],
                    teamIds = deal.DealTeams?.Select(x => x.TeamId).ToList() ?? [],
                    Users = deal.DealUsers?.Select(du => new GetDealUserResponseDto
                    {
                        Id = du.User?.Id ?? Guid.Empty,
                        Name = du.User?.Name ?? "",
                    }).ToList() ?? [],
                    userIds = deal.DealUsers?.Select(x => x.UserId).ToList() ?? [],
                    Contacts = deal.ContactDeals?.Select(dc => new GetDealContactResponseDto
                    {
                        Id = dc.Contact?.Id ?? Guid.Empty,
                        FirstName = dc.Contact?.FirstName ?? "",
                        LastName = dc.Contact?.LastName ?? "",
                        Email = dc.Contact?.Email ?? "",
                        Phone = dc.Contact?.Phone ?? "",
                    }).ToList() ?? [],
                    DealTags = deal.DealTags?.Select(query => new ViewDealTag
                    {
                        Id = query.Tag?.Id ?? Guid.Empty,
                        Name = query.Tag?.Name ?? "",
                    }).ToList() ?? [],

                    CustomFields = deal.DealCustomFields?.Select(dcf => new CustomFieldOrganizationDto
                    {
                        CustomFieldOrganizationPairs = new Dictionary<string, string> { { dcf.CustomFieldDeal?.FieldName, dcf.FieldValue } }
                    }).ToList() ?? [],
                    DealReasons = deal.DealReasons?.Select(x => new BoardDealReasonViewResponseDto
                    {
                        Id = x.ReasonId,
                        Name = x.Reason?.Title ?? "",
                        RemarkId = x.ReasonRemarkId,
                        Remark = x.ReasonRemark?.Remarks ?? ""
                    }).LastOrDefault()
                };

                // The success path sets the status, data and message together. The error paths
                // leave Data unset.
                response.StatusCode = 200;
                response.Data = result;
                response.Message = "Ticket retrieved successfully!";
                return response;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace.
                _logger.LogError(ex.Message);
                response.StatusCode = 500;
                // Reports the inner exception's message when there is one, one level deep only,
                // and otherwise the outer message.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
