/*
 * An entity with no members beyond those inherited from BaseModel.
 */
namespace obnora.Models;

public class License : BaseModel
{
}
