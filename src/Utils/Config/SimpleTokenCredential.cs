/*
 * Presents one fixed access token as an Azure.Core TokenCredential, returning the same string from
 * both methods whatever scopes are requested.
 */
using Azure.Core;

namespace obnora.Utils.Config
{
    public class SimpleTokenCredential : TokenCredential
    {
        private readonly string _accessToken;

        public SimpleTokenCredential(string accessToken)
        {
            _accessToken = accessToken;
        }

        public override ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            // An expiry of DateTimeOffset.MaxValue means the token never looks expired, so it is
            // never renewed through this credential.
            return new ValueTask<AccessToken>(new AccessToken(_accessToken, DateTimeOffset.MaxValue));
        }

        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            return new AccessToken(_accessToken, DateTimeOffset.MaxValue);
        }
    }
}
