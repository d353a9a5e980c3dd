/*
 * Builds pipeline statistics for a dashboard and fetches deal and activity metrics for one user.
 * GetPipelineStats settles a UTC window from either a preset filter or an explicit date range. It
 * loads either one board's stage data or a whole pipeline's stage data, then converts the window
 * back to the user's local time to build chart categories. AlignDataWithCategories buckets the
 * loaded rows into those categories, so the grouping keys and the category strings must be
 * formatted identically. GetDashboardData settles a window the same way and hands it to
 * CountDealsAndActivities.
 */
using obnora.Configurations;
using obnora.Utils.TokenClaims;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using obnora.Utils.Helper;
using obnora.DTO.Dashboard;
using obnora.DTO.Pagination;
using obnora.Utils.Enums.Dashboard;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        /// <summary>
        /// Set once by the constructor and shared by every method of this partial class, including
        /// methods declared in its other parts.
        /// </summary>
        private readonly DatabaseContext _dbContext;
        private readonly IJwtToken _jwtToken;
        private readonly ITimezoneHelper _timezoneHelper;
        private readonly IConfiguration _config;
        private readonly IExtractParentId _getParent;
        private readonly ILogger<DashboardRepo> _logger;

        public DashboardRepo(DatabaseContext _dbContext, IJwtToken _jwtToken, ITimezoneHelper _timezoneHelper, IConfiguration _config, IExtractParentId getParent, ILogger<DashboardRepo> _logger)
        {
            this._dbContext = _dbContext;
            this._jwtToken = _jwtToken;
            this._timezoneHelper = _timezoneHelper;
            this._config = _config;
            _getParent = getParent;
            this._logger = _logger;
        }

        public async Task<ResponseType> GetPipelineStats(DashboardFilteringDto dto)
        {
            try
            {
                // The timezone comes from the caller's token and is used for every UTC conversion
                // and local conversion below.
                string userTimezone = _jwtToken.ExtractTimezone();

                DateTime currentStartDate = DateTime.MinValue;
                DateTime currentEndDate = DateTime.MinValue;
                DateTime previousStartDate = DateTime.MinValue;
                DateTime previousEndDate = DateTime.MinValue;
                DateTime startDate;
                DateTime startDateTime, endDateTime;

                List<string>? categories = null;
                double? duration = 0;

                // Convert the provided dates to UTC
                if (dto.FilterBy != null)
                {
                    (currentStartDate, currentEndDate, _, _) = GetFilteredDates(dto.FilterBy!.Value);
                    currentStartDate = _timezoneHelper.ConvertToUtc(currentStartDate, userTimezone);
                    currentEndDate = _timezoneHelper.ConvertToUtc(currentEndDate, userTimezone);
                }

                // An explicit range needs both ends and, when present, overrides any bounds taken
                // from FilterBy, because it is assigned afterwards.
                if (dto.StartDate != null )
                {
                    if (dto.EndDate != null)
                    {
                        // DateTime.Today has a zero time of day, so startDateTime is midnight at
                        // the start of the requested start day.
                        startDate = DateTime.Today;
                        startDateTime = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day,
                            startDate.Hour, startDate.Minute, startDate.Second);
                        // Adding one day and subtracting one tick gives the last instant of the
                        // end day, for example 23:59:59.9999999, so the whole end day is included.
                        endDateTime = (dto.EndDate.Value).Date.AddDays(1).AddTicks(-1);

                        currentStartDate = _timezoneHelper.ConvertToUtc(startDateTime, userTimezone);
                        currentEndDate = _timezoneHelper.ConvertToUtc(endDateTime, userTimezone);
                    }
                }

                // The query runs with UTC bounds, and Data is either a list of single-board rows,
                // a list of pipeline rows, or null when neither id combination matches.
                var pipelineStatsResult = await GetPipelineStatsAsync(dto.PipelineId, dto.BoardId, currentStartDate, currentEndDate);
                var pipelineStatsData = pipelineStatsResult.Data;

                // The bounds are converted back to local time so that categories follow the user's
                // calendar rather than UTC days.
                if (dto.FilterBy != null)
                {
                    currentStartDate = _timezoneHelper.ConvertToLocalTime(currentStartDate, userTimezone);
                    currentEndDate = _timezoneHelper.ConvertToLocalTime(currentEndDate, userTimezone);

                    categories = GenerateCategoriesByFilter(dto.FilterBy.Value, currentStartDate, currentEndDate);
                }

                if (dto.StartDate != null )
                {
                    if(dto.EndDate != null)
                    {
                        currentStartDate = _timezoneHelper.ConvertToLocalTime(currentStartDate, userTimezone);
                        currentEndDate = _timezoneHelper.ConvertToLocalTime(currentEndDate, userTimezone);

                        // The range duration is passed on with the range-based categories, so the
                        // later grouping can choose a bucket size that matches. For example,
                        // midnight on day 1 to the last tick of day 7 gives a TotalDays just under
                        // 7.
                        categories = GenerateCategoriesByDateRange(currentStartDate, currentEndDate);
                        duration = (currentEndDate - currentStartDate).TotalDays;
                    }
                }

                // categories stays null unless FilterBy or a complete start and end range was
                // supplied.
                var (currentCounts, currentData) = AlignDataWithCategories(categories, pipelineStatsData, dto.FilterBy, duration);

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Pipeline stats fetch successfully",
                    Data = new
                    {
                        Categories = categories,
                        CurrentPeriod = currentCounts,
                        Pipeline = currentData
                    }
                };
            }
            catch (Exception ex)
            {
                // Any failure, including a malformed pipeline id or a missing pipeline, ends here
                // as a 500 carrying the innermost available message.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }

        /// <summary>
        /// Returns one count and one data object per category, in category order. A category with
        /// no matching rows gets a zero count and an empty placeholder object.
        /// </summary>
        private static (List<int> Counts, List<object> Data) AlignDataWithCategories(
            List<string>? categories,
            object pipelineStatsData,
            DashboardFilterBy? filterBy,
            double? duration)
        {
            // Both dictionaries are keyed by the category string, and duplicate category strings
            // collapse into a single entry.
            var countsByCategory = new Dictionary<string, int>();
            var dataByCategory = new Dictionary<string, object>();

            // Initialize dictionaries with zero counts and null data
            foreach (var category in categories)
            {
                countsByCategory[category] = 0;
                dataByCategory[category] = null;
            }

            // The runtime type of the loaded data picks the branch. If Data is null, neither
            // branch runs, so every count stays 0 and every data entry stays null.
            if (pipelineStatsData is List<SingleStageStatsDto> singleStageData)
            {
                // Each row is bucketed by the later of its created and updated timestamps. A row
                // updated after it was created is grouped by its update time, and the timestamp
                // strings are parsed back with DateTime.Parse.
                var groupedData = singleStageData.GroupBy(p => FormatDateForGrouping(DateTime.Parse(p.CreatedDate).
                                    CompareTo(DateTime.Parse(p.UpdatedDate)) >= 0 ? DateTime.Parse(p.CreatedDate) : DateTime.Parse(p.UpdatedDate), filterBy, duration))
                                .ToDictionary(g => g.Key, g => g.ToList());

                // Populate counts and data for each category
                foreach (var category in categories)
                {
                    if (groupedData.ContainsKey(category))
                    {
                        var stages = groupedData[category];
                        // Counts in board mode are deal totals summed over all rows in the bucket.
                        countsByCategory[category] = stages.Sum(s => s.DealsCount);

                        // The dates and stage name come from the first row in the bucket, while
                        // the deal count and deal list merge every row.
                        dataByCategory[category] = new SingleStageStatsDto
                        {
                            CreatedDate = stages.First().CreatedDate,
                            UpdatedDate = stages.First().UpdatedDate,
                            StageName = stages.First().StageName, 
                            DealsCount = stages.Sum(s => s.DealsCount),
                            Deals = stages.SelectMany(s => s.Deals).Select(deal => new DealStatsDto
                            {
                                Id = deal.Id,
                                Name = deal.Name
                            }).ToList()
                        };
                    }
                    else
                    {
                        // A placeholder carries the category string as its CreatedDate, so the
                        // chart still has an entry for that slot.
                        dataByCategory[category] = new SingleStageStatsDto
                        {
                            CreatedDate = category,
                            StageName = string.Empty, 
                            DealsCount = 0,
                            Deals = new List<DealStatsDto>()
                        };
                    }
                }
            }
            else if (pipelineStatsData is List<PipelineStatsDto> pipelineData)
            {
                var groupedData = pipelineData.GroupBy(p => FormatDateForGrouping(DateTime.Parse(p.CreatedDate).
                                    CompareTo(DateTime.Parse(p.UpdatedDate)) >= 0 ? DateTime.Parse(p.CreatedDate) : DateTime.Parse(p.UpdatedDate), filterBy, duration)).ToDictionary(g => g.Key, g => g.ToList());

                // Populate counts and data for each category
                foreach (var category in categories)
                {
                    if (groupedData.ContainsKey(category))
                    {
                        var pipelines = groupedData[category];
                        // In pipeline mode the count is the number of stages in the bucket, not
                        // the number of deals.
                        countsByCategory[category] = pipelines.Sum(p => p.Stages.Count());

                        dataByCategory[category] = new PipelineStatsDto
                        {
                            TotalStages = pipelines.Sum(p => p.Stages.Count()),
                            CreatedDate = pipelines.First().CreatedDate,
                            UpdatedDate = pipelines.First().UpdatedDate,
                            Stages = pipelines.SelectMany(p => p.Stages).Select(stage => new StageStatsDto
                            {
                                StageName = stage.StageName,
                                DealsCount = stage.DealsCount,
                                CreatedAt = stage.CreatedAt
                            }).ToList()
                        };
                    }
                    else
                    {
                        dataByCategory[category] = new PipelineStatsDto
                        {
                            TotalStages = 0,
                            CreatedDate = category,
                            Stages = new List<StageStatsDto>()
                        };
                    }
                }
            }


            // Reading through categories keeps the output lists aligned index by index with the
            // category labels.
            var counts = categories.Select(cat => countsByCategory[cat]).ToList();
            var data = categories.Select(cat => dataByCategory[cat]).ToList();

            return (counts, data);
        }

        private async Task<ResponseType> GetPipelineStatsAsync(string? pipelineId, string? boardId, DateTime startDate, DateTime endDate)
        {
            PipelineStatsResponse? data = new PipelineStatsResponse();

            // Both ids select one board in that pipeline. A pipeline id alone selects the whole
            // pipeline. A board id alone, or no ids, returns a 404 response with no data.
            if (boardId != null && pipelineId != null)
            {
                var pipelineStats = await GetSingleStageStats(boardId, pipelineId, startDate, endDate);
                return new ResponseType
                {
                    Data = pipelineStats
                };
            }
            else if (pipelineId != null && boardId == null)
            {
                var pipelineStats = await GetPipelineStats(pipelineId, startDate, endDate);
                return new ResponseType
                {
                    Data = pipelineStats
                };
            }

            return new ResponseType
            {
                StatusCode = 404,
                Message = "No data found"
            };
        }

        private async Task<List<SingleStageStatsDto>> GetSingleStageStats(string boardId, string pipelineId, DateTime startDate, DateTime endDate)
        {
            // The ids are compared as strings against the stored Guid values, so a differently
            // formatted id string matches nothing.
            var stages = await _dbContext.Boards.Where(x => x.Id.ToString() == boardId && x.PipelineId.ToString() == pipelineId)
                .ToListAsync();

            var stageDtos = new List<SingleStageStatsDto>();
            foreach (var stage in stages)
            {
                // Get all pipelines for each board
                var singleStageStats = await _dbContext.Boards
                    .Where(x => x.CreatedAt >= startDate &&
                                x.UpdatedAt <= endDate && 
                                x.Id == stage.Id)
                    .Select(stage => new SingleStageStatsDto
                    {
                        StageName = stage.Name!,
                        DealsCount = stage.Deals == null ? 0 : stage.Deals.Count,
                        CreatedDate = stage.CreatedAt.ToString(),
                        UpdatedDate = stage.UpdatedAt.ToString(),
                        Deals = stage.Deals!.Select(d => new DealStatsDto
                        {
                            Id = d.Id,
                            Name = d.Name
                        }).ToList()
                    })
                .ToListAsync();

                // Each board is queried separately, and every row found for it is appended to the
                // shared result list.
                if (singleStageStats != null)
                    stageDtos.AddRange(singleStageStats);
                else
                {
                    var emptyStageStats = new SingleStageStatsDto
                    {
                        StageName = stage.Name!,
                        DealsCount = 0,
                        CreatedDate = stage.CreatedAt.ToString(),
                        UpdatedDate = stage.UpdatedAt.ToString(),
                        Deals = new List<DealStatsDto>()
                    };

                    stageDtos.Add(emptyStageStats);
                }
            }

            return stageDtos;
        }

        /// <summary>
        /// Loads the pipeline with all its boards and their deals, then filters and groups them in
        /// memory.
        /// </summary>
        private async Task<List<PipelineStatsDto>> GetPipelineStats(string pipelineId, DateTime startDate, DateTime endDate)
        {
            // Guid.Parse throws on a malformed id, and the caller's catch turns that into a 500
            // response.
            var pipeline = await _dbContext.Pipelines
                .Where(x => x.Id == Guid.Parse(pipelineId))
                .Include(x => x.Boards!)
                .ThenInclude(x => x.Deals)
                .FirstOrDefaultAsync();

            // A missing pipeline is raised as an exception rather than returned as an empty list.
            if (pipeline == null)
                throw new InvalidOperationException($"Pipeline with ID {pipelineId} not found.");

            // Query all stages with their corresponding creation dates
            var stagesWithCreationDates = pipeline.Boards!.Where(b => b.CreatedAt >= startDate && b.CreatedAt <= endDate)
                .Select(b => new { Stage = new { StageName = b.Name, b.Deals }, CreatedDate = b.CreatedAt, UpdatedDate = b.UpdatedAt }).ToList();

            // Group stages by creation date and project into PipelineStatsDto
            var groupedStages = stagesWithCreationDates
                                .GroupBy(x => x.CreatedDate)
                                .Select(group => new PipelineStatsDto
                                {
                                    CreatedDate = group.First().CreatedDate.ToString(),
                                    UpdatedDate = group.First().UpdatedDate.ToString(),
                                    TotalStages = group.Select(x => x.Stage).Distinct().Count(), // Total stages per creation date
                                    Stages = group.Select(x => new StageStatsDto
                                    {
                                        StageName = x.Stage.StageName,
                                        DealsCount = x.Stage.Deals?.Count ?? 0,
                                        CreatedAt = x.CreatedDate
                                    }).ToList()
                                })
                                .ToList();

            return groupedStages;
        }


        /// <summary>
        /// Builds the window without any timezone conversion. When both are given, an explicit
        /// start and end range overrides FilterBy.
        /// </summary>
        public async Task<ResponseType> GetDashboardData(DashboardFilteringDto dto, Guid userId, bool isExportingReportsData = false)
        {
            try
            {
                DateTime currentStartDate = DateTime.MinValue;
                DateTime currentEndDate = DateTime.MinValue;
                DateTime previousStartDate = DateTime.MinValue;
                DateTime previousEndDate = DateTime.MinValue;

                DateTime startDate;
                DateTime startDateTime, endDateTime;

                // The export flag is forwarded to the filter calculation as well as to the metric
                // count.
                if(dto.FilterBy != null)
                {
                    (currentStartDate, currentEndDate, previousStartDate, previousEndDate) = GetFilteredDates(dto.FilterBy!.Value, isExportingReportsData);
                }

                if (dto.StartDate != null)
                {
                    if(dto.EndDate != null)
                    {
                        startDate = DateTime.Today;
                        startDateTime = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day,
                                          startDate.Hour, startDate.Minute, startDate.Second);
                        // The end bound is the last tick of the end day, the same inclusive end
                        // used in GetPipelineStats.
                        endDateTime = (dto.EndDate.Value).Date.AddDays(1).AddTicks(-1);

                        currentStartDate = startDateTime;
                        currentEndDate = endDateTime;

                        (previousStartDate, previousEndDate) = GetPreviousPeriod(currentStartDate, currentEndDate);
                    }
                }

                // Only the current window is used for the counts; the pipeline ids and user id
                // restrict which deals and activities are counted.
                List<TicketMetric> result = await CountDealsAndActivities(currentStartDate, currentEndDate, dto.PipelineIds, userId, isExportingReportsData);

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = result
                };
            }
            catch (Exception ex)
            {
                // Failures are returned as a 500 response rather than thrown, matching
                // GetPipelineStats.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }
    }
}
