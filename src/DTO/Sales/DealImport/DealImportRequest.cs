/*
 * Request models for importing deals, contacts, organizations, activities and pipelines from
 * uploaded files, and for linking contacts to organizations. Each class is a plain property bag
 * filled by model binding, and [Required] and FileFormat mark what validation checks. Every upload
 * request carries one IFormFile plus optional user and team Guid lists. The listed extensions
 * differ per kind: only contacts add .vcf, and only deals leave out .csv.
 */
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.Utils.Validations;
using System.ComponentModel.DataAnnotations; // [Required] of the model checks (the first commit named Microsoft.Build.Framework's, which checks nothing)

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

    /// <summary>
    /// Has the same three fields as AddLinkOrganizationDto below; IsRemove is false when a client
    /// leaves it out.
    /// </summary>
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
        /// <summary>
        /// Optional and a plain string, unlike the required Guid PipelineId beside it.
        /// </summary>
        public string? BoardId { get; set; }
        [Required]
        [FileFormat(".xls", ".xlsx")]
        public IFormFile? DealFile { get; set; }
        public List<Guid>? UserIds { get; set; }
        public List<Guid>? TeamIds { get; set; }
    }

    // The other uploads of ImportDealController, written from BackgroundImportRepo/DirectImportRepo.
    public class UploadOrganizationFileRequest
    {
        [Required]
        [FileFormat(".xls", ".xlsx", ".csv")]
        public IFormFile? OrganizationFile { get; set; }
        public List<Guid>? UserIds { get; set; }
        public List<Guid>? TeamIds { get; set; }
    }

    public class UploadContactFileRequest
    {
        [Required]
        [FileFormat(".xls", ".xlsx", ".csv", ".vcf")]
        public IFormFile? ContactFile { get; set; }
        public string? OrganizationId { get; set; }
        public List<Guid>? UserIds { get; set; }
        public List<Guid>? TeamIds { get; set; }
    }

    public class UploadActivityFileRequest
    {
        [Required]
        [FileFormat(".xls", ".xlsx", ".csv")]
        public IFormFile? ActivityFile { get; set; }
        /// <summary>
        /// These ids arrive as optional strings, so any text binds and parsing falls to the code
        /// that reads them.
        /// </summary>
        public string? PipelineId { get; set; }
        public string? DealId { get; set; }
        /// <summary>
        /// The one required id of the activity upload; the status id may be null.
        /// </summary>
        [Required]
        public Guid ActivityTypeId { get; set; }
        public Guid? ActivityStatusId { get; set; }
        public List<Guid>? UserIds { get; set; }
        public List<Guid>? TeamIds { get; set; }
    }

    public class UploadPipelineFileRequest
    {
        [Required]
        [FileFormat(".xls", ".xlsx", ".csv")]
        public IFormFile? PipelineFile { get; set; }
        public List<Guid>? UserIds { get; set; }
        public List<Guid>? TeamIds { get; set; }
    }
}
