/*
 * Drives the hosted-payment-page flow end to end through the shared JobHost. Each test adds a
 * product and confirms checkout, which lands the browser on Klarna's page. It then acts on that
 * page, calls the store's callback URLs or runs an admin operation, and checks the shop order, its
 * Klarna transaction rows and Klarna's own order. OnHppAsync returns the redirect Klarna answers
 * with but does not follow it, so each test decides whether the buyer ever reaches the store.
 * Callbacks reuse the secret carried in that redirect's query.
 */
using System.Text;
using System.Web;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using MelveVo.Plugin.Payments.KlarnaCheckout.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Tests.Jobs;

/// <summary>Klarna's hosted payment page: the buyer's redirect, return and cancel, Klarna's callbacks, order cancel and the sync task.</summary>
[Collection(nameof(JobHost))]
public class HostedPaymentPageJobTests(JobHost host)
{
    /// <summary>Klarna's server-to-server call to one of the order's callback URLs (hppStatusUrl, notificationUrl) with the row's secret.</summary>
    private async Task<HttpResponseMessage> CallbackAsync(int orderId, string url, Uri merchantUrl, string json)
    {
        // The callback address is read from the admin order JSON under the given property name.
        // The secret k is copied from the query of the URL Klarna redirected the buyer to, and
        // appended as one more query parameter.
        var address = (await host.GetJsonAsync($"admin/order/{orderId}")).GetProperty(url).GetString() + "&k=" + HttpUtility.ParseQueryString(merchantUrl.Query)["k"];
        return await host.Browser.PostAsync(address, new StringContent(json, Encoding.UTF8, "application/json"));
    }

    /// <summary>
    /// Builds a minimal status body whose session_id is the last path segment of Klarna's page
    /// address. For a page at .../abc123 it sends session_id "abc123" with status COMPLETED.
    /// </summary>
    private static string StatusJson(Uri hpp) => $"{{\"event_id\":\"1\",\"session\":{{\"session_id\":\"{hpp.Segments.Last()}\",\"status\":\"COMPLETED\"}}}}";

    [Fact]
    public async Task Buyer_is_sent_to_Klarna_and_returns_to_an_authorized_order()
    {
        // Confirming checkout in hosted mode creates the order before payment, so it must still be
        // Pending here.
        var hpp = await host.StartHppAsync();
        var order = await host.LatestOrderAsync();
        Assert.Equal("Pending", order.GetProperty("paymentStatus").GetString());

        // Browser follows redirects, so fetching the return URL ends on the store's completed page
        // for the order.
        var completed = await host.Browser.GetAsync(await host.OnHppAsync(hpp, "pay"));

        Assert.Equal($"/checkout/completed/{order.GetProperty("id")}", completed.RequestMessage.RequestUri.AbsolutePath);
        // The completed page answers JSON, so the final response carries the order's payment
        // status.
        Assert.Equal("Authorized", (await JobHost.JsonAsync(completed)).GetProperty("paymentStatus").GetString());
        Assert.Equal("AUTHORIZED", (await host.KlarnaOrderAsync(await host.LatestOrderAsync())).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Buyer_whose_payment_Klarna_still_checks_is_told_it_is_pending()
    {
        // Set before the page is started, so the authorization made by the next pay action reports
        // a pending fraud check.
        host.Klarna.NextFraudStatus = KlarnaStatus.FraudPending;
        var hpp = await host.StartHppAsync();

        var page = await host.Browser.GetStringAsync(await host.OnHppAsync(hpp, "pay"));

        Assert.Contains("Klarna has not confirmed the payment yet", page);
        Assert.Equal("Pending", (await host.LatestOrderAsync()).GetProperty("paymentStatus").GetString());
    }

    [Fact]
    public async Task Buyer_who_cancels_on_Klarna_sees_so_and_the_order_stays_pending()
    {
        var hpp = await host.StartHppAsync();

        // The cancel action makes Klarna redirect to the store's cancel URL, and that page is read
        // here.
        var page = await host.Browser.GetStringAsync(await host.OnHppAsync(hpp, "cancel"));

        Assert.Contains("The payment was cancelled. You can try again from the order details.", page);
        var order = await host.LatestOrderAsync();
        Assert.Equal("Pending", order.GetProperty("paymentStatus").GetString());
        // Besides the message, the store records a note whose text begins with the aborted reason.
        Assert.Contains(order.GetProperty("notes").EnumerateArray(), note => note.GetString().StartsWith("Klarna Checkout payment was not completed (reason: aborted"));
    }

    [Fact]
    public async Task Status_callback_completes_the_order_of_a_buyer_who_never_returned()
    {
        var hpp = await host.StartHppAsync();
        var order = await host.LatestOrderAsync();
        // The return URL is never visited. Only its k secret is used, so the status callback alone
        // must move the order to Authorized.
        var returnUrl = await host.OnHppAsync(hpp, "pay");

        var response = await CallbackAsync(order.GetProperty("id").GetInt32(), "hppStatusUrl", returnUrl, StatusJson(hpp));

        Assert.True(response.IsSuccessStatusCode);
        Assert.Equal("Authorized", (await host.LatestOrderAsync()).GetProperty("paymentStatus").GetString());
    }

    [Fact]
    public async Task Notification_applies_Klarna_order_state_to_the_shop_order()
    {
        var hpp = await host.StartHppAsync();
        // Unlike the callback test, here the buyer does return, so the order is Authorized before
        // the notification.
        var returnUrl = await host.OnHppAsync(hpp, "pay");
        await host.Browser.GetAsync(returnUrl);
        var order = await host.LatestOrderAsync();
        //the merchant captures in Klarna's portal
        await host.InScopeAsync(async services =>
        {
            // The capture goes straight through the API client with store 0's credentials, so the
            // store itself never learns of it. The amount is the order total in minor units, e.g.
            // 19.99 becomes 1999.
            var manager = services.GetRequiredService<IKlarnaPaymentManager>();
            await services.GetRequiredService<IKlarnaApiClient>().CaptureAsync(manager.GetCredentials(await manager.LoadSettingsAsync(0)),
                order.GetProperty("authorizationTransactionId").GetString(), new() { CapturedAmount = (long)(order.GetProperty("orderTotal").GetDecimal() * 100) }, "portal");
        });

        // The event body says nothing about capture, so reaching Paid means the store took the
        // state from Klarna's order rather than from the body.
        var response = await CallbackAsync(order.GetProperty("id").GetInt32(), "notificationUrl", returnUrl, "{\"event_type\":\"FRAUD_RISK_ACCEPTED\"}");

        Assert.True(response.IsSuccessStatusCode);
        Assert.Equal("Paid", (await host.LatestOrderAsync()).GetProperty("paymentStatus").GetString());
    }

    [Fact]
    public async Task Cancelling_the_order_closes_its_open_Klarna_page()
    {
        var hpp = await host.StartHppAsync();
        var order = await host.LatestOrderAsync();

        await host.OperateAsync(order, "cancel");

        // The order's single transaction row is expected to be marked Abandoned after the admin
        // cancel.
        Assert.Equal(KlarnaTransactionStatus.Abandoned, Assert.Single(await host.RowsAsync(order)).Status);
        // Loading Klarna's page again must no longer offer the pay button, so the session was
        // closed on Klarna's side too.
        Assert.DoesNotContain("value=\"pay\"", await (await host.Browser.GetAsync(hpp)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Sync_task_completes_a_payment_left_open_on_Klarna_page()
    {
        var hpp = await host.StartHppAsync();
        var order = await host.LatestOrderAsync();
        // Pay is pressed on Klarna's page, but the redirect back to the store is not followed.
        await host.OnHppAsync(hpp, "pay");
        //the buyer paid and closed the browser a while ago; no callback reached the store
        await host.InScopeAsync(async services =>
        {
            var transactions = services.GetRequiredService<IKlarnaTransactionService>();
            var row = (await transactions.GetByOrderGuidAsync(order.GetProperty("orderGuid").GetGuid())).Single();
            // The row's creation time is moved five minutes back so the open payment looks left
            // for a while, as the comment above describes.
            row.CreatedOnUtc = DateTime.UtcNow.AddMinutes(-5);
            await transactions.UpdateAsync(row);
        });
        // Single throws unless exactly one scheduled task has the plug-in's task type.
        var task = (await host.GetJsonAsync("admin/scheduletask")).EnumerateArray().Single(t => t.GetProperty("type").GetString() == KlarnaDefaults.TaskType);

        // Runs the sync task at once through the admin route, instead of waiting for its schedule.
        await host.PostAsync($"admin/scheduletask/{task.GetProperty("id")}/run");

        Assert.Equal("Authorized", (await host.LatestOrderAsync()).GetProperty("paymentStatus").GetString());
    }
}
