/*
 * Product with code, name, description, image, prices, stock and status, a deletion flag, an
 * optional owner and creator, and custom-field values.
 */
using obnora.Utils.Enums;
using obnora.Utils.Helper.TimezoneHelpers;
using System.ComponentModel.DataAnnotations.Schema;

namespace obnora.Models;

public class Product : BaseModel, ITimezoneAware
{
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Image { get; set; }
    public double? Price { get; set; }
    public int? Stock { get; set; }
    public double? UnitPrice { get; set; }
    public string? EstimateId { get; set; }
    public ProductStatus Status { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? UserId { get; set; }
    /// <summary>
    /// User and CreatedBy both point at User, so ForeignKey states which id backs each navigation.
    /// </summary>
    [ForeignKey("UserId")]
    public User? User { get; set; }
    public Guid? CreatedById { get; set; }
    [ForeignKey("CreatedById")]
    public User? CreatedBy { get; set; }
    public ICollection<ProductCustomField>? ProductCustomFields { get; set; }
}
