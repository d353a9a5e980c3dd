/*
 * Entity kinds a custom field can belong to: ticket, product, organization or contact. JSON
 * carries the member names, and each member also has a matching Display name.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CustomFieldFor
{
    [Display(Name = "Ticket")]
    Ticket,

    [Display(Name = "Product")]
    Product,
    
    [Display(Name = "Organization")]
    Organization,
    
    [Display(Name = "Contact")]
    Contact
}
