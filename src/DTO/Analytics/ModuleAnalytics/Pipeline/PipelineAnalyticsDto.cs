/*
 * Plain data shapes for pipeline analytics: name-value pairs, pipelines with deal counts over
 * nested child pipelines, and ranked rows with counts and amounts. They hold no logic, and only
 * PipelineWithDealCountDto references another type here.
 */
using System;
using System.Collections.Generic;

namespace obnora.DTO.Analytics.ModuleAnalytics.Pipeline
{
    public class PipelineValueDto
    {

        public string Name { get; set; }
        public double Revenue { get; set; }
    }

    public class PipelineWithDealCountDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int TotalDeals { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new instance can be iterated or appended to without a null
        /// check unless a caller assigns null.
        /// </summary>
        public List<ChildPipelineWithDealsCountDto> ChildPipelines { get; set; } = new List<ChildPipelineWithDealsCountDto>();
    }

    public class ChildPipelineWithDealsCountDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int DealsCount { get; set; }
    }

    public class PipelineWithoutDealsDto
    {
        /// <summary>
        /// Id is nullable here, unlike the other pipeline types, so a row may carry only a name.
        /// </summary>
        public Guid? Id { get; set; }
        public string Name { get; set; }
    }
    public class Top5PipelinesByWonDeals
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int DealsCount { get; set; }
        /// <summary>
        /// Revenue is an optional string kept beside the numeric TotalAmount, and nothing here ties
        /// the two together.
        /// </summary>
        public string? Revenue { get; set; }
        public double TotalAmount { get; set; }
    }
    public class Top5PipelinesByLostDeals
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int DealsCount { get; set; }
        public string? Revenue { get; set; }
        public double TotalAmount { get; set; }
    }
    public class Top5PipelinesByUserLostDeals
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public double? LostAmount { get; set; }

    }
    public class Top5PipelinesWithHighestRevenue
    {
        public string Name { get; set; }
        public double Revenue { get; set; }
    }
}
