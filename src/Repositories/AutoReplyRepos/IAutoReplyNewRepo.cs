/*
 * Declares the asynchronous contract for auto-reply template boards, categories and templates,
 * with each call reporting its outcome as a ResponseType.
 */
using obnora.DTO.NewAr;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.AutoReplyRepos
{
    public interface IAutoReplyNewRepo
    {
        Task<ResponseType> GetTemplateBoardsAsync(Guid pipelineId);
        Task<ResponseType> GetCategoriesAsync();
        Task<ResponseType> DeleteCategoryAsync(Guid id);
        /// <summary>
        /// Toggle takes only an id, so the resulting state is decided by the implementation, not
        /// the caller.
        /// </summary>
        Task<ResponseType> ToggleCategoryAsync(Guid id);
        Task<ResponseType> CreateTemplateAsync(ARTemplateCreateRequest dto);
        Task<ResponseType> UpdateTemplateAsync(Guid id, ARTemplateUpdateRequest dto);
        Task<ResponseType> DeleteTemplateAsync(Guid id);
        Task<ResponseType> ToggleTemplateAsync(Guid id);
    }
}
