/*
 * Forwards deal-note operations (add, edit, delete and a paged, searchable list) to the injected
 * note repository. The repository's ResponseType is returned unchanged.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.DealNoteDto;
using obnora.Repositories.SalesRepo.PipelinesRepo;
using obnora.Utils.ResponseTypes;

namespace obnora.Services.Sales.Pipelines
{
	public class DealNoteService : IDealNoteService
	{
		private IDealNoteRepo _dealNoteRepo;
		public DealNoteService(IDealNoteRepo _dealNoteRepo)
		{
			this._dealNoteRepo = _dealNoteRepo;
		}

		public async Task<ResponseType> AddNote(AddDealNoteDto dto)
		{
			ResponseType response = await _dealNoteRepo.AddNote(dto);
			return response;
		}

		public async Task<ResponseType> DeleteNote(Guid Id)
		{
			ResponseType response = await _dealNoteRepo.DeleteNote(Id);
			return response;
		}

		/// <summary>
		/// The note to change is chosen by Id and the changes come in dto, both handed over
		/// untouched.
		/// </summary>
		public async Task<ResponseType> EditNote(Guid Id, UpdateDealNoteDto dto)
		{
			ResponseType response = await _dealNoteRepo.EditNote(Id, dto);
			return response;
		}

		/// <summary>
		/// Here sortBy is a nullable int rather than an enum, and the repository alone gives it
		/// meaning.
		/// </summary>
		public async Task<ResponseType> GetNotes(Guid dealId, PaginationFilter paginationFilter, string search, int? sortBy)
		{
			ResponseType response = await _dealNoteRepo.GetNotes(dealId, paginationFilter, search, sortBy);
			return response;
		}
	}
}
