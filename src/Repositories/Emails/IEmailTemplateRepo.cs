/*
 * Declares asynchronous operations on email templates, including listing, create, update, delete,
 * a dropdown list and reordering, each returning a ResponseType wrapper.
 */
using obnora.DTO.EmailTemplate;
using obnora.DTO.Pagination;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Emails
{
    public interface IEmailTemplateRepo
    {
        /// <summary>
        /// filterByCategoryId optionally narrows the paged list to one category.
        /// </summary>
        Task<ResponseType> GetEmailTemplates(PaginationFilter filter, string? search, int? sortBy, Guid? filterByCategoryId);
        Task<ResponseType> GetEmailTemplate(Guid Id);
        Task<ResponseType> AddEmailTemplate(AddOrUpdateEmailTemplateDto dto);
        Task<ResponseType> UpdateEmailTemplate(Guid Id, AddOrUpdateEmailTemplateDto dto);
        Task<ResponseType> DeleteEmailTemplate(Guid Id);
        Task<ResponseType> EmailTemplateDDL();
        /// <summary>
        /// Sets a template's integer position index.
        /// </summary>
        Task<ResponseType> UpdateEmailTemplateIndex(Guid templateId, int index);
    }
}
