/*
 * Loads Klarna settings per store and turns them into API credentials, then supplies the checkout
 * checks and helpers built on them: a payment-method probe for a market, customer availability,
 * callback URLs, order notes and marking direct-capture payments as paid. Credentials flow from
 * LoadSettingsAsync through HasCredentials into the two GetCredentials overloads. The overload
 * that takes a transaction returns null when the stored test flag or region differs from the
 * current settings, so callers skip that row instead of calling Klarna with the wrong account.
 * CheckAvailabilityAsync chains the address, market and currency lookups and stops at the first
 * that fails.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    /// <summary>
    /// A null settings object reports live mode and an empty region, because the null-conditional
    /// yields false and null.
    /// </summary>
    private static string GetCredentialsMismatchMessage(KlarnaCheckoutSettings settings, KlarnaTransaction row)
    {
        return $"The Klarna transaction was created in {(row.IsTest ? "test" : "live")} mode for region {row.Region}, " +
            $"but the current settings use {(settings?.UseSandbox == true ? "test" : "live")} mode for region {settings?.Region}."
            + " The payment can't be managed with the current credentials.";
    }

    public virtual async Task<KlarnaCheckoutSettings> LoadSettingsAsync(int storeId)
    {
        return await settingService.LoadSettingAsync<KlarnaCheckoutSettings>(storeId);
    }

    /// <summary>
    /// Null settings counts as missing, and so does a user name or password that is blank or
    /// whitespace.
    /// </summary>
    public virtual bool HasCredentials(KlarnaCheckoutSettings settings)
    {
        return settings != null
            && !string.IsNullOrWhiteSpace(settings.ApiUsername)
            && !string.IsNullOrWhiteSpace(settings.ApiPassword);
    }

    /// <summary>
    /// Never returns null: missing settings fall back to empty trimmed strings, live mode and the
    /// Europe region, so call HasCredentials first when the result must be usable.
    /// </summary>
    public virtual KlarnaCredentials GetCredentials(KlarnaCheckoutSettings settings)
    {
        return new KlarnaCredentials(
            (settings?.ApiUsername ?? "").Trim(),
            (settings?.ApiPassword ?? "").Trim(),
            settings?.UseSandbox ?? false,
            settings?.Region ?? KlarnaRegion.Europe);
    }

    // Credentials for a row - null if the row was created on differently configured credentials.
    public virtual KlarnaCredentials GetCredentials(KlarnaCheckoutSettings settings, KlarnaTransaction row)
    {
        if (!HasCredentials(settings))
            return null;

        // A null row skips the match. Otherwise the test flag must equal UseSandbox and RegionId
        // must equal the numeric region, so a row with IsTest true, checked under live settings,
        // yields null.
        if (row != null && (row.IsTest != settings.UseSandbox || row.RegionId != (int)settings.Region))
            return null;

        return GetCredentials(settings);
    }

    public virtual async Task<string> TestCountrySessionAsync(KlarnaCredentials credentials, KlarnaMarket market)
    {
        // A null market throws before any request is sent.
        ArgumentNullException.ThrowIfNull(market);

        // A fixed probe order of 10000 minor units with zero tax and one summary line; the locale
        // is the market's first locale, else the default prefix joined to the country code.
        var request = new KlarnaSessionRequest
        {
            AcquiringChannel = KlarnaDefaults.AcquiringChannel,
            Intent = KlarnaDefaults.IntentBuy,
            PurchaseCountry = market.Country,
            PurchaseCurrency = market.Currency,
            Locale = market.Locales.FirstOrDefault() ?? KlarnaDefaults.DefaultLocalePrefix + market.Country,
            OrderAmount = 10000,
            OrderTaxAmount = 0,
            OrderLines = KlarnaLineBuilder.BuildSummary("Ruukkut", 10000)
        };

        var response = await _klarnaApiClient.CreateSessionAsync(credentials, request, KlarnaDefaults.RequestTimeoutSeconds);

        // Each category contributes its Name, or its Identifier when the name is blank; null
        // categories and blank results are dropped, and an empty list returns ChoiceNone.
        var methodNames = (response.PaymentMethodCategories ?? new List<KlarnaPaymentMethodCategory>())
            .Where(c => c != null)
            .Select(c => string.IsNullOrWhiteSpace(c.Name) ? c.Identifier : c.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList();

        return methodNames.Any() ? string.Join(", ", methodNames) : KlarnaDefaults.ChoiceNone;
    }

    public virtual async Task<KlarnaMarket> GetMarketAsync(Address billingAddress, KlarnaCheckoutSettings settings)
    {
        // The market comes from the billing address country and is returned only when it is
        // available for the configured region and purchase countries; settings must not be null.
        var countries = await GetTwoLetterCountryCodeAsync(billingAddress);
        var market = KlarnaMarkets.Get(countries);

        return KlarnaMarkets.IsAvailable(market, settings.Region, settings.PurchaseCountries) ? market : null;
    }

    public virtual async Task<KlarnaAvailability> CheckAvailabilityAsync(Customer customer, KlarnaCheckoutSettings settings)
    {
        // A null customer is treated like a customer without a billing address.
        var billingAddress = customer != null
            ? await _customerService.GetCustomerBillingAddressAsync(customer)
            : null;

        if (billingAddress == null)
            return KlarnaAvailability.NoBillingAddress;

        var market = await GetMarketAsync(billingAddress, settings);
        if (market == null)
            return KlarnaAvailability.CountryNotSupported;

        var marketCurrency = await GetCheckoutCurrencyAsync(market, settings);
        if (marketCurrency == null)
            return KlarnaAvailability.CurrencyNotSupported;

        return KlarnaAvailability.Available;
    }

    public virtual bool IsPublicUrl(string url)
    {
        return KlarnaTextHelper.IsPublicUrl(url);
    }

    public virtual string GetNotificationUrl(Guid orderGuid, string secret = null)
    {
        // The store root always ends in a slash, and the order guid uses the "N" format of 32 hex
        // digits without hyphens; a null or empty secret leaves out the escaped k parameter.
        var url = GetStoreUrl() + KlarnaDefaults.NotificationUrl + "?orderGuid=" + orderGuid.ToString("N");
        if (!string.IsNullOrEmpty(secret))
            url = url + "&k=" + Uri.EscapeDataString(secret);

        return url;
    }

    public virtual string GetHppStatusUrl(Guid orderGuid, string secret = null)
    {
        // Built the same way as the notification URL, but on the hosted payment page status path.
        var url = GetStoreUrl() + KlarnaDefaults.HppStatusUrl + "?orderGuid=" + orderGuid.ToString("N");
        if (!string.IsNullOrEmpty(secret))
            url = url + "&k=" + Uri.EscapeDataString(secret);

        return url;
    }

    private async Task<string> GetStateProvinceIsoAsync(Address address, string country)
    {
        // No state to validate unless both the country and a state are known
        if (string.IsNullOrWhiteSpace(country) || address.StateProvinceId == null)
            return null;

        var region = await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value);
        var abbreviation = region?.Abbreviation?.Trim();

        // Joins country and abbreviation, so "US" with "CA" gives "US-CA"; a missing state or
        // blank abbreviation gives null.
        return string.IsNullOrWhiteSpace(abbreviation)
            ? null
            : $"{country}-{abbreviation}";
    }

    public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false)
    {
        // A null order or blank note writes nothing, not even the error log.
        if (order == null || string.IsNullOrWhiteSpace(note))
            return;

        // Error notes also go to the error log with the order number and id, and every note stays
        // hidden from the customer.
        if (error)
            await logger.ErrorAsync($"Klarna payment note for order {order.CustomOrderNumber} ({order.Id}): {note}");

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    private async Task MarkOrderPaidIfRequiredAsync(string paymentMethodType, Order order)
    {
        // Only the direct-capture method types count as paid at completion, and the order
        // processing service must still allow marking the order paid.
        if (!IsDirectCapturePayment(paymentMethodType) || !await _orderProcessingService.CanMarkOrderAsPaidAsync(order))
            return;

        await _orderProcessingService.MarkOrderAsPaidAsync(order);
    }

    private static string AppendQuery(string url, string parameter)
    {
        // Any '?' in the URL counts as an existing query, so "a?x=1" plus "y=2" gives "a?x=1&y=2".
        return url + (url.Contains('?') ? "&" : "?") + parameter;
    }

    private static bool IsDirectCapturePayment(string paymentMethodType)
    {
        // Matches five method types through KlarnaStatus.Is; any other type returns false.
        return KlarnaStatus.Is(paymentMethodType, KlarnaDefaults.MethodTypeDirectBank) ||
            KlarnaStatus.Is(paymentMethodType, KlarnaDefaults.MethodTypeDirectDebit) ||
            KlarnaStatus.Is(paymentMethodType, KlarnaDefaults.MethodTypeInvoice) ||
            KlarnaStatus.Is(paymentMethodType, KlarnaDefaults.MethodTypePaywith) ||
            KlarnaStatus.Is(paymentMethodType, KlarnaDefaults.MethodTypeSepaDirectDebit);
    }
}
