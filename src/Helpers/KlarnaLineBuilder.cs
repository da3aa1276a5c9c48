/*
 * Turns a cart snapshot into Klarna order lines in minor currency units, and checks a list of such
 * lines against Klarna's arithmetic rules. Build emits lines in a fixed order: item lines, then
 * fee lines, then the sales-tax line (exclusive-tax mode only), then deductions, and last a
 * rounding line that makes the sum equal targetTotalMinor. Every amount is multiplied by rate and
 * converted through KlarnaMoney.ToMinor one value at a time. Build and Validate share the same Tax
 * and RateBp formulas, so the tax amounts Build sets are computed the same way Validate recomputes
 * them. BuildSummary is a single-line alternative that carries the whole amount without tax.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Helpers
{
    /// <summary>
    /// Bygger Klarna-ordrelinjer ur cart-snapshot + kundens visningsläge (inkl./exkl. moms).
    /// Ren logik utan IO.
    ///  
    /// FLERVALUTA: varje monetär summa skalas med `rate` innan den omvandlas till minor-enheter — Klarna faktureras i ordervalutan.
    /// Summan av raderna kan därför hamna några minor-enheter från beloppet; `targetTotalMinor` = Klarna-beloppet är fasit och
    /// en avrundningsrad absorberar differensen.
    /// </summary>
    public static class KlarnaLineBuilder
    {
        /// <summary>Skattesats i baspunkter (0–10000) ur en procentsats.</summary>
        public static long RateBp(decimal percent)
            => Math.Clamp((long)Math.Round(percent * 100m, 0, MidpointRounding.AwayFromZero), 0L, 10000L);

        /// <summary>
        /// Brutto → moms via den faktiska (minor-avrundade) gross.
        /// </summary>
        public static long Tax(long gross, long rateBp)
            => rateBp <= 0 || gross == 0
                ? 0L
                : gross - (long)Math.Round(gross * 10000m / (10000m + rateBp), 0, MidpointRounding.AwayFromZero);

        /// <summary>Effektiv skattesats (%) ur incl/excl (ogiltiga ⇒ 0).</summary>
        public static decimal DerivedRate(decimal inclTax, decimal exclTax)
            => exclTax <= 0m || inclTax <= exclTax ? 0m : (inclTax / exclTax - 1m) * 100m;

        /// <summary>
        /// Uses the truncated primary text, or the truncated fallback when that yields null, and
        /// "…" as a last resort so the name is never null.
        /// </summary>
        private static string Name(string primary, string fallback)
            => KlarnaTextHelper.Truncate(primary, KlarnaDefaults.NameMaxLength) ??
               KlarnaTextHelper.Truncate(fallback, KlarnaDefaults.NameMaxLength) ?? "…";

        /// <summary>
        /// Single-quantity line whose unit price equals its total and whose discount is zero, so
        /// total = quantity × unit price holds. No quantity unit is set.
        /// </summary>
        private static KlarnaOrderLine Service(string type, string name, long amount, long rateBp, long taxAmount, string reference = null)
            => new KlarnaOrderLine
            {
                Type = type, Reference = reference, Name = name, Quantity = 1,
                UnitPrice = amount, TaxRate = rateBp, TotalAmount = amount, TotalDiscountAmount = 0, TotalTaxAmount = taxAmount
            };

        /// <summary>
        /// Huvudbyggaren. Radposterna summerar exakt till targetTotalMinor (= Klarna-beloppet);
        /// ev. differens bokförs som en avrundningsrad utan moms. En differens större än max(10, 2 × antal rader) ger ett undantag.
        /// </summary>
        /// <param name="unit">Klarna-quantity_unit (default <see cref="KlarnaDefaults.QuantityUnit"/>).</param>
        public static List<KlarnaOrderLine> Build(KlarnaCartSnapshot snapshot, decimal rate, long targetTotalMinor,
            bool salesTaxLine, KlarnaLineTexts texts, string unit, out long orderTaxMinor, out long roundingMinor)
        {
            // Only a null snapshot throws. Every other input is normalised below.
            ArgumentNullException.ThrowIfNull(snapshot, nameof(snapshot));
            // A zero or negative rate is treated as 1, which sends unscaled amounts rather than
            // zeroed or sign-flipped ones.
            if (rate <= 0m) rate = 1m;
            // The default texts may still leave properties null. The Name fallbacks cover that
            // case.
            texts ??= new KlarnaLineTexts();
            unit = KlarnaTextHelper.Truncate(unit, KlarnaDefaults.QuantityUnitMaxLength) ?? KlarnaDefaults.QuantityUnit;
            // Each value is scaled and rounded on its own. Rounding many values separately is what
            // lets the line sum drift from the target.
            long M(decimal value) => KlarnaMoney.ToMinor(value * rate);

            // With salesTaxLine set, lines carry exclusive prices with tax rate 0, and one
            // separate tax line is added later.
            bool showIncl = !salesTaxLine; // moms på varje rad; annars en separat momsrad
            var lines = new List<KlarnaOrderLine>();
            // Kept in unscaled decimals, so the checkout-attribute difference is taken before
            // scaling and rounded only once.
            decimal usedSubtotal = 0m;

            // A null item list produces no item lines.
            foreach (var item in snapshot.Items ?? new List<KlarnaSnapshotItem>())
            {
                // Null items are skipped and add nothing to usedSubtotal.
                if (item == null) continue;
                // A quantity below 1 becomes 1 because Validate rejects it. The line amount is
                // left unchanged.
                var qty = item.Quantity < 1 ? 1 : item.Quantity;
                var name = Name(item.Name, "Product " + item.ProductId.ToString(CultureInfo.InvariantCulture));

                // The line total and the unit price are rounded independently, so unitAmount × qty
                // can differ from amount.
                long amount = M(showIncl ? item.PriceInclTax : item.PriceExclTax);
                long unitAmount = M(showIncl ? item.UnitPriceInclTax : item.UnitPriceExclTax);
                // In exclusive mode item lines carry no tax.
                long rateBp = showIncl ? RateBp(item.TaxRate) : 0;

                // gåvokort > fysisk vara (leveranspliktig) > digital vara
                string type = item.IsGiftCard ? KlarnaStatus.LineGiftCard
                    : item.IsShipEnabled ? KlarnaStatus.LinePhysical : KlarnaStatus.LineDigital;

                // Uses the truncated SKU, or the product id when that yields null.
                string reference = KlarnaTextHelper.Truncate(item.Sku, KlarnaDefaults.ReferenceMaxLength) ?? item.ProductId.ToString(CultureInfo.InvariantCulture);
                // Example: unit 1000, qty 3, amount 2700 gives a discount of 300. Unit 1000, qty
                // 3, amount 3001 gives -1, which takes the else branch.
                long discountMinor = unitAmount * qty - amount;

                KlarnaOrderLine line;

                // total_discount_amount får inte vara negativt: är radbeloppet högre än enhetspris × antal
                // skickas raden som en enda post med radbeloppet som enhetspris.
                if (discountMinor >= 0)
                {
                    line = new KlarnaOrderLine
                    {
                        Type = type, Reference = reference, QuantityUnit = unit, TaxRate = rateBp, TotalAmount = amount,
                        Name = name, Quantity = qty, UnitPrice = unitAmount,
                        TotalDiscountAmount = discountMinor, TotalTaxAmount = rateBp > 0 ? Tax(amount, rateBp) : 0
                    };
                }
                else
                {
                    // Collapsing to quantity 1 with unit price = amount keeps the total formula
                    // true and the discount at zero.
                    line = new KlarnaOrderLine
                    {
                        Type = type, Reference = reference, QuantityUnit = unit, TaxRate = rateBp, TotalAmount = amount,
                        Name = Name(qty + " × " + name, name),   // kvantiteten ska ändå synas
                        Quantity = 1, UnitPrice = amount, TotalDiscountAmount = 0,
                        TotalTaxAmount = rateBp > 0 ? Tax(amount, rateBp) : 0
                    };
                }
                lines.Add(line);

                // Adds the unscaled price, matching the subtotal fields subtracted below.
                usedSubtotal += showIncl ? item.PriceInclTax : item.PriceExclTax;
            }

            // ------------------------------ AVGIFTSRADER ------------------------------------
            long attributesM = M((showIncl ? snapshot.SubTotalInclTax : snapshot.SubTotalExclTax) - usedSubtotal);
            // Only a positive remainder becomes a tax-free surcharge. A negative remainder is
            // dropped and ends up in the rounding check.
            if (attributesM > 0L)
            {
                lines.Add(Service(KlarnaStatus.LineSurcharge, Name(texts.CheckoutAttributes, "Checkout attributes"),
                    attributesM, 0, 0));
            }

            // A positive subtotal discount becomes a negative line.
            long subTotalDiscountM = M(showIncl ? snapshot.SubTotalDiscountInclTax : snapshot.SubTotalDiscountExclTax);
            if (subTotalDiscountM > 0L)
            {
                // The rate is derived from the incl/excl discount ratio. Example: incl 125, excl
                // 100 gives 25 %, which is 2500 bp.
                long discountBp = showIncl ? RateBp(DerivedRate(snapshot.SubTotalDiscountInclTax, snapshot.SubTotalDiscountExclTax)) : 0;
                // The amount and tax are both negated. The tax is computed on the positive amount,
                // which gives the same value as Tax on the negated amount because rounding is away
                // from zero.
                lines.Add(Service(KlarnaStatus.LineDiscount, Name(texts.Discount, "Discount"),
                    -subTotalDiscountM, discountBp, showIncl ? -Tax(subTotalDiscountM, discountBp) : 0));
            }

            // The shipping name comes from the shipping method, else texts.Shipping, else "…".
            long shippingM = M(showIncl ? snapshot.ShippingInclTax : snapshot.ShippingExclTax);
            if (shippingM > 0L)
            {
                long shippingBp = showIncl ? RateBp(snapshot.ShippingTaxRate) : 0;
                lines.Add(Service(KlarnaStatus.LineShippingFee, Name(snapshot.ShippingMethod, texts.Shipping),
                    shippingM, shippingBp, showIncl ? Tax(shippingM, shippingBp) : 0));
            }

            // A payment fee becomes a surcharge line taxed at the fee's own rate.
            long feeM = M(showIncl ? snapshot.PaymentFeeInclTax : snapshot.PaymentFeeExclTax);
            if (feeM > 0L)
            {
                long feeBp = showIncl ? RateBp(snapshot.PaymentFeeTaxRate) : 0;
                lines.Add(Service(KlarnaStatus.LineSurcharge, Name(texts.PaymentFee, "payment"),
                    feeM, feeBp, showIncl ? Tax(feeM, feeBp) : 0));
            }

            // ------------------------------ MOMS ---------------------------------------------
            // Exkl.-moms-läge: hela ordermomsen som en egen rad.
            long taxLineMinor = 0L;
            // The sales-tax line exists only in exclusive mode. In inclusive mode taxLineMinor
            // stays 0.
            if (!showIncl)
            {
                // A zero or negative scaled tax adds no line and is reset to 0, so orderTaxMinor
                // is never negative here.
                taxLineMinor = M(snapshot.OrderTax);
                if (taxLineMinor > 0L)
                    lines.Add(Service(KlarnaStatus.LineSalesTax, Name(texts.Tax, "Tax"), taxLineMinor, 0, 0));
                else
                    taxLineMinor = 0L;
            }

            // ------------------------------ AVDRAG -------------------------------------------
            long orderDiscountM = M(snapshot.OrderDiscount);
            // An order discount becomes a negative line without tax.
            if (orderDiscountM > 0L)
            {
                lines.Add(Service(KlarnaStatus.LineDiscount, Name(texts.OrderDiscount, "Order discount"),
                    -orderDiscountM, 0, 0));
            }

            // Each gift card with a positive scaled amount gets its own negative line. A null list
            // adds none.
            foreach (var giftCard in snapshot.GiftCards ?? new List<decimal>())
            {
                long giftCardM = M(giftCard);
                if (giftCardM > 0L)
                    lines.Add(Service(KlarnaStatus.LineGiftCard, Name(texts.GiftCard, "Gift card"), -giftCardM, 0, 0));
            }

            // Reward points become a negative store-credit line.
            long rewardPointsM = M(snapshot.RewardPointsAmount);
            if (rewardPointsM > 0L)
            {
                lines.Add(Service(KlarnaStatus.LineStoreCredit, Name(texts.RewardPoints, "Reward points"),
                    -rewardPointsM, 0, 0));
            }

            // ------------------------------ AVRUNDNING ---------------------------------------
            roundingMinor = targetTotalMinor - lines.Sum(l => l.TotalAmount);
            // The remainder is measured against every line added so far.
            if (roundingMinor != 0L)
            {
                // The tolerance grows with the line count taken before the rounding line. Example:
                // 3 lines allow 10, 8 lines allow 16.
                int maxCents = Math.Max(10, 2 * lines.Count);
                if (Math.Abs(roundingMinor) > maxCents)
                    throw new InvalidOperationException($"Summan av orderraderna ({lines.Sum(l => l.TotalAmount)}) avviker från Klarna-beloppet {targetTotalMinor} med {roundingMinor} minor-enheter (>{maxCents}).");
                // The rounding line's total equals the remainder, so after it the sum matches
                // targetTotalMinor. It is a surcharge when positive and a discount when negative,
                // with no tax either way.
                lines.Add(Service(roundingMinor > 0 ? KlarnaStatus.LineSurcharge : KlarnaStatus.LineDiscount,
                    Name(texts.Rounding, "Off-delta"), roundingMinor, 0, 0));
            }

            // In inclusive mode the tax is the sum of line taxes, floored at 0. In exclusive mode
            // it is the tax line amount.
            orderTaxMinor = showIncl ? Math.Max(0L, lines.Sum(l => l.TotalTaxAmount)) : taxLineMinor;

            return lines;
        }

        /// <summary>En enda sammanfattningsrad utan moms som motsvarar hela Klarna-beloppet.</summary>
        public static List<KlarnaOrderLine> BuildSummary(string name, long targetTotalMinor)
            => new List<KlarnaOrderLine>
            {
                new KlarnaOrderLine
                {
                    // One physical line with quantity 1, no discount and no tax. The name falls
                    // back to "cart".
                    Type = KlarnaStatus.LinePhysical, Name = Name(name, "cart"),
                    Quantity = 1, UnitPrice = targetTotalMinor, TaxRate = 0,
                    TotalAmount = targetTotalMinor, TotalDiscountAmount = 0, TotalTaxAmount = 0
                }
            };

        /// <summary>Kontrollerar orderrader mot Klarnas regler samt mot orderbelopp och ordermoms. Returnerar null vid godkänd.</summary>
        public static string Validate(IList<KlarnaOrderLine> lines, long orderAmount, long orderTax)
        {
            // Checks run in order, and only the first failure is returned as a message.
            if (lines == null || lines.Count == 0) return "Ordern saknar ordrelinjer.";
            if (lines.Count > KlarnaDefaults.MaxOrderLines)
                return $"{lines.Count} ordrelinjer, maximum är {KlarnaDefaults.MaxOrderLines}.";
            // The order amount must be positive and within KlarnaDefaults.MaxAmountMinor.
            if (orderAmount <= 0 || orderAmount > KlarnaDefaults.MaxAmountMinor) return $"Ovanligt beloppet som skickas till Klarna: {orderAmount}.";

            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                // Positions in messages are 1-based.
                if (l == null) return $"Rad {i + 1} är tom.";
                string pos = $"Rad {i + 1} (\"{l.Name}\")";

                if (string.IsNullOrWhiteSpace(l.Name) || l.Name.Length > KlarnaDefaults.NameMaxLength)
                    return pos + " har ett tomt eller för långt namn.";
                if (l.Quantity < 1) return $"{pos} har kvantitet under 1: {l.Quantity}.";
                // Allows 0–10000 bp, the same range RateBp clamps to.
                if (l.TaxRate < 0 || l.TaxRate > 10000L) return $"{pos} har ovanlig skattesats (bp): {l.TaxRate}.";
                if (Math.Abs(l.TotalAmount) > KlarnaDefaults.MaxAmountMinor || Math.Abs(l.UnitPrice) > KlarnaDefaults.MaxAmountMinor) return pos + " innehåller ovanligt höga belopp.";
                // A negative discount is rejected before the total formula is checked.
                if (l.TotalDiscountAmount < 0) return $"{pos} har ett negativt total_discount_amount: {l.TotalDiscountAmount}.";
                // Each line's total must equal quantity × unit_price − total_discount_amount
                // exactly.
                if (l.TotalAmount != l.Quantity * l.UnitPrice - l.TotalDiscountAmount)
                    return $"{pos} uppfyller inte total_amount ({l.TotalAmount}) = quantity ({l.Quantity}) × unit_price ({l.UnitPrice}) - Radens rabatt ({l.TotalDiscountAmount}).";
                // Allows a difference of one minor unit. Example: total 12500 at 2500 bp expects
                // 12500 − round(12500 × 10000 / 12500) = 2500.
                if (Math.Abs(l.TotalTaxAmount - Tax(l.TotalAmount, l.TaxRate)) > 1L)
                    return $"{pos} har total_tax_amount {l.TotalTaxAmount} som inte stämmer med tax_rate {l.TaxRate} (väntat {Tax(l.TotalAmount, l.TaxRate)}).";
            }

            // The line totals, including deduction and rounding lines, must equal the order amount
            // exactly.
            var sum = lines.Sum(l => l.TotalAmount);
            if (sum != orderAmount)
                return $"Order lines {sum} differs from order_amount {orderAmount}.";

            // Finns momsrader räknas deras belopp plus momsen på övriga rader; annars summan av radmomsen.
            var salesTaxLines = lines.Where(l => KlarnaStatus.Is(l.Type, KlarnaStatus.LineSalesTax)).ToList();
            // Sales-tax lines count by their amount, because their own tax field is 0, and the
            // other lines add their tax amounts.
            long linesTax = salesTaxLines.Count == 0
                ? lines.Sum(l => l.TotalTaxAmount)
                : salesTaxLines.Sum(l => l.TotalAmount) + lines.Where(l => !KlarnaStatus.Is(l.Type, KlarnaStatus.LineSalesTax)).Sum(l => l.TotalTaxAmount);
            // A negative tax sum is rejected before it is compared with the order tax.
            if (linesTax < 0) return $"Order lines with summing moms_amount are negative ({linesTax}).";

            // Returns null only when the computed tax equals the given order tax.
            return orderTax != linesTax ? $"The known order_tax {orderTax} differs from order_lines moms sum {linesTax}." : null;
        }
    }
}
