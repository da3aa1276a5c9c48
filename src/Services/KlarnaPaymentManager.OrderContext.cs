/*
 * Gathers the per-order inputs that Klarna calls need: the localized captions for the lines that
 * are not products, the settings, stored transaction and credentials for acting on an existing
 * Klarna order, and the currency and rate used to express the order's amounts in the market
 * currency. GetOrderContextAsync reports problems through the error text in its last tuple item
 * instead of throwing, so callers must check that item before using the others.
 * ResolveOrderCurrencyAsync tries the customer's currency first, then the primary currency, and
 * only then an optional conversion to the market currency.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    /// <summary>Loads the localized captions used for the non-product order lines.</summary>
    private async Task<KlarnaLineTexts> GetLineTextsAsync(int languageId)
    {
        // Each caption is looked up with its own key in the given language, one awaited call after
        // another; the finished set is what the line builder uses to name shipping, fee, discount,
        // gift-card, reward-point, attribute, tax and rounding lines.
        var texts = new KlarnaLineTexts();
        texts.Shipping = await GetLocaleStringAsync(global::a.bol("", 61717), languageId);
        texts.PaymentFee = await GetLocaleStringAsync(global::a.bol("", 59884), languageId);
        texts.Discount = await GetLocaleStringAsync(global::a.bol("", 63606), languageId);
        texts.OrderDiscount = await GetLocaleStringAsync(global::a.bol("", 63211), languageId);
        texts.GiftCard = await GetLocaleStringAsync(global::a.bol("", 63047), languageId);
        texts.RewardPoints = await GetLocaleStringAsync(global::a.bol("", 58906), languageId);
        texts.CheckoutAttributes = await GetLocaleStringAsync(global::a.bol("", 61923), languageId);
        texts.Tax = await GetLocaleStringAsync(global::a.bol("", 60838), languageId);
        texts.Rounding = await GetLocaleStringAsync(global::a.bol("", 57490), languageId);
        return texts;
    }

    /// <summary>Collects the store settings, the stored transaction and the credentials for an order; the last item holds an error text when something is missing.</summary>
    private async Task<(KlarnaCheckoutSettings settings, KlarnaTransaction transaction, KlarnaCredentials credentials, string klarnaOrderId, string error)> GetOrderContextAsync(Order order)
    {
        var settings = await LoadSettingsAsync(order.StoreId);
        // The Klarna order id is the order's authorization transaction id. When it is null or
        // blank, the order was never tied to a Klarna order, so only the settings come back with
        // an error text.
        var klarnaOrderId = order.AuthorizationTransactionId?.Trim();
        if (string.IsNullOrWhiteSpace(klarnaOrderId))
            return (settings, null, null, null, global::a.bol("", 58626));

        // The transaction is not required to exist; a null result is passed on to the credential
        // lookup and returned to the caller as it is.
        var transaction = await transactionService.GetByKlarnaOrderIdAsync(klarnaOrderId);
        // The store settings are checked first, so an incomplete configuration is reported before
        // any transaction-specific credential choice is made.
        if (!HasCredentials(settings))
            return (settings, transaction, null, klarnaOrderId, global::a.bol("", 59720));

        // A null result means the settings and the stored transaction do not match; the mismatch
        // message is built from both so the caller can say which side differs.
        var credentials = GetCredentials(settings, transaction);
        if (credentials == null)
            return (settings, transaction, null, klarnaOrderId, GetCredentialsMismatchMessage(settings, transaction));

        // Success is the only outcome where the error item is null and the credentials are set.
        return (settings, transaction, credentials, klarnaOrderId, null);
    }

    /// <summary>Picks the currency to send for the market, the rate to scale amounts with, and whether amounts are converted to the market currency; null when no suitable currency exists.</summary>
    private async Task<(Currency currency, decimal rate, bool converted)?> ResolveOrderCurrencyAsync(Order order, KlarnaMarket market, KlarnaCheckoutSettings settings)
    {
        var primaryCurrency = await GetPrimaryCurrencyAsync();

        // First case: the customer paid in the market currency. The rate is 1 when that currency
        // is also the primary one; otherwise it is the rate stored on the order, or, when that is
        // zero or less, one computed between the two currency records. For example, with primary
        // SEK, a customer and market in EUR, and a stored rate of 0.088, the rate is 0.088 and
        // converted is false, because the customer already saw those amounts.
        if (CurrencyCodesEqual(order.CustomerCurrencyCode, market.Currency))
        {
            var customerCurrency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
            var rate = CurrencyCodesEqual(order.CustomerCurrencyCode, primaryCurrency.CurrencyCode)
                ? decimal.One
                : order.CurrencyRate > decimal.Zero
                    ? order.CurrencyRate
                    : CurrencyRate(customerCurrency, primaryCurrency);
            // If the customer's currency record cannot be found, the primary currency object is
            // returned, but the rate chosen above is still used.
            return (customerCurrency ?? primaryCurrency, rate, false);
        }

        // Second case: the market currency is the store's primary currency, so amounts need no
        // scaling.
        if (CurrencyCodesEqual(primaryCurrency.CurrencyCode, market.Currency))
            return (primaryCurrency, decimal.One, false);

        // Third case: conversion happens only when the setting allows it and the market currency
        // exists with a positive rate. Converted is true here, which makes the quote carry a
        // conversion note.
        if (settings.ConvertToMarketCurrency)
        {
            var marketCurrency = await _currencyService.GetCurrencyByCodeAsync(market.Currency);
            if (marketCurrency != null && marketCurrency.Rate > decimal.Zero)
                return (marketCurrency, CurrencyRate(marketCurrency, primaryCurrency), true);
        }

        // Null means none of the three cases applied; the order quote turns this into a
        // no-currency error.
        return null;
    }
}
