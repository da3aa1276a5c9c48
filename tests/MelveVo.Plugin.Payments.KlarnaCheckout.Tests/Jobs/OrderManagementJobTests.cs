/*
 * Pays an order through the embedded widget, then runs an admin operation on it through the shared
 * host. It checks the shop order's payment status and Klarna's order, fetched from the order
 * management API. The local OperateAsync requires an empty errors list and returns only the
 * updated order. The capture-when-shipped test switches the setting back off in finally, because
 * the host and its settings are shared across tests.
 */
using System.Text.Json;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Tests.Jobs;

/// <summary>The admin's payment operations on a widget order, and capture on shipment: the shop order and Klarna's order.</summary>
[Collection(nameof(JobHost))]
public class OrderManagementJobTests(JobHost host)
{
    private async Task<JsonElement> OperateAsync(JsonElement order, string operation)
    {
        var answer = await host.OperateAsync(order, operation);
        Assert.Empty(answer.GetProperty("errors").EnumerateArray());
        return answer.GetProperty("order");
    }

    /// <summary>
    /// Converts the order total to minor units by multiplying by 100 and casting, which drops any
    /// fraction left over. For example, 25.50 becomes 2550.
    /// </summary>
    private static long Minor(JsonElement order) => (long)(order.GetProperty("orderTotal").GetDecimal() * 100);

    [Fact]
    public async Task Capture_takes_the_authorized_amount()
    {
        var order = await host.PayByWidgetAsync();

        var captured = await OperateAsync(order, "capture");

        Assert.Equal("Paid", captured.GetProperty("paymentStatus").GetString());
        var klarnaOrder = await host.KlarnaOrderAsync(order);
        Assert.Equal("CAPTURED", klarnaOrder.GetProperty("status").GetString());
        Assert.Equal(Minor(order), klarnaOrder.GetProperty("captured_amount").GetInt64());
        // The capture id Klarna assigned must be the one stored as the order's capture transaction
        // id.
        Assert.Equal(klarnaOrder.GetProperty("captures")[0].GetProperty("capture_id").GetString(), captured.GetProperty("captureTransactionId").GetString());
    }

    [Theory]
    [InlineData("refund", "Refunded", null)]
    [InlineData("partialrefund?amount=100", "PartiallyRefunded", 100)]
    public async Task Refund_returns_the_whole_or_the_given_captured_amount(string operation, string paymentStatus, int? amount)
    {
        var order = await host.PayByWidgetAsync();
        // A capture comes first because refunds apply to captured money.
        await OperateAsync(order, "capture");

        var refunded = await OperateAsync(order, operation);

        Assert.Equal(paymentStatus, refunded.GetProperty("paymentStatus").GetString());
        // With no amount, amount * 100 is null and the full total is expected. With 100 the
        // expected refund is 10000 minor units.
        Assert.Equal(amount * 100 ?? Minor(order), (await host.KlarnaOrderAsync(order)).GetProperty("refunded_amount").GetInt64());
    }

    [Fact]
    public async Task Void_cancels_the_Klarna_order()
    {
        var order = await host.PayByWidgetAsync();

        var voided = await OperateAsync(order, "void");

        Assert.Equal("Voided", voided.GetProperty("paymentStatus").GetString());
        // Voiding an authorized but uncaptured order must cancel it on Klarna's side.
        Assert.Equal("CANCELLED", (await host.KlarnaOrderAsync(order)).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Shipping_captures_when_capture_when_shipped_is_on()
    {
        try
        {
            // The setting is turned on before paying, so it is in force when the order is shipped.
            await host.SetAsync("KlarnaCheckoutSettings.CaptureWhenShipped", true);
            var order = await host.PayByWidgetAsync();

            // Only ship is called here. The capture has to come from the shipment.
            var shipped = await OperateAsync(order, "ship");

            Assert.Equal("Paid", shipped.GetProperty("paymentStatus").GetString());
            Assert.Equal("CAPTURED", (await host.KlarnaOrderAsync(order)).GetProperty("status").GetString());
        }
        finally
        {
            await host.SetAsync("KlarnaCheckoutSettings.CaptureWhenShipped", false);
        }
    }
}
