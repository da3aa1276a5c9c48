/*
 * Provides the two entry points that produce Klarna quotes, one from a live shopping cart and one
 * from a placed order. Both resolve the Klarna market from the billing address and a currency for
 * it, throwing localized errors when either is missing. Both build a snapshot only when order
 * lines are enabled and fall back to an amount-only quote when the snapshot fails. Both decide
 * whether shipping is required and then hand everything to ComputeQuoteAsync. The cart path also
 * records the plugin as the customer's selected payment method and uses the working language; the
 * order path uses the order's customer language and the order's own currency handling.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Tax;
using Order = Nop.Core.Domain.Orders.Order;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

/// <summary>
/// Computes Klarna quotes from shopping carts and orders.
/// </summary>
public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    /// <summary>
    /// Builds the Klarna quote for a shopping cart of the given customer and store.
    /// </summary>
    public virtual async Task<KlarnaQuote> BuildCartQuoteAsync(IList<ShoppingCartItem> cart, Customer customer,
        Store store, KlarnaCheckoutSettings settings)
    {
        // A null or empty cart is refused before the other arguments are checked.
        if (cart == null || cart.Count == 0)
            throw new NopException(await GetLocaleStringAsync(PluginLoggingLocales.CartEmpty));
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(store);

        // Null settings are loaded for the store.
        settings ??= await LoadSettingsAsync(store.Id);

        // The market is chosen from the customer's billing address, so a customer without one
        // cannot get a quote.
        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        if (billingAddress == null)
            throw new NopException(await GetLocaleStringAsync(PluginLoggingLocales.NoBillingAddress));

        var market = await GetMarketAsync(billingAddress, settings)
                     ?? throw new NopException(await GetLocaleStringAsync(PluginLoggingLocales.NoMarket));
        // The result carries the currency, the rate and the converted flag, which are passed on as
        // Item1 to Item3.
        var charge = await GetCheckoutCurrencyAsync(market, settings)
                     ?? throw new NopException(await GetLocaleStringAsync(PluginLoggingLocales.NoCurrency));

        // Persist the plugin as the customer's selected payment method.
        var selected = await _genericAttributeService.GetAttributeAsync<string>(
            customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, store.Id);
        // Building a cart quote has a side effect: it saves the plugin as the customer's selected
        // payment method for this store, and the save is skipped when it is already selected,
        // compared without case.
        if (!string.Equals(selected, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
        {
            await _genericAttributeService.SaveAttributeAsync(
                customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);
        }

        // Order total including the payment method fee.
        var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(
            cart, usePaymentMethodAdditionalFee: true);
        // The total is nullable, and the pattern refuses null as well as zero or negative totals.
        if (orderTotal is not > decimal.Zero)
            throw new NopException(await GetLocaleStringAsync(PluginLoggingLocales.ZeroTotal));

        var language = await workContext.GetWorkingLanguageAsync();

        // A null snapshot is allowed and makes ComputeQuoteAsync use the summary line.
        KlarnaCartSnapshot? snapshot = null;
        if (settings.SendOrderLines)
        {
            try
            {
                // A failure here is logged as a warning and the quote is still built, only without
                // detailed lines.
                snapshot = await BuildCartSnapshotAsync(
                    cart, customer, store, language?.Id ?? 0);
            }
            catch (Exception ex)
            {
                await logger.WarningAsync(
                    $"{PluginLog.LogPrefix} cart snapshot for customer {customer.Id} failed: {ex.Message}. "
                    + "Falling back to amount-only.", ex);
            }
        }

        // Without a snapshot, the cart items decide whether shipping is required.
        bool requiresShipping = snapshot?.RequiresShipping
                                ?? await HasShippableItemAsync(cart, customer, store.Id);

        // The summary line name is used only when detailed lines are not sent.
        var quote = await ComputeQuoteAsync(
            market,
            orderTotal.Value,
            charge.Item1,
            charge.Item2,
            charge.Item3,
            language,
            snapshot,
            settings,
            await GetLocaleStringAsync(PluginLoggingLocales.SummaryLine),
            requiresShipping);

        // Debug logging shows the original total next to the minor amount, tax, rate and
        // fingerprint actually produced.
        if (showDebugInfo)
        {
            await LogDebugAsync(
                $"{PluginLog.LogPrefix} quote[cart] customer={customer.Id} store={store.Id} orderTotal(original)={orderTotal.Value} "
                + $"amount(minor)={KlarnaMoney.Format(quote.AmountMinor, quote.CurrencyCode)} tax(minor)={quote.TaxMinor} rate={quote.Rate} "
                + $"country={quote.Country} locale={quote.Locale} lines={quote.LinesMode} ({quote.Lines.Count}) "
                + $"fingerprint={quote.Fingerprint}");
        }

        return quote;
    }

    /// <summary>
    /// Builds the Klarna quote for an existing order, in the order's customer language.
    /// </summary>
    public virtual async Task<KlarnaQuote> BuildOrderQuoteAsync(Order order, KlarnaCheckoutSettings settings)
    {
        // A null order is refused at once.
        ArgumentNullException.ThrowIfNull(order);

        settings ??= await LoadSettingsAsync(order.StoreId);

        // Every message and line text for an order quote uses the customer's language from the
        // order, not the current request's.
        var languageId = order.CustomerLanguageId;

        // Market from the order's billing address.
        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId)
            ?? throw new NopException(await GetLocaleStringAsync(PluginLoggingLocales.NoBillingAddress, languageId));

        // The market comes from the billing address stored on the order.
        var market = await GetMarketAsync(billingAddress, settings)
                     ?? throw new NopException(await GetLocaleStringAsync(PluginLoggingLocales.NoMarket, languageId));

        // The order path uses ResolveOrderCurrencyAsync, which takes the order's stored currency
        // and rate into account.
        var charge = await ResolveOrderCurrencyAsync(order, market, settings)
                     ?? throw new NopException(await GetLocaleStringAsync(PluginLoggingLocales.NoCurrency, languageId));

        var language = await GetAddressLanguageAsync(languageId);

        // The snapshot is built from the stored order, and a failure is only logged so the quote
        // can still be made without lines.
        KlarnaCartSnapshot? snapshot = null;
        if (settings.SendOrderLines)
        {
            try
            {
                snapshot = await BuildOrderSnapshotAsync(order);
            }
            catch (Exception ex)
            {
                await logger.WarningAsync(
                    $"{PluginLog.LogPrefix} snapshot for order {order.Id} failed: {ex.Message}. Falling back to amount-only.", ex);
            }
        }

        // Computed from the order itself, so it holds even when no snapshot exists.
        bool requiresShipping = order.ShippingStatus != ShippingStatus.ShippingNotRequired && !order.PickupInStore;

        // The summary line name is the localized template filled with the order's custom order
        // number.
        var paymentNoteLabel = string.Format(
            await GetLocaleStringAsync(PluginLoggingLocales.PaymentNoteLabel, languageId), order.CustomOrderNumber);

        // The order's stored total is passed and scaled by the rate chosen above.
        var quote = await ComputeQuoteAsync(
            market,
            order.OrderTotal,
            charge.Item1,
            charge.Item2,
            charge.Item3,
            language,
            snapshot,
            settings,
            paymentNoteLabel,
            requiresShipping);

        // The debug line also shows the order's own currency code and rate, so they can be
        // compared with the rate the quote used.
        if (showDebugInfo)
        {
            await LogDebugAsync(
                $"{PluginLog.LogPrefix} quote[order] id={order.Id} orderTotal(original)={order.OrderTotal} "
                + $"CustomerCurrencyCode={order.CustomerCurrencyCode} CurrencyRate={order.CurrencyRate} "
                + $"amount(minor)={KlarnaMoney.Format(quote.AmountMinor, quote.CurrencyCode)} tax(minor)={quote.TaxMinor} rate={quote.Rate} "
                + $"country={quote.Country} locale={quote.Locale} lines={quote.LinesMode} ({quote.Lines.Count}) "
                + $"fingerprint={quote.Fingerprint}");
        }

        return quote;
    }
}
