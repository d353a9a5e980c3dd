namespace obnora.Repositories.GlobalModulesRepo.Invoices;

// The interface that LicenseRepo names; neither has members yet.
public interface ILicenseRepo
{
}
