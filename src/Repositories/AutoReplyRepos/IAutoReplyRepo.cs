/*
 * Declares the asynchronous contract for auto-reply categories and the templates listed under
 * them; every member returns a ResponseType wrapper.
 */
using obnora.DTO;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.AutoReplyRepos
{
    public interface IAutoReplyRepo
    {
        #region Categories
        Task<ResponseType> GetCategoriesAsync();
        Task<ResponseType> GetCategoryAsync(Guid id);
        Task<ResponseType> CreateCategoryAsync(AutoReplyCategoryCreateRequest dto);
        Task<ResponseType> UpdateCategoryAsync(Guid id, AutoReplyCategoryUpdateRequest dto);
        Task<ResponseType> DeleteCategoryAsync(Guid id);
        /// <summary>
        /// Category toggling takes a request body, while ToggleTemplateAsync takes only an id.
        /// </summary>
        Task<ResponseType> ToggleCategoryAsync(Guid id, ToggleCategoryRequest dto);
        #endregion

        #region Templates
        /// <summary>
        /// Templates are fetched by the Guid of their category.
        /// </summary>
        Task<ResponseType> GetTemplatesAsync(Guid categoryId);
        Task<ResponseType> GetTemplateAsync(Guid id);
        /// <summary>
        /// Creation takes AutoReplyTemplateUpdateRequest, the same type UpdateTemplateAsync uses.
        /// </summary>
        Task<ResponseType> CreateTemplateAsync(AutoReplyTemplateUpdateRequest dto);
        Task<ResponseType> UpdateTemplateAsync(Guid id, AutoReplyTemplateUpdateRequest dto);
        Task<ResponseType> DeleteTemplateAsync(Guid id);
        Task<ResponseType> ToggleTemplateAsync(Guid id);
        #endregion
    }
}
