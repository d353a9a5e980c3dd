/*
 * Grants one role view, create, update, delete and clone rights on one app module, with a
 * visibility level for what it may see.
 */
using obnora.Utils.Enums.RoleEnums;

namespace obnora.Models;

public class Permission : BaseModel
{
    public Guid RoleId { get; set; }
    public Role? Role { get; set; }
    public Guid AppModuleId { get; set; }
    public AppModule? AppModule { get; set; }
    public bool IsView { get; set; }
    public bool IsCreate { get; set; }
    public bool IsUpdate { get; set; }
    public bool IsDelete { get; set; }
    public bool IsCloned { get; set; }
    public VisibilityLevel VisibilityLevel { get; set; }
}
