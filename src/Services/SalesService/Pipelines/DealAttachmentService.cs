/*
 * Forwards each deal-attachment operation to the injected attachment repository: add, update,
 * delete, download, and a paged list with search and optional sort. Each method returns the
 * repository's ResponseType as it is, with no checks of its own.
 */
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.DealNoteDto;
using obnora.Repositories.SalesRepo.PipelinesRepo;
using obnora.Utils.ResponseTypes;

namespace obnora.Services.Sales.Pipelines
{
	public class DealAttachmentService : IDealAttachmentService
	{
		private IDealAttachmentRepo _dealAttachmentRepo;
		public DealAttachmentService(IDealAttachmentRepo _dealAttachmentRepo)
		{
			this._dealAttachmentRepo = _dealAttachmentRepo;
		}

		public async Task<ResponseType> AddAttachment(AddDealAttachmentDto dto)
		{
			ResponseType response = await _dealAttachmentRepo.AddAttachment(dto);
			return response;
		}

		/// <summary>
		/// Deletion gets both the attachment Id and the DealId, while download below gets only the
		/// Id.
		/// </summary>
		public async Task<ResponseType> DeleteAttachment(Guid Id, Guid DealId)
		{
			ResponseType response = await _dealAttachmentRepo.DeleteAttachment(Id, DealId);
			return response;
		}

		public async Task<ResponseType> DownloadAttachmnet(Guid Id)
		{
			ResponseType response = await _dealAttachmentRepo.DownloadAttachment(Id);
			return response;
		}

		/// <summary>
		/// sortBy may be null; it is passed through as is, so what null means is decided by the
		/// repository.
		/// </summary>
		public async Task<ResponseType> GetAttachments(Guid dealId, PaginationFilter paginationFilter, string search, AttachmentSortBy? sortBy)
		{
			ResponseType response = await _dealAttachmentRepo.GetAttachments(dealId, paginationFilter, search, sortBy);
			return response;
		}

		public async Task<ResponseType> UpdateAttachment(UpdateDealAttachment dto)
		{
			ResponseType response = await _dealAttachmentRepo.UpdateAttachment(dto);
			return response;
		}
	}
}
