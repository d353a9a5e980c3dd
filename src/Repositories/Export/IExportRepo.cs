/*
 * Declares synchronous export of any sequence into an in-memory Excel or PDF stream.
 */
namespace obnora.Repositories.Export;

public interface IExportRepo
{
    MemoryStream ExportToExcel<T>(IEnumerable<T> data);
    MemoryStream ExportToPdf<T>(IEnumerable<T> data, string heading);
}
