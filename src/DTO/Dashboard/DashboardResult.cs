/*
 * Plain data shapes that the DashboardRepo partial methods fill and return for dashboard widgets;
 * none of them holds logic. Containers nest leaf entries: PipelineStatsDto and
 * TicketAndCaseStageCreatedDto hold StageStatsDto counts, while DashboardTeamStatsDto,
 * DealTeamStatsDto, RootCauseDto, DealsWithPipelinesDto and PipelineDealStatsDto hold DealStatsDto
 * items. The lowercase count on DealStatsDto carries whatever tally the producing method computed,
 * such as a sentiment count or a per-board amount truncated to int. RevenueResponseDto pairs
 * monthly RevenueResult rows with their total and average.
 */
using obnora.Models;
using FluentValidation.Results;

namespace obnora.DTO.Dashboard
{
    public class DashboardResult
    {
        public int CreatedAt { get; set; }
        public int Count { get; set; }
    }

    public class SingleStageStatsDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string CreatedAt { get; set; }
    }

    public class DashboardUserStatsDto
    {
        public int TicketClosed { get; set; }
        public int AverageResolutionTime { get; set; }
        public int Sentiments { get; set; }
    }

    public class DealUserStatsDto
    {
        public required string Name { get; set; }
        public int Count { get; set; }
    }

    public class DashboardTeamStatsDto
    {
        public int CreatedAt { get; set; }
        public int Stage { get; set; }
        public string? Name { get; set; }
        public List<DealStatsDto> Deals { get; set; } = new List<DealStatsDto>();
    }

    /// <summary>
    /// Count is decimal because CalculateTeamAverageResolution stores an average in minutes here,
    /// such as 90.5, while TicketTeamHandleStats stores whole-number sums in the same field.
    /// </summary>
    public class DealTeamStatsDto
    {
        public required string Name { get; set; }
        public List<DealStatsDto> Deals { get; set; } = new List<DealStatsDto>();

        // Add a decimal property for the count
        public decimal Count { get; set; } = 0; 
    }

    public class DealStatsDto
    {
        public Guid Id { get; set; }
        public required string? Name { get; set; }
        public int count { get; set; } // <-- aggregated value

        public double Duration { get; set; }
    }

    public class RevenueResponseDto
    {
        /// <summary>
        /// CalculateTeamAndUserRevenue sets TotalAmount to the sum of all twelve monthly amounts
        /// and AverageAmount to that total divided by 12, empty months included.
        /// </summary>
        public double TotalAmount { get; set; }
        public double AverageAmount { get; set; }
        public List<RevenueResult> Revenue { get; set; } = new List<RevenueResult>();
    }

    public class RevenueResult
    {
        public int Month { get; set; }
        public double Amount { get; set; }
    }


    public class PipelineConversionDto
    {
        public required string Stage { get; set; }
        public int TotalDeals { get; set; }
        public int ConvertedDeals { get; set; }
        /// <summary>
        /// A fraction, not a percentage: 3 won out of 4 deals gives 0.75.
        /// </summary>
        public double ConversionRate { get; set; }

    }

    public class ConversionTimelineDto
    {
        public string Date { get; set; }
        public double AverageConversionRate { get; set; }
    }

    public class ConversionRateTimelineDto
    {
        public string Stage { get; set; } = null!;
        public List<ConversionTimelineDto> Timeline { get; set; } = new List<ConversionTimelineDto>();
    }

    public class RootCauseDto 
    { 
        public Guid Id { get; set; }
        public required string Name { get; set; }
        public List<DealStatsDto> Deals { get; set; } = new List<DealStatsDto>();
    }

    public class DealsWithPipelinesDto
    {
        public required string pipelineName { get; set; }
        public List<DealStatsDto> Deals { get; set; } = new List<DealStatsDto>();
        public double Amount  { get; set; }
        /// <summary>
        /// Counted over the joined rows, one per deal-team link, whereas Deals lists each won deal
        /// once by Id.
        /// </summary>
        public int totalDealCount { get; set; }
    }

    public class PipelineStatsDto
    {
        public Guid Id { get; set; }
        public required string Name { get; set; }
        public List<StageStatsDto> Stages { get; set; } = new List<StageStatsDto>();
    }

    public class PipelineDealStatsDto
    {
        public Guid Id { get; set; }
        public int Month { get; set; }
        /// <summary>
        /// In CalculateTeamAndUserPipelineDealStats this holds a pipeline name from the seven fixed
        /// lead stage names, and Month runs 1 to 12.
        /// </summary>
        public required string Stage { get; set; }
        public double Amount { get; set; }
        public int TotalDealCount { get; set; }
        public List<DealStatsDto> Deals { get; set; } = new List<DealStatsDto>();
    }

    public class StageStatsDto
    {
        public Guid Id { get; set; }
        public required string Name { get; set; }
        public int Count { get; set; }
        public string? CreatedAt { get; set; }
    }

    public class TicketAndCaseStageCreatedDto
    {
        public required string CreatedAt { get; set; }
        public List<StageStatsDto> Stages { get; set; } = new List<StageStatsDto>();
    }
}
