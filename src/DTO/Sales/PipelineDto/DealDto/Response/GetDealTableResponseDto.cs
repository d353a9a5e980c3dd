/*
 * Shapes one row of a deal table. Tags, contacts, teams and users each appear twice, as a single
 * string and as a list of summary objects, while organization appears only as a string.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace obnora.DTO.Sales.PipelineDto.DealDto.Response;


public class GetDealTableResponseDto
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public Guid BoardId { get; set; }
    public string? Amount { get; set; }
    public string? Description { get; set; }
    public string? ClosingDate { get; set; }
    public string?  _closingDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? FormattedCreatedAt { get; set; }
    public string? FormattedUpdatedAt { get; set; }
    public int Index { get; set; }
    public string? LastModifiedOn { get; set; }
    public string? Tags { get; set; }
    public string? Contacts { get; set; }
    public string? Organization { get; set; }
    public string? Teams { get; set; }
    public string? Users { get; set; }
    /// <summary>
    /// Unlike the detail view, the reason here uses GetDealReasonDto.
    /// </summary>
    public GetDealReasonDto? DealReason { get; set; }
    public BoardDealViewResponseDto? Board { get; set; }
    public DealTypeViewResponseDto? DealType { get; set; }
    public List<ViewDealTag> DealTags { get; set; }
    public List<CustomFieldOrganizationDto>? CustomFields { get; set; }
    public List<GetDealTeamResponseDto> TeamsList { get; set; }
    public List<GetDealUserResponseDto> UsersList { get; set; }
    /// <summary>
    /// Contacts use the id-and-name DealContactResponseDto here, not the fuller
    /// GetDealContactResponseDto of the detail view.
    /// </summary>
    public List<DealContactResponseDto> ContactsList { get; set; }
}
