/*
 * Carries what is needed to close a deal: the deal and pipeline ids, required remarks, and a flag
 * for sending an automatic reply.
 */
#nullable enable
using System;
using System.ComponentModel.DataAnnotations;
using obnora.Filters;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;

namespace obnora.DTO.Sales.PipelineDto.DealDto.Request;

public class CloseDealRequestDto
{
    [Required] public Guid DealId { get; set; }
    [Required] public Guid PipelineId { get; set; }
    [Required][DataType(DataType.Text)] public string? Remarks { get; set; }
    public bool SendAutoReply { get; set; }
}
