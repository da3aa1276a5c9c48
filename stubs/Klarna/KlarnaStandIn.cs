// Stand-in for Klarna's API servers (payments, hosted payment page and order management) and for what a buyer does on
// Klarna's side: the widget script's authorize call and the hosted payment page. A small ASP.NET Core server on this
// machine, https with a certificate made at start. Paths and header names are read from the plug-in's KlarnaDefaults,
// bodies are the plug-in's own Domain.Api classes, and all state is kept in memory (KlarnaStandIn.Api.cs).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MelveVo.Plugin.Payments.KlarnaCheckout;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Stubs.Klarna;

/// <summary>
/// The Klarna stand-in: start it with <see cref="StartAsync"/>, point the plug-in's HTTP client at it with
/// <see cref="CreateClientHandler"/>, and stop it with <see cref="DisposeAsync"/>.
/// </summary>
public sealed partial class KlarnaStandIn : IAsyncDisposable
{
    /// <summary>What Klarna's widget script does when the buyer authorizes: POST client_token and category (form or
    /// query); answers {approved, authorization_token}.</summary>
    public const string AuthorizePath = "/standin/authorize";

    /// <summary>The buyer's hosted payment page: GET {HppPagePath}/{session id}; its form posts action=pay|cancel|back|fail
    /// to the same URL, which redirects to the matching merchant URL.</summary>
    public const string HppPagePath = "/standin/hpp";

    /// <summary>POST ?value=ACCEPTED|PENDING|REJECTED sets the fraud status of the next order created.</summary>
    public const string NextFraudStatusPath = "/standin/next-fraud-status";

    private readonly WebApplication _app;
    private readonly object _gate = new();
    private IPEndPoint _endPoint;

    private KlarnaStandIn(WebApplication app, X509Certificate2 certificate, string username, string password)
    {
        _app = app;
        Certificate = certificate;
        Username = username;
        Password = password;
    }

    /// <summary>The stand-in's own https address (the HPP pages and AuthorizePath live under it).</summary>
    public Uri BaseAddress { get; private set; }

    /// <summary>The self-signed certificate the stand-in serves, made at start.</summary>
    public X509Certificate2 Certificate { get; }

    /// <summary>The API user name the Basic credentials must carry.</summary>
    public string Username { get; }

    /// <summary>The API password the Basic credentials must carry.</summary>
    public string Password { get; }

    /// <summary>The fraud status of the next order created (then back to ACCEPTED); null for ACCEPTED.</summary>
    public string NextFraudStatus { get; set; }

    /// <summary>How long an authorization token stays usable.</summary>
    public TimeSpan AuthorizationLifetime { get; set; } = TimeSpan.FromMinutes(KlarnaDefaults.TokenLifetimeMinutes);

    /// <summary>How long an order's authorization lasts before the rest of it expires.</summary>
    public TimeSpan OrderLifetime { get; set; } = TimeSpan.FromDays(28);

    /// <summary>
    /// Starts the stand-in on the given address (an IP address or a host name of this machine) and port (0 for any
    /// free port), accepting only the given API credentials.
    /// </summary>
    public static async Task<KlarnaStandIn> StartAsync(string listenAddress, int port, string username, string password)
    {
        var address = IPAddress.TryParse(listenAddress, out var parsed) ? parsed : (await Dns.GetHostAddressesAsync(listenAddress))[0];
        var certificate = CreateCertificate(listenAddress, address);

        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().ConfigureKestrel(options => options.Listen(address, port, listen => listen.UseHttps(certificate)));
        builder.Services.AddRoutingCore();
        var app = builder.Build();

        var standIn = new KlarnaStandIn(app, certificate, username, password);
        app.Use((context, next) =>
        {
            context.Response.Headers[KlarnaDefaults.CorrelationHeader] = Guid.NewGuid().ToString();
            return next(context);
        });
        standIn.MapApi(app);
        standIn.MapBuyerPages(app);
        app.MapFallback(context => WriteAsync(context, standIn.HasCredentials(context.Request)
            ? Error(404, NotFound, "No such resource.")
            : Unauthorized()));

        await app.StartAsync();
        var bound = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First());
        standIn._endPoint = new IPEndPoint(address, bound.Port);
        standIn.BaseAddress = new UriBuilder(Uri.UriSchemeHttps, listenAddress, bound.Port).Uri;
        return standIn;
    }

    /// <summary>
    /// A handler for the plug-in's HTTP client: whatever host a URL names, it connects to this stand-in, and it trusts
    /// exactly the stand-in's certificate.
    /// </summary>
    public HttpMessageHandler CreateClientHandler()
    {
        var endPoint = _endPoint;
        var thumbprint = Certificate.GetCertHashString();
        return new SocketsHttpHandler
        {
            ConnectCallback = async (_, cancellationToken) =>
            {
                var socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(endPoint, cancellationToken);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            },
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate?.GetCertHashString() == thumbprint
            }
        };
    }

    public Task StopAsync() => _app.StopAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        Certificate.Dispose();
    }

    private static X509Certificate2 CreateCertificate(string name, IPAddress address)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(address);
        names.AddDnsName(IPAddress.TryParse(name, out _) ? "localhost" : name);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    #region Answers

    private sealed record Answer(int Status, object Body = null, Dictionary<string, string> Headers = null);

    private const string NotFound = "NOT_FOUND";
    private const string NotAllowed = "NOT_ALLOWED";

    private static Answer Error(int status, string code, string message)
        => new(status, new KlarnaError { ErrorCode = code, ErrorMessages = [message] });

    private static async Task WriteAsync(HttpContext context, Answer answer)
    {
        context.Response.StatusCode = answer.Status;
        foreach (var header in answer.Headers ?? new Dictionary<string, string>())
            context.Response.Headers[header.Key] = header.Value;
        if (answer.Body is KlarnaError error)
            error.CorrelationId ??= context.Response.Headers[KlarnaDefaults.CorrelationHeader];
        if (answer.Body != null)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(KlarnaJson.Serialize(answer.Body));
        }
    }

    private static Answer Unauthorized() => Error(401, KlarnaStatus.ErrorUnauthorized, "The API credentials are missing or wrong.");

    private bool HasCredentials(HttpRequest request)
        => request.Headers.Authorization.ToString() == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password));

    private static string RouteId(HttpContext context) => context.Request.RouteValues.Values.FirstOrDefault()?.ToString();

    /// <summary>
    /// Maps one API call: Basic credentials checked, a repeated idempotency key answered with its first answer, the
    /// handler run under the one lock that guards the state.
    /// </summary>
    private void Api(IEndpointRouteBuilder routes, string method, string template, Func<HttpContext, string, Answer> handle)
    {
        routes.MapMethods(template, [method], async context =>
        {
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            Answer answer;
            if (!HasCredentials(context.Request))
                answer = Unauthorized();
            else
                lock (_gate)
                {
                    var key = context.Request.Headers[KlarnaDefaults.IdempotencyHeader].ToString();
                    if (key.Length == 0 || !_answers.TryGetValue(key, out answer))
                    {
                        try
                        {
                            answer = handle(context, body);
                        }
                        catch (JsonException exception)
                        {
                            answer = Error(400, KlarnaStatus.ErrorBadValue, "The body is not valid JSON: " + exception.Message);
                        }
                        if (key.Length > 0)
                            _answers[key] = answer;
                    }
                }
            await WriteAsync(context, answer);
        });
    }

    #endregion

    #region Buyer pages

    private void MapBuyerPages(IEndpointRouteBuilder routes)
    {
        routes.MapPost(AuthorizePath, async context =>
        {
            var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
            string Field(string name) => form?[name].FirstOrDefault() ?? context.Request.Query[name].FirstOrDefault();
            Answer answer;
            lock (_gate)
                answer = AuthorizeClientToken(Field("client_token"), Field("category"));
            await WriteAsync(context, answer);
        });

        routes.MapPost(NextFraudStatusPath, async context =>
        {
            var value = context.Request.Query["value"].ToString().Trim().ToUpperInvariant();
            var known = value is KlarnaStatus.FraudAccepted or KlarnaStatus.FraudPending or KlarnaStatus.FraudRejected;
            if (known)
                lock (_gate)
                    NextFraudStatus = value;
            await WriteAsync(context, known ? new Answer(204) : Error(400, KlarnaStatus.ErrorBadValue, "value must be ACCEPTED, PENDING or REJECTED."));
        });

        routes.MapGet(HppPagePath + "/{id}", async context =>
        {
            string page;
            lock (_gate)
            {
                var hpp = FindHpp(RouteId(context));
                if (hpp != null && KlarnaStatus.Is(hpp.Status.Status, KlarnaStatus.HppWaiting))
                    hpp.Status.Status = KlarnaStatus.HppInProgress;
                page = hpp == null ? null : HppPage(hpp);
            }
            context.Response.StatusCode = page == null ? 404 : 200;
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.WriteAsync(page ?? "<!DOCTYPE html><p>This payment session does not exist.</p>");
        });

        routes.MapPost(HppPagePath + "/{id}", async context =>
        {
            var form = await context.Request.ReadFormAsync();
            string target;
            lock (_gate)
                target = FinishHpp(FindHpp(RouteId(context)), form["action"].ToString(), form["category"].ToString());
            if (target == null)
            {
                context.Response.StatusCode = 409;
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.WriteAsync("<!DOCTYPE html><p>This payment session is closed.</p>");
            }
            else
                context.Response.Redirect(target.Length > 0 ? target : context.Request.Path);
        });
    }

    private string HppPage(HppSession hpp)
    {
        var request = hpp.Session.Request;
        var title = WebUtility.HtmlEncode(hpp.Request.Options?.PageTitle ?? "Klarna");
        var open = KlarnaStatus.Is(hpp.Status.Status, KlarnaStatus.HppInProgress);
        var options = string.Concat(Categories.Select(c => $"<option value=\"{c.Id}\">{c.Name}</option>"));
        return $"""
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>{title}</title></head><body>
            <h1>{title}</h1>
            <p>Pay {KlarnaMoney.Format(request.OrderAmount, request.PurchaseCurrency)} with Klarna (stand-in).</p>
            {(open
                ? $"""
                  <form method="post" action="{HppPagePath}/{Uri.EscapeDataString(hpp.Status.SessionId)}">
                  <select name="category">{options}</select>
                  <button name="action" value="pay">Pay</button>
                  <button name="action" value="cancel">Cancel</button>
                  <button name="action" value="back">Back</button>
                  <button name="action" value="fail">Fail</button>
                  </form>
                  """
                : $"<p>This payment session is {hpp.Status.Status}.</p>")}
            </body></html>
            """;
    }

    #endregion
}
