using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using obnora.Configurations;

namespace obnora.Tests;

public class StartTests(ObnoraFactory factory) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task Start_makes_the_schema_and_seeds_the_app_modules()
    {
        // Creating a client starts the host, so startup's schema creation and seeding have run
        // before the database is read.
        factory.CreateClient();
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
        Assert.Equal(26, await db.AppModules.CountAsync());
        Assert.True(await db.ServiceLocks.AnyAsync(s => s.ServiceName == "RefreshToken"));
    }

    [Fact]
    public async Task An_authorized_route_refuses_a_call_without_a_token()
    {
        // The request carries no Authorization header, so it must be refused with 401.
        var response = await factory.CreateClient().GetAsync("/api/audit-logs");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}
