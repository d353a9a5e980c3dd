/*
 * Declares a parameterless dashboard-update notification that returns a bare Task.
 */
namespace obnora.Services
{
    public interface IDashboardChangeNotificationService
    {
        Task NotifyDashboardUpdateAsync();
    }
}
