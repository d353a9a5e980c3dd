/*
 * Declares asynchronous operations on organizations and their related attachments, notes, logs,
 * deals, activities, contacts, display fields and tickets. AddOrganization and UpdateOrganization
 * return a bare object and CreatOrganizationtLog a plain Task, while the rest return a
 * ResponseType wrapper. The set mirrors the contact interface and shares its UpdateDisplayFields
 * DTO.
 */
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.DTO.Pagination;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    public interface IOrganizationRepo
    {
        Task<object> AddOrganization(OrganizationDto organizationDto);
        /// <summary>
        /// The organization list takes name, order and sortBy strings plus an optional
        /// OrganizationFilterBy value.
        /// </summary>
        Task<ResponseType> GetOrganizations(PaginationFilter paginationFilter, string name, string order, string sortBy, OrganizationEnums.OrganizationFilterBy? filterBy);
        Task<ResponseType> GetOrganizationById(Guid organizationId);
        /// <summary>
        /// The id follows the DTO, as in the contact update.
        /// </summary>
        Task<object> UpdateOrganization(UpdateOrganizationDto organizationDto, Guid id);
        Task<ResponseType> DeleteOrganization(Guid id);
        Task<ResponseType> GetOrganizationsDropDownlist();

        Task<ResponseType> AddAttachment(AddOrganizationAttachmentDto dto);
        Task<ResponseType> GetAttachments(Guid organizationId, PaginationFilter paginationFilter, string? search, AttachmentSortBy? sortBy);
        Task<ResponseType> DownloadAttachment(Guid Id);
        Task<ResponseType> AddNote(AddOrganizationNoteDto dto);
        Task<ResponseType> GetNotes(Guid organizationId, PaginationFilter paginationFilter, string? search, int? sortBy);
        Task<ResponseType> GetLogs(Guid organizationId);
        Task<ResponseType> GetDeals(Guid organizationId, PaginationFilter paginationFilter, string? search, int? sortBy);
        /// <summary>
        /// Carries an ASP.NET Core FromQuery attribute on its paging filter, which the sibling list
        /// methods lack.
        /// </summary>
        Task<ResponseType> GetActivities(Guid organizationId, [FromQuery] PaginationFilter paginationFilter, string? search, int? sortBy);
        Task<ResponseType> GetContacts(Guid organizationId, PaginationFilter paginationFilter, string? search, int? sortBy);
        Task<ResponseType> UpdateOrganizationDisplayFields(List<UpdateDisplayFields> dto);
        Task CreatOrganizationtLog(Guid authUserId, Guid organizationId, string text);
        /// <summary>
        /// Takes a nullable ticketId.
        /// </summary>
        Task<ResponseType> AttachTicketToOrganization(Guid organizationId, Guid? ticketId);
    }
}
