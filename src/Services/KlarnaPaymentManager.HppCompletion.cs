using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

/// <summary>
/// Orchestrates the HPP confirm: authorization token -> Klarna order -> apply the order state.
/// </summary>
public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    /// <summary>
    /// Completes an HPP session: obtains the authorization token, re-validates the order and creates
    /// the Klarna customer order over the API. Serialized per order; used by both the buyer return
    /// and the status callback (quick mode).
    /// </summary>
    public virtual async Task<KlarnaConfirmResult> CompleteHppAsync(KlarnaTransaction row, string tokenFromQuery, bool quick = false)
    {
        ArgumentNullException.ThrowIfNull(row);

        using var orderLock = await KlarnaOrderLock.LockAsync(row.OrderGuid,
            quick ? KlarnaDefaults.QuickLockWaitMs : KlarnaDefaults.OrderLockWaitMs);

        if (!orderLock.Entered)
        {
            //another Complete holds the lock - busy, not awaiting
            var busyOrder = await _orderService.GetOrderByGuidAsync(row.OrderGuid);
            return KlarnaConfirmResult.Of(KlarnaConfirmState.Busy, busyOrder, null);
        }

        //re-read under the lock: the other caller may already have created the Klarna order
        row = await transactionService.GetByIdAsync(row.Id) ?? row;

        var order = await GetOrderForTransactionAsync(row);
        if (order is null || order.Deleted)
        {
            return KlarnaConfirmResult.Of(KlarnaConfirmState.Failed, null, "Klarna.Missing");
        }

        var settings = await LoadSettingsAsync(row.StoreId);
        var credentials = GetCredentials(settings, row);
        if (credentials is null)
        {
            await LogAsync("Klarna HPP order " + DescribePurchase(row) + ": " + GetCredentialsMismatchMessage(settings, row));
            return KlarnaConfirmResult.Of(KlarnaConfirmState.Pending, order, GetCredentialsMismatchMessage(settings, row));
        }

        var timeout = quick ? KlarnaDefaults.QuickTimeoutSeconds : KlarnaDefaults.RequestTimeoutSeconds;

        //already confirmed (by another flow or an earlier callback) - just verify the state
        if (!string.IsNullOrWhiteSpace(row.KlarnaOrderId))
        {
            return await FetchAndApplyAsync(order, row, await TryGetKlarnaOrderAsync(credentials, row.KlarnaOrderId, timeout), settings, credentials);
        }

        if (string.IsNullOrWhiteSpace(row.AuthorizationToken))
        {
            KlarnaHppSessionStatus session = null;
            var transport = false;

            try
            {
                session = await _klarnaApiClient.GetHppSessionAsync(credentials, row.HppSessionId, timeout);
            }
            catch (KlarnaException ex) when (ex.IsTransient)
            {
                //may be a transport failure even when the purchase completed - fall back to the return URL token
                transport = true;
                await LogAsync($"Klarna HPP order {DescribePurchase(row)}: lookup HPP session selhal ({ex.Message})");
            }

            string token = null;
            if (session is not null && KlarnaStatus.Is(session.Status, KlarnaStatus.HppCompleted))
            {
                token = session.AuthorizationToken;
            }
            else if (transport && !string.IsNullOrWhiteSpace(tokenFromQuery))
            {
                token = tokenFromQuery;
            }

            if (string.IsNullOrWhiteSpace(token))
            {
                //a transport failure is left for the next return/callback; a definitive session status closes the transaction
                if (!transport && (session is null || IsCancelStatus(session.Status)
                                   || (row.SessionExpiresOnUtc.HasValue && row.SessionExpiresOnUtc.Value < DateTime.UtcNow)))
                {
                    row.Status = KlarnaTransactionStatus.Abandoned;
                    row.Note = session is null
                        ? "Nepodařilo se získat stav platební relace."
                        : $"Relace ukončena ještě před autorizací (status: {session.Status}). Odeslaný košík zůstává aktivní, zákazník se může zkusit platit znovu.";
                    await transactionService.UpdateAsync(row);
                }

                if (showDebugInfo)
                {
                    await LogAsync($"Klarna HPP order {DescribePurchase(row)}: autorizace zatím nepřišla (status: {session?.Status}, transport: {transport})");
                }

                return KlarnaConfirmResult.Of(transport ? KlarnaConfirmState.Pending : KlarnaConfirmState.Failed, order, session?.Status);
            }

            row.AuthorizationToken = token.Trim();
            row.AuthorizedOnUtc = DateTime.UtcNow;
            row.Status = KlarnaTransactionStatus.TokenReceived;
            row.KlarnaReference = KlarnaTextHelper.Truncate(session?.KlarnaReference, 50) ?? row.KlarnaReference;
            await transactionService.UpdateAsync(row);
        }

        //re-read the order: a buyer cancel may have changed it while the session completed in the background
        order = await _orderService.GetOrderByIdAsync(order.Id) ?? order;
        if (order.PaymentStatus != PaymentStatus.Pending
            || order.OrderStatus == OrderStatus.Cancelled)
        {
            //too late - release the authorization
            try
            {
                await _klarnaApiClient.CancelAuthorizationAsync(credentials, row.AuthorizationToken);
            }
            catch (KlarnaException ex)
            {
                await LogAsync($"Klarna HPP order {DescribePurchase(row)}: uvolnění autorizace po zrušení orderu selhalo ({ex.Message})");
            }

            var cancelled = order.OrderStatus == OrderStatus.Cancelled;

            row.Status = KlarnaTransactionStatus.Abandoned;
            row.AuthorizationToken = null;
            row.Note = "Order mezitím zrušen - autorizace uvolněna.";
            await transactionService.UpdateAsync(row);
            await SaveOrderNoteAsync(order, $"Klarna HPP: order {DescribePurchase(row)} mezitím {(cancelled ? "zrušen" : "uzavřen")} – autorizace uvolněna bez založení platby (session {row.HppSessionId}){AdminInfo(row)}", true);

            return KlarnaConfirmResult.Of(order.PaymentStatus == PaymentStatus.Paid
                ? KlarnaConfirmState.Paid
                : order.PaymentStatus == PaymentStatus.Authorized
                    ? KlarnaConfirmState.Authorized
                    : KlarnaConfirmState.NotPaid, order, null);
        }

        KlarnaException confirmError = null;

        try
        {
            await CreateOrderFromAuthorizationAsync(row, credentials, timeout);
        }
        catch (KlarnaException ex)
        {
            confirmError = ex;
        }

        if (confirmError is not null)
        {
            if (confirmError.IsTransient)
            {
                //transient failure - let the callback retry
                row.Note = confirmError.Message;
                await transactionService.UpdateAsync(row);
                await LogAsync($"Klarna HPP order {DescribePurchase(row)}: založení objednávky u Klarny selhalo, zkusí se znovu ({confirmError.Message})");

                return KlarnaConfirmResult.Of(KlarnaConfirmState.Pending, order, confirmError.Message);
            }

            row.Status = KlarnaTransactionStatus.Failed;
            row.AuthorizationToken = null;
            row.Note = confirmError.Message;
            await transactionService.UpdateAsync(row);
            await SaveOrderNoteAsync(order, $"Klarna HPP: založení objednávky u Klarny selhalo, order {DescribePurchase(row)}: {confirmError.Message}. Platba nebyla provedena.{AdminInfo(row)}", true);

            return KlarnaConfirmResult.Of(KlarnaConfirmState.Failed, order, confirmError.Message);
        }

        return await FetchAndApplyAsync(order, row, await TryGetKlarnaOrderAsync(credentials, row.KlarnaOrderId, timeout), settings, credentials);
    }

    /// <summary>
    /// Processes a status callback from Klarna. Callbacks without a matching row are only logged.
    /// </summary>
    public virtual async Task ProcessHppStatusAsync(Guid orderGuid, string secret, string body)
    {
        var callback = KlarnaJson.TryDeserialize<KlarnaHppStatusCallback>(body);
        var row = await FindHppRowAsync(orderGuid, callback?.Session?.SessionId, secret);

        if (row is null)
        {
            await LogAsync($"Status callback pro neznámý order {orderGuid} (event '{callback?.EventId}') – ignorováno.");
            return;
        }

        await LogAsync($"Callback {DescribePurchase(row)} (event '{callback?.EventId}'): stav {callback?.Session?.Status}");

        if (KlarnaStatus.Is(callback?.Session?.Status, KlarnaStatus.HppCompleted))
        {
            var result = await CompleteHppAsync(row, null, true);
            await LogAsync($"Callback {DescribePurchase(row)}: {result.State}, {result.Message}");
        }
    }

    /// <summary>
    /// Cleans up HPP state for a cancelled order: disables pending sessions and releases unpaid
    /// authorizations, so buyers can never confirm a cancelled order. Already captured payments
    /// are left for the shop (and Klarna Merchant Portal) to refund.
    /// </summary>
    public virtual async Task HandleOrderCancelledAsync(Order order)
    {
        if (order is null)
        {
            return;
        }

        var settings = await LoadSettingsAsync(order.StoreId);
        var transactions = await transactionService.GetByOrderGuidAsync(order.OrderGuid);

        foreach (var row in transactions.Where(r =>
                     r.Mode == KlarnaIntegrationType.HostedPaymentPage
                     && (r.Status == KlarnaTransactionStatus.Created || r.Status == KlarnaTransactionStatus.TokenReceived)
                     && string.IsNullOrWhiteSpace(r.KlarnaOrderId)))
        {
            var credentials = GetCredentials(settings, row);

            if (credentials is not null)
            {
                try
                {
                    await _klarnaApiClient.DisableHppSessionAsync(credentials, row.HppSessionId);

                    if (!string.IsNullOrWhiteSpace(row.AuthorizationToken))
                    {
                        await _klarnaApiClient.CancelAuthorizationAsync(credentials, row.AuthorizationToken);
                    }
                }
                catch (KlarnaException ex)
                {
                    await LogAsync($"Úklid HPP pro zrušený order {order.Id}, session '{row.HppSessionId}': deaktivace selhala ({ex.Message})");
                }
            }

            row.Status = KlarnaTransactionStatus.Abandoned;
            row.AuthorizationToken = null;
            row.Note = "Order zrušen – platební relace deaktivována.";
            await transactionService.UpdateAsync(row);
        }

        if (!string.IsNullOrWhiteSpace(order.AuthorizationTransactionId)
            && (order.PaymentStatus == PaymentStatus.Authorized
                || order.PaymentStatus == PaymentStatus.Pending))
        {
            await SaveOrderNoteAsync(order, $"Klarna HPP: order ručně zrušen – pokud byla platba již zachycena, je ji potřeba vrátit v Merchant Portálu (order_id {order.AuthorizationTransactionId}).", false);
        }
    }

    /// <summary>
    /// Snaps a derived tax rate to the nearest of the order's tax rates when it lies within 0.5 of it;
    /// otherwise the rate is returned unchanged.
    /// </summary>
    private static decimal UnifyTaxRate(decimal amount, IList<decimal> taxRates)
    {
        var derived = amount;

        if (taxRates is null || !taxRates.Any())
        {
            return derived;
        }

        var nearest = taxRates.OrderBy(r => Math.Abs(r - derived)).First();

        return Math.Abs(nearest - derived) <= 0.5m ? nearest : derived;
    }

    /// <summary>
    /// True for the HPP session statuses that end a session without an authorization.
    /// </summary>
    private static bool IsCancelStatus(string hppSessionStatus)
    {
        return KlarnaStatus.Is(hppSessionStatus, KlarnaStatus.HppCancelled)
            || KlarnaStatus.Is(hppSessionStatus, KlarnaStatus.HppFailed)
            || KlarnaStatus.Is(hppSessionStatus, KlarnaStatus.HppDisabled)
            || KlarnaStatus.Is(hppSessionStatus, KlarnaStatus.HppError)
            || KlarnaStatus.Is(hppSessionStatus, KlarnaStatus.HppTimeout);
    }
}
