/*
 * Checks how KlarnaLineBuilder turns a cart snapshot into order lines in minor units at a given
 * currency rate. Build reports the total tax and any rounding difference it needed to reach the
 * target amount. Validate then checks a finished line set against the order amount and tax,
 * returning null when it passes or the message of the first broken rule.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Tests.Rules;

public class KlarnaLineBuilderTests
{
    /// <summary>
    /// Uses the same unit and line price with and without tax. The tax rate is a percentage, such
    /// as 25 for 25%.
    /// </summary>
    private static KlarnaSnapshotItem Item(int quantity, decimal unit, decimal line, decimal taxRate = 0m) => new()
    {
        ProductId = 7, Name = "Mug", Quantity = quantity, IsShipEnabled = true, TaxRate = taxRate,
        UnitPriceInclTax = unit, UnitPriceExclTax = unit, PriceInclTax = line, PriceExclTax = line
    };

    /// <summary>
    /// The rate defaults to 1, so snapshot amounts map directly to minor units. The last two
    /// builder arguments are left null.
    /// </summary>
    private static List<KlarnaOrderLine> Build(KlarnaCartSnapshot snapshot, long target, bool salesTaxLine, out long tax, out long rounding, decimal rate = 1m)
        => KlarnaLineBuilder.Build(snapshot, rate, target, salesTaxLine, null, null, out tax, out rounding);

    [Fact]
    public void Tax_is_on_each_line_including_the_negative_subtotal_discount_when_prices_include_tax()
    {
        var snapshot = new KlarnaCartSnapshot
        {
            Items = { Item(2, 125m, 250m, 25m) },
            SubTotalInclTax = 250m, SubTotalDiscountInclTax = 12.5m, SubTotalDiscountExclTax = 10m,
            ShippingInclTax = 62.5m, ShippingTaxRate = 25m
        };

        var lines = Build(snapshot, 30000, false, out var tax, out var rounding);

        // 2 × 125 makes 25000. The tax-inclusive discount of 12.5 is sent negative as -1250, and
        // shipping is 6250. Together they reach the 30000 target.
        Assert.Equal(new long[] { 25000, -1250, 6250 }, lines.Select(l => l.TotalAmount));
        // Line tax is taken out of tax-inclusive amounts. At 25%, 250 carries 50 (5000), the
        // discount carries 12.5 - 10 = 2.5 (-250), and shipping carries 12.5 (1250).
        Assert.Equal(new long[] { 5000, -250, 1250 }, lines.Select(l => l.TotalTaxAmount));
        // Tax rates are sent in hundredths of a percent, so 25% becomes 2500.
        Assert.All(lines, l => Assert.Equal(2500, l.TaxRate));
        Assert.Equal(6000, tax);
        Assert.Equal(0, rounding);
        Assert.Null(KlarnaLineBuilder.Validate(lines, 30000, tax));
    }

    [Fact]
    public void Sales_tax_markets_get_untaxed_lines_and_one_tax_line()
    {
        var snapshot = new KlarnaCartSnapshot { Items = { Item(1, 100m, 100m, 8.25m) }, SubTotalExclTax = 100m, OrderTax = 8.25m };

        var lines = Build(snapshot, 10825, true, out var tax, out _);

        // The item line stays untaxed at 10000, and the order tax of 8.25 travels as its own line
        // of 825.
        Assert.Equal(new long[] { 10000, 825 }, lines.Select(l => l.TotalAmount));
        Assert.All(lines, l => Assert.Equal(0, l.TaxRate + l.TotalTaxAmount));
        Assert.Equal(825, tax);
        Assert.Null(KlarnaLineBuilder.Validate(lines, 10825, tax));
    }

    [Fact]
    public void A_line_dearer_than_unit_price_times_quantity_is_sent_as_one_unit_and_a_cheaper_one_as_a_discount()
    {
        var snapshot = new KlarnaCartSnapshot { Items = { Item(3, 3.33m, 10m), Item(3, 3.34m, 10m) }, SubTotalInclTax = 20m };

        var lines = Build(snapshot, 2000, false, out var tax, out _);

        // 3 × 3.33 makes 9.99, less than the line's 10. The line is sent as one unit of 1000, and
        // its quantity moves into the name.
        Assert.Equal((1, 1000L, 0L), (lines[0].Quantity, lines[0].UnitPrice, lines[0].TotalDiscountAmount));
        Assert.StartsWith("3 × ", lines[0].Name);
        // 3 × 3.34 makes 10.02, more than 10. The quantity is kept and the extra 2 becomes a line
        // discount.
        Assert.Equal((3, 334L, 2L), (lines[1].Quantity, lines[1].UnitPrice, lines[1].TotalDiscountAmount));
        Assert.Null(KlarnaLineBuilder.Validate(lines, 2000, tax));
    }

    [Fact]
    public void The_converted_total_rules_a_small_difference_is_a_rounding_line_and_a_large_one_throws()
    {
        // 0.33 at rate 1.5 is 0.495 -> 50 minor units per line, while the converted total 0.99 is 99.
        var snapshot = new KlarnaCartSnapshot { Items = { Item(1, 0.33m, 0.33m), Item(1, 0.33m, 0.33m) }, SubTotalInclTax = 0.66m };

        // The lines add up to 100, but the target is 99. The builder adds a rounding line of -1
        // carrying no tax.
        var lines = Build(snapshot, 99, false, out _, out var rounding, 1.5m);

        Assert.Equal(-1, rounding);
        Assert.Equal(new long[] { 50, 50, -1 }, lines.Select(l => l.TotalAmount));
        Assert.Equal(0, lines[2].TotalTaxAmount);
        // A target of 111 is 11 away from the 100 the lines add up to. The builder refuses to
        // cover that gap with a rounding line and throws.
        Assert.Throws<InvalidOperationException>(() => Build(snapshot, 111, false, out _, out _, 1.5m));
    }

    [Theory]
    [InlineData("no lines", "saknar ordrelinjer")]
    [InlineData("too many lines", "maximum")]
    [InlineData("amount zero", "Ovanligt beloppet")]
    [InlineData("null line", "är tom")]
    [InlineData("empty name", "för långt namn")]
    [InlineData("quantity zero", "kvantitet under 1")]
    [InlineData("tax rate", "skattesats")]
    [InlineData("unit price", "höga belopp")]
    [InlineData("negative discount", "negativt total_discount_amount")]
    [InlineData("total amount", "uppfyller inte total_amount")]
    [InlineData("line tax", "total_tax_amount 362")]
    [InlineData("sum", "differs from order_amount")]
    [InlineData("negative tax", "are negative")]
    [InlineData("order tax", "order_tax 300 differs")]
    public void Validate_names_the_first_rule_a_line_set_breaks(string rule, string message)
    {
        // A valid base line: 2 × 1000 minus 200 makes 1800. At 25%, the tax included in 1800 is
        // 1800 × 2500 / 12500 = 360.
        var line = new KlarnaOrderLine { Name = "Mug", Quantity = 2, UnitPrice = 1000, TotalDiscountAmount = 200, TotalAmount = 1800, TaxRate = 2500, TotalTaxAmount = 360 };
        var lines = new List<KlarnaOrderLine> { line };
        long amount = 1800, tax = 360;
        // Each case breaks one rule of the valid base set, so the first failing check is the one
        // under test.
        switch (rule)
        {
            case "no lines": lines.Clear(); break;
            // Adding MaxOrderLines copies to the base line makes one line more than allowed.
            case "too many lines": lines.AddRange(Enumerable.Repeat(line, KlarnaDefaults.MaxOrderLines)); break;
            case "amount zero": amount = 0; break;
            case "null line": lines.Add(null); break;
            case "empty name": line.Name = " "; break;
            case "quantity zero": line.Quantity = 0; break;
            // 10001 is just above 10000, that is 100%.
            case "tax rate": line.TaxRate = 10001; break;
            case "unit price": line.UnitPrice = KlarnaDefaults.MaxAmountMinor + 1; break;
            case "negative discount": line.TotalDiscountAmount = -1; break;
            // 1900 no longer equals 2 × 1000 - 200. The order amount follows it, so the sum rule
            // is not what fails.
            case "total amount": line.TotalAmount = 1900; amount = 1900; break;
            // 362 differs from the 360 that the rate and total give.
            case "line tax": line.TotalTaxAmount = 362; break;
            case "sum": amount = 1801; break;
            // The line taxes now add up to -100, which also differs from the order tax of 360. The
            // expected message shows that the negative-tax check comes first.
            case "negative tax":
                line.TaxRate = 0; line.TotalTaxAmount = 0;
                lines.Add(new KlarnaOrderLine { Name = "Discount", Quantity = 1, UnitPrice = -500, TotalAmount = -500, TaxRate = 2500, TotalTaxAmount = -100 });
                amount = 1300;
                break;
            // 300 differs from the 360 carried by the lines.
            case "order tax": tax = 300; break;
        }

        Assert.Contains(message, KlarnaLineBuilder.Validate(lines, amount, tax));
    }
}
