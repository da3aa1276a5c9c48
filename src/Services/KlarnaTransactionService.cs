/*
 * Reads and writes Klarna checkout transaction rows through a single repository and also runs the
 * status changes that background work relies on. Inserts and updates stamp UTC times and cut every
 * string field to a fixed length before saving, changing the caller's own object. Lookups by id,
 * Klarna order id, hosted session id, order GUID or order id return null or an empty list for
 * blank or non-positive keys without querying. The batch queries pick rows by status, integration
 * mode and time cutoffs, and each caps its result size. Two abandon methods move open sessions to
 * Abandoned and clear their tokens.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

/// <summary>
/// Repository-backed access to Klarna transaction records.
/// </summary>
public class KlarnaTransactionService(IRepository<KlarnaTransaction> transactionRepository) : IKlarnaTransactionService
{
    private readonly IRepository<KlarnaTransaction> _transactionRepository = transactionRepository;

    /// <summary>
    /// Returns null unchanged and cuts longer strings to their first maxLength characters. For
    /// example, "ABCDE" with 3 gives "ABC".
    /// </summary>
    private static string Clamp(string value, int maxLength)
    {
        if (value == null || value.Length <= maxLength)
            return value;

        return value[..maxLength];
    }

    /// <summary>
    /// Changes the given entity in place, so after an insert or update the caller's object holds
    /// the cut values. Only the fields listed here are limited.
    /// </summary>
    private static void Sanitize(KlarnaTransaction transaction)
    {
        transaction.OrderNumber = Clamp(transaction.OrderNumber, 100);
        transaction.SessionId = Clamp(transaction.SessionId, 255);
        transaction.HppSessionId = Clamp(transaction.HppSessionId, 255);
        transaction.RedirectUrl = Clamp(transaction.RedirectUrl, 2000);
        // These three fields turn null into an empty string before cutting, so they are never
        // saved as null. The other fields can stay null.
        transaction.CallbackSecret = Clamp(transaction.CallbackSecret ?? string.Empty, 64);
        transaction.AuthorizationToken = Clamp(transaction.AuthorizationToken, 255);
        transaction.KlarnaOrderId = Clamp(transaction.KlarnaOrderId, 255);
        transaction.KlarnaReference = Clamp(transaction.KlarnaReference, 50);
        transaction.FraudStatus = Clamp(transaction.FraudStatus, 20);
        transaction.KlarnaStatus = Clamp(transaction.KlarnaStatus, 20);
        transaction.PaymentMethodType = Clamp(transaction.PaymentMethodType, 60);
        transaction.PurchaseCountry = Clamp(transaction.PurchaseCountry ?? string.Empty, 2);
        transaction.CurrencyCode = Clamp(transaction.CurrencyCode ?? string.Empty, 3);
        transaction.Locale = Clamp(transaction.Locale, 10);
        transaction.CartFingerprint = Clamp(transaction.CartFingerprint, 64);
        transaction.CaptureId = Clamp(transaction.CaptureId, 255);
        transaction.Note = Clamp(transaction.Note, 1000);
    }

    /// <summary>
    /// Throws on null. The update time is always set to now.
    /// </summary>
    public virtual async Task InsertAsync(KlarnaTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        var now = DateTime.UtcNow;
        // A creation time the caller already set is kept. Only the default value is replaced, and
        // in that case it gets the same instant as UpdatedOnUtc.
        if (transaction.CreatedOnUtc == default)
            transaction.CreatedOnUtc = now;

        transaction.UpdatedOnUtc = now;

        // Sanitizing runs after the timestamps are set and before the insert, so the stored row
        // always has its fields within the length limits.
        Sanitize(transaction);
        await _transactionRepository.InsertAsync(transaction, false);
    }

    /// <summary>
    /// Unlike insert, CreatedOnUtc is left as it is, and only the update time is refreshed before
    /// sanitizing and saving.
    /// </summary>
    public virtual async Task UpdateAsync(KlarnaTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        transaction.UpdatedOnUtc = DateTime.UtcNow;
        Sanitize(transaction);
        await _transactionRepository.UpdateAsync(transaction, false);
    }

    /// <summary>
    /// Ids of zero or less get a finished null task and skip the query.
    /// </summary>
    public virtual Task<KlarnaTransaction> GetByIdAsync(int id)
    {
        return id <= 0
            ? Task.FromResult<KlarnaTransaction>(null)
            : _transactionRepository.Table.FirstOrDefaultAsync(transaction => transaction.Id == id);
    }

    /// <summary>
    /// The argument is trimmed but stored values are compared exactly. If several rows share the
    /// id, the one with the highest Id is returned.
    /// </summary>
    public virtual Task<KlarnaTransaction> GetByKlarnaOrderIdAsync(string klarnaOrderId)
    {
        if (string.IsNullOrWhiteSpace(klarnaOrderId))
            return Task.FromResult<KlarnaTransaction>(null);

        klarnaOrderId = klarnaOrderId.Trim();
        return _transactionRepository.Table
            .Where(transaction => transaction.KlarnaOrderId == klarnaOrderId)
            .OrderByDescending(transaction => transaction.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Works like the Klarna order id lookup: blank input gives null, and the newest row by Id wins
    /// when there are duplicates.
    /// </summary>
    public virtual Task<KlarnaTransaction> GetByHppSessionIdAsync(string hppSessionId)
    {
        if (string.IsNullOrWhiteSpace(hppSessionId))
            return Task.FromResult<KlarnaTransaction>(null);

        hppSessionId = hppSessionId.Trim();
        return _transactionRepository.Table
            .Where(transaction => transaction.HppSessionId == hppSessionId)
            .OrderByDescending(transaction => transaction.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Guid.Empty gives a new empty list. Otherwise rows are listed newest first, with Id breaking
    /// ties between equal creation times.
    /// </summary>
    public virtual async Task<IList<KlarnaTransaction>> GetByOrderGuidAsync(Guid orderGuid)
    {
        if (orderGuid == Guid.Empty)
            return new List<KlarnaTransaction>();

        var list = await _transactionRepository.Table
            .Where(transaction => transaction.OrderGuid == orderGuid)
            .OrderByDescending(transaction => transaction.CreatedOnUtc)
            .ThenByDescending(transaction => transaction.Id)
            .ToListAsync();

        return list;
    }

    /// <summary>
    /// Order ids of zero or less give an empty list without a query.
    /// </summary>
    public virtual async Task<IList<KlarnaTransaction>> GetByOrderIdAsync(int orderId)
    {
        if (orderId <= 0)
            return new List<KlarnaTransaction>();

        var list = await _transactionRepository.Table
            .Where(transaction => transaction.OrderId == orderId)
            .OrderByDescending(transaction => transaction.CreatedOnUtc)
            .ThenByDescending(transaction => transaction.Id)
            .ToListAsync();

        return list;
    }

    /// <summary>
    /// Returns the newest widget session that can be reused: still Created or TokenReceived, with
    /// no Klarna order, and matching the customer, store, test flag and region.
    /// </summary>
    public virtual Task<KlarnaTransaction> GetOpenWidgetTransactionAsync(int customerId, int storeId, bool isTest, int regionId)
    {
        if (customerId <= 0)
            return Task.FromResult<KlarnaTransaction>(null);

        var statusCreated = (int)KlarnaTransactionStatus.Created;
        var statusTokenReceived = (int)KlarnaTransactionStatus.TokenReceived;
        // Rows created more than SessionReuseHours before now are left out, so an old session is
        // never reused.
        var since = DateTime.UtcNow.AddHours(-KlarnaDefaults.SessionReuseHours);

        // A reusable widget session has no Klarna order yet and has not timed out.
        return _transactionRepository.Table
            .Where(transaction =>
                transaction.CustomerId == customerId &&
                transaction.StoreId == storeId &&
                transaction.ModeId == (int)KlarnaIntegrationType.Widget &&
                (transaction.StatusId == statusCreated || transaction.StatusId == statusTokenReceived) &&
                (transaction.KlarnaOrderId == null || transaction.KlarnaOrderId == "") &&
                transaction.IsTest == isTest &&
                transaction.RegionId == regionId &&
                transaction.CreatedOnUtc >= since)
            .OrderByDescending(transaction => transaction.CreatedOnUtc)
            .ThenByDescending(transaction => transaction.Id)
            .FirstOrDefaultAsync();
    }
    /// <summary>
    /// Unlike the reuse lookup, this matches no test flag, region or age. All of the customer's
    /// open widget rows in the store are closed except exceptId.
    /// </summary>
    public virtual async Task AbandonOpenWidgetTransactionsAsync(int customerId, int storeId, int exceptId)
    {
        if (customerId <= 0)
            return;

        var statusCreated = (int)KlarnaTransactionStatus.Created;
        var statusTokenReceived = (int)KlarnaTransactionStatus.TokenReceived;

        // Close the customer's other open widget sessions that never got a Klarna order.
        var abandoned = await _transactionRepository.Table
            .Where(transaction =>
                transaction.CustomerId == customerId &&
                transaction.StoreId == storeId &&
                transaction.Id != exceptId &&
                transaction.ModeId == (int)KlarnaIntegrationType.Widget &&
                (transaction.StatusId == statusCreated || transaction.StatusId == statusTokenReceived) &&
                (transaction.KlarnaOrderId == null || transaction.KlarnaOrderId == ""))
            .ToListAsync();

        // If nothing matched, it returns early and no update call is made.
        if (!abandoned.Any())
            return;

        var now = DateTime.UtcNow;
        foreach (var transaction in abandoned)
        {
            // Clearing both tokens means an abandoned row keeps no usable authorization. All rows
            // get the same timestamp and are saved in one batch update.
            transaction.Note = "Superseded by a new embedded session - checkout was never finished";
            transaction.Status = KlarnaTransactionStatus.Abandoned;
            transaction.AuthorizationToken = null;
            transaction.ClientToken = null;
            transaction.UpdatedOnUtc = now;
        }

        await _transactionRepository.UpdateAsync(abandoned, false);
    }

    /// <summary>
    /// A maxCount of zero or less falls back to OrphanBatchSize, so 0 gives OrphanBatchSize rows at
    /// most and 50 gives 50.
    /// </summary>
    public virtual async Task<IList<KlarnaTransaction>> GetOrphanCandidatesAsync(DateTime beforeUtc, int maxCount)
    {
        var statusPending = (int)KlarnaTransactionStatus.PendingFraud;
        var statusAuthorized = (int)KlarnaTransactionStatus.Authorized;
        var statusCaptured = (int)KlarnaTransactionStatus.Captured;

        // Rows with a linked Klarna order but no local order, last touched before the cutoff.
        // Oldest-first keeps the backlog shallow.
        return await _transactionRepository.Table
            .Where(transaction =>
                transaction.OrderId == 0 &&
                (transaction.StatusId == statusPending || transaction.StatusId == statusAuthorized || transaction.StatusId == statusCaptured) &&
                transaction.KlarnaOrderId != null && transaction.KlarnaOrderId != "" &&
                transaction.UpdatedOnUtc < beforeUtc)
            .OrderBy(transaction => transaction.UpdatedOnUtc)
            .ThenBy(transaction => transaction.Id)
            .Take(maxCount > 0 ? maxCount : KlarnaDefaults.OrphanBatchSize)
            .ToListAsync();
    }
    /// <summary>
    /// Both ends of the creation window are inclusive. The results are ordered by last update, not
    /// by creation time, so rows touched least recently come first.
    /// </summary>
    public virtual async Task<IList<KlarnaTransaction>> GetOpenHppAsync(DateTime fromUtc, DateTime toUtc, int maxCount)
    {
        var hpp = (int)KlarnaIntegrationType.HostedPaymentPage;
        var statusCreated = (int)KlarnaTransactionStatus.Created;
        var statusTokenReceived = (int)KlarnaTransactionStatus.TokenReceived;

        // Unfinished redirect (HPP) sessions created inside the given window.
        return await _transactionRepository.Table
            .Where(transaction =>
                transaction.ModeId == hpp &&
                (transaction.StatusId == statusCreated || transaction.StatusId == statusTokenReceived) &&
                transaction.HppSessionId != null && transaction.HppSessionId != "" &&
                transaction.CreatedOnUtc >= fromUtc && transaction.CreatedOnUtc <= toUtc)
            .OrderBy(transaction => transaction.UpdatedOnUtc)
            .ThenBy(transaction => transaction.Id)
            .Take(maxCount > 0 ? maxCount : KlarnaDefaults.TaskBatchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Only PendingFraud rows with a Klarna order id whose last update is strictly before beforeUtc
    /// are returned. A non-positive maxCount uses TaskBatchSize.
    /// </summary>
    public virtual async Task<IList<KlarnaTransaction>> GetPendingFraudAsync(DateTime beforeUtc, int maxCount)
    {
        var statusPending = (int)KlarnaTransactionStatus.PendingFraud;

        // Rows still awaiting the fraud decision, with a linked Klarna order, last touched
        // before the cutoff. Oldest first.
        return await _transactionRepository.Table
            .Where(transaction =>
                transaction.StatusId == statusPending &&
                transaction.KlarnaOrderId != null && transaction.KlarnaOrderId != "" &&
                transaction.UpdatedOnUtc < beforeUtc)
            .OrderBy(transaction => transaction.UpdatedOnUtc)
            .ThenBy(transaction => transaction.Id)
            .Take(maxCount > 0 ? maxCount : KlarnaDefaults.TaskBatchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Rows that were already warned but have not expired yet are skipped. Once expired, they match
    /// again on every call while still Authorized. With untilUtc three days ahead, a warned row
    /// expiring tomorrow is excluded, but a warned row that expired yesterday is included.
    /// </summary>
    public virtual async Task<IList<KlarnaTransaction>> GetExpiringAsync(DateTime untilUtc, int maxCount)
    {
        var statusAuthorized = (int)KlarnaTransactionStatus.Authorized;
        var now = DateTime.UtcNow;

        // Authorized rows whose expiry falls within the window and that were not warned yet
        // or have already expired. Soonest-expiring first.
        return await _transactionRepository.Table
            .Where(transaction =>
                transaction.StatusId == statusAuthorized &&
                transaction.KlarnaOrderId != null && transaction.KlarnaOrderId != "" &&
                transaction.ExpiresOnUtc != null &&
                transaction.ExpiresOnUtc <= untilUtc &&
                (!transaction.ExpiryWarned || transaction.ExpiresOnUtc < now))
            .OrderBy(transaction => transaction.ExpiresOnUtc)
            .ThenBy(transaction => transaction.Id)
            .Take(maxCount > 0 ? maxCount : KlarnaDefaults.TaskBatchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Widget rows in TokenReceived with no AuthorizedOnUtc count as stale whatever their age. The
    /// Created branch applies to any integration mode. Without ordering, at most 500 rows are taken
    /// per call, so a larger backlog needs repeated calls until the method returns 0.
    /// </summary>
    public virtual async Task<int> AbandonStaleAsync(DateTime tokenBeforeUtc, DateTime sessionBeforeUtc)
    {
        var statusCreated = (int)KlarnaTransactionStatus.Created;
        var statusTokenReceived = (int)KlarnaTransactionStatus.TokenReceived;
        var widget = (int)KlarnaIntegrationType.Widget;

        // Rows that never got a Klarna order: widget authorizations older than the token cutoff,
        // and sessions created before the session cutoff.
        var stale = await _transactionRepository.Table
            .Where(transaction =>
                (transaction.KlarnaOrderId == null || transaction.KlarnaOrderId == "") &&
                ((transaction.ModeId == widget && transaction.StatusId == statusTokenReceived &&
                  (transaction.AuthorizedOnUtc == null || transaction.AuthorizedOnUtc < tokenBeforeUtc)) ||
                 (transaction.StatusId == statusCreated && transaction.CreatedOnUtc < sessionBeforeUtc)))
            .Take(500)
            .ToListAsync();

        if (!stale.Any())
            return 0;

        var now = DateTime.UtcNow;
        foreach (var transaction in stale)
        {
            // The note is chosen from the current status before it is overwritten. If these two
            // steps were swapped, every row would get the second message.
            transaction.Note = transaction.Status == KlarnaTransactionStatus.TokenReceived
                ? "Widget authorization timed out - checkout was never finished"
                : "Widget session expired before it was opened - never shown to the customer";
            transaction.Status = KlarnaTransactionStatus.Abandoned;
            transaction.AuthorizationToken = null;
            transaction.ClientToken = null;
            transaction.UpdatedOnUtc = now;
        }

        await _transactionRepository.UpdateAsync(stale, false);
        // The result is the number of rows changed in this call, capped at 500.
        return stale.Count;
    }
}
