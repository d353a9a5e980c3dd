using obnora.Constants;
using obnora.Contexts;
using obnora.DTO.Sales.PipelineDto;
using obnora.Models;
using obnora.Services.Auth;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using VisibilityLevel = obnora.Utils.Enums.RoleEnums.VisibilityLevel;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public partial class PipelineRepo : IPipelineRepo
{
    public async Task<ResponseType> PinPipeline(pinDto pinDto)
    {
        var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString()!);
        var response = new ResponseType();

        try
        {
            var pipeline = await _context.Pipelines
                        .Include(p => p.UserPipelineSettings.Where(ups => ups.UserId == authUserId && ups.PipelineId == pinDto.PipelineId)) // Eagerly load related UserPipelineSettings
                        .Where(p => p.Id == pinDto.PipelineId)
                        .FirstOrDefaultAsync();

            if (pipeline == null)
            {
                response.StatusCode = 404;
                response.Message = "No such pipeline found!";

            }
            else
            {
                if (pipeline.UserPipelineSettings != null && pipeline.UserPipelineSettings.Any(ups => ups.UserId == authUserId && ups.PipelineId == pinDto.PipelineId))
                {
                    var obj = pipeline.UserPipelineSettings.Where(ups => ups.UserId == authUserId && ups.PipelineId == pinDto.PipelineId).FirstOrDefault();

                    obj!.IsPin = pinDto.IsPin;
                    _context.UserPipelineSettings.Update(obj);
                }
                else
                {
                    var userPipelineSetting = new UserPipelineSettings
                    {
                        UserId = authUserId,
                        PipelineId = pinDto.PipelineId,
                        IsPin = pinDto.IsPin
                    };

                    _context.UserPipelineSettings.Add(userPipelineSetting);
                }

                await _context.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Pipeline pin Update successfully!";
            }

        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return response;
    }

    public async Task<ResponseType> ViewAllPipelines(Guid userId, VisibilityLevel visibility)
    {
        var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString()!);
        var response = new ResponseType();
        List<Pipeline> result = new List<Pipeline>();
        List<ViewPipelineDto> viewPipelineDtos = new List<ViewPipelineDto>();

        try
        {
            List<Guid> TeamIds = new List<Guid>();
            if (visibility == VisibilityLevel.Team)
            {
                //find the teamds in which that user is present
                TeamIds = await _context.UserTeams
                            .Where(x => x.UserId == userId)
                            .Select(x => x.TeamId)
                            .ToListAsync();
            }

            // Retrieve all pipelines
            var allPipelines = await _context.Pipelines
                            .AsNoTracking()
                            .AsSplitQuery()
                            .Include(p => p.PipelineTeams).ThenInclude(p => p.Team)
                            .Include(p => p.PipelineUsers).ThenInclude(p => p.User)
                            .Include(p => p.Children).ThenInclude(c => c.PipelineTeams)
                            .Include(p => p.Children).ThenInclude(p => p.PipelineUsers)
                            .Include(p => p.UserPipelineSettings) // Eagerly load related UserPipelineSettings
                            .OrderBy(p => p.UserPipelineSettings.FirstOrDefault(ups => ups.UserId == authUserId && ups.PipelineId == p.Id).Index ?? p.Index)
                            .ToListAsync();

            result = allPipelines
                        // Filter parent pipelines based on visibility or user
                        .Where(p =>
                                        p.ParentId == null &&
                                            (p.CreatedBy == userId ||
                                            (visibility == VisibilityLevel.Public ||
                                            (visibility == VisibilityLevel.Team && TeamIds.Intersect(p.PipelineTeams.Select(y => y.TeamId)).Any()) ||
                                            (visibility == VisibilityLevel.Private && p.PipelineUsers.Any(y => y.UserId == userId))
                                            ))
                                        )
                        .ToList();


            viewPipelineDtos =
                            result.Select(p => new ViewPipelineDto
                            {
                                PipelineId = p.Id,
                                PipelineName = p.Name,
                                IsPin = p.UserPipelineSettings != null
                                        ? p.UserPipelineSettings.FirstOrDefault(ups => ups.UserId == authUserId && ups.PipelineId == p.Id)?.IsPin ?? false
                                        : false,
                                Index = p.Index,
                                Users = p.PipelineUsers?.Select(y => new Users
                                {
                                    Id = y.User.Id,
                                    UserName = y.User.FullName,
                                    ProfileImage = y.User.ProfileImage
                                }).ToList(),
                                Teams = p.PipelineTeams?.Select(y => new Teams
                                {
                                    Id = y.Team.Id,
                                    Name = y.Team.Name,
                                }).ToList(),
                                SubPipeline = p.Children
                                                .Where(c => c.ParentId == p.Id)
                                                .Select(y => new ViewSubPipelineDto
                                                {
                                                    SubPipelineId = y.Id,
                                                    SubPipelineName = y.Name,
                                                    Stages = null,
                                                    Users = y.PipelineUsers != null
                                                                    ? y.PipelineUsers.Select(u => new Users
                                                                    {
                                                                        Id = u.User.Id,
                                                                        UserName = u.User.FullName,
                                                                        ProfileImage = u.User.ProfileImage
                                                                    }).ToList()
                                                                    : null,
                                                    Teams = y.PipelineTeams != null
                                                            ? y.PipelineTeams.Select(p => new Teams
                                                            {
                                                                Id = p.Team.Id,
                                                                Name = p.Team.Name
                                                            }).ToList()
                                                            : null
                                                }).ToList()
                            }).ToList();

            if (!viewPipelineDtos.Any())
            {
                response.StatusCode = 404;
                response.Message = "Pipelines not found!";
                return response;
            }

            response.StatusCode = 200;
            response.Message = "Pipelines fetched successfully!";
            response.Data = viewPipelineDtos;
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return response;
    }
}
