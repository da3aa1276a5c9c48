/*
 * Drives the plug-in's admin side through the shared JobHost fixture: it calls the host's install
 * and uninstall endpoints, loads the settings page, posts the settings form with different submit
 * buttons, and downloads the debug log. Every test in the collection shares one host, with its
 * settings, database and cart. So each test that changes a setting puts it back in a finally
 * block. Saved values are checked by loading KlarnaCheckoutSettings afresh from ISettingService
 * rather than by trusting the page's response.
 */
using System.Text.Json;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Tests.Jobs;

/// <summary>The admin's side: install and uninstall, the plug-in's settings page, its connection test and debug log.</summary>
[Collection(nameof(JobHost))]
public class AdminJobTests(JobHost host)
{
    private const string Configure = "Admin/KlarnaCheckoutSettings/Configure";

    /// <summary>The settings form as the page posts it, with the stand-in's user name and a blank (kept) password.</summary>
    private Dictionary<string, string> Form(string button, string password = "") => new()
    {
        [button] = "", ["UseSandbox"] = "true", ["RegionId"] = ((int)KlarnaRegion.Europe).ToString(), ["ApiUsername"] = host.Klarna.Username,
        ["ApiPassword"] = password, ["SelectedPurchaseCountries"] = "SE", ["IntegrationTypeId"] = "0", ["TransactModeId"] = "0",
        ["SkipPaymentInfo"] = "true", ["PrefillCustomerData"] = "true", ["SendOrderLines"] = "true", ["AdditionalFee"] = "0"
    };

    /// <summary>
    /// Resolves the setting service in a new host call each time, so the result reflects whatever
    /// the last post saved.
    /// </summary>
    private Task<KlarnaCheckoutSettings> SettingsAsync() => host.GetAsync(services => services.GetRequiredService<ISettingService>().LoadSettingAsync<KlarnaCheckoutSettings>());

    [Fact]
    public async Task Uninstall_removes_and_install_restores_settings_resources_task_and_table()
    {
        // Five independent signs that the plug-in is installed: a stored IntegrationType setting,
        // its description resource with the installed text, its schedule task in the admin list,
        // an active checkout payment method and the transaction table in the SQLite file.
        async Task<bool[]> InstalledPartsAsync() =>
        [
            await host.GetAsync(services => services.GetRequiredService<ISettingService>().SettingExistsAsync(new KlarnaCheckoutSettings(), settings => settings.IntegrationType)),
            await host.GetAsync(services => services.GetRequiredService<ILocalizationService>().GetResourceAsync("MelveVo.Klarna.PaymentMethodDescription")) == "Pay with Klarna",
            (await host.GetJsonAsync("admin/scheduletask")).EnumerateArray().Any(task => task.GetProperty("type").GetString() == KlarnaDefaults.TaskType),
            (await host.GetJsonAsync("checkout/paymentmethod")).EnumerateArray().Any(method => method.GetProperty("active").GetBoolean()),
            TableExists()
        ];

        // Uninstall runs inside try so that reinstalling in finally still happens if any uninstall
        // assertion fails; otherwise every later test in the collection would run without the
        // plug-in.
        try
        {
            await host.PostAsync("admin/plugin/uninstall");
            Assert.All(await InstalledPartsAsync(), Assert.False);
        }
        finally
        {
            await host.PostAsync("admin/plugin/install");
        }
        // After reinstalling, every part must be back, and IntegrationType must be Widget again,
        // the value install writes.
        Assert.All(await InstalledPartsAsync(), Assert.True);
        Assert.Equal(KlarnaIntegrationType.Widget, (await SettingsAsync()).IntegrationType);
    }

    private bool TableExists()
    {
        using var connection = new SqliteConnection($"Data Source={host.Database}");
        connection.Open();
        using var command = new SqliteCommand("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = $name", connection);
        // The table name comes from the plug-in's NameCompatibility map for KlarnaTransaction, so
        // a change to that mapping is followed here too.
        command.Parameters.AddWithValue("$name", new Data.NameCompatibility().TableNames[typeof(KlarnaTransaction)]);
        // SQLite's count(*) comes back from ExecuteScalar as a 64-bit integer, hence the cast to
        // long.
        return (long)command.ExecuteScalar() == 1;
    }

    [Fact]
    public async Task Settings_page_shows_the_settings_and_the_sandbox_notice()
    {
        var page = await host.Browser.GetStringAsync(Configure);

        // The user name field must be pre-filled with the host's Klarna user name, which proves
        // the page reads the stored settings.
        Assert.Contains($"id=\"ApiUsername\" name=\"ApiUsername\" value=\"{host.Klarna.Username}\"", page);
        Assert.Contains("Klarna Checkout runs in sandbox mode: no real payments are taken.", page);
    }

    [Fact]
    public async Task Settings_page_saves_the_form_and_keeps_a_blank_password()
    {
        try
        {
            // The posted form leaves ApiPassword blank and adds a RedirectionTip. The expected
            // result is that the tip is stored while the password stays the one already saved.
            var page = await (await host.PostAsync(Configure, new Dictionary<string, string>(Form("save")) { ["RedirectionTip"] = "Pay at Klarna" })).Content.ReadAsStringAsync();

            Assert.Contains("The settings have been saved.", page);
            var settings = await SettingsAsync();
            // SelectedPurchaseCountries "SE" from the form is expected to come back as the
            // PurchaseCountries string "SE".
            Assert.Equal(("SE", "Pay at Klarna", host.Klarna.Password), (settings.PurchaseCountries, settings.RedirectionTip, settings.ApiPassword));
        }
        finally
        {
            // Clears the tip again so that other tests see the page without it.
            await host.SetAsync("KlarnaCheckoutSettings.RedirectionTip", "");
        }
    }

    /// <summary>
    /// Posts the settings form with the "test" button and returns the JSON "messages" array, one
    /// element per result the endpoint reports.
    /// </summary>
    private async Task<JsonElement[]> TestConnectionAsync(string password)
        => (await JobHost.JsonAsync(await host.PostAsync("Admin/KlarnaCheckoutSettings/TestConnection", Form("test", password)))).GetProperty("messages").EnumerateArray().ToArray();

    [Fact]
    public async Task Test_connection_accepts_the_saved_credentials_with_a_session_per_market_and_rejects_wrong_ones()
    {
        // A blank password means the endpoint must use the saved one. Per the test's name, it
        // yields two successful messages, one per market.
        var accepted = await TestConnectionAsync("");
        Assert.All(accepted, message => Assert.True(message.GetProperty("success").GetBoolean()));
        Assert.Equal(2, accepted.Length);

        // A wrong password must give exactly one failed message.
        Assert.False(Assert.Single(await TestConnectionAsync("wrong")).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task Debug_log_is_downloaded_and_cleared()
    {
        try
        {
            await host.SetAsync("KlarnaCheckoutSettings.showDebugInfo", true);
            // With debug info on, the connection test writes entries tagged "[TestConnection]"
            // that the log download must contain.
            await TestConnectionAsync("");

            var log = await host.Browser.GetAsync("Admin/KlarnaCheckoutSettings/GetLogFile");
            Assert.Equal("text/plain", log.Content.Headers.ContentType.MediaType);
            Assert.Contains("[TestConnection]", await log.Content.ReadAsStringAsync());

            // Posting with the "clearlog" button empties the log and shows a confirmation.
            var cleared = await host.PostAsync(Configure, Form("clearlog"));
            Assert.Contains("The log has been cleared.", await cleared.Content.ReadAsStringAsync());
            // With the log now empty, the non-redirect-following client expects GetLogFile to
            // redirect to the settings page rather than return a file.
            Assert.EndsWith(Configure, (await host.Direct.GetAsync("Admin/KlarnaCheckoutSettings/GetLogFile")).Headers.Location.ToString());
        }
        finally
        {
            // Switches debug info off again so later tests do not write to the log.
            await host.SetAsync("KlarnaCheckoutSettings.showDebugInfo", false);
        }
    }
}
