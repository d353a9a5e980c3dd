/*
 * Declares asynchronous operations on contacts and their related deals, activities, attachments,
 * notes, logs, display fields and tickets. Most calls return a ResponseType wrapper, but
 * AddContact and UpdateContact return a bare object and CreatContactLog returns a plain Task, so
 * callers must handle those results differently.
 */
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Pagination;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;


namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    public interface IContactRepo
    {
        Task<object> AddContact(AddContactDto contactDto);
        /// <summary>
        /// Unlike the per-contact lists, the contact list takes non-nullable name, order and sortBy
        /// strings plus an optional ContactsFilterBy value.
        /// </summary>
        Task<ResponseType> GetContacts(PaginationFilter paginationFilter, string Name, string order, string sortBy, ContactEnums.ContactsFilterBy? filterBy);
        Task<ResponseType> GetContactById(Guid contactId);
        /// <summary>
        /// Takes the same paging, optional search and optional int sort arguments as the other
        /// per-contact lists.
        /// </summary>
        Task<ResponseType> GetDealById(Guid contactId, PaginationFilter paginationFilter, string? search, int? sortBy);
        Task<ResponseType> GetActivitiesById(Guid contactId, PaginationFilter paginationFilter, string? search, int? sortBy);
        /// <summary>
        /// The id comes after the DTO here, the reverse of the other update methods.
        /// </summary>
        Task<object> UpdateContact(UpdateContactDto contactDto, Guid Id);
        Task<ResponseType> DeleteContact(Guid id);
        Task<ResponseType> AddAttachment(AddContactAttachmentDto dto);
        Task<ResponseType> GetAttachments(Guid contactId, PaginationFilter paginationFilter, string? search, AttachmentSortBy? sortBy);
        Task<ResponseType> DownloadAttachment(Guid Id);
        Task<ResponseType> AddNote(AddContactNoteDto dto);
        Task<ResponseType> GetNotes(Guid contactId, PaginationFilter paginationFilter, string? search, int? sortBy);
        Task<ResponseType> GetLogs(Guid contactId);
        Task<ResponseType> AddDealContact(AddContactDto contactDto);
        Task<ResponseType> UpdateContactDisplayFields(List<UpdateDisplayFields> dto);
        Task<ResponseType> GetContactsDropDownlist();
        /// <summary>
        /// The id is a string here, not a Guid as in the other members.
        /// </summary>
        Task<ResponseType> UpdateStatus(string Id, bool status);
        Task CreatContactLog(Guid authUserId, Guid contactId, string text);
        Task<ResponseType> AttachTicketToContact(Guid contactId, Guid? ticketId);
    }
}
