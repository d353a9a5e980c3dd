/*
 * Declares LicenseRepo as an implementation of ILicenseRepo, with no fields, state or methods of
 * its own.
 */
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.GlobalModulesRepo.Invoices;

public class LicenseRepo : ILicenseRepo
{
}
