// Stand-in for the Pathoschild.Http.Client package (FluentClient), which no registry here serves:
// only the members that the code calls, handing each request on to HttpClient.
namespace Pathoschild.Http.Client
{
    public class FluentClient
    {
        public HttpClient BaseClient { get; }

        public FluentClient(string baseUri)
        {
            BaseClient = new HttpClient { BaseAddress = new Uri(baseUri) };
        }

        public FluentRequest GetAsync(string resource) => new(BaseClient, resource);
    }

    public class FluentRequest
    {
        private readonly HttpClient _client;
        private readonly string _resource;

        public FluentRequest(HttpClient client, string resource)
        {
            _client = client;
            _resource = resource;
        }

        // Like the package: a response that is not a success throws, with the server's answer in the message.
        public async Task<string> AsString()
        {
            using var response = await _client.GetAsync(_resource);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"The API query failed with status code {(int)response.StatusCode}: {body}", null, response.StatusCode);
            return body;
        }
    }
}
