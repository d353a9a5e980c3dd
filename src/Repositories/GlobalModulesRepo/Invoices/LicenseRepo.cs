using obnora.DTO.Global.ListDto.InvoiceListDto;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Validators.Invoice;
using obnora.Validators.Invoice.LicenseValidators;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.GlobalModulesRepo.Invoices;

public class LicenseRepo : ILicenseRepo
{
}
