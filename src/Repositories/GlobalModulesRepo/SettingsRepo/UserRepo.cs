using AutoMapper;
using obnora.Configurations;
using obnora.DTO.Global.SettingDto.User;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Services.Global;
using obnora.Utils.Enums;
using obnora.Utils.Extensions;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.Mails;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace obnora.Repositories.GlobalModulesRepo.SettingsRepo;

public partial class UserRepo : IUserRepo
{
    private readonly DatabaseContext _dbContext;
    private readonly ILogger<UserRepo> _logger;
    private readonly IConfiguration _configuration;
    private readonly IJwtToken _jwt;
    private readonly IMailSender _mail;
    private IAuthRepo _repo;
    private readonly ITimezoneHelper _timezoneHelper;
    private readonly IGoogleCloudStorageService _storageService;
    private readonly IAuditLogRepo _auditLogRepo;

    public UserRepo(DatabaseContext dbContext, ILogger<UserRepo> logger, IConfiguration configuration, IJwtToken jwt, IMailSender mail, IAuthRepo repo, ITimezoneHelper timezoneHelper, IGoogleCloudStorageService storageService, IAuditLogRepo auditLogRepo)
    {
        _dbContext = dbContext;
        _logger = logger;
        _configuration = configuration;
        _jwt = jwt;
        _mail = mail;
        _repo = repo;
        _timezoneHelper = timezoneHelper;
        _storageService = storageService;
        _auditLogRepo = auditLogRepo;
    }

    public async Task<ResponseType> GetUsers()
    {
        return new ResponseType()
        {
            StatusCode = 400,
            Message = "Invalid Endpoint URL"
        };

    }

    public async Task<ResponseType> GetUsers(PaginationFilter filter, UserStatus status, string Name, string order, string sortBy)
    {
        var response = new ResponseType();
        try
        {
            var authUserId = _jwt.ExtractUserId();

            Guid parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(authUserId);


            List<User> users = await _dbContext.Users
                .Include(user => user.UserTeams)
                    .ThenInclude(ut => ut.Team)
                .Include(user => user.Role).Include(user => user.AssignLicenses)
                .Where(user => user.ParentId == parentId && user.Id != authUserId && user.Status == status).OrderBy(x => x.Name).ToListAsync();
            users.ConvertDatesToLocalTime(_timezoneHelper, _jwt.ExtractTimezone(), _jwt.ExtractDateFormat(), _jwt.ExtractTimeFormat());

            var viewUsers = users.Select(user => new ViewUserDTO()
            {
                Id = user.Id,
                UserId = user.Id,
                UserName = user.Name,
                UserEmail = user.Email,
                Designation = user.Designation,
                Role = user.Role != null ? user.Role.Name : null,
                RoleId = user.RoleId,
                Teams = user.UserTeams.Any()
                            ? user.UserTeams.Select(team => new ViewUserTeamDTO
                            {
                                TeamId = team.TeamId,
                                TeamName = team.Team.Name
                            }).ToList()
                            : null,
                CreatedAt = user.CreatedAt,
                UpdatedAt = user.UpdatedAt,
                FormattedCreatedAt = user.FormattedCreatedAt,
                FormattedUpdatedAt = user.FormattedUpdatedAt,
                Phone = user.Phone,
                CountryCode = user.CountryCode,
                Status = user.Status.ToString()
            }).ToList();

            if (!string.IsNullOrEmpty(Name))
            {
                string searchName = Name.ToLower();
                viewUsers = viewUsers.Where(user => user.UserName.ToLower().Contains(searchName) || user.UserEmail.ToLower().Contains(searchName)).ToList();
            }

            // apply sorting
            if (!string.IsNullOrEmpty(order) && !string.Equals(order, "none", StringComparison.OrdinalIgnoreCase))
            {
                switch (sortBy?.ToLower())
                {
                    case "username":
                        viewUsers = order.ToLower() == "asc"
                            ? viewUsers.OrderBy(u => u.UserName).ToList()
                            : viewUsers.OrderByDescending(u => u.UserName).ToList();
                        break;

                    case "useremail":
                        viewUsers = order.ToLower() == "asc"
                            ? viewUsers.OrderBy(u => u.UserEmail).ToList()
                            : viewUsers.OrderByDescending(u => u.UserEmail).ToList();
                        break;

                    case "role":
                        viewUsers = order.ToLower() == "asc"
                            ? viewUsers.OrderBy(u => u.Role).ToList()
                            : viewUsers.OrderByDescending(u => u.Role).ToList();
                        break;

                    case "status":
                        viewUsers = order.ToLower() == "asc"
                            ? viewUsers.OrderBy(u => u.Status).ToList()
                            : viewUsers.OrderByDescending(u => u.Status).ToList();
                        break;
                }
            }

            // count total viewUsers
            int totalRecords = viewUsers.Count();

            // apply pagination with skip and take
            var paginatedUsers = viewUsers
                .Skip((filter.PageNumber - 1) * filter.PageSize)
                .Take(filter.PageSize);

            // calculate pagination metadata
            bool isNextPage = filter.PageNumber * filter.PageSize < totalRecords;
            bool isPreviousPage = filter.PageNumber > 1;
            double pageCount = (double)totalRecords / filter.PageSize;
            int totalPages = Convert.ToInt32(Math.Ceiling(pageCount));

            if (!viewUsers.Any())
            {
                response.StatusCode = 404;
                response.Message = "No Users found!";
                return response;
            }
            response.StatusCode = 200;
            response.Message = "Users fetched successfully.";
            response.Data = new
            {
                data = paginatedUsers.ToList(), // Paginated users
                currentPage = filter.PageNumber,
                pageSize = filter.PageSize,
                totalRecords,
                totalPages,
                hasPrevious = isPreviousPage,
                hasNext = isNextPage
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


    public async Task<ResponseType> GetUserById(Guid id)
    {


        return new ResponseType()
        {
            StatusCode = 400,
            Message = "Invalid Endpoint URL"
        };
    }

    public async Task<ResponseType> DeleteUser(Guid id, DeleteUserDto dto)
    {
        try
        {
            var authUserId = _jwt.ExtractUserId();

            Guid? callerAccountId = await new ExtractParentId(_dbContext).GetParentIdAsync(authUserId); // the account is its owner

            User deletedUser = _dbContext.Users
                            .Include(user => user.UserTeams)
                            .Include(user => user.AssignLicenses)
                            .FirstOrDefault(user => user.Id == id && user.ParentId == callerAccountId);

            if (deletedUser == null)
            {
                return new ResponseType()
                {
                    StatusCode = 200,
                    Message = "User deletion failed! Check if User Id is correct or not."
                };
            }

            User reassignedUser = _dbContext.Users
                            .Include(user => user.Role)
                            .FirstOrDefault(user => user.Id == dto.ReassignedId && (user.Id == callerAccountId || user.ParentId == callerAccountId));

            if(reassignedUser == null)
            {
                return new ResponseType()
                {
                    StatusCode = 500,
                    Message = "Reassigned id for reassigning user does not exist."
                };
            }

            // update all the references
            string sqlStatement = $@"
                                    CALL reassign_user_references(:deleted_user_id, :reassigned_user_id, :reassigned_user_role_id);
                                ";

            await _dbContext.Database.ExecuteSqlRawAsync(sqlStatement,
                    new Npgsql.NpgsqlParameter("deleted_user_id", deletedUser.Id),
                    new Npgsql.NpgsqlParameter("reassigned_user_id", reassignedUser.Id),
                    new Npgsql.NpgsqlParameter("reassigned_user_role_id", (object?)reassignedUser.RoleId ?? DBNull.Value));

            // remove the user from database

            // remove as the user of teams where the user is present
            _dbContext.UserTeams.RemoveRange(deletedUser.UserTeams);

            // remove all assignlicenses
            _dbContext.AssignLicenses.RemoveRange(deletedUser.AssignLicenses);

            // remove that user as user for any teams where it was
            // a TeamUser and replace it with the reassigned user
            var teams = _dbContext.Teams
                        .Include(team => team.TeamUsers)
                        .Where(team => team.TeamUsers.Any(user => user.Id == deletedUser.Id))
                        .ToList();

            foreach(var team in teams)
            {
                var deletedUserMap = team.TeamUsers.FirstOrDefault(u => u.Id == deletedUser.Id);

                if(deletedUserMap != null)
                {
                    team.TeamUsers.Remove(deletedUserMap);
                    team.TeamUsers.Add(reassignedUser);
                }
            }

#if STORAGE_MODULE // the storage and account parts of another product; this one keeps no files per user
            if (dto.StorageReassignedId == -1)
            {
                // delete all files released to the storage
                var defaultCategory = await _dbContext.StorageCategorys
                                .Where(cat => cat.AccountId == deletedUser.AccountId && cat.Title == "All Files").FirstOrDefaultAsync();

                var filesToBeDeleted = await _dbContext.Storages
                    .Include(storage => storage.StorageCategories).ThenInclude(scat => scat.StorageCategory)
                    .Where(storage => storage.CreatedById == deletedUser.Id)
                    .ToListAsync();

                int accountId = deletedUser.AccountId;
                foreach (var storage in filesToBeDeleted)
                {
                    var fileName = Path.GetFileName(storage.DocLink);
                    var folderPath = Path.Combine("bucket", "storage", $"user_{accountId}");
                    List<string> categoryNames = new List<string> { "all files" };
                    categoryNames.AddRange(storage.StorageCategories
                                    .Select(stcat => stcat.StorageCategory.Title)
                                    .Where(name => !string.IsNullOrEmpty(name))
                                    .Select(name => name.ToLower()));

                    List<string> path = new List<string> { "storage" };

                    if (categoryNames.Any(x => !string.IsNullOrEmpty(x)))
                    {
                        string nameWithDashes = string.Join("-", categoryNames.Where(x => !string.IsNullOrEmpty(x)));
                        path.Add("categories");
                        path.Add(nameWithDashes);
                    }
                    await _storageService.DeleteFileAsync(fileName, folderPath);

                    await _storageService.DeleteEmptyCategoryFolderAsync(path, accountId);

                    var notifications = await _dbContext.Notifications
                    .Include(nt => nt.ApplicationMaps)
                    .Include(nt => nt.NotificationUsers)
                    .Include(nt => nt.MediaLinks)
                    .Include(nt => nt.StorageLinks)
                    .Where(nt => nt.StorageLinks.Any(map => map.StorageId == storage.Id)).ToListAsync();
                    _dbContext.Notifications.RemoveRange(notifications);

                    // delete that file in that categoryId
                    _dbContext.StorageCategoryMaps.RemoveRange(storage.StorageCategories);

                    _dbContext.Storages.Remove(storage);

                }
                await _dbContext.SaveChangesAsync();
            }
            else if (dto.StorageReassignedId != null && dto.StorageReassignedId > 0)
            {
                var storageReassignedUser = _dbContext.Users.FirstOrDefault(user => user.Id == dto.StorageReassignedId && user.AccountId == callerAccountId);
                if (storageReassignedUser == null)
                {
                    return new ResponseType()
                    {
                        StatusCode = 500,
                        Message = "Reassigned Id for storage data does not exist."
                    };
                }

                // update the storage with the storage reassigned user
                // except that also add the user will all the files at unassigned categories
                int? categoryId = _dbContext.StorageCategorys
                                .Where(cat => cat.AccountId == deletedUser.AccountId && cat.Title == "All Files").Select(cat => cat.Id).FirstOrDefault();

                var storageList = _dbContext.Storages
                    .Include(storage => storage.AssignUsers)
                    .Include(storage => storage.StorageCategories)
                    .Where(storage => storage.CreatedById == deletedUser.Id)
                    .ToList();

                foreach (var storage in storageList)
                {
                    var assignUser = storage.AssignUsers.FirstOrDefault(u => u.UserId == deletedUser.Id);
                    if (assignUser != null)
                    {
                        storage.AssignUsers.Remove(assignUser);
                        storage.AssignUsers.Add(new AssignUser
                        {
                            StorageId = storage.Id,
                            UserId = storageReassignedUser.Id
                        });
                    }

                    int accountId = deletedUser.AccountId;
                    var fileName = Path.GetFileName(storage.DocLink);
                    var folderPath = Path.Combine("bucket", "storage", $"user_{accountId}");
                    List<string> categoryNames = new List<string> { "all files" };
                    categoryNames.AddRange(storage.StorageCategories
                                    .Select(stcat => stcat.StorageCategory.Title)
                                    .Where(name => !string.IsNullOrEmpty(name))
                                    .Select(name => name.ToLower()));

                    List<string> path = new List<string> { "storage" };

                    if (categoryNames.Any(x => !string.IsNullOrEmpty(x)))
                    {
                        string nameWithDashes = string.Join("-", categoryNames.Where(x => !string.IsNullOrEmpty(x)));
                        path.Add("categories");
                        path.Add(nameWithDashes);
                    }

                    var resultRename = await _storageService.MoveFileAsync(fileName, folderPath, Path.Combine("bucket", "storage", $"user_{accountId}", "categories", $"all-files"));
                    await _storageService.DeleteEmptyCategoryFolderAsync(path, accountId);
                    _dbContext.StorageCategoryMaps.RemoveRange(storage.StorageCategories);
                    var storageMap = new StorageCategoryMap();
                    storageMap.StorageCategoryId = categoryId;
                    storageMap.StorageId = storage.Id;
                    var links = await _dbContext.StorageCategorys.FirstOrDefaultAsync(cat => cat.Id == categoryId);
                    await _dbContext.StorageCategoryMaps.AddAsync(storageMap);
                    storage.DocLink = links?.Link + "/" + Path.GetFileName(resultRename.FirstOrDefault()?? "");
                    _dbContext.Storages.Update(storage);
                }
            }
#endif

            deletedUser.Status = UserStatus.Deleted;
            deletedUser.IsAvailable = false;
            deletedUser.AssignLicenses = null;

            _dbContext.Users.Update(deletedUser);

            await _dbContext.SaveChangesAsync();

            return new ResponseType()
            {
                StatusCode = 200,
                Message = "User deletion succeeded."
            };
        }
        catch (Exception ex)
        {
            return new ResponseType()
            {
                StatusCode = 500,
                Message = ex.InnerException?.Message ?? ex.Message
            };
        }
    }





}
