/*
 * Shapes the detail view of a single deal returned to clients, combining scalar fields with the
 * nested summaries from the deal view types. Several values that are numbers or dates on the
 * create request, such as amount and closing date, come back as strings. Creation and update times
 * appear both as DateTime values and as formatted text.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace obnora.DTO.Sales.PipelineDto.DealDto.Response;


public class GetDealResponseDto
{
    public Guid Id { get; set; }
    public string? TicketId { get; set; }
    public bool HasNewMessage { get; set; }
    public string? Name { get; set; }
    public string? PipelineName { get; set; }
    public Guid BoardId { get; set; }
    public string? Status { get; set; }
    public string? Amount { get; set; }
    public string? Description { get; set; }
    public string? LinkedMessageId { get; set; }
    public string? LinkedConversationId { get; set; }
    public string? LinkedFolderId { get; set; }
    public string? CountryCode{ get; set; }
    public string? PhoneNumber { get; set; }
    public string? ClosingDate { get; set; }
    /// <summary>
    /// Both ClosingDate and _closingDate are strings, and nothing here fixes a format for either.
    /// </summary>
    public string?  _closingDate { get; set; }
    public int? Priority { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? FormattedCreatedAt { get; set; }
    public string? FormattedUpdatedAt { get; set; }
    public int Index { get; set; }
    public string? Recipient { get; set; }
    public GetDealContactOrganizationResponseDto? Organization { get; set; }
    public BoardDealViewResponseDto? Board { get; set; }
    public DealTypeViewResponseDto? DealType { get; set; }
    /// <summary>
    /// The list properties have no initializer, so they stay null until assigned despite their
    /// non-nullable types.
    /// </summary>
    public List<GetDealTeamResponseDto> Teams { get; set; }
    public List<GetDealUserResponseDto> Users { get; set; }
    public List<GetDealContactResponseDto> Contacts { get; set; }
    public List<ViewDealTag> DealTags { get; set; }
    public List<Guid> Representatives { get; set; }
    public string? LastModifiedOn { get; set; }
    public List<CustomFieldOrganizationDto>? CustomFields { get; set; }
    
    /// <summary>
    /// teamIds and userIds hold bare ids alongside the Teams and Users summaries above.
    /// </summary>
    public IList<Guid>? teamIds { get; set; }
    public IList<Guid>? userIds { get; set; }
    public BoardDealReasonViewResponseDto? DealReasons { get; set; } = null!;
    public string? Remarks { get; set; }
    public string? ProductName { get; set; }
    
}
