/*
 * Composes the plug-in's services on a uniquely named temporary SQLite file and applies the
 * plug-in's up migrations before any test uses them. Services come from one scope, so scoped
 * instances are shared within a test. Dispose releases the scope and the provider, clears pooled
 * connections, then deletes the file.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Tests.Rules;

/// <summary>
/// The plug-in's services as nopCommerce composes them (the stand-ins plus NopStartup) on a fresh SQLite file with the
/// plug-in's migration applied; Klarna's API is the given fake.
/// </summary>
public sealed class RuleHost : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"klarna-rules-{Guid.NewGuid():N}.db");
    private readonly ServiceProvider _provider;
    private readonly IServiceScope _scope;

    public RuleHost(Func<HttpRequestMessage, HttpResponseMessage> klarna = null)
    {
        // Without a handler, every Klarna request is answered with 404.
        Http = new FakeKlarnaHttp(klarna ?? (_ => FakeKlarnaHttp.Answer(404)));
        var plugin = typeof(KlarnaTransaction).Assembly;
        var services = new ServiceCollection().AddNopStandIns(ConnectionString, plugin);
        new NopStartup().ConfigureServices(services, null);
        // Added after NopStartup, so this last registration is the one GetRequiredService returns.
        services.AddSingleton<IHttpClientFactory>(Http);
        _provider = services.BuildServiceProvider();
        _provider.GetRequiredService<MigrationManager>().ApplyUpMigrations(plugin);
        _scope = _provider.CreateScope();
    }

    public FakeKlarnaHttp Http { get; }

    public string ConnectionString => $"Data Source={_file}";

    public T Get<T>() => _scope.ServiceProvider.GetRequiredService<T>();

    public void Dispose()
    {
        _scope.Dispose();
        _provider.Dispose();
        // Pooled connections can keep the file open, which would make the delete fail.
        SqliteConnection.ClearAllPools();
        File.Delete(_file);
    }
}
