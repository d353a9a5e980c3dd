/*
 * Builds the pipeline overview chart and provides the won-revenue helpers used by the values
 * endpoint. GetPipelineOverview settles a date window from a preset and/or an explicit range.
 * PipelinesOverview then converts that window to UTC from the user's timezone and loads the
 * requested pipeline under the account owner. It resolves that pipeline as the loaded pipeline or
 * one of its children and picks a team or user scope from the caller's visibility level. The
 * resulting stage, deal and activity figures are reshaped into series, label and dataset arrays,
 * while TopPipelinesValue and MapPipelinesValue total won-deal amounts per leaf pipeline.
 */
using obnora.Configurations;
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.DTO.Analytics.ModuleAnalytics.Deal;
using obnora.DTO.Analytics.ModuleAnalytics.Pipeline;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace obnora.Repositories.Analytics.ModuleAnalytics
{
    public partial class PipelineAnalyticsRepo : IPipelineAnalyticsRepo
    {
        /// <summary>
        /// Flattens pipelines into leaves: a pipeline with children is replaced by its children,
        /// and one without children stands for itself. Leaves with zero revenue are dropped and the
        /// five largest are kept. Enumerable ordering is stable, so the earlier OrderBy on Name
        /// acts as the tie-breaker: two leaves at 500 each come out alphabetically. authUserId and
        /// teamIds pass unchanged to MapPipelinesValue.
        /// </summary>
        private List<PipelineValueDto> TopPipelinesValue(List<Pipeline> pipelines, DateTime startDate, DateTime endDate, Guid? authUserId = null, List<Guid>? teamIds = null)
        {
            return pipelines.SelectMany(pipeline =>
            {
                // Both a null and an empty Children collection make the pipeline a leaf.
                if (pipeline.Children == null || !pipeline.Children.Any())
                    return new[] { MapPipelinesValue(pipeline, startDate, endDate, authUserId, teamIds) };

                return pipeline.Children.Select(child => MapPipelinesValue(child, startDate, endDate, authUserId, teamIds));
            })
            .OrderBy(p => p.Name)
            .Where(p => p.Revenue > 0)
            .OrderByDescending(p => p.Revenue)
            .Take(5)
            .ToList();
        }
        private PipelineValueDto MapPipelinesValue(Pipeline pipeline, DateTime startDate, DateTime endDate, Guid? authUserId, List<Guid> teamIds)
        {
            // Only boards named exactly "Won" count; the comparison is case-sensitive, so "won" is
            // not matched.
            var won = pipeline.Boards.Where(b => b.Name == "Won").ToList();
            var wonDeals = GetFilteredDeals(won, startDate, endDate, teamIds, authUserId);
            // A deal with no amount adds zero, so a pipeline whose won deals all lack amounts gets
            // revenue 0 and is dropped by TopPipelinesValue.
            var revenue = wonDeals.Sum(d => d.Amount ?? 0);

            return new PipelineValueDto
            {
                Name = pipeline.Name,
                Revenue = revenue
            };
        }
        public async Task<ResponseType> GetPipelineOverview(ModuleAnalyticsFilter dto)
        {
            try
            {
                // MinValue marks an unset window and stays so when neither a preset nor a full
                // explicit range is given; the previous-period dates are not used further here.
                DateTime startDate = DateTime.MinValue, endDate = DateTime.MinValue, prevStartDate = DateTime.MinValue, prevEndDate = DateTime.MinValue;

                if (dto.FilterBy != null)
                {
                    (startDate, endDate, prevStartDate, prevEndDate) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                }

                // An explicit range overrides the preset only when both ends are present; one end
                // alone is ignored.
                if (dto.StartDate.HasValue && dto.EndDate.HasValue)
                {
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    // The end is pushed to the last tick of its day, so any time on the end day
                    // becomes 23:59:59.9999999 and the whole day is included.
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                }

                // Null means the id matched neither the loaded pipeline nor its children; when no
                // pipeline loads at all an empty DTO comes back instead and the answer is still
                // 200.
                var data = await PipelinesOverview(startDate, endDate, dto.pipelineOverviewId!);
                if (data == null)
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "No data found.",
                        Data = null
                    };
                }

                // Labels, series and dataset share one order, so index 0 is stages, 1 deals and 2
                // activities; changing one array means changing all three.
                var labels = new[] { "Stages", "Deals", "Activities" };
                var series = new[] { data.Stages, data.Deals, data.Activities };

                var dataset = new[]
                {            
                    new { name = "Stages", data = data.Stages },
                    new { name = "Deals", data = data.Deals },
                    new { name = "Activities", data = data.Activities }
                };

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = new { series = series, label = labels, dataset = dataset }
                };
            }
            catch (Exception ex)
            {
                // Any failure, including a FormatException from Guid.Parse on a malformed id,
                // becomes a 500 with the inner exception's message when there is one.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }
        private async Task<PipelineOverviewDto?> PipelinesOverview(DateTime startDate, DateTime endDate, string pipelineId)
        {
            var userTimezone = _jwtToken.ExtractTimezone();
            var authUserId = _jwtToken.ExtractUserId();

            var getParentId = new ExtractParentId(_context);
            var parentId = await getParentId.GetParentIdAsync(authUserId);

            var visibilityLevel = new GetVisibilityLevel(_context);
            var visibility = await visibilityLevel.GetVisibilityAsync(authUserId, "Module Based Analytics");

            // The window is read as calendar days in the user's timezone and converted to UTC; the
            // end is re-expanded because .Date drops its time part.
            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            var pipeline = await GetPipelineOverviewQuery(parentId, pipelineId);
            if (pipeline == null)
                return new PipelineOverviewDto();

            // The loaded pipeline is matched by its own id first, then among its children.
            Pipeline? targetPipeline = pipeline.Id == Guid.Parse(pipelineId)
                ? pipeline
                : pipeline.Children?.FirstOrDefault(c => c.Id == Guid.Parse(pipelineId));

            if (targetPipeline == null)
                return null;

            // Starts as an empty list rather than null: Self passes an empty team list, All passes
            // null, and a value outside the three cases leaves an empty list and no user.
            List<Guid>? teamIds = new List<Guid>();
            Guid? validAuthUserId = null;

            switch (visibility)
            {
                case RoleEnums.VisibilityLevel.All:
                    teamIds = null;
                    validAuthUserId = null;
                    break;
                case RoleEnums.VisibilityLevel.Team:
                    // Team scope uses every team the caller belongs to, together with the caller's
                    // id.
                    teamIds = await _context.UserTeams
                        .Where(ut => ut.UserId == authUserId)
                        .Select(ut => ut.TeamId)
                        .ToListAsync();
                    validAuthUserId = authUserId;
                    break;
                case RoleEnums.VisibilityLevel.Self:
                    validAuthUserId = authUserId;
                    break;
            }

            return ProcessPipelineOverviewData(targetPipeline, startDate, endDate, teamIds, validAuthUserId);
        }
    }
}
