/*
 * Links a confirmed Klarna transaction to a newly placed nopCommerce order and records it in order
 * notes. AttachOrderAsync finds the row, writes the order IDs to it, sends the order number and ID
 * back to Klarna as merchant references and refreshes the row from Klarna. It then writes summary
 * notes and marks the payment method. GetTransactionLabel builds the text that identifies the
 * transaction in those notes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using IOrderService = Nop.Services.Orders.IOrderService;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services
{
    /// <summary>
    /// <inheritdoc cref="IKlarnaPaymentManager"/>
    /// </summary>
    public partial class KlarnaPaymentManager : IKlarnaPaymentManager
    {
        /// <summary>
        /// Gives the purchase description and amount, then ", payment method: X" and ", reference:
        /// Y" only when those fields are set.
        /// </summary>
        private string GetTransactionLabel(KlarnaTransaction transaction)
        {
            var label = DescribePurchase(transaction) + ", " + DescribeAmount(transaction);
            if (!string.IsNullOrWhiteSpace(transaction.PaymentMethodType))
                label = label + ", payment method: " + transaction.PaymentMethodType;
            if (!string.IsNullOrWhiteSpace(transaction.KlarnaReference))
                label = label + ", reference: " + transaction.KlarnaReference;
            return label;
        }

        /// <summary>
        /// <inheritdoc cref="IKlarnaPaymentManager.AttachOrderAsync"/>
        /// </summary>
        public virtual async Task AttachOrderAsync(Order order)
        {
            // A null order and orders of other payment methods are ignored; the system name is
            // compared case-insensitively.
            if (order is null || !string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
                return;

            // The authorization transaction ID is looked up as a Klarna order ID first. If that
            // finds nothing, the first Widget row for the order GUID that has a Klarna order ID is
            // used.
            var transaction = !string.IsNullOrWhiteSpace(order.AuthorizationTransactionId)
                ? await transactionService.GetByKlarnaOrderIdAsync(order.AuthorizationTransactionId)
                : null;
            transaction ??= (await transactionService.GetByOrderGuidAsync(order.OrderGuid))
                .FirstOrDefault(r => r.Mode == KlarnaIntegrationType.Widget && !string.IsNullOrWhiteSpace(r.KlarnaOrderId));

            if (transaction == null)
                return;

            transaction.OrderId = order.Id;
            transaction.OrderGuid = order.OrderGuid;
            transaction.OrderNumber = order.CustomOrderNumber;
            // A note kept on the row is moved to the order: cleared and saved here, then written
            // as a flagged order note near the end.
            var pendingNote = transaction.Note;
            transaction.Note = null;
            await transactionService.UpdateAsync(transaction);

            var settings = await LoadSettingsAsync(order.StoreId);
            var credentials = GetCredentials(settings, transaction);
            // Without credentials the Klarna calls are skipped, but the row link and notes are
            // still written.
            if (credentials != null)
            {
                try
                {
                    // Reference 1 is the truncated custom order number and reference 2 the order
                    // ID in invariant culture. The idempotency key is built from the Klarna order
                    // ID and order ID, so a repeated attach sends the same key.
                    await _klarnaApiClient.UpdateMerchantReferencesAsync(credentials, transaction.KlarnaOrderId,
                        new KlarnaMerchantReferences
                        {
                            MerchantReference1 = KlarnaTextHelper.Truncate(order.CustomOrderNumber, KlarnaDefaults.ReferenceMaxLength),
                            MerchantReference2 = order.Id.ToString(CultureInfo.InvariantCulture)
                        }, KlarnaTextHelper.IdempotencyKey($"reference-{transaction.KlarnaOrderId}-{order.Id}"), KlarnaDefaults.QuickTimeoutSeconds);
                }
                catch (KlarnaException exception)
                {
                    // The order is already confirmed at Klarna; a reference update failure must not unravel
                    // the checkout.
                    await logger.ErrorAsync($"Could not update Klarna merchant references for order {order.Id} ({DescribePurchase(transaction)}). {exception.Message}");
                }

                // An empty fetch leaves the row as stored, and the notes then use its earlier
                // values.
                var fetched = await TryGetKlarnaOrderAsync(credentials, transaction.KlarnaOrderId, KlarnaDefaults.QuickTimeoutSeconds);
                if (fetched != null)
                {
                    ApplyOrderSnapshot(transaction, fetched);
                    await transactionService.UpdateAsync(transaction);
                }
            }

            // Pending fraud, captured (captured amount, or the full amount while none is
            // recorded), or otherwise authorized with its UTC expiry when known.
            var paymentLine = transaction.Status == KlarnaTransactionStatus.PendingFraud
                ? "Klarna fraud status is pending."
                : transaction.Status == KlarnaTransactionStatus.Captured
                    ? $"Captured amount: {KlarnaMoney.Format(transaction.CapturedAmountMinor > 0 ? transaction.CapturedAmountMinor : transaction.AmountMinor, transaction.CurrencyCode)}. Capture: {transaction.CaptureId}."
                    : "Authorized" + (transaction.ExpiresOnUtc.HasValue ? $" until: {transaction.ExpiresOnUtc.Value:u}" : "") + ".";

            await SaveOrderNoteAsync(order,
                $"{GetTransactionLabel(transaction)}, Klarna status: {transaction.FraudStatus}, Klarna locale: {transaction.Locale}, Klarna lines mode: {transaction.LinesMode}. {paymentLine}{AdminInfo(transaction)}", false);
            // The currency note appears only when the settlement currency differs from the
            // customer's order currency.
            if (!CurrencyCodesEqual(transaction.CurrencyCode, order.CustomerCurrencyCode))
            {
                await SaveOrderNoteAsync(order,
                    $"Klarna order: settlement in {DescribeAmount(transaction)} ({transaction.PurchaseCountry}), placed amount {order.OrderTotal:0.00}, exchange rate {transaction.CurrencyRate:0.######} (captured amount recorder uses settlement currency). Currency rate query does not include the {order.CustomerCurrencyCode} -> store currency conversion.", false);
            }
            if (!string.IsNullOrWhiteSpace(pendingNote))
                await SaveOrderNoteAsync(order, pendingNote, true);

            await MarkPaidWithPayByAsync(transaction.PaymentMethodType, order);
        }
    }
}
