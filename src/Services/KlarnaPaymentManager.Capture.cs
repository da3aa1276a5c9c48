/*
 * Captures an authorized Klarna payment when nopCommerce asks to capture an order. CaptureAsync
 * resolves the order's settings, row, credentials and Klarna order ID, then takes a per-order lock
 * and runs accept-and-capture. It then updates the row and writes an order note. Failures,
 * including caught exceptions, are reported as errors on the result instead of being thrown.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;
using System;
using System.Threading.Tasks;
namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;
/// <summary>
/// Orchestrates the Klarna Checkout flow on top of nopCommerce.
/// </summary>
public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    #region Capture

    /// <inheritdoc/>
    public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        var result = new CapturePaymentResult();
        var order = capturePaymentRequest.Order;
        try
        {
            // A context error ends the call before any lock is taken.
            var (settings, transaction, credentials, orderId, errMsg) = await GetOrderContextAsync(order);
            if (errMsg is not null) { result.AddError(errMsg); return result; }

            // The lock is keyed by order GUID and waits only briefly; if another flow holds it,
            // the capture is refused with a retry message.
            using var orderLock = await KlarnaOrderLock.LockAsync(order.OrderGuid, KlarnaDefaults.QuickLockWaitMs);
            if (!orderLock.Entered) { result.AddError("Klarna order is busy. Please try again."); return result; }

            // No Klarna order is passed, so the capture works from the Klarna order ID alone.
            var (success, captureId, failureMessage, klarnaOrder) =
                await AcceptAndCaptureAsync(credentials, orderId, order.CustomOrderNumber,
                    null, order.CustomerLanguageId);
            if (!success) { result.AddError(failureMessage); return result; }

            // The Klarna order ID stands in when Klarna returns no capture ID.
            result.CaptureTransactionId = captureId ?? orderId;
            result.CaptureTransactionResult = "Captured by Klarna Checkout";
            result.NewPaymentStatus = PaymentStatus.Paid;

            if (transaction is not null)
            {
                // The row is reloaded, falling back to the earlier copy, so changes saved since it
                // was loaded are not overwritten.
                transaction = await transactionService.GetByIdAsync(transaction.Id) ?? transaction;
                ApplyOrderSnapshot(transaction, klarnaOrder);
                transaction.CaptureId = captureId ?? transaction.CaptureId;
                transaction.Status = KlarnaTransactionStatus.Captured;
                await transactionService.UpdateAsync(transaction);
            }
            // The amount prefers Klarna's captured amount, then the row amount, then 0. The
            // settlement flag is true only when the row's captured amount is positive and reaches
            // its full amount.
            await SaveOrderNoteAsync(order,
                $"Captured payment using Klarna Order #{orderId}. Total amount captured {KlarnaMoney.Format(klarnaOrder?.CapturedAmount ?? transaction?.AmountMinor ?? 0L, ResolveCurrency(klarnaOrder, transaction))}. Capture ID: {captureId}. Settlement Status: {KlarnaOrderIsFullyCaptured(transaction)}");

            if (showDebugInfo)
                await LogDebugAsync($"Capture: order #{order.Id}, Klarna order {orderId}, capture {captureId}, status {klarnaOrder?.Status}");
        }
        catch (Exception exc)
        {
            await logger.ErrorAsync($"Klarna capture failed for order #{order?.Id}: {exc.Message}", exc);
            // The inner exception message is preferred for the result error.
            result.AddError(exc.InnerException?.Message ?? exc.Message);
        }
        return result;
    }

    // Whether the row's whole amount is captured; false when there is no row.
    private static bool KlarnaOrderIsFullyCaptured(KlarnaTransaction row)
        => row != null && row.CapturedAmountMinor > 0 && row.CapturedAmountMinor >= row.AmountMinor;
    #endregion
}
