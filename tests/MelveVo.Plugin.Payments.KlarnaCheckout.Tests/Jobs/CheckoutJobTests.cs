/*
 * Walks the buyer's checkout against the shared JobHost: it lists payment methods, renders the
 * payment-info step for each integration type, saves the widget's authorization token and places
 * orders. Klarna's copy of each order is then checked. Settings that these tests change are set
 * through host.SetAsync and restored in finally blocks, except IntegrationType, which each test
 * that needs it sets at its start. The last test skips HTTP and calls the loaded payment plug-in
 * directly inside a service scope.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using Nop.Core.Domain.Orders;
using Nop.Services.Payments;
using Microsoft.Extensions.DependencyInjection;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Tests.Jobs;

/// <summary>The buyer's checkout: payment method list, payment-info step, the widget's authorization and the order.</summary>
[Collection(nameof(JobHost))]
public class CheckoutJobTests(JobHost host)
{
    /// <summary>
    /// First throws if the list has no entry with the plug-in's system name, so a missing method
    /// fails the test here.
    /// </summary>
    private async Task<JsonElement> MethodAsync()
        => (await host.GetJsonAsync("checkout/paymentmethod")).EnumerateArray().First(method => method.GetProperty("systemName").GetString() == PluginLog.SystemName);

    [Fact]
    public async Task Payment_method_is_hidden_without_credentials_and_adds_its_fee()
    {
        try
        {
            // A fee of 25 must appear as the method's fee of 25m while the method stays visible.
            await host.SetAsync("KlarnaCheckoutSettings.AdditionalFee", 25);
            var shown = (await MethodAsync());
            Assert.False(shown.GetProperty("hidden").GetBoolean());
            Assert.Equal(25m, shown.GetProperty("fee").GetDecimal());

            // A blank API user name must hide the method rather than remove it from the list.
            await host.SetAsync("KlarnaCheckoutSettings.ApiUsername", "");
            Assert.True((await MethodAsync()).GetProperty("hidden").GetBoolean());
        }
        finally
        {
            // Puts back a zero fee and the host's user name for the tests that follow.
            await host.SetAsync("KlarnaCheckoutSettings.AdditionalFee", 0);
            await host.SetAsync("KlarnaCheckoutSettings.ApiUsername", host.Klarna.Username);
        }
    }

    [Fact]
    public async Task Payment_info_shows_Klarna_widget_or_the_redirection_tip()
    {
        await host.SetAsync("KlarnaCheckoutSettings.IntegrationType", KlarnaIntegrationType.Widget);
        // Puts product 1 in the cart so the payment-info step has something to pay for.
        await host.PostAsync("cart/add?productId=1&quantity=1");
        var widget = await host.Browser.GetStringAsync("checkout/paymentinfo");
        Assert.Contains("value=\"pay_later\"", widget);
        // The page must embed a non-empty client token; Field pulls it out with the given regex
        // group.
        Assert.NotEmpty(JobHost.Field(widget, "clientToken = \"([^\"]+)\""));
        // The SDK URL is HTML-encoded in the page, so it is encoded the same way before the
        // comparison.
        Assert.True(widget.Contains($"<script src=\"{HtmlEncoder.Default.Encode(KlarnaDefaults.SdkUrl)}\">"), "the widget loads Klarna's SDK");

        // In hosted-payment-page mode the page shows the redirection text and none of the widget's
        // "klarna-payments" markup.
        await host.SetAsync("KlarnaCheckoutSettings.IntegrationType", KlarnaIntegrationType.HostedPaymentPage);
        var hpp = await host.Browser.GetStringAsync("checkout/paymentinfo");
        Assert.Contains("You will be redirected to Klarna to complete the payment.", hpp);
        Assert.DoesNotContain("klarna-payments", hpp);
    }

    [Fact]
    public async Task SaveAuthorization_stores_the_token_asks_again_for_a_changed_cart_and_refuses_when_inactive()
    {
        await host.SetAsync("KlarnaCheckoutSettings.IntegrationType", KlarnaIntegrationType.Widget);
        await host.PostAsync("cart/add?productId=1&quantity=1");
        var page = await host.Browser.GetStringAsync("checkout/paymentinfo");
        // Authorizes with the client token from the page, standing in for the widget in the
        // browser.
        var token = await host.AuthorizeAsync(JobHost.Field(page, "clientToken = \"([^\"]*)\""));

        // Adding product 2 after authorizing changes the cart. Saving the old token must then be
        // flagged stale and return a fresh clientToken and fingerprint.
        await host.PostAsync("cart/add?productId=2&quantity=1");
        var stale = await host.SaveAuthorizationAsync(page, token);
        Assert.True(stale.GetProperty("stale").GetBoolean());
        Assert.Equal("Your cart has changed. Please confirm the payment with Klarna again.", stale.GetProperty("message").GetString());

        var renewed = await host.AuthorizeAsync(stale.GetProperty("clientToken").GetString());
        // The second save uses a token for the new client token plus the fingerprint from the
        // stale response, and must succeed.
        Assert.True((await host.SaveAuthorizationAsync(page, renewed, stale.GetProperty("fingerprint").GetString())).GetProperty("success").GetBoolean());

        try
        {
            // An empty active payment method list makes the plug-in inactive, so the same save
            // must be refused. The finally block reactivates it.
            await host.SetAsync("PaymentSettings.ActivePaymentMethodSystemNames", "");
            var inactive = await host.SaveAuthorizationAsync(page, renewed, stale.GetProperty("fingerprint").GetString());
            Assert.Equal("Klarna Checkout is not active.", inactive.GetProperty("message").GetString());
        }
        finally
        {
            await host.SetAsync("PaymentSettings.ActivePaymentMethodSystemNames", PluginLog.SystemName);
        }
    }

    /// <summary>
    /// Authorize must give an "Authorized" order and an AUTHORIZED Klarna order, while
    /// AuthorizeAndCapture must give "Paid" and CAPTURED.
    /// </summary>
    [Theory]
    [InlineData(TransactMode.Authorize, "Authorized", "AUTHORIZED")]
    [InlineData(TransactMode.AuthorizeAndCapture, "Paid", "CAPTURED")]
    public async Task Widget_payment_places_an_authorized_or_a_captured_order(TransactMode mode, string paymentStatus, string klarnaStatus)
    {
        try
        {
            await host.SetAsync("KlarnaCheckoutSettings.TransactMode", mode);
            var order = await host.PayByWidgetAsync();

            Assert.Equal(paymentStatus, order.GetProperty("paymentStatus").GetString());
            Assert.Equal(klarnaStatus, (await host.KlarnaOrderAsync(order)).GetProperty("status").GetString());
        }
        finally
        {
            // Returns to Authorize, the mode the other tests expect.
            await host.SetAsync("KlarnaCheckoutSettings.TransactMode", TransactMode.Authorize);
        }
    }

    [Fact]
    public async Task Placed_order_gives_Klarna_its_merchant_references()
    {
        var order = await host.PayByWidgetAsync();

        var klarnaOrder = await host.KlarnaOrderAsync(order);
        // Klarna must hold the custom order number as merchant_reference1 and the order id, as its
        // JSON text, as merchant_reference2.
        Assert.Equal(order.GetProperty("customOrderNumber").GetString(), klarnaOrder.GetProperty("merchant_reference1").GetString());
        Assert.Equal(order.GetProperty("id").ToString(), klarnaOrder.GetProperty("merchant_reference2").GetString());
    }

    [Fact]
    public async Task Recurring_payments_are_refused()
    {
        await host.InScopeAsync(async services =>
        {
            // Loads the plug-in through IPaymentPluginManager, as the store would, rather than by
            // constructing it.
            var method = await services.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(PluginLog.SystemName);
            var initialOrder = new Order();

            Assert.Equal(RecurringPaymentType.NotSupported, method.RecurringPaymentType);
            var next = await method.ProcessRecurringPaymentAsync(new ProcessPaymentRequest { InitialOrder = initialOrder });
            var cancel = await method.CancelRecurringPaymentAsync(new CancelRecurringPaymentRequest { Order = initialOrder });
            // Both recurring calls must fail with the same single error message.
            Assert.Equal(["Klarna Checkout does not support recurring payments."], next.Errors);
            Assert.Equal(next.Errors, cancel.Errors);
        });
    }
}
