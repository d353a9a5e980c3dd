/*
 * Manages roles and their per-module permissions, scoped to the caller's parent account. Most
 * methods read the user id from the JWT, resolve it through ExtractParentId, and filter roles by
 * Role.UserId equal to that parent id. GetRolePermission groups each role's permissions into
 * display categories, relabels modules with GetDisplayNameForModule, sorts them with
 * GetSubModuleOrder and nulls unused flags with SetPermissionRestrictions. AddRole, EditRole and
 * DeleteRole do their saves inside one database transaction and call the audit log only after
 * commit. Each public method catches exceptions and returns a 500 ResponseType carrying the inner
 * exception message when there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using obnora.Configurations;
using obnora.DTO.Global.SettingDto.RoleDtos;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;


namespace obnora.Repositories.GlobalModulesRepo.SettingsRepo
{
    public class RoleRepo : IRoleRepo
    {
        private readonly DatabaseContext _dbContext;
        private readonly ILogger<RoleRepo> _logger;
        private readonly IJwtToken _jwt;
        private readonly ITimezoneHelper _timezoneHelper;
        private readonly IAuditLogRepo _auditLogRepo;
        /// <summary>
        /// All saves in a method go through the one injected DatabaseContext, so the transaction
        /// opened on it covers every SaveChangesAsync call in that method.
        /// </summary>
        public RoleRepo(ILogger<RoleRepo> logger, DatabaseContext dbContext, IJwtToken jwtToken, ITimezoneHelper timezoneHelper, IAuditLogRepo auditLogRepo)
        {
            _dbContext = dbContext;
            _logger = logger;
            _jwt = jwtToken;
            _timezoneHelper = timezoneHelper;
            _auditLogRepo = auditLogRepo;
        }


        /// <summary>
        /// Search is applied after every role of the parent has been loaded and projected. It is a
        /// case-insensitive substring match on the role name, and a null or empty value keeps all
        /// roles. The method returns 404 when no role is left, including when roles exist but none
        /// match the search.
        /// </summary>
        public async Task<ResponseType> GetRolePermission(string Search)
        {
            var response = new ResponseType();
            try
            {
                var userId = _jwt.ExtractUserId();
                var extractParentId = new ExtractParentId(_dbContext);
                var parentId = await extractParentId.GetParentIdAsync(userId);

                // Permissions and their AppModule are included because the projection reads
                // permission.AppModule.Name. AsNoTracking fits because this method never saves, so
                // the in-memory date conversion below does not reach the database.
                var role = await _dbContext.Roles
                     .Include(r => r.Permissions)
                     .ThenInclude(p => p.AppModule)
                     .AsNoTracking()
                     .Where(query => query.UserId == parentId)
                     .OrderByDescending(r => r.CreatedAt)
                     .ToListAsync();

                // This runs before the projection, which copies FormattedCreatedAt and
                // FormattedUpdatedAt from these entities.
                role.ConvertDatesToLocalTime(_timezoneHelper, _jwt.ExtractTimezone(), _jwt.ExtractDateFormat(), _jwt.ExtractTimeFormat());
                // Maps each category header to the AppModule ids grouped under it. A permission
                // whose AppModuleId is in no list does not appear in any category. An id listed
                // under two headers would appear in both.
                var permissionCategories = new Dictionary<string, List<Guid>>
                {
                    { "Dashboard", new List<Guid> { new Guid("BB69DC75-2C95-4227-A10C-3CD63326DFFC") } },
                    { "Contacts", new List<Guid> {new Guid("76AE2ACB-BC65-49E2-A05C-A9093DBF4BC3")} },
                    { "Organizations", new List<Guid> { new Guid("1097CA56-551F-4620-9270-6381B3F63A05") } },
                    { "Pipelines", new List<Guid> { new Guid("2E08F92A-6386-42F3-A25E-F832C4F0466D"), new Guid("6E641E4F-07AA-4616-A581-45C2E79BA8F6") } },
                    { "Products", new List<Guid> { new Guid("371BF959-5BF0-4C86-A074-83A3C12D6803") } },
                    { "Ticket Activities", new List<Guid> { new Guid("9E8F3902-5656-442F-83C6-2376FFEF2BBD") } },
                    { "Automations", new List<Guid> { new Guid("6F77E01E-5BDE-47A0-9690-84EB92F48891") } },
                    { "Analytics", new List<Guid> { new Guid("B728E9C9-70F5-468D-953D-47C1D0540379") } },
                    { "Settings & Configurations", new List<Guid> {
                        new Guid("5E46E01E-5BDE-47A0-9690-84EB92F476B9"),
                        new Guid("BF396D47-FB11-485C-873E-CAC1CF8208F9"),
                        new Guid("46F90304-80C4-41B3-9723-12089CF6EFD8"),
                        new Guid("2FAE2A39-4D9D-4BC2-987A-E7CA1B002E9F"),
                        new Guid("720BA344-BE2B-4165-91A7-607B726E0625"),
                        new Guid("46F90304-80C4-41B3-9723-16089CF6EFC9"),
                         new Guid("46F90304-80C4-41B3-9723-FE089CF6EFF6"),}
                    },
                    { "Client Feedback", new List<Guid> { new Guid("22EED8CE-CA18-4697-9EE8-B6D813A4286B"), new Guid("F415958E-0788-42B4-8A2A-72F495008844") } },
                    { "Users & Roles", new List<Guid> { new Guid("D2CCA3AA-5CDF-4911-8CD1-9579DC85782B"), new Guid("56B3B47A-D846-4983-AF4C-22AAA9ABE22C"), new Guid("F5CDBEA8-5F4C-43DB-B26E-5DAD9A9BA622") } }
                };
                // Builds one category per table entry for each role and keeps only the permissions
                // whose module id is in that entry's list, dropping categories left empty. Within
                // a category, entries are sorted by display-name rank: "Email Accounts" (9) comes
                // before "Signatures" (10). Unranked names such as "Products" get 99, and because
                // OrderBy is stable, tied entries keep their stored order.
                var viewRoles = role.Select(role => new ViewRoleDTO
                {
                    RoleId = role.Id,
                    RoleName = role.Name,
                    CreatedAt = role.CreatedAt,
                    UpdatedAt = role.UpdatedAt,
                    FormattedCreatedAt = role.FormattedCreatedAt,
                    FormattedUpdatedAt = role.FormattedUpdatedAt,
                    PermissionsCategory = permissionCategories.Select(category => new ViewPermissionCategoryDTO
                    {
                        CategoryName = category.Key,
                        Permissions = role.Permissions.Where(permission => category.Value.Contains(permission.AppModuleId))
                            .Select(permission => new ViewPermissionDTO
                            {
                                Id = permission.Id,
                                AppModuleId = permission.AppModuleId,
                                AppModuleName = GetDisplayNameForModule(permission.AppModule.Name),
                                IsView = permission.IsView,
                                IsCreate = permission.IsCreate,
                                IsUpdate = permission.IsUpdate,
                                IsDelete = permission.IsDelete,
                                VisibilityLevel = permission.VisibilityLevel.ToString(),
                                IsCloned = permission.IsCloned,
                            }).OrderBy(p => GetSubModuleOrder(p.AppModuleName)).ToList()
                    }).Where(category => category.Permissions.Any()).ToList()
                }).ToList();

                // Headers are renamed only after grouping, so the table keys above stay the lookup
                // names. For example, "Analytics" is used to group and is then shown as "Reports &
                // Analytics".
                foreach (var viewRole in viewRoles)
                {
                    foreach (var category in viewRole.PermissionsCategory)
                    {
                        // Rename specific headers
                        if (category.CategoryName == "Analytics")
                        {
                            category.CategoryName = "Reports & Analytics";
                        }
                        else if (category.CategoryName == "Automations")
                        {
                            category.CategoryName = "Automations / Workflows";
                        }
                        else if (category.CategoryName == "Ticket Activities")
                        {
                            category.CategoryName = "Activities";
                        }
                        else if (category.CategoryName == "Users & Roles")
                        {
                            category.CategoryName = "Users & Roles Management";
                        }

                        foreach (var per in category.Permissions)
                        {
                            // SetPermissionRestrictions compares display names such as "Reports &
                            // Analytics", so it must run after the projection has applied
                            // GetDisplayNameForModule.
                            SetPermissionRestrictions(per);
                        }
                    }
                }

                if (!String.IsNullOrEmpty(Search))
                {
                    viewRoles = viewRoles.Where(r => r.RoleName.ToLower().Contains(Search.ToLower())).ToList();
                }

                if (!viewRoles.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Roles not found!";
                    return response;
                }
                response.StatusCode = 200;
                response.Message = "Roles fetched successfully.";
                // The final result is sorted by role name ascending, which replaces the
                // CreatedAt-descending order of the query. Data holds a lazy OrderBy over the
                // finished list.
                response.Data = viewRoles.OrderBy(x => x.RoleName);
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // A database error wrapped by Entity Framework reports its detail in
                // InnerException, so that message is preferred when present.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Maps a stored AppModule.Name to its display label, and any unlisted name passes through
        /// unchanged. The labels it returns are the strings that GetSubModuleOrder and
        /// SetPermissionRestrictions match exactly and case-sensitively, so renaming a label here
        /// means updating both of those methods.
        /// </summary>
        private string GetDisplayNameForModule(string moduleName)
        {
            switch (moduleName)
            {
                case "Auto Reply": return "Automations / Workflows";
                case "General Settings": return "General";
                case "Users": return "Users";
                case "Roles": return "Roles & Permissions";
                case "Teams": return "Teams";
                case "Analytics": return "Reports & Analytics";
                case "ClientFeedbackRecords": return "Client Feedback Records";
                case "ClientFeedbackTemplate": return "Client Feedback Template";
                case "TicketType": return "Ticket Types";
                case "NoteTemplates": return "Note Templates";
                case "EmailTemplates": return "Email Templates";
                case "TicketReasons": return "Ticket Reasons";
                case "CustomFields": return "Custom Fields";
                case "Tags": return "Tags";
                case "Signatures": return "Signatures";
                case "EmailAccounts": return "Email Accounts";
                case "Activities": return "Activities";
                case "Products": return "Products";
                case "Tickets": return "Tickets";
                case "Pipelines": return "Pipelines";
                case "Organizations": return "Organizations";
                case "Contacts": return "Contacts";
                case "Dashboard": return "Dashboard";
                default: return moduleName;
            }
        }

        /// <summary>
        /// Only relative rank matters, so the gaps in the numbers (8, 13, 14) have no effect. The
        /// dictionary is rebuilt on every call.
        /// </summary>
        private int GetSubModuleOrder(string moduleName)
        {
            // Define the order for specific sub-modules
            var subModuleOrder = new Dictionary<string, int>
    {
       { "General", 1 },
        { "Settings", 2 },
        { "Configurations", 3 },

        { "Ticket Types", 4 },
        { "Ticket Reasons", 5 },

        { "Custom Fields", 6 },
        { "Tags", 7 },

        { "Email Accounts", 9 },     // Email Section
        { "Signatures", 10 },
        { "Email Templates", 11 },
        { "Note Templates", 12 },

        { "Users", 15 },
        { "Roles & Permissions", 16 },
        { "Teams", 17 }
    };

            // For example, "Teams" gives 17 and "Tickets", which is not listed, gives 99, placing
            // it after every listed sub-module.
            return subModuleOrder.TryGetValue(moduleName, out int order) ? order : 99;
        }


        /// <summary>
        /// Sets to null the flags a module does not offer and leaves the rest as loaded, so null
        /// stays distinct from false in the DTO. A name matching no branch, such as "Pipelines" or
        /// "Contacts", keeps every flag.
        /// </summary>
        private void SetPermissionRestrictions(ViewPermissionDTO per)
        {
            if (per.AppModuleName == "Tickets")
            {
                per.IsCloned = null;
            }
            else if (per.AppModuleName == "Activities")
            {
                // Activities keeps only IsView, with every other flag and the visibility level
                // removed.
                per.IsCreate = null;
                per.IsUpdate = null;
                per.IsDelete = null;
                per.IsCloned = null;
                per.VisibilityLevel = null;
            }
            else if (per.AppModuleName == "Dashboard" || per.AppModuleName == "Reports & Analytics")
            {
                // Dashboard and Reports & Analytics are likewise reduced to IsView alone.
                per.IsCreate = null;
                per.IsUpdate = null;
                per.IsDelete = null;
                per.IsCloned = null;
                per.VisibilityLevel = null;
            }
            else if (per.AppModuleName == "Activity")
            {
                per.IsCreate = null;
                per.IsUpdate = null;
                per.IsDelete = null;
                per.IsCloned = null;
                per.VisibilityLevel = null;
            }
            else if (per.AppModuleName == "Automations / Workflows")
            {
                per.IsCloned = null;
            }
            else if (per.AppModuleName == "Custom Fields" || per.AppModuleName == "Tags"
                || per.AppModuleName == "Signatures" || per.AppModuleName == "General"
                || per.AppModuleName == "Email Templates" || per.AppModuleName == "Note Templates")
            {
                // These settings sub-modules keep view, create, update and delete but drop both
                // cloning and visibility level.
                per.IsCloned = null;
                per.VisibilityLevel = null;
            }
            else if (per.AppModuleName == "Users" || per.AppModuleName == "Roles & Permissions" || per.AppModuleName == "Teams")
            {
                per.IsCloned = null;
                per.VisibilityLevel = null;
            }
            else if (per.AppModuleName == "Email Accounts")
            {
                per.IsCloned = null;
            }
            else if (per.AppModuleName == "Products")
            {
                per.IsCloned = null;
                per.VisibilityLevel = null;
            }
        }

        /// <summary>
        /// The role id and the parent-id ownership check sit in one query, so a role belonging to
        /// another parent gives the same 404 as a missing id. isSelected mirrors IsView only, and
        /// the other flags are not returned.
        /// </summary>
        public async Task<ResponseType> GetRolePermissionById(Guid id)
        {
            var response = new ResponseType();
            try
            {
                var userId = _jwt.ExtractUserId();
                var extractParentId = new ExtractParentId(_dbContext);
                var parentId = await extractParentId.GetParentIdAsync(userId);

                var permissions = await _dbContext.Permissions.Include(p => p.Role).Include(p => p.AppModule).Where(p => p.Role.Id == id && p.Role.UserId == parentId)
                    .Select(p => new
                    {
                        permissionId = p.Id,
                        appModuleId = p.AppModuleId,
                        name = p.AppModule.Name,
                        isSelected = p.IsView

                    }).ToListAsync();
                if (!permissions.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "No permisssion found!";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Permissions fetched successfully.";
                response.Data = permissions;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Returns whole Role entities. The name sort at the end replaces the CreatedAt-descending
        /// order of the query.
        /// </summary>
        public async Task<ResponseType> GetRoles()
        {
            var response = new ResponseType();
            try
            {
                var userId = _jwt.ExtractUserId();
                var extractParentId = new ExtractParentId(_dbContext);
                var parentId = await extractParentId.GetParentIdAsync(userId);


                var roles = await _dbContext.Roles.Where(x => x.UserId == parentId)
                    .OrderByDescending(x => x.CreatedAt)
                    .ToListAsync();
                if (!roles.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Roles not found!";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Roles fetched successfully.";
                response.Data = roles.OrderBy(x => x.Name);
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Returns only id and name pairs for the parent's roles, sorted by name in memory.
        /// </summary>
        public async Task<ResponseType> GetRolesDdl()
        {
            var response = new ResponseType();
            try
            {
                var userId = _jwt.ExtractUserId();
                var extractParentId = new ExtractParentId(_dbContext);
                var parentId = await extractParentId.GetParentIdAsync(userId);

                var roles = await _dbContext.Roles
                    .Where(r => r.UserId == parentId)
                    .Select(role => new
                    {
                        Id = role.Id,
                        Name = role.Name,
                    })
                    .ToListAsync();

                if (!roles.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "No roles found!";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Roles fetched successfully.";
                response.Data = roles.OrderBy(x => x.Name);
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Returns every Permission row in the table, with no filter by role or parent id.
        /// </summary>
        public async Task<ResponseType> GetRolesModuleType()
        {
            var response = new ResponseType();
            try
            {
                var roles = await _dbContext.Permissions.ToListAsync();
                if (!roles.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "No RoleModuleTypes found!";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "RoleModuleTypes fetched successfully.";
                response.Data = roles;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Lists every AppModule ordered by Index, with no parent-id filter. AppModuleName carries
        /// the display label and moduleName keeps the stored name, so callers get both.
        /// </summary>
        public async Task<ResponseType> GetAppModule()
        {
            var response = new ResponseType();
            try
            {
                var modules = await _dbContext.AppModules
                    .Select(appModule => new
                    {
                        AppModuleId = appModule.Id,
                        AppModuleName = appModule.Name,
                        appModule.Index
                    })
                    .OrderBy(x => x.Index)
                    .ToListAsync();

                if (!modules.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "No Modules found!";
                    return response;
                }
                var modifiedList = modules.Select(module =>
                {
                    string modifiedName = GetDisplayNameForModule(module.AppModuleName);

                    return new
                    {
                        module.AppModuleId,
                        AppModuleName = modifiedName,
                        module.Index,
                        moduleName = module.AppModuleName
                    };
                }).OrderBy(x => x.Index)
                .ToList();


                response.StatusCode = 200;
                response.Message = "Modules list";
                response.Data = new
                {
                    Modules = modifiedList
                };
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Saves the role first to obtain its key, then saves its permissions in the same
        /// transaction. The transaction is rolled back if none of the permissions grants anything.
        /// </summary>
        public async Task<ResponseType> AddRole(RoleDto roleDto)
        {
            var response = new ResponseType();

            await using var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                // An empty module list is rejected with 409 before the token is read. A null list
                // throws on Any, and the catch then rolls back and returns 500.
                if (!roleDto.Appmodulelists.Any())
                {
                    response.StatusCode = 409;
                    response.Message = "Please select at least one permission level when assigning an app module to a role.";
                    return response;

                }
                var userId = _jwt.ExtractUserId();
                // The user id is round-tripped through its string form. A value that does not
                // parse as a GUID throws FormatException and ends in the 500 path.
                var id = Guid.Parse(userId.ToString());

                var extractParentId = new ExtractParentId(_dbContext);
                var parentId = await extractParentId.GetParentIdAsync(id);

                // Names are unique per parent, case-insensitively, because both sides are
                // lowercased. For example, "Admin" conflicts with an existing "admin", but a role
                // of the same name under another parent does not.
                var exist = await _dbContext.Roles
                     .AnyAsync(x => x.UserId == parentId && x.Name.ToLower() == roleDto.Name.ToLower());
                if (exist)
                {
                    response.StatusCode = 409;
                    response.Message = "Role with the same name already exist !";
                    return response;
                }

                var role = new Role
                {
                    Name = roleDto.Name,
                    UserId = Guid.Parse(parentId.ToString()),
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                _dbContext.Roles.Add(role);
                // This save comes before the permissions are built so that role.Id holds the key
                // used as RoleId below.
                await _dbContext.SaveChangesAsync();

                // A null VisibilityLevel defaults to All. IsCloned is not set here.
                var Permissions = roleDto.Appmodulelists.Select(x => new Permission
                {
                    AppModuleId = x.AppModuleId,
                    RoleId = role.Id,
                    IsView = x.ISView,
                    IsCreate = x.ISCreate,
                    IsDelete = x.ISDelete,
                    IsUpdate = x.ISUpdate,
                    VisibilityLevel = x.VisibilityLevel.GetValueOrDefault(RoleEnums.VisibilityLevel.All)
                }).ToList();

                //if all role isview flash are false. rollback
                var isAny = Permissions.Any(p => p.IsView || p.IsCreate || p.IsDelete || p.IsUpdate);

                // For example, two modules sent with view, create, update and delete all false
                // give isAny = false. The rollback then also removes the role saved above, and the
                // method returns 400.
                if (!isAny)
                {
                    await transaction.RollbackAsync();
                    response.StatusCode = 400;
                    response.Message = "Select atleast one permission.";
                    return response;
                }

                _dbContext.Permissions.AddRange(Permissions);
                await _dbContext.SaveChangesAsync();

                // The audit call happens only after commit, so it is reached only for a role that
                // was stored.
                await transaction.CommitAsync();

                // Log the audit action
                await _auditLogRepo.CreateAuditLog(
                    _jwt.ExtractUserId(),
                    "Create",
                    "Role",
                    $"Created role: {roleDto.Name}",
                    null,
                    "Role",
                    null
                );

                response.StatusCode = 200;
                response.Message = "Role created successfully!";
                return response;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Renames the role and updates its existing permissions; the role-name save and the
        /// permission saves commit together or roll back together. Modules with no stored
        /// permission row are ignored, so this method never adds or removes permission rows.
        /// </summary>
        public async Task<ResponseType> EditRole(EditRoleDto roleDto)
        {
            var response = new ResponseType();
            await using var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                var userId = _jwt.ExtractUserId();

                var extractParentId = new ExtractParentId(_dbContext);
                var parentId = await extractParentId.GetParentIdAsync(userId);

                // Filtering by parent id means a role owned by another parent gives 404 rather
                // than being edited.
                var role = await _dbContext.Roles.FirstOrDefaultAsync(x => x.Id == roleDto.Id && x.UserId == parentId);

                if (role == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such role found with the provided role id.";
                    return response;
                }

                role.Name = roleDto.Name;
                role.UpdatedAt = DateTime.UtcNow;

                _dbContext.Roles.Update(role);
                await _dbContext.SaveChangesAsync();

                // All permissions of the role are loaded once and then matched in memory per
                // incoming entry.
                var permissionList = await _dbContext.Permissions.Where(p => p.RoleId == role.Id).ToListAsync();

                foreach (var permissionDto in roleDto.Appmodulelists)
                {
                    // The entry's Id is compared with the stored AppModuleId, not with the
                    // permission's own Id. If two entries name the same module, the later one's
                    // values win.
                    var permission = permissionList.FirstOrDefault(p => p.AppModuleId == permissionDto.Id);
                    if (permission != null)
                    {

                        permission.IsView = permissionDto.ISView;
                        // A null create, delete, update or IsCloned flag becomes false, and a null
                        // visibility level becomes All. IsView is copied directly.
                        permission.IsCreate = permissionDto.ISCreate ?? false;
                        permission.IsDelete = permissionDto.ISDelete ?? false;
                        permission.IsUpdate = permissionDto.ISUpdate ?? false;
                        permission.VisibilityLevel = permissionDto.VisibilityLevel ?? RoleEnums.VisibilityLevel.All;
                        permission.IsCloned = permissionDto.IsCloned ?? false;
                        permission.UpdatedAt = DateTime.UtcNow;

                        _dbContext.Permissions.Update(permission);
                    }
                }

                // One save writes every changed permission. The role rename was saved earlier in
                // the same transaction, so both commit or roll back together.
                await _dbContext.SaveChangesAsync();

                await transaction.CommitAsync();

                // Log the audit action
                await _auditLogRepo.CreateAuditLog(
                    _jwt.ExtractUserId(),
                    "Update",
                    "Role",
                    $"Updated role: {roleDto.Name}",
                    null,
                    "Role",
                    roleDto.Id
                );

                response.StatusCode = 200;
                response.Message = "Role Edited successfully!";
                return response;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Refuses to delete a role that still has users, returning 409. Otherwise the role and its
        /// permissions are removed in a single save inside the transaction.
        /// </summary>
        public async Task<ResponseType> DeleteRole(Guid id)
        {
            var response = new ResponseType();
            await using var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                var userId = _jwt.ExtractUserId();
                var extractParentId = new ExtractParentId(_dbContext);
                var parentId = await extractParentId.GetParentIdAsync(userId);

                // Permissions and Users are included so that the users check and the explicit
                // permission removal below see the related rows.
                var role = await _dbContext.Roles.Include(r => r.Permissions).Include(r => r.Users).FirstOrDefaultAsync(r => r.Id == id && r.UserId == parentId);
                if (role == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Role not found.";
                    return response;
                }

                if (role.Users != null && role.Users.Any())
                {
                    response.StatusCode = 409;
                    response.Message = "Cannot delete this role, because it is assigned to users.";
                    return response;
                }

                if (role.Permissions != null && role.Permissions.Any())
                {
                    // The permissions are marked for removal in the same SaveChangesAsync as the
                    // role, so both are deleted together or not at all.
                    _dbContext.Permissions.RemoveRange(role.Permissions);
                }

                _dbContext.Roles.Remove(role);
                await _dbContext.SaveChangesAsync();

                await transaction.CommitAsync();

                // Log the audit action
                await _auditLogRepo.CreateAuditLog(
                    _jwt.ExtractUserId(),
                    "Delete",
                    "Role",
                    $"Deleted role: {role.Name}",
                    null,
                    "Role",
                    id
                );

                response.StatusCode = 200;
                response.Message = "Role deleted successfully!";
                return response;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }

        }
    }
}
