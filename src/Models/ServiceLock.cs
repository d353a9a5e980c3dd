/*
 * Per-service running flag with the time it was last updated.
 */
namespace obnora.Models;

public class ServiceLock : BaseModel
{
    public string ServiceName { get; set; } = string.Empty;
    public bool IsRunning { get; set; }
    public DateTime LastUpdatedAt { get; set; }
}
