/*
 * Defines the payload for creating a deal. Only the name and board are required. The payload can
 * also link a product, deal type, reason, organization, teams, users, contacts and tags, and carry
 * custom fields and an amount. Validation rests on data annotations, including the custom
 * existence attributes on board, deal type, organization and contacts.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.Filters;
using obnora.Migrations;
using Microsoft.EntityFrameworkCore.ValueGeneration;

namespace obnora.DTO.Sales.PipelineDto.DealDto.Request;

public class CreateDealRequestDto
{
    [Required]
    [StringLength(100)]
    [Display(Name = "name")]
    [DataType(DataType.Text)]
    public string? name { get; set; }
    
    public string? Recipient { get; set; }

    [Required]
    [BoardExists]
    [Display(Name = "board id")]
    public Guid boardId { get; set; }

    [Display(Name = "product id")]
    public Guid? productId { get; set; }

    [DealTypeExists]
    [Display(Name = "dealtype id")]
    public Guid? dealTypeId { get; set; }

    public Guid? reasonId { get; set; }
    
    public string? Remarks { get; set; }

    // Contains additional information about the deal
    [Display(Name = "description")]
    [DataType(DataType.Text)]
    public string? description { get; set; }

    public int? Priority { get; set; }

    [Display(Name = "closing date")]
    public DateTime? closingDate { get; set; }
    
    /// <summary>
    /// Unlike the other ids, the organization id is a string, and it starts as null.
    /// </summary>
    [OrganizationExists]
    public string? organizationId { get; set; } = null;
    
    public IList<Guid>? teamIds { get; set; }
    public IList<Guid>? userIds { get; set; }
    [ContactExists]
    public IList<Guid>? contactIds { get; set; }
    public IList<ListOfTags>? tags { get; set; }
    public List<CustomFields>? customFields { get; set; }

    /// <summary>
    /// Amount defaults to 0, so a client that omits it gets zero rather than null. The range
    /// rejects negatives and caps the value at 9999999999.99.
    /// </summary>
    [Display(Name = "amount")]
    [Range(0, 9999999999.99)]
    [DataType(DataType.Currency)]
    public double? amount { get; set; } = 0;
}


/// <summary>
/// One tag given as an id with its name.
/// </summary>
public class ListOfTags
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
}
