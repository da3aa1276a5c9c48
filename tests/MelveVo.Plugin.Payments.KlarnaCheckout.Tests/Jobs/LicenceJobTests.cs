/*
 * Checks how the licence and trial state shows to the admin and the buyer on the shared host,
 * where the licence server refuses every request. The trial start setting is read and written
 * directly through ISettingService. A test that moves it restores the earlier value in a finally
 * block, so later tests on the same host see the original trial.
 */
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Tests.Jobs;

/// <summary>The licence and trial check as the admin and the buyer meet it; the licence server stand-in refuses everything.</summary>
[Collection(nameof(JobHost))]
public class LicenceJobTests(JobHost host)
{
    /// <summary>
    /// The setting is nullable, so a missing key reads as null and is restored as null.
    /// </summary>
    private Task<DateTime?> TrialStartAsync() => host.GetAsync(services => services.GetRequiredService<ISettingService>().GetSettingByKeyAsync<DateTime?>(KlarnaDefaults.TrialStartSettingKey));

    private Task SetTrialStartAsync(DateTime? start) => host.InScopeAsync(services => services.GetRequiredService<ISettingService>().SetSettingAsync(KlarnaDefaults.TrialStartSettingKey, start));

    [Fact]
    public async Task Extending_the_trial_shows_the_licence_server_refusal()
    {
        // The start is recorded first, to show that the refused extension leaves it unchanged.
        var start = await TrialStartAsync();

        var page = await host.Browser.GetStringAsync("Admin/KlarnaCheckoutSettings/ExtendTrial");

        // The apostrophes in the message are HTML-encoded by the page, hence the &#x27; entities.
        Assert.Contains("<p class=\"alert alert-error\">The licence server refuses &#x27;trial&#x27;", page);
        Assert.DoesNotContain("The trial period has been extended.", page);
        Assert.Equal(start, await TrialStartAsync());
    }

    [Fact]
    public async Task Payment_info_shows_only_the_licence_message_once_the_trial_is_over()
    {
        var start = await TrialStartAsync();
        try
        {
            // Moves the start one day past the trial length. With a 30-day period, for example, it
            // becomes 31 days ago.
            await SetTrialStartAsync(DateTime.UtcNow.AddDays(-KlarnaDefaults.TrialPeriodDays - 1));
            await host.SetAsync("KlarnaCheckoutSettings.IntegrationType", Domain.KlarnaIntegrationType.Widget);
            await host.PostAsync("cart/add?productId=1&quantity=1");

            var page = await host.Browser.GetStringAsync("checkout/paymentinfo");

            Assert.Contains("The trial period of Klarna Checkout has ended. Klarna payments are off until a serial number is registered.", page);
            // The absence of the widget's marker shows that the payment form is not rendered at
            // all.
            Assert.DoesNotContain("klarna-payments", page);
        }
        finally
        {
            await SetTrialStartAsync(start);
        }
    }

    [Fact]
    public async Task System_warnings_carry_the_licence_message()
    {
        var warnings = await host.GetJsonAsync("admin/systemwarnings");

        // Exactly one system warning may begin with the plug-in's system name followed by a space.
        var warning = Assert.Single(warnings.EnumerateArray(), w => w.GetProperty("text").GetString().StartsWith(PluginLog.SystemName + " "));
        Assert.Equal("CopyrightRemovalKey", warning.GetProperty("level").GetString());
        Assert.StartsWith(PluginLog.SystemName + " Klarna Checkout runs on its trial period until ", warning.GetProperty("text").GetString());
    }
}
