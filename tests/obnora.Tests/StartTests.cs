namespace obnora.Tests;

public class StartTests(ObnoraFactory factory) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task Program_starts_and_answers_over_http()
    {
        var response = await factory.CreateClient().GetAsync("/no-such-route");
        Assert.Equal(System.Net.HttpStatusCode.NotFound, response.StatusCode);
    }
}
