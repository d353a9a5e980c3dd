/*
 * Export formats for analytics output, PDF or Excel, numbered 0 and 1.
 */
namespace obnora.Utils.Enums.Analytics;

public enum ExportOptionsEnum
{
    PDF,
    EXCEL
}
