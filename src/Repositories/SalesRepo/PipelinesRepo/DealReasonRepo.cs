/*
 * Records a reason and remarks on a deal and writes a matching deal log line. AddDealReason always
 * stores a ReasonRemark, and only when a reason is chosen does it also store a DealReason linked
 * to that remark. UpdateDealReason edits the latest DealReason and its remark, or hands over to
 * AddDealReason when the deal has none.
 */
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.DTO.Sales.PipelineDto.DealReasonDto;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    // The reason (won/lost reasons of the settings) and remarks given to a deal: a ReasonRemark and the DealReason that points at it.
    public class DealReasonRepo(DatabaseContext context, IJwtToken jwt, IDealLogRepo dealLogRepo) : IDealReasonRepo
    {
        public async Task<ResponseType> AddDealReason(AddDealReasonDto dto)
        {
            try
            {
                var userId = jwt.ExtractUserId();
                // Soft-deleted deals count as missing.
                var deal = await context.Deals.FirstOrDefaultAsync(d => d.Id == dto.DealId && !d.IsDeleted);
                if (deal == null) return new ResponseType { StatusCode = 404, Message = "Deal not found." };
                // ReasonId is optional, but when given it must match an existing Reason, otherwise
                // the call answers 404 before anything is added.
                var reason = dto.ReasonId == null ? null : await context.Reasons.FirstOrDefaultAsync(r => r.Id == dto.ReasonId);
                if (dto.ReasonId != null && reason == null) return new ResponseType { StatusCode = 404, Message = "Reason not found." };
                var remark = new ReasonRemark { DealId = deal.Id, ReasonId = dto.ReasonId, Remarks = dto.Remarks, UserId = userId };
                context.ReasonRemarks.Add(remark);
                // The DealReason points at the remark through its navigation property, so EF fills
                // the key when both rows are inserted by the one SaveChangesAsync below.
                if (reason != null) context.DealReasons.Add(new DealReason { DealId = deal.Id, ReasonId = reason.Id, ReasonRemark = remark });
                // The deal keeps only the latest remarks text.
                deal.Remarks = dto.Remarks;
                await context.SaveChangesAsync();
                // The log line is written after the save, through a separate SaveChangesAsync.
                // Title and remarks are HTML-encoded so user text shows as typed inside the log's
                // markup, for example a<b is stored as a&lt;b.
                await dealLogRepo.CreatDealLog(userId, deal.Id, $"<div>Reason: {System.Net.WebUtility.HtmlEncode(reason?.Title ?? "")} <b>Remarks:</b> {System.Net.WebUtility.HtmlEncode(dto.Remarks)}</div>");
                return new ResponseType { StatusCode = 200, Message = "Reason added successfully!" };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }

        public async Task<ResponseType> UpdateDealReason(AddDealReasonDto dto)
        {
            try
            {
                // This takes the deal's latest DealReason by CreatedAt and loads its remark, so
                // the remark can be edited in the same save.
                var last = await context.DealReasons.Include(r => r.ReasonRemark).Where(r => r.DealId == dto.DealId).OrderByDescending(r => r.CreatedAt).FirstOrDefaultAsync();
                if (last == null) return await AddDealReason(dto);
                // A null ReasonId keeps the current reason, while the remarks are replaced either
                // way. This path writes no deal log line.
                if (dto.ReasonId != null) last.ReasonId = dto.ReasonId.Value;
                if (last.ReasonRemark != null) last.ReasonRemark.Remarks = dto.Remarks;
                await context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Reason updated successfully!" };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }
    }
}
