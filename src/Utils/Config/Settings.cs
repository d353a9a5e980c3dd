namespace obnora.Utils.Config;

// Where the Microsoft Graph clients send their requests: set at start-up from MicrosoftGraph:BaseUrl.
public static class Settings
{
    public static string? GraphBaseUrl { get; set; }
}
