/*
 * Adds a named tag for a deal inside one database transaction and reports the outcome as a
 * ResponseType status code and message. The tag is owned by the parent id resolved for the caller
 * taken from the JWT. A duplicate name under that owner returns 409 before anything is written.
 * Otherwise the tag and its deal link are saved together, a formatted HTML log entry is written
 * for the deal, and the transaction commits. Any exception rolls back and returns 500.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using obnora.DTO.Sales.PipelineDto.DealTag;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public partial class DealRepo : IDealRepo
{
        /// <summary>
        /// Alias over _context, so every query and the transaction below run on one context.
        /// </summary>
        private obnora.Configurations.DatabaseContext _applicationDbContext => _context;
    
    public async Task<ResponseType> AddDealTag(AddDealTagDto tagDto)
{
    var response = new ResponseType();

    // Begin transaction
    await using var transaction = await _applicationDbContext.Database.BeginTransactionAsync();

    try
    {
        var authUserId = _jwt.ExtractUserId();

        // Fetch the authenticated user once
        var authUser = await _applicationDbContext.Users
            .FirstOrDefaultAsync(u => u.Id == authUserId);

        var parentIdExtractor = new Utils.Helper.ExtractParentId(_applicationDbContext);
        // Tags are scoped to this parent id rather than the caller's own id, so the duplicate
        // check covers every user under the same parent.
        var parentId = await parentIdExtractor.GetParentIdAsync(authUserId);

        // Check if the tag already exists
        var tagExists = _applicationDbContext.Tags.Any(tag =>
            tag.Name == tagDto.TagName && tag.UserId == parentId);

        // The early return never commits, so disposing the transaction discards it.
        if (tagExists)
        {
            response.StatusCode = 409;
            response.Message = $"Tag with the name '{tagDto.TagName}' already exists!";
            return response;
        }

        // Create the tag and associate it with the parent/org
        var tag = new Tag
        {
            Name = tagDto.TagName,
            UserId = parentId
        };
        _applicationDbContext.Tags.Add(tag);

        // Associate the tag with the specified deal
        var dealTag = new DealTag
        {
            TagId = tag.Id,
            DealId = tagDto.DealId
        };
        _applicationDbContext.DealTags.Add(dealTag);

        // Save both the tag and the deal-tag association in one batch
        await _applicationDbContext.SaveChangesAsync();

        // Log the deal tagging activity
        await _dealLogRepo.CreatDealLog(authUserId, tagDto.DealId,
            $"<div style='font-family: Arial, sans-serif;font-size: 14px;'> " +
            $"  <div><span style='font-weight: 500;font-size: 16px;'>{authUser?.Name ?? ""} has tagged the ticket</span></div>" +
            $"  <div><span style='color: #666;'>Tags</span> &nbsp;<span style='font-weight: 500;'>{System.Net.WebUtility.HtmlEncode(tagDto.TagName)}</span></div>" +
            $"</div>");

        // Commit the transaction if everything succeeded
        await transaction.CommitAsync();

        response.StatusCode = 200;
        response.Message = "Tags created successfully!";
    }
    catch (Exception ex)
    {
        // Rolls back the tag and deal link already saved if logging or commit fails.
        await transaction.RollbackAsync();
        response.StatusCode = 500;
        // Prefers the inner message, which for wrapped database errors usually holds the real
        // cause.
        response.Message = ex.InnerException?.Message ?? ex.Message;
    }

    return response;
}

}
