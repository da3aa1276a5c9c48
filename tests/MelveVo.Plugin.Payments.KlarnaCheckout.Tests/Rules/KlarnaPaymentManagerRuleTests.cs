/*
 * Tests the payment manager's capture, refund and hosted-payment-page lookup against the plug-in's
 * composed services on a temporary SQLite file. Klarna's HTTP API is replaced by a handler: a GET
 * returns whatever JSON `_klarnaOrder` holds, and any other request first runs `_afterPost` and
 * then answers 201 with a Capture-Id header. Each test inserts an authorized transaction row for
 * the one fixed order and sets the Klarna order JSON. It then calls the manager and checks the
 * result, the POST bodies the fake recorded and the stored row.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Data;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using MelveVo.Plugin.Payments.KlarnaCheckout.Services;
using Microsoft.Data.Sqlite;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Tests.Rules;

public class KlarnaPaymentManagerRuleTests : IDisposable
{
    private readonly RuleHost _host;
    private readonly IKlarnaTransactionService _transactions;
    private readonly IKlarnaPaymentManager _manager;
    /// <summary>
    /// The rows' AmountMinor of 10000 matches this 100.00 total in minor units, and the
    /// authorization id "k-1" matches the rows' KlarnaOrderId.
    /// </summary>
    private readonly Order _order = new() { OrderGuid = Guid.NewGuid(), AuthorizationTransactionId = "k-1", CustomOrderNumber = "1001", OrderTotal = 100m };
    /// <summary>
    /// JSON served for every GET of the Klarna order; each test sets it before calling the manager.
    /// </summary>
    private string _klarnaOrder;
    /// <summary>
    /// Runs inside the handler before the POST response is returned, so anything the manager does
    /// after Klarna answers sees its effects; null unless a test sets it.
    /// </summary>
    private Action _afterPost;

    public KlarnaPaymentManagerRuleTests()
    {
        _host = new RuleHost(request =>
        {
            if (request.Method == HttpMethod.Get)
                return FakeKlarnaHttp.Answer(200, _klarnaOrder);
            _afterPost?.Invoke();
            // Every capture that reaches Klarna yields "cap-2", which sets it apart from "cap-1",
            // the id already listed in the order's captures.
            return new HttpResponseMessage(System.Net.HttpStatusCode.Created) { Headers = { { "Capture-Id", "cap-2" } } };
        });
        // The constructor cannot await, so the save is blocked on; the credentials and sandbox
        // region are stored before any test runs.
        _host.Get<ISettingService>().SaveSettingAsync(new KlarnaCheckoutSettings
        {
            ApiUsername = "merchant", ApiPassword = "secret", UseSandbox = true, Region = KlarnaRegion.Europe
        }).Wait();
        _transactions = _host.Get<IKlarnaTransactionService>();
        _manager = _host.Get<IKlarnaPaymentManager>();
    }

    public void Dispose() => _host.Dispose();

    private async Task<KlarnaTransaction> RowAsync(KlarnaIntegrationType mode = KlarnaIntegrationType.Widget, string hppSessionId = null, string secret = null)
    {
        var row = new KlarnaTransaction
        {
            OrderGuid = _order.OrderGuid, KlarnaOrderId = "k-1", IsTest = true, Region = KlarnaRegion.Europe, Mode = mode,
            Status = KlarnaTransactionStatus.Authorized, AmountMinor = 10000, HppSessionId = hppSessionId, CallbackSecret = secret
        };
        await _transactions.InsertAsync(row);
        return row;
    }

    /// <summary>
    /// Bodies of the recorded POST requests in the order sent; an empty array means nothing was
    /// sent to Klarna.
    /// </summary>
    private string[] Posts() => _host.Http.Requests.Where(r => r.Method == HttpMethod.Post).Select(r => r.Body).ToArray();

    [Theory]
    [InlineData("CAPTURED", null, 0, 10000, "cap-1")]       // already captured at Klarna: nothing is sent
    [InlineData("PART_CAPTURED", null, 0, 4000, "cap-1")]   // nothing left to capture, something captured
    [InlineData("AUTHORIZED", null, 0, 0, null)]            // nothing left and nothing captured
    [InlineData("AUTHORIZED", "PENDING", 10000, 0, null)]   // the fraud check is not through
    [InlineData("AUTHORIZED", "ACCEPTED", 10000, 0, "cap-2")] // the remaining authorization is captured
    public async Task Capture_sends_only_the_remaining_authorization_and_treats_a_captured_order_as_done(
        string status, string fraud, long remaining, long captured, string captureId)
    {
        var row = await RowAsync();
        // The captures array holds "cap-1" only when captured is above 0, so in the CAPTURED and
        // PART_CAPTURED cases the expected id can only come from the order itself.
        _klarnaOrder = $"{{\"order_id\":\"k-1\",\"status\":\"{status}\",\"fraud_status\":\"{fraud}\",\"remaining_authorized_amount\":{remaining}," +
            $"\"captured_amount\":{captured},\"captures\":[{(captured > 0 ? "{\"capture_id\":\"cap-1\"}" : "")}]}}";

        var result = await _manager.CaptureAsync(new CapturePaymentRequest { Order = _order });

        Assert.Equal(captureId != null, result.Success);
        Assert.Equal(captureId, result.CaptureTransactionId);
        // Only the "cap-2" case expects a POST, and its CapturedAmount must equal the remaining
        // authorization, e.g. 10000.
        Assert.Equal(captureId == "cap-2" ? new[] { remaining } : [], Posts().Select(body => KlarnaJson.Deserialize<KlarnaCaptureRequest>(body).CapturedAmount));
        // The row turns Captured whenever the result succeeds and stays Authorized otherwise.
        Assert.Equal(captureId != null ? KlarnaTransactionStatus.Captured : KlarnaTransactionStatus.Authorized, (await _transactions.GetByIdAsync(row.Id)).Status);
    }

    [Theory]
    [InlineData(10000, false, 100, 0)]       // nothing captured is left to refund
    [InlineData(6000, true, 50, 0)]          // more than the 40.00 left
    [InlineData(0, true, 30, 3000)]          // a partial refund in proportion to the Klarna amount
    [InlineData(6000, true, 39.99, 4000)]    // within the tolerance of what is left: all of it
    [InlineData(2500, false, 100, 7500)]     // a full refund sends what is left
    public async Task Refund_stays_within_the_captured_amount_less_what_was_refunded(long refunded, bool partial, double amount, long sent)
    {
        await RowAsync();
        // Of 10000 captured, 10000 minus refunded is left. With 6000 refunded, 4000 is left: 50.00
        // (5000) is too much and nothing is sent, while 39.99 (3999) is close enough that all 4000
        // is sent. A full refund after 2500 sends 7500 whatever the amount.
        _klarnaOrder = $"{{\"order_id\":\"k-1\",\"status\":\"CAPTURED\",\"order_amount\":10000,\"captured_amount\":10000,\"refunded_amount\":{refunded}}}";

        // Attribute arguments cannot be decimal, so the amount arrives as a double and is
        // converted here.
        var result = await _manager.RefundAsync(new RefundPaymentRequest { Order = _order, AmountToRefund = (decimal)amount, IsPartialRefund = partial });

        Assert.Equal(sent > 0, result.Success);
        Assert.Equal(sent > 0 ? new[] { sent } : [], Posts().Select(body => KlarnaJson.Deserialize<KlarnaRefundRequest>(body).RefundedAmount));
    }

    [Fact]
    public async Task A_refund_made_at_Klarna_is_reported_done_when_the_shop_fails_to_record_it()
    {
        await RowAsync();
        _klarnaOrder = "{\"order_id\":\"k-1\",\"status\":\"CAPTURED\",\"order_amount\":10000,\"captured_amount\":10000}";
        // The drop happens after Klarna has accepted the refund, so the manager's later write to
        // the transaction table fails.
        _afterPost = () =>
        {
            // the shop's database fails once Klarna has refunded
            using var connection = new SqliteConnection(_host.ConnectionString);
            connection.Open();
            // The table name comes from the same type-to-name map, so the drop hits the table the
            // migration created.
            new SqliteCommand("DROP TABLE " + new NameCompatibility().TableNames[typeof(KlarnaTransaction)], connection).ExecuteNonQuery();
        };

        var result = await _manager.RefundAsync(new RefundPaymentRequest { Order = _order, AmountToRefund = 100m });

        Assert.True(result.Success);
        Assert.Equal(PaymentStatus.Refunded, result.NewPaymentStatus);
    }

    [Fact]
    public async Task An_hpp_row_is_found_only_with_its_secret_for_its_order()
    {
        var hpp = await RowAsync(KlarnaIntegrationType.HostedPaymentPage, "hpp-1", "s-1");
        await RowAsync(KlarnaIntegrationType.Widget, null, "s-2");

        // The HPP row is found with its secret whether or not the session id is given. A wrong or
        // empty secret, another order's guid, or a widget row's own secret all give null.
        Assert.Equal(hpp.Id, (await _manager.FindHppRowAsync(_order.OrderGuid, "hpp-1", "s-1")).Id);
        Assert.Equal(hpp.Id, (await _manager.FindHppRowAsync(_order.OrderGuid, null, "s-1")).Id);
        Assert.Null(await _manager.FindHppRowAsync(_order.OrderGuid, "hpp-1", "wrong"));
        Assert.Null(await _manager.FindHppRowAsync(_order.OrderGuid, "hpp-1", ""));
        Assert.Null(await _manager.FindHppRowAsync(Guid.NewGuid(), "hpp-1", "s-1"));
        Assert.Null(await _manager.FindHppRowAsync(_order.OrderGuid, null, "s-2"));
    }
}
