/*
 * Checks the small helper rules: rounding and formatting of minor-unit money, market lookup and
 * filtering by region and country list, locale choice, and the per-order lock keyed by order GUID.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Tests.Rules;

public class KlarnaHelperRuleTests
{
    [Fact]
    public void Money_rounds_half_away_from_zero_and_formats_invariantly_with_the_code()
    {
        // Rounding goes away from zero, so a half minor unit becomes 1 on the positive side and -1
        // on the negative side.
        Assert.Equal((1L, -1L), (KlarnaMoney.ToMinor(0.005m), KlarnaMoney.ToMinor(-0.005m)));
        Assert.Equal(199m, KlarnaMoney.FromMinor(19900));
        // The currency code is trimmed and upper-cased. The amount always shows two decimals with
        // a dot, whatever the current culture.
        Assert.Equal("1234.50 SEK", KlarnaMoney.Format(123450, " sek "));
        // Without a code, only the signed number is formatted.
        Assert.Equal("-0.05", KlarnaMoney.Format(-5, null));
    }

    [Fact]
    public void Markets_are_found_by_a_two_letter_code_and_limited_by_region_and_the_purchase_country_list()
    {
        // The lookup trims and ignores case, but accepts two-letter codes only.
        Assert.Equal("SEK", KlarnaMarkets.Get(" se ").Currency);
        Assert.Null(KlarnaMarkets.Get("SWE"));
        Assert.Null(KlarnaMarkets.Get("XX"));
        // Semicolons, commas and spaces all separate codes. Unknown codes are dropped, and a
        // repeated code is kept once, at its first position.
        Assert.Equal(new[] { "SE", "NO", "DK" }, KlarnaMarkets.ParseCountries("se; no ,xx DK SE"));

        var sweden = KlarnaMarkets.Get("SE");
        // An empty country list puts no limit on markets.
        Assert.True(KlarnaMarkets.IsAvailable(sweden, KlarnaRegion.Europe, ""));
        Assert.False(KlarnaMarkets.IsAvailable(sweden, KlarnaRegion.Europe, "NO,DK"));
        Assert.False(KlarnaMarkets.IsAvailable(sweden, KlarnaRegion.NorthAmerica, "SE"));
        // US is in the list but is dropped by the Europe region filter.
        Assert.Equal(new[] { "SE" }, KlarnaMarkets.Available(KlarnaRegion.Europe, "SE,US").Select(m => m.Country));
    }

    [Theory]
    [InlineData("SV-se", "SE", "sv-SE")]   // language + market country
    [InlineData("nn-NO", "NO", "nb-NO")]   // Norwegian variants become nb
    [InlineData("fr-FR", "SE", "en-SE")]   // else English in the market
    [InlineData("en-US", "BE", "fr-BE")]   // else the market's first locale
    [InlineData("sv-SE", "XX", "en-XX")]   // a market without locales
    [InlineData("sv-SE", null, "en-US")]   // no market
    public void Locale_follows_the_language_within_the_market(string culture, string country, string expected)
    {
        // Get returns null for XX, so a market without locales is built by hand.
        var market = country == "XX" ? new KlarnaMarket("XX", "EUR", KlarnaRegion.Europe, false) : KlarnaMarkets.Get(country);

        Assert.Equal(expected, KlarnaLocaleHelper.GetLocale(culture, market));
    }

    [Fact]
    public async Task Order_lock_times_out_while_held_and_a_timed_out_handle_frees_nothing()
    {
        var orderGuid = Guid.NewGuid();
        // The first lock on a GUID is entered at once.
        var held = await KlarnaOrderLock.LockAsync(orderGuid, 50);
        Assert.True(held.Entered);

        // A lock on a different GUID is independent of the held one.
        using (var other = await KlarnaOrderLock.LockAsync(Guid.NewGuid(), 50))
            Assert.True(other.Entered);

        var waiting = await KlarnaOrderLock.LockAsync(orderGuid, 50);
        // The second lock on the held GUID gives up after the 50 ms timeout.
        Assert.False(waiting.Entered);
        waiting.Dispose();
        // Disposing the timed-out handle did not free the held lock, so a further attempt still
        // times out.
        using (var again = await KlarnaOrderLock.LockAsync(orderGuid, 50))
            Assert.False(again.Entered);

        held.Dispose();
        using var after = await KlarnaOrderLock.LockAsync(orderGuid, 50);
        // Only disposing the handle that entered releases the GUID.
        Assert.True(after.Entered);
    }
}
