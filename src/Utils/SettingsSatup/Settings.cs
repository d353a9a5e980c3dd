namespace obnora.Utils.SettingsSatup;

// Values the start reads from configuration ("Settings" section) for code that has no DI at hand.
public static class Settings
{
    public static string? GraphBaseUrl { get; set; }
}
