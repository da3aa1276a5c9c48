using System.Linq;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;

/// <summary>
/// Picks a Klarna checkout locale from nopCommerce's current language culture.
/// </summary>
public static class KlarnaLocaleHelper
{
    public static string GetLocale(string languageCulture, KlarnaMarket market)
    {
        string Find(string candidate) => market.Locales.FirstOrDefault(l => string.Equals(l, candidate, System.StringComparison.OrdinalIgnoreCase));

        if (market == null) return "en-US";

        string culture = (languageCulture ?? "").Trim();
        string language = culture.Length >= 2 ? culture.Substring(0, 2).ToLowerInvariant() : "";

        if (language == "no" || language == "nn")// normalize values to nb
            language = "nb";

        // Two-letter language code plus market country, e.g. en + GB
        if (language.Length == 2)
        {
            var locale = Find(language + "-" + market.Country);
            if (locale != null) return locale;
        }

        return  Find("en-" + market.Country)
             ?? market.Locales.FirstOrDefault()
             ?? "en-" + market.Country;
    }
}
