/*
 * Defines an indexed, colored board within a pipeline, with an expected time and a board type, and
 * lists the deals tied to it.
 */
using Azure;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace obnora.Models;

public class Board : BaseModel, ITimezoneAware
{
    [Required]
    public int Index { get; set; }
    [Required]
    public string? Name { get; set; }
    public bool IsDeleted { get; set; }
    [Required]
    public string? Color { get; set; }
    public Guid PipelineId { get; set; }
    public int ExpectedTime { get; set; }
    [Column(TypeName = "varchar(100)")]
    public BoardType BoardType { get; set; } = BoardType.OtherType;
    public Pipeline? Pipeline { get; set; }
    /// <summary>
    /// Deal refers to Board through both BoardId and MovedFromId, which is why a board carries two
    /// deal collections here.
    /// </summary>
    public List<Deal>? Deals { get; set; }
    public ICollection<Deal>? MovedDeals { get; set; }
}
