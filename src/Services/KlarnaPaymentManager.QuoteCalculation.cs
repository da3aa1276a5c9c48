/*
 * Turns a total into a Klarna quote. The total is scaled by the rate, rounded for the target
 * currency, converted to minor units and checked against the minimum and maximum. Detailed order
 * lines are then tried from the snapshot and validated against the amount and tax; when the
 * setting is off, no snapshot exists, validation rejects them or anything throws, a single summary
 * line with zero tax is used instead. The resulting session request is serialized, and the
 * fingerprint is computed from that JSON. The widget code compares this fingerprint to decide
 * whether an open session still matches the cart.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    #region Methods

    /// <summary>
    /// Builds the Klarna quote for a cart total, region and currency.
    /// </summary>
    /// <param name="language">The working language.</param>
    /// <param name="orderTotal">The cart total.</param>
    /// <param name="rate">The currency exchange rate.</param>
    /// <param name="currency">The quote currency.</param>
    /// <param name="market">The resolved Klarna market.</param>
    /// <param name="requiresShipping">Whether shipping is required.</param>
    /// <param name="converted">Whether the total was converted to another currency.</param>
    /// <param name="settings">The plugin settings.</param>
    /// <param name="snapshot">The cart snapshot used for order lines.</param>
    /// <param name="summaryName">The name of the summary line.</param>
    /// <returns>A task containing the quote.</returns>
    private async Task<KlarnaQuote> ComputeQuoteAsync(KlarnaMarket market, decimal orderTotal, Currency currency, decimal rate, bool converted, Language language,
        KlarnaCartSnapshot snapshot, KlarnaCheckoutSettings settings, string summaryName, bool requiresShipping)
    {
        // Without a language, id 0 is used for every locale lookup below.
        int languageId = language?.Id ?? 0;

        // For example, an order total of 100 at rate 0.088 gives 8.8, which is rounded for the
        // currency before it becomes minor units.
        decimal amount = await RoundAsync(orderTotal * rate, currency);
        long amountMinor = KlarnaMoney.ToMinor(amount);
        // Zero or negative minor amounts are refused with the localized minimum-amount message.
        if (amountMinor <= 0)
            throw new NopException(await GetLocaleStringAsync(KlarnaDefaults.Resources.MinimumAmount, languageId));

        // Amounts above the Klarna maximum are refused, and the formatted amount is placed into
        // the localized message.
        if (amountMinor > KlarnaDefaults.MaxAmountMinor)
            throw new NopException(string.Format(await GetLocaleStringAsync(KlarnaDefaults.Resources.MaximumAmount, languageId),
                KlarnaDefaults.Resources.AmountBreakdown + KlarnaMoney.Format(amountMinor, market.Currency) + KlarnaDefaults.Resources.AmountBreakdownEnd));

        //'Language.LanguageCulture' may be null
        KlarnaQuote quote = new()
        {
            Market = market,
            Country = market.Country,
            CurrencyCode = market.Currency,
            Rate = rate,
            OrderTotal = orderTotal,
            AmountMinor = amountMinor,
            Locale = KlarnaLocaleHelper.GetLocale(language?.LanguageCulture, market),
            RequiresShipping = requiresShipping,
            LanguageId = languageId
        };
        // The note exists only for converted amounts. It records the original total, the result in
        // the market currency, the rate and the country.
        quote.ConversionNote = !converted
            ? null
            : KlarnaDefaults.Resources.PriceNote
            + orderTotal.ToString(KlarnaDefaults.Resources.TotalFormat) + KlarnaDefaults.Resources.To + KlarnaMoney.Format(amountMinor, market.Currency) + KlarnaDefaults.Resources.AtRate
            + rate.ToString(KlarnaDefaults.Resources.RateFormat) + KlarnaDefaults.Resources.ForMarket + market.Country + KlarnaDefaults.Resources.FullStop;

        // Lines stay null until a detailed set passes validation; the null is what selects the
        // summary fallback below.
        List<KlarnaOrderLine> lines = null;
        long taxMinor = 0;
        //order lines are optional — fall back to one summary line on any problem
        if (settings.SendOrderLines && snapshot is not null)
            try
            {
                // Everything from these lookups through validation runs inside the try, so a
                // failure in any of them leads to the summary line.
                string extraLineName = await GetLocaleStringAsync(KlarnaDefaults.Resources.ExtraLineName, languageId);
                KlarnaLineTexts lineTexts = await GetLineTextsAsync(languageId);
                // The builder aims at the already-computed minor amount and reports the tax it
                // placed on the lines and the minor units it had to adjust for rounding.
                List<KlarnaOrderLine> builtLines = KlarnaLineBuilder.Build(snapshot, rate, amountMinor, market.SalesTaxLine, lineTexts, extraLineName,
                    out long lineTaxMinor, out long roundingMinor);
                // A null rejection means the lines are accepted. Otherwise the reason is logged as
                // a warning and the built lines are dropped.
                string rejection = KlarnaLineBuilder.Validate(builtLines, amountMinor, lineTaxMinor);
                if (rejection is null)
                {
                    lines = builtLines;
                    taxMinor = lineTaxMinor;
                    // A rounding adjustment is only logged, and only in debug mode; the lines are
                    // used either way.
                    if (showDebugInfo && roundingMinor != 0)
                        await LogDebugAsync(KlarnaDefaults.Resources.DebugStart + snapshot.Label + KlarnaDefaults.Resources.DebugMiddle + KlarnaMoney.Format(roundingMinor, market.Currency)
                            + KlarnaDefaults.Resources.To + KlarnaMoney.Format(amountMinor, market.Currency) + KlarnaDefaults.Resources.FullStop);
                }
                else
                    await logger.WarningAsync(KlarnaDefaults.Resources.WarningStart + snapshot.Label + KlarnaDefaults.Resources.WarningMiddle + rejection + KlarnaDefaults.Resources.WarningEnd);
            }
            catch (Exception exception)
            {
                await logger.WarningAsync(KlarnaDefaults.Resources.WarningStart + snapshot.Label + KlarnaDefaults.Resources.ErrorMiddle + exception.Message + KlarnaDefaults.Resources.WarningEnd, exception);
            }

        // The summary line carries the whole amount, and the tax is forced to zero even if an
        // earlier attempt computed some.
        if (lines == null)
        {
            //a single summary line
            lines = KlarnaLineBuilder.BuildSummary(summaryName, amountMinor);
            taxMinor = 0;
            quote.LinesMode = KlarnaLinesMode.Summary;
        }
        else
            quote.LinesMode = KlarnaLinesMode.Detailed;

        quote.Lines = lines;
        quote.TaxMinor = taxMinor;
        // All amounts in the request are minor units, and the lines are the same list stored on
        // the quote.
        quote.Request = new KlarnaSessionRequest
        {
            PurchaseCountry = market.Country,
            PurchaseCurrency = market.Currency,
            Locale = quote.Locale,
            OrderAmount = amountMinor,
            OrderTaxAmount = taxMinor,
            OrderLines = lines
        };
        quote.RequestJson = KlarnaJson.Serialize(quote.Request);
        // The fingerprint comes from the serialized request, so any change to the amount, tax,
        // locale or lines changes it.
        quote.Fingerprint = KlarnaTextHelper.Fingerprint(quote.RequestJson);

        return quote;
    }

    #endregion
}
