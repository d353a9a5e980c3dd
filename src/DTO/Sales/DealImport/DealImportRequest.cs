using obnora.DTO.Sales.PipelineDto.DealDto.Request;

namespace obnora.DTO.Sales
{
    public class DealImportDealListRequest
    {
        [Required]
        public Guid PipelineId { get; set; }
    }

    public class LinkContactListDto
    {
        public List<Guid>? ContactIds { get; set; }
    }

    public class LinkOrganizationListDto
    {
        public string? OrganizationId { get; set; }
    }

    public class AddLinkContactDto
    {
        public bool IsRemove { get; set; }
        public Guid OrganizationId { get; set; }
        public Guid ContactId { get; set; }
    }

    public class AddLinkOrganizationDto
    {
        public bool IsRemove { get; set; }
        public Guid OrganizationId { get; set; }
        public Guid ContactId { get; set; }
    }

    public class UploadDealFileRequest
    {
        [Required]
        public Guid PipelineId { get; set; }
        public string? BoardId { get; set; }
        [Required]
        [FileFormat(".xls", ".xlsx")]
        public IFormFile? DealFile { get; set; }
        public List<Guid>? UserIds { get; set; }
        public List<Guid>? TeamIds { get; set; }
    }

}
