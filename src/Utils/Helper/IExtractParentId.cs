/*
 * Resolves the parent Guid for a given Guid asynchronously.
 */
namespace obnora.Utils.Helper;

public interface IExtractParentId
{
    Task<Guid> GetParentIdAsync(Guid id);
}
