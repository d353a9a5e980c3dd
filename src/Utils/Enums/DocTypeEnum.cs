/*
 * Document file formats CSV, XLS, XLSX and VCF, numbered 0 to 3.
 */
namespace obnora.Utils.Enums;

public enum DocTypeEnum
{
    Csv,
    Xls,
    Xlsx,
    Vcf
}
