/*
 * Contract for a single search across modules, narrowed by a GlobalSearchFilter.
 */
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories;

public interface IGlobalSearchRepo
{
    Task<ResponseType> SearchAsync(string searchTerm, GlobalSearchFilter filter);
}
