using Azure.Core;
using Microsoft.Graph.Authentication;
using Microsoft.Kiota.Abstractions.Authentication;

namespace obnora.Utils.Config;

// Where the Microsoft Graph clients send their requests: set at start-up from MicrosoftGraph:BaseUrl.
public static class Settings
{
    public static string? GraphBaseUrl { get; set; }

    // Graph's token provider sends the token only to the hosts it allows (by default Microsoft's own): allow GraphBaseUrl's.
    public static IAuthenticationProvider GraphAuthentication(TokenCredential credential, IEnumerable<string>? scopes) =>
        new AzureIdentityAuthenticationProvider(credential, [new Uri(GraphBaseUrl!).Host], null, true, scopes?.ToArray() ?? []);
}
