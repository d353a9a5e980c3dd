namespace obnora.DTO.Sales.PipelineDto.GlobalSearch
{
    // One hit of GET api/search (Type: "contacts", "organizations").
    public class GlobalSearchDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; }
    }

    // A deal hit also names its pipeline.
    public class GlobalSearchDealDto : GlobalSearchDto
    {
        public Guid PipelineId { get; set; }
    }
}
