/*
 * Licence request shapes. LicenseDto holds a list of AddLicense entries, each giving an int module
 * type with a user count and an amount. AssignLicenseDto maps one user to a list of module types.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace obnora.DTO.Global.Invoices
{
    public class LicenseDto
    {
        public List<AddLicense>? addLicenses { get; set; }
    }

    public class AssignLicenseDto
    {
        public Guid UserId { get; set; }

        // It would be corresponding licenses for specific users
        public List<int> AppModuleType { get; set; }
    }

    public class AddLicense
    {
        public int AppModuleType { get; set; }

        public int Users { get; set; }

        public int Amount { get; set; }
    }
}
