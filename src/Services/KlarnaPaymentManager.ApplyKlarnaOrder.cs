/*
 * Reconciles a stored Klarna transaction row and its nopCommerce order with the latest Klarna
 * order data. FetchAndApplyAsync copies the Klarna snapshot onto the row, then picks one branch,
 * checking fraud status before the Klarna order status: pending fraud, rejected fraud, captured,
 * cancelled or expired, authorized, or any other status. After the early terminal return, each
 * branch saves the row through transactionService before touching the order. Notes are written
 * mostly on a change against the values remembered before the snapshot. A KlarnaConfirmResult
 * tells the caller whether the payment is paid, authorized, pending or failed.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    /// <summary>
    /// klarnaOrder may be null: a row in a terminal status is then answered from the row alone, and
    /// any other row continues through the branches below with apiStatus left null.
    /// </summary>
    public async Task<KlarnaConfirmResult> FetchAndApplyAsync(Order order, KlarnaTransaction row, KlarnaOrder klarnaOrder, KlarnaCheckoutSettings settings, KlarnaCredentials credentials)
    {
        // Reloads the order so the payment status checks use stored values; if the lookup returns
        // null the passed instance is kept.
        order = await _orderService.GetOrderByIdAsync(order.Id) ?? order;

        // Captured and Refunded give Paid, Cancelled and Expired give Failed, each with the row's
        // last Klarna status; nothing is saved on this path.
        if (klarnaOrder == null)
        {
            // Terminal states do not need fresh data from Klarna.
            if (row.Status is KlarnaTransactionStatus.Captured or KlarnaTransactionStatus.Refunded
                or KlarnaTransactionStatus.Cancelled or KlarnaTransactionStatus.Expired)
                return KlarnaConfirmResult.Of(
                    row.Status is KlarnaTransactionStatus.Captured or KlarnaTransactionStatus.Refunded
                        ? KlarnaConfirmState.Paid
                        : KlarnaConfirmState.Failed,
                    order,
                    row.KlarnaStatus);
        }

        // Both values are taken before ApplyOrderSnapshot overwrites the row, so notes and pay-by
        // marking below happen on a transition, not on every repeated confirmation.
        var previousStatus = row.Status;
        var previousKlarnaStatus = row.KlarnaStatus;
        ApplyOrderSnapshot(row, klarnaOrder);

        row.OrderId = order.Id;
        row.OrderGuid = order.OrderGuid;
        // The order number is filled only when the row has none yet.
        row.OrderNumber ??= order.CustomOrderNumber;

        // A Klarna order with a blank status counts as authorized when its fraud status is blank
        // or accepted; with any other fraud status apiStatus stays blank.
        var fraudStatus = row.FraudStatus;
        var apiStatus = klarnaOrder?.Status;
        if (klarnaOrder != null && string.IsNullOrWhiteSpace(apiStatus))
        {
            if (string.IsNullOrWhiteSpace(fraudStatus) || KlarnaStatus.Is(fraudStatus, KlarnaStatus.FraudAccepted))
                apiStatus = KlarnaStatus.Authorized;
        }

        // Pending fraud is checked before the Klarna status, so it overrides a captured or
        // authorized order status; the note is written only on the first move into PendingFraud.
        if (KlarnaStatus.Is(fraudStatus, KlarnaStatus.FraudPending))
        {
            row.Status = KlarnaTransactionStatus.PendingFraud;
            await transactionService.UpdateAsync(row);
            order = await UpdateOrderFromTransactionAsync(order, row);
            if (previousStatus != KlarnaTransactionStatus.PendingFraud)
                await SaveOrderNoteAsync(order, GetPaymentMethodName(row) + " booking is avvaktar manuella betrotelse" + AdminInfo(row), false);
            return KlarnaConfirmResult.Of(KlarnaConfirmState.Pending, order, null);
        }

        // Note and warning are written once, when the row was not already Failed.
        if (KlarnaStatus.Is(fraudStatus, KlarnaStatus.FraudRejected))
        {
            row.Status = KlarnaTransactionStatus.Failed;
            await transactionService.UpdateAsync(row);
            if (previousStatus != KlarnaTransactionStatus.Failed)
            {
                await SaveOrderNoteAsync(order, GetPaymentMethodName(row) + " booking was rejected by Klarna manual fraud check." + AdminInfo(row), true);
                await logger.WarningAsync($"Klarna order was rejected by Klarna manual fraud check ({order.CustomOrderNumber}, {GetTransactionLabel(row)}).");
            }

            // After reloading, an authorized order is voided offline when nopCommerce allows it; a
            // still pending order whose authorization points at this Klarna order has its
            // authorization fields cleared instead.
            order = await _orderService.GetOrderByIdAsync(order.Id) ?? order;
            if (order.PaymentStatus == PaymentStatus.Authorized && _orderProcessingService.CanVoidOffline(order))
            {
                await _orderProcessingService.VoidOfflineAsync(order);
            }
            else if (order.PaymentStatus == PaymentStatus.Pending && order.AuthorizationTransactionId == row.KlarnaOrderId)
            {
                order.AuthorizationTransactionId = null;
                order.AuthorizationTransactionCode = null;
                order.AuthorizationTransactionResult = KlarnaStatus.FraudRejected;
                await _orderService.UpdateOrderAsync(order);
            }

            return KlarnaConfirmResult.Of(KlarnaConfirmState.Failed, order, KlarnaStatus.FraudRejected);
        }

        // newlyPaid is true only when the row was neither Authorized nor Captured before, e.g.
        // Pending to Captured, so pay-by marking runs once.
        if (KlarnaStatus.Is(apiStatus, KlarnaStatus.Captured) || KlarnaStatus.Is(apiStatus, KlarnaStatus.PartCaptured))
        {
            var newlyPaid = previousStatus != KlarnaTransactionStatus.Authorized && previousStatus != KlarnaTransactionStatus.Captured;
            // An already refunded transaction should stay refunded when payment is re-confirmed.
            if (row.Status != KlarnaTransactionStatus.Refunded)
                row.Status = KlarnaTransactionStatus.Captured;
            await transactionService.UpdateAsync(row);
            order = await UpdateOrderFromTransactionAsync(order, row);

            // The capture ID falls back to the Klarna order ID. For a part capture the note adds
            // the captured and remaining authorized amounts, shown as 0 without a Klarna order.
            if (order.PaymentStatus != PaymentStatus.Paid && _orderProcessingService.CanMarkOrderAsPaid(order))
            {
                order.CaptureTransactionId = row.CaptureId ?? row.KlarnaOrderId;
                order.CaptureTransactionResult = KlarnaStatus.Captured;
                await _orderService.UpdateOrderAsync(order);
                await _orderProcessingService.MarkOrderAsPaidAsync(order);

                var remaining = KlarnaStatus.Is(apiStatus, KlarnaStatus.PartCaptured)
                    ? $" Dragit hittills: {KlarnaMoney.Format(klarnaOrder?.CapturedAmount ?? 0L, row.CurrencyCode)}. Återstående spärrat belopp: {KlarnaMoney.Format(klarnaOrder?.RemainingAuthorizedAmount ?? 0L, row.CurrencyCode)}."
                    : "";
                await SaveOrderNoteAsync(order, $"{GetPaymentMethodName(row)} — kupanden har dragits: {KlarnaMoney.Format(row.CapturedAmountMinor, row.CurrencyCode)}.{remaining}" + AdminInfo(row), false);

                if (newlyPaid)
                    await MarkPaidWithPayByAsync(row.PaymentMethodType, order);
            }
            else if (!KlarnaStatus.Is(previousKlarnaStatus, apiStatus) && !string.IsNullOrWhiteSpace(previousKlarnaStatus))
            {
                // An order that is already paid gets a note only when the Klarna status differs
                // from a non-blank previous one.
                await SaveOrderNoteAsync(order,
                    $"{GetTransactionLabel(row)} status changes till {apiStatus}, captured {KlarnaMoney.Format(row.CapturedAmountMinor, row.CurrencyCode)}, refunded {KlarnaMoney.Format(row.RefundedAmountMinor, row.CurrencyCode)}." + AdminInfo(row),
                    false);
            }

            return KlarnaConfirmResult.Of(KlarnaConfirmState.Paid, order, null);
        }

        if (KlarnaStatus.Is(apiStatus, KlarnaStatus.Cancelled) || KlarnaStatus.Is(apiStatus, KlarnaStatus.Expired))
        {
            var expired = KlarnaStatus.Is(apiStatus, KlarnaStatus.Expired);
            // Expired keeps its own status, while Cancelled becomes Failed; the note is written
            // only when the Klarna status changed.
            row.Status = expired ? KlarnaTransactionStatus.Expired : KlarnaTransactionStatus.Failed;
            await transactionService.UpdateAsync(row);
            if (!KlarnaStatus.Is(previousKlarnaStatus, apiStatus))
            {
                var note = expired
                    ? $"{GetPaymentMethodName(row)} cancelled by Klarna{(row.ExpiresOnUtc.HasValue ? $" ({row.ExpiresOnUtc.Value:yyyy-MM-dd} UTC)" : "")}." + AdminInfo(row)
                    : string.Concat(GetPaymentMethodName(row), " declined by Klarna.", AdminInfo(row));
                await SaveOrderNoteAsync(order, note, expired);
            }

            // Voids offline where nopCommerce allows it; Failed is returned either way.
            order = await _orderService.GetOrderByIdAsync(order.Id) ?? order;
            if (_orderProcessingService.CanVoidOffline(order))
                await _orderProcessingService.VoidOfflineAsync(order);

            return KlarnaConfirmResult.Of(KlarnaConfirmState.Failed, order, apiStatus);
        }

        if (KlarnaStatus.Is(apiStatus, KlarnaStatus.Authorized))
        {
            // A blank Klarna currency counts as a match, and the amounts may differ by at most
            // AmountToleranceMinor minor units: Klarna 10050 against a row of 10000 differs by 50
            // and passes only with a tolerance of at least 50. Without a Klarna order the check is
            // skipped.
            if (klarnaOrder != null &&
                !((string.IsNullOrWhiteSpace(klarnaOrder.PurchaseCurrency) || CurrencyCodesEqual(klarnaOrder.PurchaseCurrency, row.CurrencyCode))
                  && Math.Abs(klarnaOrder.OrderAmount - row.AmountMinor) <= KlarnaDefaults.AmountToleranceMinor))
            {
                // On a mismatch the row is stored as Authorized with an explanatory Note, but the
                // order is not marked authorized and the caller gets Failed; the flagged note is
                // written only on the first pass.
                var authorizationAdded = row.Status != KlarnaTransactionStatus.Authorized;
                row.Status = KlarnaTransactionStatus.Authorized;
                row.Note = $"Klarna och betalningsmetoden är godkänd ({KlarnaMoney.Format(klarnaOrder.OrderAmount, klarnaOrder.PurchaseCurrency)}), men orderbeloppet är {DescribeAmount(row)}.";
                await transactionService.UpdateAsync(row);
                order = await UpdateOrderFromTransactionAsync(order, row);

                if (authorizationAdded)
                    await SaveOrderNoteAsync(order, $"{GetTransactionLabel(row)} status: {row.Note} Kontrollera beloppet manuellt." + AdminInfo(row), true);

                return KlarnaConfirmResult.Of(KlarnaConfirmState.Failed, order, row.Note);
            }

            // Like newlyPaid: false when the row was already Authorized or Captured, so note,
            // pay-by marking and automatic capture run once.
            var newlyAuthorized = previousStatus != KlarnaTransactionStatus.Authorized && previousStatus != KlarnaTransactionStatus.Captured;
            row.Status = KlarnaTransactionStatus.Authorized;
            await transactionService.UpdateAsync(row);
            order = await UpdateOrderFromTransactionAsync(order, row);

            if (_orderProcessingService.CanMarkOrderAsAuthorized(order))
                await _orderProcessingService.MarkAsAuthorizedAsync(order);

            if (newlyAuthorized)
            {
                var validUntil = row.ExpiresOnUtc.HasValue ? $" (giltig till {row.ExpiresOnUtc.Value:yyyy-MM-dd} UTC)" : "";
                await SaveOrderNoteAsync(order, $"{GetPaymentMethodName(row)} är godkänd{validUntil}. Beloppet dras när ordern levereras." + AdminInfo(row), false);
                await MarkPaidWithPayByAsync(row.PaymentMethodType, order);
            }

            // Automatic capture follows only a first authorization in AuthorizeAndCapture mode. On
            // success the old capture ID is kept when Klarna returns none, and the order is
            // reloaded before its capture fields are written.
            if (newlyAuthorized && settings.TransactMode == TransactMode.AuthorizeAndCapture)
            {
                var (success, captureId, captureError, capturedOrder) =
                    await AcceptAndCaptureAsync(credentials, row.KlarnaOrderId, order.CustomOrderNumber, klarnaOrder, order.CustomerLanguageId);
                if (success)
                {
                    row.Status = KlarnaTransactionStatus.Captured;
                    ApplyOrderSnapshot(row, capturedOrder);
                    row.CaptureId = captureId ?? row.CaptureId;
                    await transactionService.UpdateAsync(row);

                    order = await _orderService.GetOrderByIdAsync(order.Id) ?? order;
                    order.CaptureTransactionId = row.CaptureId ?? row.KlarnaOrderId;
                    order.CaptureTransactionResult = KlarnaStatus.Captured;
                    await _orderService.UpdateOrderAsync(order);
                    if (_orderProcessingService.CanMarkOrderAsPaid(order))
                        await _orderProcessingService.MarkOrderAsPaidAsync(order);

                    // The note shows the authorized amount while nothing is recorded as captured.
                    var amount = row.CapturedAmountMinor > 0 ? row.CapturedAmountMinor : row.AmountMinor;
                    await SaveOrderNoteAsync(order, $"{GetTransactionLabel(row)} — beloppet har dragits automatiskt: {KlarnaMoney.Format(amount, row.CurrencyCode)} (capture {row.CaptureId})." + AdminInfo(row), false);
                    return KlarnaConfirmResult.Of(KlarnaConfirmState.Paid, order, null);
                }

                // A failed capture leaves the row Authorized and the method returns Authorized.
                await SaveOrderNoteAsync(order, $"Automatisk dragning misslyckades för {GetTransactionLabel(row)}: {captureError}. Dra beloppet manuellt." + AdminInfo(row), true);
            }

            return KlarnaConfirmResult.Of(KlarnaConfirmState.Authorized, order, null);
        }

        // Any other status still persists the snapshot; the result follows the order's payment
        // status: Paid, PartiallyRefunded or Refunded give Paid, Authorized gives Authorized,
        // anything else Pending.
        await transactionService.UpdateAsync(row);

        if (!KlarnaStatus.Is(previousKlarnaStatus, apiStatus))
            await SaveOrderNoteAsync(order, $"{GetPaymentMethodName(row)} status changes till {apiStatus}." + AdminInfo(row), false);

        return KlarnaConfirmResult.Of(
            order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded or PaymentStatus.Refunded
                ? KlarnaConfirmState.Paid
                : order.PaymentStatus == PaymentStatus.Authorized
                    ? KlarnaConfirmState.Authorized
                    : KlarnaConfirmState.Pending,
            order,
            apiStatus);
    }

    // Subject of the order notes above: Klarna and, once known, the payment method.
    private static string GetPaymentMethodName(KlarnaTransaction row)
        => string.IsNullOrWhiteSpace(row.PaymentMethodType) ? "Klarna" : "Klarna (" + row.PaymentMethodType + ")";
}
