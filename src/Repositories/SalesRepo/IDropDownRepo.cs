/*
 * Declares one parameterless call that returns dropdown data as a ResponseType.
 */
namespace obnora.Repositories.SalesRepo;
using obnora.Utils.ResponseTypes;
public interface IDropDownRepo
{
    Task<ResponseType> GetDropdownData();
}
