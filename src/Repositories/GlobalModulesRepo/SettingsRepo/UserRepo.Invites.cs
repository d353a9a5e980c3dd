using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using obnora.Configurations.PasswordConfigurations;
using obnora.DTO.Global.SettingDto.User;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

namespace obnora.Repositories.GlobalModulesRepo.SettingsRepo;

// The members of UserRepo that IUserRepo names and the first commit does not hold:
// editing, inviting and re-inviting sub-users, accepting an invitation, status, teams and profile.
public partial class UserRepo
{
    public async Task<ResponseType> EditUser(Guid id, UserDto dto)
    {
        try
        {
            var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(_jwt.ExtractUserId());
            // The user must have the same ParentId as the caller's account, so a user of another
            // account is answered with 404 rather than edited.
            var user = await _dbContext.Users.Include(u => u.UserTeams).FirstOrDefaultAsync(u => u.Id == id && u.ParentId == parentId);
            if (user == null)
                return new ResponseType { StatusCode = 404, Message = "No such user found!" };
            // The role must belong to the same account.
            if (!await _dbContext.Roles.AnyAsync(r => r.Id == dto.RoleId && r.UserId == parentId))
                return new ResponseType { StatusCode = 404, Message = "No such role found!" };

            user.Name = dto.Name;
            user.Designation = dto.Designation;
            user.Phone = dto.Phone;
            user.CountryCode = dto.CountryCode;
            user.RoleId = dto.RoleId;
            user.UpdatedAt = DateTime.UtcNow;
            // Team links are synced to dto.TeamIds. For example, with current teams {A, B} and
            // dto.TeamIds {B, C}, A's link is removed, B's is kept and C's is added.
            _dbContext.UserTeams.RemoveRange(user.UserTeams!.Where(ut => !dto.TeamIds.Contains(ut.TeamId)));
            var kept = user.UserTeams!.Select(ut => ut.TeamId).ToList();
            // Distinct stops a team id repeated in the request from adding two links. Except skips
            // teams already linked; removed links were never in dto.TeamIds, so they cannot be
            // re-added here.
            _dbContext.UserTeams.AddRange(dto.TeamIds.Distinct().Except(kept).Select(teamId => new UserTeam { UserId = user.Id, TeamId = teamId }));
            await _dbContext.SaveChangesAsync();

            await _auditLogRepo.CreateAuditLog(_jwt.ExtractUserId(), "Update", "User", $"Updated user: {user.Name}", null, nameof(User), user.Id);
            return new ResponseType { StatusCode = 200, Message = "User updated successfully!" };
        }
        catch (Exception ex)
        {
            return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
        }
    }

    public async Task<ResponseType> AddUser(AddUserDto dto)
    {
        try
        {
            var authUserId = _jwt.ExtractUserId();
            var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(authUserId);
            // Email is unique across all users of every account, compared without case.
            if (await _dbContext.Users.AnyAsync(u => u.Email.ToLower() == dto.Email.ToLower()))
                return new ResponseType { StatusCode = 409, Message = $"A user with the email '{dto.Email}' already exists!" };
            if (!await _dbContext.Roles.AnyAsync(r => r.Id == dto.RoleId && r.UserId == parentId))
                return new ResponseType { StatusCode = 404, Message = "No such role found!" };

            var user = new User
            {
                Name = dto.Name,
                Email = dto.Email,
                Designation = dto.Designation,
                Phone = dto.Phone,
                CountryCode = dto.CountryCode,
                RoleId = dto.RoleId,
                ParentId = parentId,
                Status = UserStatus.Invited,
                IsFirstLogin = true
            };
            // The setting and team rows below take user.Id after this Add, and all of them are
            // written by the single SaveChangesAsync.
            _dbContext.Users.Add(user);

            // The sub-user works in the settings of the account.
            var ownerSetting = await _dbContext.UserSettings.AsNoTracking().FirstOrDefaultAsync(s => s.UserId == parentId);
            // The new user copies the account's formats and currency. If the account has no
            // settings row, these fields stay null.
            _dbContext.UserSettings.Add(new UserSetting
            {
                UserId = user.Id,
                DateFormat = ownerSetting?.DateFormat,
                TimeFormat = ownerSetting?.TimeFormat,
                TimeZone = ownerSetting?.TimeZone,
                Currency = ownerSetting?.Currency
            });
            _dbContext.UserTeams.AddRange(dto.TeamIds.Distinct().Select(teamId => new UserTeam { UserId = user.Id, TeamId = teamId }));
            await _dbContext.SaveChangesAsync();

            // The invitation is sent only after the user is saved, so a mail failure still returns
            // 200 with the user kept as Invited. ReInviteUser can send it again.
            await _auditLogRepo.CreateAuditLog(authUserId, "Create", "User", $"Invited user: {user.Name}", null, nameof(User), user.Id);
            var sent = await SendInvitation(user);
            return new ResponseType
            {
                StatusCode = 200,
                Message = sent ? "User invited successfully!" : "User added, but the invitation mail could not be sent.",
                Data = new { user.Id }
            };
        }
        catch (Exception ex)
        {
            return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
        }
    }

    public async Task<ResponseType> ReInviteUser(Guid UserId)
    {
        try
        {
            var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(_jwt.ExtractUserId());
            var user = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == UserId && u.ParentId == parentId);
            if (user == null)
                return new ResponseType { StatusCode = 404, Message = "No such user found!" };
            // Only users still Invited can be re-invited.
            if (user.Status != UserStatus.Invited)
                return new ResponseType { StatusCode = 409, Message = "The user has already accepted the invitation." };

            // Unlike AddUser, a mail failure here is reported as 500, because sending is the whole
            // request.
            var sent = await SendInvitation(user);
            return new ResponseType
            {
                StatusCode = sent ? 200 : 500,
                Message = sent ? "Invitation sent again successfully!" : "The invitation mail could not be sent."
            };
        }
        catch (Exception ex)
        {
            return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
        }
    }

    public async Task<ResponseType> VerifyUserToken(DTO.VerifyUserDto verifyUserDto)
    {
        try
        {
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["Jwt:Key"]!));
            Guid userId;
            // Any failure here, such as a bad signature, wrong issuer or audience, expiry under
            // the handler's default lifetime check, or a missing or non-Guid NameIdentifier claim,
            // becomes the same 400.
            try
            {
                var principal = new JwtSecurityTokenHandler().ValidateToken(verifyUserDto.Token, new TokenValidationParameters
                {
                    ValidIssuer = _configuration["Jwt:Issuer"],
                    ValidAudience = _configuration["Jwt:Audience"],
                    IssuerSigningKey = key
                }, out _);
                userId = Guid.Parse(principal.FindFirst(ClaimTypes.NameIdentifier)!.Value);
            }
            catch (Exception)
            {
                return new ResponseType { StatusCode = 400, Message = "The invitation link is invalid or has expired." };
            }

            // The user is found by the token's id alone, without an account filter.
            var user = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null)
                return new ResponseType { StatusCode = 404, Message = "No such user found!" };
            // After acceptance the status is Active, so the same link then gets 409 instead of
            // resetting the password.
            if (user.Status != UserStatus.Invited)
                return new ResponseType { StatusCode = 409, Message = "The invitation has already been accepted." };

            user.Password = PasswordHasher.HashPassword(verifyUserDto.Password);
            user.Status = UserStatus.Active;
            user.UpdatedAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync();

            // No caller is signed in at this point, so the accepting user is recorded as the
            // actor.
            await _auditLogRepo.CreateAuditLog(user.Id, "Update", "User", $"Accepted invitation: {user.Name}", null, nameof(User), user.Id);
            return new ResponseType { StatusCode = 200, Message = "Invitation accepted, you can sign in now." };
        }
        catch (Exception ex)
        {
            return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
        }
    }

    public async Task<ResponseType> UploadImageAsync(DTO.EditorImageUploadRequest dto)
    {
        try
        {
            // A random Guid name keeps uploads from colliding, and the original extension is kept.
            // A file name with no extension gets none.
            var result = await _storageService.UploadToPublicBucketAsync(dto.Upload, $"editor-images/{Guid.NewGuid()}{Path.GetExtension(dto.Upload.FileName)}");
            return new ResponseType { StatusCode = 200, Message = "Image uploaded successfully.", Data = result };
        }
        catch (Exception ex)
        {
            return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
        }
    }

    public async Task<ResponseType> UserProfile()
    {
        try
        {
            // The query only reads, so it skips tracking.
            var user = await _dbContext.Users.AsNoTracking()
                .Include(u => u.Role).Include(u => u.Setting).Include(u => u.UserTeams)!.ThenInclude(ut => ut.Team)
                .FirstOrDefaultAsync(u => u.Id == _jwt.ExtractUserId());
            if (user == null)
                return new ResponseType { StatusCode = 404, Message = "No such user found!" };

            return new ResponseType
            {
                StatusCode = 200,
                Message = "User profile fetched successfully.",
                Data = new
                {
                    user.Id,
                    user.Name,
                    user.Email,
                    user.Phone,
                    user.CountryCode,
                    user.Designation,
                    Status = user.Status.ToString(),
                    Role = user.Role?.Name,
                    user.RoleId,
                    IsAdmin = user.ParentId == null,
                    Teams = user.UserTeams!.Select(ut => new ViewUserTeamDTO { TeamId = ut.TeamId, TeamName = ut.Team!.Name }),
                    Settings = user.Setting == null ? null : new { user.Setting.DateFormat, user.Setting.TimeFormat, user.Setting.TimeZone, user.Setting.Currency }
                }
            };
        }
        catch (Exception ex)
        {
            return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
        }
    }

    /// <summary>
    /// Any status can be set, Invited included, but only on users of the caller's account.
    /// </summary>
    public async Task<ResponseType> UpdateUserStatus(Guid UserId, UserStatus status)
    {
        try
        {
            var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(_jwt.ExtractUserId());
            var user = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == UserId && u.ParentId == parentId);
            if (user == null)
                return new ResponseType { StatusCode = 404, Message = "No such user found!" };

            user.Status = status;
            user.UpdatedAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync();

            await _auditLogRepo.CreateAuditLog(_jwt.ExtractUserId(), "Update", "User", $"Changed status of {user.Name} to {status}", null, nameof(User), user.Id);
            return new ResponseType { StatusCode = 200, Message = "User status updated successfully!" };
        }
        catch (Exception ex)
        {
            return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
        }
    }

    public async Task<ResponseType> GetTeamByUserId(Guid id)
    {
        try
        {
            var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(_jwt.ExtractUserId());
            // The team's owner must be the caller's account, so links to other accounts' teams are
            // left out.
            var teams = await _dbContext.UserTeams
                .Where(ut => ut.UserId == id && ut.Team!.UserId == parentId)
                .Select(ut => new ViewUserTeamDTO { TeamId = ut.TeamId, TeamName = ut.Team!.Name })
                .OrderBy(t => t.TeamName)
                .ToListAsync();
            // An empty result is answered with 404, not an empty list.
            if (!teams.Any())
                return new ResponseType { StatusCode = 404, Message = "No teams found for this user!" };

            return new ResponseType { StatusCode = 200, Message = "Teams fetched successfully.", Data = teams };
        }
        catch (Exception ex)
        {
            return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
        }
    }

    // Mails the invitation link; a mail that cannot be sent is reported, not thrown.
    private async Task<bool> SendInvitation(User user)
    {
        try
        {
            var link = $"{_configuration["Frontend:URL"]}/verify-user?token={_jwt.GenerateAddUserToken(user)}";
            // The name is HTML-encoded because it comes from the invite request.
            var html = $"<p>Hello {System.Net.WebUtility.HtmlEncode(user.Name)},</p><p>You have been invited to obnora. <a href=\"{link}\">Accept the invitation</a> and choose your password.</p>";
            return await _mail.SendEmail(user.Email, "You are invited to obnora", html);
        }
        catch (Exception ex)
        {
            // The failure is logged and returned as false, so the callers decide the response.
            _logger.LogWarning(ex, "Invitation mail to {Email} failed", user.Email);
            return false;
        }
    }
}
