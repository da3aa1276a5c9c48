using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Stubs.Host;
using Stubs.Klarna;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Tests.Jobs;

[CollectionDefinition(nameof(JobHost))]
public class JobCollection : ICollectionFixture<JobHost>;

/// <summary>
/// The host example started in-process on loopback (one for all job tests: nopCommerce's engine is static), and a
/// buyer's browser on it (cookies; the Klarna stand-in's certificate trusted for its buyer pages).
/// </summary>
public sealed class JobHost : IAsyncLifetime
{
    public string Database { get; } = Path.Combine(Path.GetTempPath(), $"klarna-jobs-{Guid.NewGuid():N}.db");

    public WebApplication App { get; private set; }

    public KlarnaStandIn Klarna { get; private set; }

    /// <summary>The browser, following redirects within the store.</summary>
    public HttpClient Browser { get; private set; }

    /// <summary>The same browser, not following redirects (a step whose answer is the redirect, or one to the store from Klarna's https page).</summary>
    public HttpClient Direct { get; private set; }

    public async Task InitializeAsync()
    {
        App = await StandInHost.StartAsync(["--Urls=http://127.0.0.1:0", "--KlarnaStandIn:Port=0", "--LicenceStandIn:Port=0", "--Host:DatabaseFile=" + Database, "--Logging:LogLevel:Default=Warning"]);
        Klarna = App.Services.GetRequiredService<KlarnaStandIn>();
        var thumbprint = Klarna.Certificate.GetCertHashString();
        var cookies = new System.Net.CookieContainer();
        HttpClient Client(bool redirect) => new(new HttpClientHandler
        {
            CookieContainer = cookies,
            AllowAutoRedirect = redirect,
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.GetCertHashString() == thumbprint
        }) { BaseAddress = new Uri(App.Urls.First() + "/") };
        Browser = Client(true);
        Direct = Client(false);
    }

    public async Task DisposeAsync()
    {
        Browser.Dispose();
        Direct.Dispose();
        await App.DisposeAsync();
        SqliteConnection.ClearAllPools();
        File.Delete(Database);
    }

    public Task InScopeAsync(Func<IServiceProvider, Task> action) => StandInHost.RunInScopeAsync(App.Services, Browser.BaseAddress.ToString(), action);

    public async Task<T> GetAsync<T>(Func<IServiceProvider, Task<T>> query)
    {
        var result = default(T);
        await InScopeAsync(async services => result = await query(services));
        return result;
    }

    public Task<HttpResponseMessage> PostAsync(string url, IDictionary<string, string> form = null, HttpClient client = null)
        => (client ?? Browser).PostAsync(url, new FormUrlEncodedContent(form ?? new Dictionary<string, string>()));

    public static async Task<JsonElement> JsonAsync(HttpResponseMessage response) => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    public async Task<JsonElement> GetJsonAsync(string url) => await JsonAsync(await Browser.GetAsync(url));

    public Task SetAsync(string setting, object value) => PostAsync($"admin/setting?name={setting}&value={value}");

    /// <summary>The admin's view of an order: statuses, transaction ids and notes.</summary>
    public async Task<JsonElement> OrderAsync(int id) => (await GetJsonAsync($"admin/order/{id}")).GetProperty("order");

    public async Task<JsonElement> LatestOrderAsync() => (await GetJsonAsync("admin/order")).EnumerateArray().Last();

    /// <summary>An admin's order operation (capture, refund, partialrefund?amount=, void, ship, cancel): {errors, order}.</summary>
    public async Task<JsonElement> OperateAsync(JsonElement order, string operation) => await JsonAsync(await PostAsync($"admin/order/{order.GetProperty("id")}/{operation}"));

    public Task<IList<KlarnaTransaction>> RowsAsync(JsonElement order)
        => GetAsync(services => services.GetRequiredService<IKlarnaTransactionService>().GetByOrderGuidAsync(order.GetProperty("orderGuid").GetGuid()));

    /// <summary>The Klarna stand-in's order of a shop order, as its order management API answers it.</summary>
    public async Task<JsonElement> KlarnaOrderAsync(JsonElement order)
    {
        using var client = new HttpClient(Klarna.CreateClientHandler());
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Klarna.Username + ":" + Klarna.Password)));
        var path = KlarnaApiClient.ResourcePath(KlarnaDefaults.OrderPath, order.GetProperty("authorizationTransactionId").GetString());
        return await JsonAsync(await client.GetAsync(new Uri(Klarna.BaseAddress, path)));
    }

    /// <summary>The buyer pays in the embedded widget: cart, payment-info page, Klarna's authorize, SaveAuthorization, confirm.</summary>
    public async Task<JsonElement> PayByWidgetAsync()
    {
        await SetAsync("KlarnaCheckoutSettings.IntegrationType", KlarnaIntegrationType.Widget);
        await PostAsync("cart/add?productId=1&quantity=1");
        var page = await Browser.GetStringAsync("checkout/paymentinfo");
        var saved = await SaveAuthorizationAsync(page, await AuthorizeAsync(Field(page, "clientToken = \"([^\"]*)\"")));
        Assert.True(saved.GetProperty("success").GetBoolean());
        return await JsonAsync(await PostAsync("checkout/confirm"));
    }

    public static string Field(string page, string pattern) => Regex.Match(page, pattern).Groups[1].Value;

    /// <summary>What Klarna's widget script does when the buyer approves: the stand-in's authorize call.</summary>
    public async Task<string> AuthorizeAsync(string clientToken)
    {
        var answer = await JsonAsync(await PostAsync(new Uri(Klarna.BaseAddress, KlarnaStandIn.AuthorizePath).ToString(),
            new Dictionary<string, string> { ["client_token"] = clientToken, ["category"] = "pay_later" }));
        return answer.GetProperty("authorization_token").GetString();
    }

    /// <summary>The widget script's post of the token to the plug-in's SaveAuthorization route: {success}, {stale, ...} or {message}.</summary>
    public async Task<JsonElement> SaveAuthorizationAsync(string page, string token, string fingerprint = null) => await JsonAsync(await PostAsync(
        Field(page, "fetch\\(\"([^\"]*)\""), new Dictionary<string, string>
        {
            ["authorizationToken"] = token,
            ["fingerprint"] = fingerprint ?? Field(page, "fingerprint = \"([^\"]*)\""),
            ["__RequestVerificationToken"] = Field(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]*)\"")
        }));

    /// <summary>The buyer confirms an order in hosted-payment-page mode and lands on Klarna's page: its address.</summary>
    public async Task<Uri> StartHppAsync()
    {
        await SetAsync("KlarnaCheckoutSettings.IntegrationType", KlarnaIntegrationType.HostedPaymentPage);
        await PostAsync("cart/add?productId=2&quantity=1");
        var response = await PostAsync("checkout/confirm");
        Assert.Equal(Klarna.BaseAddress.Authority, response.RequestMessage.RequestUri.Authority);
        return response.RequestMessage.RequestUri;
    }

    /// <summary>The buyer's action on Klarna's page (pay, cancel): the redirect Klarna answers with, to the store's return or cancel URL.</summary>
    public async Task<Uri> OnHppAsync(Uri hpp, string action)
        => (await PostAsync(hpp.ToString(), new Dictionary<string, string> { ["action"] = action, ["category"] = "pay_later" }, Direct)).Headers.Location;
}
