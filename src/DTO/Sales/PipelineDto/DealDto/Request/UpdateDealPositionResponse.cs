/*
 * Describes a change of deal placement within one pipeline: for each board, the list of deal ids
 * placed on it, each checked by DealExists, plus an ownership flag that defaults to false.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using obnora.Filters;

namespace obnora.DTO.Sales.PipelineDto.DealDto.Request;

public class UpdateDealPositionRequestDto
{
    [Required] public Guid PipelinesId { get; set; }
    [Required] public List<BoardPositionsDto> Boards { get; set; }
    public bool TakeOwnership { get; set; } = false;
}

public class BoardPositionsDto
{
    [Required] public Guid BoardId { get; set; }
    [Required] public IList<DealOrders> Deals { get; set; }
}

public class DealOrders
{
    [Required]
    [DealExists]
    public Guid DealId { get; set; }
}
