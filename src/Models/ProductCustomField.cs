/*
 * Value of one custom product field for one product, stored as text; both links optional.
 */
namespace obnora.Models;

public class ProductCustomField : BaseModel
{
    public string? FieldValue { get; set; }
    public Guid? ProductId { get; set; }
    public Guid? CustomFieldProductId { get; set; }
    public Product? Product { get; set; }
    public CustomFieldProduct? CustomFieldProduct { get; set; }
}
