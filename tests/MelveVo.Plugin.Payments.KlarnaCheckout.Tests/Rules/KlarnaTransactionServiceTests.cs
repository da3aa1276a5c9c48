/*
 * Tests the transaction service's open-row lookup and its bulk abandoning on a fresh SQLite
 * database. RowAsync builds an open widget row for customer 5 in store 1, and each caller changes
 * a single field. Every row therefore differs from the default in one condition, and the test
 * shows whether that condition alone excludes it. Statuses are read back from the database, so the
 * tests check what the service stored.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Services;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Tests.Rules;

public class KlarnaTransactionServiceTests : IDisposable
{
    private readonly RuleHost _host = new();
    private readonly IKlarnaTransactionService _service;

    public KlarnaTransactionServiceTests() => _service = _host.Get<IKlarnaTransactionService>();

    public void Dispose() => _host.Dispose();

    /// <summary>Inserts an open widget row of customer 5 in store 1 (test mode, Europe) created <paramref name="minutesAgo"/>, changed as given.</summary>
    private async Task<KlarnaTransaction> RowAsync(int minutesAgo, Action<KlarnaTransaction> change = null)
    {
        var row = new KlarnaTransaction
        {
            CustomerId = 5, StoreId = 1, IsTest = true, Region = KlarnaRegion.Europe, Mode = KlarnaIntegrationType.Widget,
            Status = KlarnaTransactionStatus.Created, CreatedOnUtc = DateTime.UtcNow.AddMinutes(-minutesAgo),
            AuthorizationToken = "token", ClientToken = "client"
        };
        change?.Invoke(row);
        await _service.InsertAsync(row);
        return row;
    }

    /// <summary>
    /// Rereads each row by id rather than trusting the in-memory objects, which the service does
    /// not update.
    /// </summary>
    private async Task<KlarnaTransactionStatus[]> StatusesAsync(IEnumerable<KlarnaTransaction> rows)
        => await Task.WhenAll(rows.Select(async row => (await _service.GetByIdAsync(row.Id)).Status));

    [Fact]
    public async Task The_open_widget_row_is_the_newest_unordered_one_of_the_customer_store_mode_and_environment()
    {
        // Created 60 minutes ago, this row loses to the 10-minute-old one, which still counts as
        // open with status TokenReceived.
        await RowAsync(60);
        var newest = await RowAsync(10, r => r.Status = KlarnaTransactionStatus.TokenReceived);
        // Each of these 1-minute-old rows is newer than the expected one, yet differs in one field
        // that must exclude it.
        await RowAsync(1, r => r.CustomerId = 6);
        await RowAsync(1, r => r.StoreId = 2);
        await RowAsync(1, r => r.Mode = KlarnaIntegrationType.HostedPaymentPage);
        await RowAsync(1, r => r.Status = KlarnaTransactionStatus.Authorized);
        await RowAsync(1, r => r.KlarnaOrderId = "k-1");
        await RowAsync(1, r => r.IsTest = false);
        await RowAsync(1, r => r.Region = KlarnaRegion.NorthAmerica);
        // Older than the reuse window by one hour, so customer 7 gets null below.
        await RowAsync(60 * (KlarnaDefaults.SessionReuseHours + 1), r => r.CustomerId = 7);

        Assert.Equal(newest.Id, (await _service.GetOpenWidgetTransactionAsync(5, 1, true, (int)KlarnaRegion.Europe)).Id);
        Assert.Null(await _service.GetOpenWidgetTransactionAsync(7, 1, true, (int)KlarnaRegion.Europe));
    }

    [Fact]
    public async Task Abandoning_open_widget_rows_spares_the_kept_row_ordered_rows_hpp_rows_and_other_customers()
    {
        var kept = await RowAsync(5);
        var other = await RowAsync(10, r => r.Status = KlarnaTransactionStatus.TokenReceived);
        var spared = new[]
        {
            await RowAsync(10, r => r.KlarnaOrderId = "k-1"),
            await RowAsync(10, r => r.Mode = KlarnaIntegrationType.HostedPaymentPage),
            await RowAsync(10, r => r.CustomerId = 6),
            await RowAsync(10, r => r.StoreId = 2)
        };

        // The row with kept.Id is excluded from abandoning, even though it matches the customer
        // and store.
        await _service.AbandonOpenWidgetTransactionsAsync(5, 1, kept.Id);

        var abandoned = await _service.GetByIdAsync(other.Id);
        // Abandoning also clears both tokens of the row.
        Assert.Equal((KlarnaTransactionStatus.Abandoned, null, null), (abandoned.Status, abandoned.AuthorizationToken, abandoned.ClientToken));
        Assert.All(await StatusesAsync(spared.Prepend(kept)), status => Assert.Equal(KlarnaTransactionStatus.Created, status));
    }

    [Fact]
    public async Task Stale_rows_are_widget_tokens_past_the_token_cutoff_and_sessions_past_the_session_cutoff()
    {
        DateTime Ago(int minutes) => DateTime.UtcNow.AddMinutes(-minutes);
        void Token(KlarnaTransaction r, int authorizedMinutesAgo)
        {
            r.Status = KlarnaTransactionStatus.TokenReceived;
            // A negative value leaves AuthorizedOnUtc null.
            r.AuthorizedOnUtc = authorizedMinutesAgo < 0 ? null : Ago(authorizedMinutesAgo);
        }

        // Stale: a token authorized 180 minutes ago, a token with no authorization time, and an
        // HPP session created 180 minutes ago.
        var stale = new[]
        {
            await RowAsync(5, r => Token(r, 180)),
            await RowAsync(5, r => Token(r, -1)),
            await RowAsync(180, r => r.Mode = KlarnaIntegrationType.HostedPaymentPage)
        };
        // Fresh: a token authorized 10 minutes ago, a 30-minute-old row, a row with an order id, a
        // token on an HPP row, and an Authorized row.
        var fresh = new[]
        {
            await RowAsync(5, r => Token(r, 10)),
            await RowAsync(30),
            await RowAsync(180, r => { Token(r, 180); r.KlarnaOrderId = "k-1"; }),
            await RowAsync(5, r => { Token(r, 180); r.Mode = KlarnaIntegrationType.HostedPaymentPage; }),
            await RowAsync(180, r => r.Status = KlarnaTransactionStatus.Authorized)
        };

        // The return value counts the rows abandoned, three here.
        Assert.Equal(3, await _service.AbandonStaleAsync(Ago(60), Ago(120)));

        Assert.All(await StatusesAsync(stale), status => Assert.Equal(KlarnaTransactionStatus.Abandoned, status));
        Assert.DoesNotContain(KlarnaTransactionStatus.Abandoned, await StatusesAsync(fresh));
        Assert.Null((await _service.GetByIdAsync(stale[0].Id)).AuthorizationToken);
    }
}
