/*
 * Builds a price snapshot of a nopCommerce cart for Klarna. Each cart item gets unit and line
 * prices with and without tax. The cart then gets subtotal, shipping, payment fee, tax, discounts,
 * gift cards, reward points and the order total, all from nopCommerce services. A null or empty
 * cart throws NopException, and so does an uncomputable shipping or order total; a null customer
 * or store throws ArgumentNullException.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

/// <summary>
/// Builds cart snapshots in the Klarna order_lines shape.
/// </summary>
public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    /// <summary>
    /// Build a snapshot of the cart using the Klarna Checkout Order
    /// v3 shape: line prices, shipping, payment fee, tax and order totals
    /// with tax included and excluded.
    /// </summary>
    public async Task<KlarnaCartSnapshot> BuildCartSnapshotAsync(IList<ShoppingCartItem> cart,
        Customer customer, Store store, int languageId)
    {
        // A null cart also fails this test, so both cases throw.
        if (cart?.Any() != true)
            throw new NopException(global::a.bol("", 62245));

        ArgumentNullException.ThrowIfNull(customer, global::a.bol("", 59613));
        ArgumentNullException.ThrowIfNull(store, global::a.bol("", 59184));

        var snapshot = new KlarnaCartSnapshot { IsCart = true, Label = global::a.bol("", 58301), LanguageId = languageId };

        foreach (var cartItem in cart)
        {
            // Items whose product no longer exists are skipped, so Items may be shorter than the
            // cart while the totals below still cover the whole cart.
            var product = await _productService.GetProductByIdAsync(cartItem.ProductId);

            if (product == null)
                continue;

            //pricing - unit price for unit amounts, subtotal for line amounts
            var (unitPrice, _, _) = await _shoppingCartService.GetUnitPriceAsync(cartItem, true);
            // Unit amounts come from the unit price and line amounts from the item subtotal; each
            // is converted with and without tax.
            var (subTotal, _, _, _) = await _shoppingCartService.GetSubTotalAsync(cartItem, true);
            // The tax rate is taken from the line price conversion and reused for the whole item.
            var (priceIncl, taxRate) = await _taxService.GetProductPriceAsync(product, subTotal, true, customer);

            var item = new KlarnaSnapshotItem
            {
                Reference = cartItem.Id,
                ProductId = product.Id,
                Sku = product.Sku,
                Name = await _localizationService.GetLocalizedAsync(product, p => p.Name, languageId, true, true),
                Quantity = cartItem.Quantity,
                UnitPriceInclTax = (await _taxService.GetProductPriceAsync(product, unitPrice, true, customer)).Item1,
                UnitPriceExclTax = (await _taxService.GetProductPriceAsync(product, unitPrice, false, customer)).Item1,
                PriceInclTax = priceIncl,
                PriceExclTax = (await _taxService.GetProductPriceAsync(product, subTotal, false, customer)).Item1,
                TaxRate = taxRate,
                IsShipEnabled = product.IsShipEnabled,
                IsGiftCard = product.IsGiftCard
            };

            snapshot.Items.Add(item);
        }

        //cart totals
        var (subTotalDiscIncl, subTotalDiscExcl, _, subTotalIncl2, subTotalExcl2, _, _, _) =
            await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);

        // Subtotals and their discount amounts are stored separately, with and without tax.
        snapshot.SubTotalInclTax = subTotalIncl2;
        snapshot.SubTotalExclTax = subTotalExcl2;
        snapshot.SubTotalDiscountInclTax = subTotalDiscIncl;
        snapshot.SubTotalDiscountExclTax = subTotalDiscExcl;

        var (shippingTotalIncl, shippingTotalExcl, shippingTaxRate, _) =
            await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);

        // A null shipping total means shipping could not be computed, so the snapshot is refused.
        if (!shippingTotalIncl.HasValue || !shippingTotalExcl.HasValue)
            throw new NopException(global::a.bol("", 58645));

        snapshot.ShippingInclTax = shippingTotalIncl.Value;
        snapshot.ShippingExclTax = shippingTotalExcl.Value;
        snapshot.ShippingTaxRate = shippingTaxRate;

        //shipping method and pickup
        var customerShippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(
            customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);

        // Stays null when the customer has no stored shipping option for this store.
        snapshot.ShippingMethod = customerShippingOption?.Name;

        // Pickup counts only when the store allows it and the customer has a pickup point saved
        // for this store.
        snapshot.PickupInStore = _shippingSettings.AllowPickupInStore
            && (await _genericAttributeService.GetAttributeAsync<PickupPoint>(
                customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id)) != null;

        //pickup in store suppresses the delivery block
        snapshot.RequiresShipping = !snapshot.PickupInStore
            && await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);

        //payment fee
        var paymentAmount = await paymentService.GetAdditionalHandlingFeeAsync(cart, PluginLog.SystemName);

        // The fee incl. tax and its tax rate come from one call; the excl. tax amount needs a
        // second call.
        var (paymentFeeIncl, paymentFeeTaxRate) = await _taxService.GetPaymentMethodAdditionalFeeAsync(
            paymentAmount, true, customer);
        snapshot.PaymentFeeInclTax = paymentFeeIncl;
        snapshot.PaymentFeeExclTax = (await _taxService.GetPaymentMethodAdditionalFeeAsync(
            paymentAmount, false, customer)).Item1;
        snapshot.PaymentFeeTaxRate = paymentFeeTaxRate;

        //tax
        var (taxRateAmount, taxRates) = await _orderTotalCalculationService.GetTaxTotalAsync(cart, true);
        snapshot.OrderTax = taxRateAmount;
        // Only the distinct tax rates are kept; a null dictionary gives an empty list.
        snapshot.TaxRates = taxRates?.Keys.ToList() ?? new List<decimal>();

        //order total and discount
        var (orderTotal, orderTotalDiscount, _, appliedGiftCards, _, rewardPointsAmount) =
            await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, null, true);

        // A null order total cannot be sent to Klarna and throws.
        if (!orderTotal.HasValue)
            throw new NopException(global::a.bol("", 62015));

        // Applied gift cards are reduced to their usable amounts, and zero amounts are dropped.
        snapshot.OrderDiscount = orderTotalDiscount;

        //gift cards
        snapshot.GiftCards = (appliedGiftCards ?? new List<AppliedGiftCard>())
            .Select(g => g.AmountCanBeUsed)
            .Where(v => v > decimal.Zero)
            .ToList();

        snapshot.RewardPointsAmount = rewardPointsAmount;

        snapshot.OrderTotal = orderTotal.Value;

        return snapshot;
    }
}
