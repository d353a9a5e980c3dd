/*
 * Passes a deal's paged, searchable activity list straight through from the injected activity
 * repository. The repository's ResponseType comes back unchanged, so paging and search are handled
 * there.
 */
using obnora.DTO.Pagination;
using obnora.Repositories.SalesRepo.PipelinesRepo;
using obnora.Utils.ResponseTypes;

namespace obnora.Services.Sales.Pipelines
{
	public class DealActivityService : IActivityService
	{
		private IDealActivityRepo _activityRepo;
		public DealActivityService(IDealActivityRepo _activityRepo)
		{
			this._activityRepo = _activityRepo;
		}

		public async Task<ResponseType> GetActivities(Guid dealId, PaginationFilter paginationFilter, string search)
		{
			ResponseType response = await _activityRepo.GetActivities(dealId, paginationFilter, search);
			return response;
		}
	}
}
