/*
 * Declares asynchronous operations on email categories, each returning a ResponseType wrapper.
 */
using obnora.DTO.EmailCategory;
using obnora.DTO.EmailSignature;
using obnora.DTO.EmailTemplate;
using obnora.DTO.Pagination;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Emails
{
    public interface IEmailCategoryRepo
    {
        /// <summary>
        /// The list is paged through PaginationFilter, with an optional search string and an
        /// optional integer sort code.
        /// </summary>
        Task<ResponseType> GetEmailCategories(PaginationFilter filter, string? search, int? sortBy);
        Task<ResponseType> GetEmailCategory(Guid Id);
        /// <summary>
        /// Add and update share one DTO type.
        /// </summary>
        Task<ResponseType> AddEmailCategory(AddOrUpdateEmailCategoryDto dto);
        Task<ResponseType> UpdateEmailCategory(Guid Id, AddOrUpdateEmailCategoryDto dto);
        Task<ResponseType> DeleteEmailCategory(Guid Id);
        Task<ResponseType> GetCategoriesDDL();
    }
}
