using Azure.Core;
using obnora.Configurations;
using obnora.DTO.Sales.PipelineDto;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Response;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class PipelineRepo : IPipelineRepo
    {
        /**
         * Method – Optimized Query Methods
         * Method Description – This method fetches deals with their contacts and the contacts' organizations
         */
        private async Task<List<Deal>> GetDealsWithContactsAsync(List<Guid> dealIds)
        {
            var deals = await _context.Deals
                .AsNoTracking()
                .Where(d => dealIds.Contains(d.Id))
                .Include(d => d.ContactDeals)
                    .ThenInclude(cd => cd.Contact)
                        .ThenInclude(c => c.Organization)
                .ToListAsync();
            return deals;
        }

        /**
         * Method – Optimized Query Methods
         * Method Description – This method fetches deals with their organization
         */
        private async Task<List<Deal>> GetDealsWithOrganizationAsync(List<Guid> dealIds)
        {
            var deals = await _context.Deals
                .AsNoTracking()
                .Where(d => dealIds.Contains(d.Id))
                .Include(d => d.Organization)
                .ToListAsync();
            return deals;
        }
        /**
         * Method – Optimized Query Methods
         * Method Description – This method fetches deals with their teams
         */
        private async Task<List<Deal>> GetDealsWithTeamsAsync(List<Guid> dealIds)
        {
            var deals = await _context.Deals
                .AsNoTracking()
                .Where(d => dealIds.Contains(d.Id))
                .Include(d => d.DealTeams)
                    .ThenInclude(dt => dt.Team)
                .ToListAsync();
            return deals;
        }
        /**
         * Method – Optimized Query Methods
         * Method Description – This method fetches deals with their users
         */
        private async Task<List<Deal>> GetDealsWithUsersAsync(List<Guid> dealIds)
        {
            var deals = await _context.Deals
                .AsNoTracking()
                .Where(d => dealIds.Contains(d.Id))
                .Include(d => d.DealUsers)
                    .ThenInclude(du => du.User)
                .ToListAsync();
            return deals;
        }



        /**
         * Method – Create Pipeline
         * Method Description – This method creates pipeline
         */
        public async Task<ResponseType> CreatePipeline(PipelineCreateDto pipelineDto)
        {
            var pipeline = new Pipeline
            {
                Name = pipelineDto.Name,
                CreatedOn = DateTime.UtcNow,
                CreatedBy = pipelineDto.CreatedBy,
                IsActive = true,
                IsPrivate = pipelineDto.IsPrivate,
                IsPinned = pipelineDto.IsPinned,
                BoardId = pipelineDto.BoardId,
                ModifiedBy = pipelineDto.CreatedBy,
                ModifiedOn = DateTime.UtcNow
            };

            await _context.Pipelines.AddAsync(pipeline);
            await _context.SaveChangesAsync();

            if (pipelineDto.IsPrivate == false && pipelineDto.TeamIds.Count > 0)
            {
                foreach (var team in pipelineDto.TeamIds)
                {
                    var pipelines = new PipelineTeam
                    {
                        PipelineId = pipeline.Id,
                        TeamId = team
                    };
                    _context.PipelineTeams.Add(pipelines);
                }
            }
            else if (pipelineDto.IsPrivate == true && pipelineDto.UserIds.Count > 0)
            {
                foreach (var user in pipelineDto.UserIds)
                {
                    var pipelines = new PipelineUser
                    {
                        PipelineId = pipeline.Id,
                        UserId = user
                    };
                    _context.PipelineUsers.Add(pipelines);
                }
            }

            await _context.SaveChangesAsync();
            return new ResponseType
            {
                Success = true,
                Message = "Pipeline created successfully",
                Data = new
                {
                    pipelineId = pipeline.Id
                }
            };
        }

        /**
         * Method – Update Pipeline
         * Method Description – This method updates pipeline and its child pipelines
         */
        public async Task<ResponseType> UpdatePipeline(UpdatePipelineDto updatePipelineDto)
        {
            var existingPipeline = await _context.Pipelines.FirstOrDefaultAsync(x => x.Id == updatePipelineDto.Id);
            if (existingPipeline == null)
            {
                return new ResponseType { Success = false, Message = "Pipeline not found." };
            }
            existingPipeline.Name = updatePipelineDto.Name;
            existingPipeline.IsPrivate = updatePipelineDto.IsPrivate;
            existingPipeline.ModifiedBy = updatePipelineDto.ModifiedBy;
            existingPipeline.ModifiedOn = DateTime.UtcNow;

            if (updatePipelineDto.TeamIds.Count == 0)
            {
                await RemoveAssignPipelineToTeams(existingPipeline);
            }
            else if (updatePipelineDto.TeamIds.Count > 0)
            {
                await AssignPipelineToTeams(updatePipelineDto.TeamIds, existingPipeline);
            }

            if (updatePipelineDto.UserIds.Count == 0)
            {
                await RemoveAssignPipelineToUsers(existingPipeline);
            }
            else if (updatePipelineDto.UserIds.Count > 0)
            {
                await AssignPipelineToUsers(updatePipelineDto.UserIds, existingPipeline);
            }
            _context.Pipelines.Update(existingPipeline);
            await _context.SaveChangesAsync();

            await UpdateChildPipelines(existingPipeline.Id, updatePipelineDto);
            return new ResponseType { Success = true, Message = "Pipeline updated successfully." };
        }

        private async Task UpdateChildPipelines(Guid pipelineId, UpdatePipelineDto updatePipelineDto)
        {
            var childPipelines = await _context.Pipelines
                .Where(p => p.ParentId == pipelineId)
                .Include(p => p.PipelineTeams)
                .Include(p => p.PipelineUsers)
                .ToListAsync();

            foreach (var childPipeline in childPipelines)
            {
                if (updatePipelineDto.TeamIds.Count == 0)
                {
                    await RemoveAssignPipelineToTeams(childPipeline);
                }
                else if (updatePipelineDto.TeamIds.Count > 0)
                {
                    await AssignPipelineToTeams(updatePipelineDto.TeamIds, childPipeline);
                }

                if (updatePipelineDto.UserIds.Count == 0)
                {
                    await RemoveAssignPipelineToUsers(childPipeline);
                }
                else if (updatePipelineDto.UserIds.Count > 0)
                {
                    await AssignPipelineToUsers(updatePipelineDto.UserIds, childPipeline);
                }
                _context.Pipelines.Update(childPipeline);
            }
            await _context.SaveChangesAsync();
        }

        private async Task AssignPipelineToUsers(List<Guid> userIds, Pipeline pipeline)
        {
            foreach (var userId in userIds)
            {
                var pipelineUser = new PipelineUser
                {
                    PipelineId = pipeline.Id,
                    UserId = userId
                };
                _context.PipelineUsers.Add(pipelineUser);
            }
            await _context.SaveChangesAsync();
        }

        private async Task RemoveAssignPipelineToUsers(Pipeline pipeline)
        {
            foreach (var pipelineUser in pipeline.PipelineUsers.ToList())
            {
                pipeline.PipelineUsers.Remove(pipelineUser);
            }
            await _context.SaveChangesAsync();
        }

        private async Task AssignPipelineToTeams(List<Guid> teamIds, Pipeline pipeline)
        {
            foreach (var teamId in teamIds)
            {
                var pipelineTeam = new PipelineTeam
                {
                    PipelineId = pipeline.Id,
                    TeamId = teamId
                };
                _context.PipelineTeams.Add(pipelineTeam);
            }
            await _context.SaveChangesAsync();
        }

        private async Task RemoveAssignPipelineToTeams(Pipeline pipeline)
        {
            foreach (var pipelineTeam in pipeline.PipelineTeams.ToList())
            {
                pipeline.PipelineTeams.Remove(pipelineTeam);
            }
            await _context.SaveChangesAsync();
        }

        /**
         * Method – Delete Pipeline
         * Method Description – This method deactivates pipeline
         */
        public async Task<ResponseType> DeletePipeline(Guid Id)
        {
            var pipeline = await _context.Pipelines.FirstOrDefaultAsync(b => b.Id == Id);
            if (pipeline is null) return new ResponseType { Success = false, Message = "Pipeline Not Found" };
            pipeline.IsActive = false;
            await _context.SaveChangesAsync();
            return new ResponseType { Success = true, Message = "Pipeline Deleted Successfully" };
        }

        /**
         * Method – Update Pipeline Board Position
         * Method Description – This method updates pipeline and its position.
         */
        public async Task<DynamicResponseType<UpdatePipelineBoardPositionResponse>> UpdateBoardPosition(
             Guid pipelineId, UpdatePipelineBoardPositionRequestDto updatePipelineBoardPositionRequestDto)
        {
            var response = new DynamicResponseType<UpdatePipelineBoardPositionResponse>();

            // Fetch the pipeline by its ID
            var existingPipeline = await _context.Pipelines
                .FirstOrDefaultAsync(b => b.Id == pipelineId && b.IsActive == true);

            // If pipeline not found, return failure response
            if (existingPipeline == null)
            {
                response.Message = "Pipeline not found";
                response.Success = false;
                return response;
            }

            if (updatePipelineBoardPositionRequestDto.ParentId != null &&
            await _context.Pipelines.AnyAsync(b => b.ParentId == null && b.Id == updatePipelineBoardPositionRequestDto.ParentId.Value && b.IsActive) == false)
            {
                response.Message = "This board is already a child.";
                response.Success = false;
                return response;
            }

            // Update the pipeline's position and parent
            existingPipeline.Position = updatePipelineBoardPositionRequestDto.Position;
            existingPipeline.ParentId = updatePipelineBoardPositionRequestDto.ParentId;

            // Save changes to the database
            await _context.SaveChangesAsync();

            // Return success response
            return new DynamicResponseType<UpdatePipelineBoardPositionResponse>
            {
                Success = true,
                Message = "Pipeline position updated successfully."
            };
        }

        /**
         * Method – Edit Pipeline Pinned.
         * Method Description – This method Edit pipeline pin by the user.
         */
        public async Task<ResponseType> EditpinPipeline(pinDto pinDto)
        {
            var existingPipeline = await _context.Pipelines.FirstOrDefaultAsync(x => x.Id == pinDto.PipelineId);

            if (existingPipeline == null)
            {
                return new ResponseType() { Success = false, Message = "pipeline doesn't exist" };
            }

            existingPipeline.IsPinned = pinDto.IsPin;
            existingPipeline.ModifiedBy = pinDto.ModifiedBy;
            existingPipeline.ModifiedOn = DateTime.UtcNow;

            _context.Pipelines.Update(existingPipeline);
            await _context.SaveChangesAsync();

            return new ResponseType
            {
                Message = "Successfully Changed",
                Success = true
            };
        }

        /**
         * Method – Clone Pipeline
         * Method Description – This method clones pipeline with its teams and users.
         */
        public async Task<ResponseType> ClonePipeline(Guid pipelineId)
        {
            var existingPipeline = await _context.Pipelines
                .Include(t => t.PipelineTeams)
                .Include(t => t.PipelineUsers)
                .FirstOrDefaultAsync(t => t.Id == pipelineId);

            if (existingPipeline == null)
            {
                return new ResponseType
                {
                    Message = "Pipeline doesn't exist",
                    Success = false
                };
            }

            var clonedPipelineId = Guid.NewGuid();

            var newPipeline = new Pipeline
            {
                Id = clonedPipelineId,
                Name = existingPipeline.Name + " (Copy)",
                CreatedBy = existingPipeline.CreatedBy,
                CreatedOn = DateTime.UtcNow,
                IsActive = existingPipeline.IsActive,
                IsPinned = existingPipeline.IsPinned,
                IsPrivate = existingPipeline.IsPrivate,
                PipelineTeams = existingPipeline.PipelineTeams
                    .Select(t => new PipelineTeam { PipelineId = clonedPipelineId, TeamId = t.TeamId })
                    .ToList(),
                PipelineUsers = existingPipeline.PipelineUsers
                    .Select(u => new PipelineUser { PipelineId = clonedPipelineId, UserId = u.UserId })
                    .ToList()
            };

            await _context.Pipelines.AddAsync(newPipeline);
            await _context.SaveChangesAsync();

            return new ResponseType
            {
                Message = "Pipeline cloned successfully",
                Success = true,
                Data = new
                {
                    pipelineId = clonedPipelineId
                }
            };
        }
    }
}
