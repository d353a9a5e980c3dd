using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace obnora.Tests;

// Hosts the real Program against a PostgreSQL database made fresh for the run.
public class ObnoraFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Twelve hex digits of a new GUID give each factory its own database. Classes sharing one
    /// PostgreSQL server then never see each other's rows.
    /// </summary>
    public string Database { get; } = "obnora_test_" + Guid.NewGuid().ToString("N")[..12];

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection",
            $"Host=127.0.0.1;Port=5432;Database={Database};Username=postgres;Password=obnora");
    }

    public override async ValueTask DisposeAsync()
    {
        // The host must stop first, so that nothing opens a new connection while the database is
        // being dropped.
        await base.DisposeAsync();
        // Pooled connections stay open after the host is gone. They are closed here so the drop
        // does not have to end them.
        Npgsql.NpgsqlConnection.ClearAllPools();
        // A database cannot be dropped by a session connected to it, so this session connects to
        // the "postgres" database instead.
        await using var connection = new Npgsql.NpgsqlConnection("Host=127.0.0.1;Port=5432;Database=postgres;Username=postgres;Password=obnora");
        await connection.OpenAsync();
        // WITH (FORCE) ends any sessions still on the database. IF EXISTS covers a run that never
        // created it.
        await new Npgsql.NpgsqlCommand($"DROP DATABASE IF EXISTS \"{Database}\" WITH (FORCE)", connection).ExecuteNonQueryAsync();
    }
}

// Hangfire's JobStorage.Current and the dashboard hub's subscriptions are static, one per process:
// classes that use them run alone, after the others, on their own host.
[CollectionDefinition("Statics", DisableParallelization = true)]
public class StaticsCollection;
