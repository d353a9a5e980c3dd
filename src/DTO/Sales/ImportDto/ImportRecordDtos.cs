// One row of an imported file, as the import workers read it (the columns of the sample files, in order).
namespace obnora.ServiceWorkers.ImportServiceWorker
{
    /// <summary>
    /// Only PipelineName is non-nullable; sub-pipeline, stage and stage color may be missing.
    /// </summary>
    public class PipelineRecordDto
    {
        public string PipelineName { get; set; } = string.Empty;
        public string? SubPipelineName { get; set; }
        public string? PipelineStageName { get; set; }
        public string? PipelineStageColor { get; set; }
    }

    public class DealRecordDto
    {
        public string DealStage { get; set; } = string.Empty;
        public string DealName { get; set; } = string.Empty;
        /// <summary>
        /// Amount and closing date stay raw text, so a number or date exists only after later
        /// parsing, and a bad value is not rejected at this point.
        /// </summary>
        public string? DealAmount { get; set; }
        public string? DealClosingDate { get; set; }
        public string? DealDescription { get; set; }
        /// <summary>
        /// The won or lost reason comes as a title and free remarks, both optional.
        /// </summary>
        public string? WonOrLossReasonTitle { get; set; }
        public string? WonOrLossReasonRemarks { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so notes can be added without a null check.
        /// </summary>
        public List<DealNotesDto> Notes { get; set; } = new();
    }

    public class DealNotesDto
    {
        public string Note { get; set; } = string.Empty;
    }

    public class OrganizationRecordDto
    {
        public string OrganizationName { get; set; } = string.Empty;
        /// <summary>
        /// Only the name is non-nullable; e-mail, website, address and description may be absent.
        /// </summary>
        public string? OrganizationEmail { get; set; }
        public string? OrganizationWebsite { get; set; }
        public string? OrganizationAddress { get; set; }
        public string? OrganizationDescription { get; set; }
    }
}
