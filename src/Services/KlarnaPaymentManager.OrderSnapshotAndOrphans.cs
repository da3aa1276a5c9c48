/*
 * Turns a placed shop order into a snapshot of its totals, tax rates, items, gift-card amounts and
 * reward-point amounts, in the same form a cart snapshot takes, so the line builder can produce
 * Klarna order lines for it. It also winds down a Klarna order that has no shop order. It reads
 * Klarna's current state, refunds whatever is captured and not yet refunded, then cancels a plain
 * authorization or releases what remains of a partly captured one. Finally it marks the stored
 * transaction as orphaned with a note of those actions and logs it as an error.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Tax;
using Nop.Web.Factories;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

/// <summary>
/// Orchestrates the Klarna Checkout payment life-cycle.
/// </summary>
public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    /// <summary>
    /// Copies the amounts as they are stored on the order; the quote scales them later by the rate
    /// it was given. Throws when the order is null.
    /// </summary>
    public async Task<KlarnaCartSnapshot> BuildOrderSnapshotAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        // The tax rates are the keys of the order's parsed tax-rate string. Each rate derived
        // below from an incl/excl pair goes through UnifyTaxRate together with this list.
        var taxRates = _orderService.ParseTaxRates(order, order.TaxRates).Keys.ToList();
        var snapshot = new KlarnaCartSnapshot
        {
            IsCart = false,
            Label = "Order " + order.CustomOrderNumber,
            SubTotalInclTax = order.OrderSubtotalInclTax,
            SubTotalExclTax = order.OrderSubtotalExclTax,
            SubTotalDiscountInclTax = order.OrderSubTotalDiscountInclTax,
            SubTotalDiscountExclTax = order.OrderSubTotalDiscountExclTax,
            ShippingInclTax = order.OrderShippingInclTax,
            ShippingExclTax = order.OrderShippingExclTax,
            ShippingMethod = order.ShippingMethod,
            PickupInStore = order.PickupInStore,
            ShippingTaxRate = UnifyTaxRate(KlarnaLineBuilder.DerivedRate(order.OrderShippingInclTax, order.OrderShippingExclTax), taxRates),
            PaymentFeeInclTax = order.PaymentMethodAdditionalFeeInclTax,
            PaymentFeeExclTax = order.PaymentMethodAdditionalFeeExclTax,
            PaymentFeeTaxRate = UnifyTaxRate(KlarnaLineBuilder.DerivedRate(order.PaymentMethodAdditionalFeeInclTax, order.PaymentMethodAdditionalFeeExclTax), taxRates),
            OrderDiscount = order.OrderDiscount,
            OrderTax = order.OrderTax,
            TaxRates = taxRates,
            OrderTotal = order.OrderTotal,
            RequiresShipping = order.ShippingStatus != ShippingStatus.ShippingNotRequired && !order.PickupInStore,
            LanguageId = order.CustomerLanguageId
        };

        // There is one snapshot item per order item, each with its own product lookup. The order
        // item id is the reference. When the product is missing, the SKU and name stay null, the
        // item counts as shippable and it does not count as a gift card.
        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        foreach (var oi in orderItems)
        {
            var productItem = await _productService.GetProductByIdAsync(oi.ProductId);
            snapshot.Items.Add(new KlarnaSnapshotItem
            {
                Reference = oi.Id,
                ProductId = oi.ProductId,
                Sku = productItem?.Sku,
                // Item names go to Klarna in the order's language.
                Name = productItem != null ? await _localizationService.GetLocalizedAsync(productItem, p => p.Name, order.CustomerLanguageId, true, true) : null,
                Quantity = oi.Quantity,
                UnitPriceInclTax = oi.UnitPriceInclTax,
                UnitPriceExclTax = oi.UnitPriceExclTax,
                PriceInclTax = oi.PriceInclTax,
                PriceExclTax = oi.PriceExclTax,
                TaxRate = UnifyTaxRate(KlarnaLineBuilder.DerivedRate(oi.PriceInclTax, oi.PriceExclTax), taxRates),
                IsShipEnabled = productItem?.IsShipEnabled ?? true,
                IsGiftCard = productItem?.IsGiftCard ?? false
            });
        }

        // Gift-card amounts redeemed against this order.
        var giftCardUsages = await giftCardService.GetGiftCardUsageHistoryAsync(order);
        // Each gift-card usage becomes its own entry, and usages with a used value of zero or less
        // are skipped.
        foreach (var usage in giftCardUsages)
            if (usage.UsedValue > 0)
                snapshot.GiftCards.Add(usage.UsedValue);

        // Reward points are taken only when the order names a redeemed entry and that entry exists
        // with a positive used amount; otherwise RewardPointsAmount keeps its default.
        if (order.RedeemedRewardPointsEntryId is { } rewardPointsEntryId &&
            await rewardPointService.GetRewardPointsHistoryEntryByIdAsync(rewardPointsEntryId) is { UsedAmount: > 0 } rewardPointsHistoryEntry)
        {
            snapshot.RewardPointsAmount = rewardPointsHistoryEntry.UsedAmount;
        }

        return snapshot;
    }

    /// <summary>Refunds, cancels or releases a Klarna order whose shop order was never created, and marks the transaction as orphaned.</summary>
    private async Task VoidOrphanedKlarnaOrderAsync(KlarnaCredentials credentials, KlarnaTransaction row)
    {
        // Klarna's own state decides what to undo. There is no catch here, so any failing Klarna
        // call ends the method before the row is changed, and the error goes to the caller.
        var klarnaOrder = await _klarnaApiClient.GetOrderAsync(credentials, row.KlarnaOrderId, KlarnaDefaults.RequestTimeoutSeconds);
        var actions = new List<string>();

        // The refund is everything captured and not yet refunded; for example, 10000 captured with
        // 2500 refunded gives 7500 minor units. The idempotency key includes both the
        // already-refunded amount and this amount, so a retry with unchanged state reuses the key,
        // while a new state yields a new one.
        var refundAmount = klarnaOrder.CapturedAmount - klarnaOrder.RefundedAmount;
        if (refundAmount > 0)
        {
            await _klarnaApiClient.RefundAsync(credentials, row.KlarnaOrderId, new KlarnaRefundRequest
            {
                RefundedAmount = refundAmount,
                Description = "Orphaned order refund",
                Reference = KlarnaTextHelper.Truncate(row.OrderGuid.ToString("N"), KlarnaDefaults.ReferenceMaxLength)
            }, KlarnaTextHelper.IdempotencyKey($"orphan-refund:{row.KlarnaOrderId}:{klarnaOrder.RefundedAmount}:{refundAmount}"));
            // The refund is described in Klarna's purchase currency, or in the row's currency when
            // Klarna reports none.
            actions.Add("refunded " + KlarnaMoney.Format(refundAmount, klarnaOrder.PurchaseCurrency ?? row.CurrencyCode));
        }

        // A fully authorized order is cancelled. A part-captured one with authorization left has
        // only that remainder released. Any other status gets no action at this step. Both keys
        // depend only on the Klarna order id, so repeated attempts send the same key.
        if (KlarnaStatus.Is(klarnaOrder.Status, KlarnaStatus.Authorized))
        {
            await _klarnaApiClient.CancelOrderAsync(credentials, row.KlarnaOrderId, KlarnaTextHelper.IdempotencyKey("orphan-cancel:" + row.KlarnaOrderId));
            actions.Add("cancelled authorization");
        }
        else if (KlarnaStatus.Is(klarnaOrder.Status, KlarnaStatus.PartCaptured) && klarnaOrder.RemainingAuthorizedAmount > 0)
        {
            await _klarnaApiClient.ReleaseRemainingAuthorizationAsync(credentials, row.KlarnaOrderId, KlarnaTextHelper.IdempotencyKey("orphan-release:" + row.KlarnaOrderId));
            actions.Add("released remaining authorization");
        }

        // The row takes Klarna's latest state before being marked as orphaned. The note lists the
        // actions taken, joined by semicolons, or the Klarna status when there were none.
        ApplyOrderSnapshot(row, klarnaOrder);
        row.Status = KlarnaTransactionStatus.Orphan;
        row.Note = $"Orphaned after {KlarnaDefaults.OrphanAfterMinutes} minutes: {(actions.Any() ? string.Join("; ", actions) : "no action (status " + klarnaOrder.Status + ")")}.";
        await transactionService.UpdateAsync(row);

        // The log entry uses an error level and carries the purchase description, the shop order
        // reference when there is one, the customer and the order GUID.
        await logger.ErrorAsync($"Orphaned Klarna order {DescribePurchase(row)} {FormatOrderReference(row)}, customer #{row.CustomerId}, order GUID {row.OrderGuid}: {row.Note}{AdminInfo(row)}");
    }

    /// <summary>The shop order reference of a transaction; empty when it has none.</summary>
    private static string FormatOrderReference(KlarnaTransaction row)
        => string.IsNullOrWhiteSpace(row.OrderNumber) ? "" : "(shop order " + row.OrderNumber + ")";
}
