/*
 * Holds deal counts per pipeline in two shapes: a flat name-and-count pair, and a nested form with
 * an optional parent id and a list of child pipelines, each carrying its own count.
 */
using System;
using System.Collections.Generic;

namespace obnora.DTO.Analytics.Module.Deal
{
    public class DealsByPipeline
    {
        public string PipelineName{get;set;}
        public int DealsCount{get;set;}
    }

    public class PipelineData
    {
        public string PipelineName { get; set; }
        public Guid? ParentId {get;set;}
        public int DealsCount { get; set; }
        public List<ChildPipelineData> ChildPipelines { get; set; } = [];
    }

    public class ChildPipelineData
    {
        public string Name {get;set;}
        public int DealsCount { get; set; }
    }
}
