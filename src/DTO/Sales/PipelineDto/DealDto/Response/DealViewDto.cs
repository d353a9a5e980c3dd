/*
 * Declares the small read models nested in deal responses: summaries of board, deal type, reason
 * with remark, tag, team, user and contact, plus a contact's organization details. Most are
 * id-and-name pairs. ProductResponseDto, UpdateDealPositionResponse and UpdateDealResponseDto
 * declare no members.
 */
#nullable enable
using System;

namespace obnora.DTO.Sales.PipelineDto.DealDto.Response;

/// <summary>
/// Pairs the reason's id and name with an optional remark, given as both id and text.
/// </summary>
public class BoardDealReasonViewResponseDto
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public Guid? RemarkId { get; set; }
    public string? Remark { get; set; }
}

public class BoardDealViewResponseDto
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Color { get; set; }
}


public class DealTypeViewResponseDto
{
    /// <summary>
    /// Id is nullable here, unlike the other summaries.
    /// </summary>
    public Guid?  Id { get; set; }
    public string? Name { get; set; }
}

public class ViewDealTag
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
}

public class GetDealTeamResponseDto
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
}

public class GetDealUserResponseDto
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
}

public class GetDealContactResponseDto
{
    public Guid Id { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    
    public GetDealContactOrganizationResponseDto? Organization { get; set; }
}
public class GetDealContactOrganizationResponseDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Name is declared non-nullable but starts as null!, so it holds null until something assigns
    /// it.
    /// </summary>
    public string Name { get; set; } = null!;
    public string? PhoneNumber { get; set; }
    public string? Website { get; set; }
    public string? Description { get; set; }
    public string? Address { get; set; }
    public string? Email { get; set; }
}

public class DealContactResponseDto
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
}

public class ProductResponseDto;

public class UpdateDealPositionResponse;

public class UpdateDealResponseDto;
