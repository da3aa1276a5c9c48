using System;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;

/// <summary>
/// <para>
/// Klarna amounts are integers in minor units: the amount times 100.
/// </para>
/// <para>
/// nopCommerce amounts are decimals, so every conversion here rounds
/// half away from zero to whole minor units.
/// </para>
/// </summary>
public static class KlarnaMoney
{
    /// <summary>Major units to minor units, rounded half-up to whole minor units.</summary>
    public static long ToMinor(decimal amount)
        => (long)Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>Minor units back to a major-unit decimal (100 öre -> 1.00).</summary>
    public static decimal FromMinor(long minor) => minor / 100m;

    /// <summary>
    /// Human-readable amount (e.g. "199.00 SEK"),
    /// derived from integer minor units.
    /// </summary>
    public static string Format(long minor, string currencyCode)
    {
        var major = FromMinor(minor).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        var code = (currencyCode ?? "").Trim().ToUpperInvariant();
        return code.Length == 0 ? major : major + " " + code;
    }
}
