// Stand-in for the plug-in vendor's licence server: a small ASP.NET Core server on loopback that refuses every
// request (registering a serial number, extending the trial) with a reason, in the shape the plug-in's licence
// check reads ({success, message}). It never confirms anything. Not the vendor's code.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Stubs.Licence;

public sealed class LicenceStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private LicenceStandIn(WebApplication app) => _app = app;

    /// <summary>The stand-in's address; the host puts it into the plug-in's licence server setting.</summary>
    public Uri BaseAddress { get; private set; }

    /// <summary>Starts the stand-in on <paramref name="listenAddress"/> (a setting of the host); port 0 takes a free port.</summary>
    public static async Task<LicenceStandIn> StartAsync(string listenAddress, int port)
    {
        var address = IPAddress.TryParse(listenAddress, out var parsed) ? parsed : (await Dns.GetHostAddressesAsync(listenAddress))[0];
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().ConfigureKestrel(options => options.Listen(address, port));
        builder.Services.AddRoutingCore();
        var app = builder.Build();

        app.Run(context => Results.Json(new
        {
            success = false,
            message = $"The licence server refuses '{context.Request.Path.Value?.Trim('/')}': this is a stand-in that confirms no licence."
        }, statusCode: StatusCodes.Status403Forbidden).ExecuteAsync(context));

        await app.StartAsync();
        var bound = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First());
        return new LicenceStandIn(app) { BaseAddress = new UriBuilder(Uri.UriSchemeHttp, listenAddress, bound.Port).Uri };
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
