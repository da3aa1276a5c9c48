/*
 * Turns a stored Klarna authorization into an order and records the outcome on the transaction
 * row. It also resolves the checkout currency, a two-letter country code and a language. Currency
 * choice tries the working currency first, then the primary store currency, then an optional
 * conversion to the market currency.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    public async Task<KlarnaOrderCreated> CreateOrderFromAuthorizationAsync(KlarnaTransaction row, KlarnaCredentials credentials, int timeoutSeconds)
    {
        // The incremented count is saved only by the UpdateAsync below, so it is not persisted
        // here if CreateOrderAsync throws.
        row.Attempts++;
        KlarnaOrderCreated created = await _klarnaApiClient.CreateOrderAsync(credentials, row.AuthorizationToken, row.OrderRequestJson, timeoutSeconds);
        row.KlarnaOrderId = created.OrderId.Trim();
        row.FraudStatus = created.FraudStatus?.Trim();
        // Keeps the earlier payment method type when the truncated value from Klarna is null.
        row.PaymentMethodType = KlarnaTextHelper.Truncate(created.AuthorizedPaymentMethod?.Type, 60) ?? row.PaymentMethodType;
        // The tokens and note are cleared only after an order id is stored, and all changes are
        // written in one update.
        row.AuthorizationToken = null;
        row.ClientToken = null;
        row.Note = null;
        await transactionService.UpdateAsync(row);
        return created;
    }

    /// <summary>
    /// The flag is true only when the market currency had to be looked up. A null result means the
    /// market currency is neither the working nor primary currency and cannot be converted.
    /// </summary>
    private async Task<(Currency CheckoutCurrency, decimal RateToBase, bool Converted)?> GetCheckoutCurrencyAsync(KlarnaMarket market, KlarnaCheckoutSettings settings)
    {
        Currency primary = await _currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
        Currency working = await workContext.GetWorkingCurrencyAsync();

        if (working != null && CurrencyCodesEqual(working.CurrencyCode, market.Currency))
            return (working, CurrencyRate(working, primary), false);

        // For the primary currency the rate to base is 1.
        if (CurrencyCodesEqual(primary.CurrencyCode, market.Currency))
            return (primary, 1, false);

        if (settings.ConvertToMarketCurrency)
        {
            Currency target = await _currencyService.GetCurrencyByCodeAsync(market.Currency);
            // A currency that is missing or has a zero or negative rate is skipped, so the method
            // returns null.
            if (target != null && target.Rate > 0)
                return (target, CurrencyRate(target, primary), true);
        }

        return null;
    }

    private async Task<string> GetTwoLetterCountryCodeAsync(Address? address)
    {
        if (address?.CountryId == null)
            return null;

        Country country = await countryService.GetCountryByIdAsync(address.CountryId.Value);
        // For example, " de" becomes "DE"; any result not exactly two characters long yields null.
        string value = (country?.TwoLetterIsoCode ?? "").Trim().ToUpperInvariant();

        return value.Length == 2 ? value : null;
    }

    private async Task<Language> GetCulturedLanguageAsync(int languageId)
    {
        Language language = null;

        if (languageId > 0)
            language = await languageService.GetLanguageByIdAsync(languageId);

        // Falls back to the working language when the id is zero or negative, or when no language
        // with that id is found.
        return language ?? await workContext.GetWorkingLanguageAsync();
    }
}
