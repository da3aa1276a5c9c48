/*
 * Holds a fixed table of Klarna purchase markets, each pairing a two-letter country with its
 * currency, region, sales-tax-line flag and ordered locale list, and answers which of them a store
 * may offer. Get normalizes a country code and finds its row. ParseCountries turns a separated
 * list into known, upper-case, de-duplicated codes by checking each one with Get. IsAvailable and
 * Available combine a region match with that list. The table is built once and never changed, so
 * every caller shares the same market instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;

public sealed class KlarnaMarket
{
    public KlarnaMarket(
        string country,
        string currency,
        KlarnaRegion region,
        bool salesTaxLine,
        params string[] locales)
    {
        Country = country;
        Currency = currency;
        Region = region;
        SalesTaxLine = salesTaxLine;
        // A null locales array becomes an empty one, so Locales is never null and callers can
        // enumerate it without a check.
        Locales = locales ?? Array.Empty<string>();
    }

    public string Country { get; }
    public string Currency { get; }
    public KlarnaRegion Region { get; }
    public bool SalesTaxLine { get; }
    /// <summary>
    /// Order matters here: KlarnaLocaleHelper falls back to the first entry when neither the
    /// shopper's language nor English matches the market country.
    /// </summary>
    public IReadOnlyList<string> Locales { get; }
}

/// <summary>
/// Supported purchase countries with their currencies and locales per Checkout v3 region.
/// Availability is per-store plus store-scoped purchase_country — not every row is always selectable.
/// </summary>
public static class KlarnaMarkets
{
    /// <summary>Currency is per market (not one shared EUR).</summary>
    private static readonly KlarnaMarket[] _all = new[]
    {
        // Europe
        new KlarnaMarket("AT", "EUR", KlarnaRegion.Europe, false, "de-AT", "en-AT"),
        new KlarnaMarket("BE", "EUR", KlarnaRegion.Europe, false, "fr-BE", "nl-BE", "de-BE"),
        new KlarnaMarket("CH", "CHF", KlarnaRegion.Europe, false, "de-CH", "fr-CH", "it-CH", "en-CH"),
        new KlarnaMarket("CZ", "CZK", KlarnaRegion.Europe, false, "cs-CZ", "en-CZ"),
        new KlarnaMarket("DE", "EUR", KlarnaRegion.Europe, false, "de-DE", "en-DE"),
        new KlarnaMarket("DK", "DKK", KlarnaRegion.Europe, false, "da-DK", "en-DK"),
        new KlarnaMarket("ES", "EUR", KlarnaRegion.Europe, false, "es-ES", "en-ES"),
        new KlarnaMarket("FI", "EUR", KlarnaRegion.Europe, false, "fi-FI", "sv-FI", "en-FI"),
        new KlarnaMarket("FR", "EUR", KlarnaRegion.Europe, false, "fr-FR", "en-FR"),
        new KlarnaMarket("GB", "GBP", KlarnaRegion.Europe, false, "en-GB"),
        new KlarnaMarket("GR", "EUR", KlarnaRegion.Europe, false, "el-GR", "en-GR"),
        new KlarnaMarket("HU", "HUF", KlarnaRegion.Europe, false, "hu-HU", "en-HU"),
        new KlarnaMarket("IE", "EUR", KlarnaRegion.Europe, false, "en-IE"),
        new KlarnaMarket("IT", "EUR", KlarnaRegion.Europe, false, "it-IT", "en-IT"),
        new KlarnaMarket("NL", "EUR", KlarnaRegion.Europe, false, "nl-NL", "en-NL"),
        new KlarnaMarket("NO", "NOK", KlarnaRegion.Europe, false, "nb-NO", "en-NO"),
        new KlarnaMarket("PL", "PLN", KlarnaRegion.Europe, false, "pl-PL", "en-PL"),
        new KlarnaMarket("PT", "EUR", KlarnaRegion.Europe, false, "pt-PT", "en-PT"),
        new KlarnaMarket("RO", "RON", KlarnaRegion.Europe, false, "ro-RO", "en-RO"),
        new KlarnaMarket("SE", "SEK", KlarnaRegion.Europe, false, "sv-SE", "en-SE"),
        new KlarnaMarket("SK", "EUR", KlarnaRegion.Europe, false, "sk-SK", "en-SK"),

        // North America
        new KlarnaMarket("US", "USD", KlarnaRegion.NorthAmerica, true, "en-US", "es-US"),
        new KlarnaMarket("CA", "CAD", KlarnaRegion.NorthAmerica, true, "en-CA", "fr-CA"),
        new KlarnaMarket("MX", "MXN", KlarnaRegion.NorthAmerica, false, "es-MX", "en-MX"),

        // Oceania
        new KlarnaMarket("AU", "AUD", KlarnaRegion.Oceania, false, "en-AU"),
        new KlarnaMarket("NZ", "NZD", KlarnaRegion.Oceania, false, "en-NZ"),
    };

    public static IReadOnlyList<KlarnaMarket> All => _all;

    public static KlarnaMarket Get(string country)
    {
        // Trimming and upper-casing let " se " match "SE". A null or empty input, or anything not
        // exactly two characters after trimming, returns null without scanning the table.
        var code = (country ?? "").Trim().ToUpperInvariant();
        if (code.Length != 2) return null;
        // A well-formed code that is not in the table, e.g. "XX", also yields null.
        return _all.FirstOrDefault(m => m.Country == code);
    }

    /// <summary>
    /// Builds a new list on each call, in table order.
    /// </summary>
    public static IList<KlarnaMarket> ForRegion(KlarnaRegion region)
        => _all.Where(m => m.Region == region).ToList();

    /// <summary>Comma, semicolon or space separated ISO-3166 alpha-2 codes, e.g. "SE,NO,DK".</summary>
    public static IList<string> ParseCountries(string csv)
        => (csv ?? "")
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(c => c.ToUpperInvariant())
            .Where(c => Get(c) != null)
            .Distinct()
            .ToList();

    public static bool IsAvailable(KlarnaMarket market, KlarnaRegion region, string purchaseCountriesCsv)
    {
        if (market == null || market.Region != region) return false;
        var allowed = ParseCountries(purchaseCountriesCsv);
        // An empty allowed list means no restriction. A blank setting, or one listing only unknown
        // codes like "XX", therefore makes every market of the region available. With "SE,NO" in
        // the Europe region, the NO market passes and DE is rejected.
        return allowed.Count == 0 || allowed.Contains(market.Country);
    }

    /// <summary>
    /// Re-parses the CSV once per table row, and the result keeps the table's order.
    /// </summary>
    public static IList<KlarnaMarket> Available(KlarnaRegion region, string purchaseCountriesCsv)
        => _all.Where(m => IsAvailable(m, region, purchaseCountriesCsv)).ToList();
}
