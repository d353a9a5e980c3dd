/*
 * Request body that sets a template's title and body under a pipeline and category.
 */
namespace obnora.DTO
{
    public class AutoReplyTemplateUpdateRequest
    {
        public Guid PipelineId { get; set; }
        public Guid CategoryId { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
    }
}
