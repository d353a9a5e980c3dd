/*
 * Defines three note action kinds: organization, contact and product.
 */
namespace obnora.DTO.Global;

public enum NoteActionType
{
    Organization,
    Contact,
    Product
}
