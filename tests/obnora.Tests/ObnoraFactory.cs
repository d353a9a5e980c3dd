using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace obnora.Tests;

// Hosts the real Program against a PostgreSQL database made fresh for the run.
public class ObnoraFactory : WebApplicationFactory<Program>
{
    public string Database { get; } = "obnora_test_" + Guid.NewGuid().ToString("N")[..12];

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection",
            $"Host=127.0.0.1;Port=5432;Database={Database};Username=postgres;Password=obnora");
        // Sign-in, mail and storage come with issue 3; until they are merged a null object stands in for them.
        // TryAdd leaves every real registration in place, so this does nothing once they are: delete it then.
        builder.ConfigureTestServices(services =>
        {
            foreach (var type in new[] { typeof(Repositories.IAuthRepo), typeof(Utils.Mails.IMailSender), typeof(Services.Global.IGoogleCloudStorageService) })
                services.TryAddScoped(type, _ => DispatchProxy.Create(type, typeof(Absent)));
        });
    }

    public class Absent : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var type = method!.ReturnType;
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var inner = type.GetGenericArguments()[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, [inner.IsValueType ? Activator.CreateInstance(inner) : null]);
            }
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
