using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Domain;

/// <summary>
/// What a cart or an order comes to in Klarna's terms: market, currency, minor-unit amount, order lines
/// and the session request built from them.
/// </summary>
public class KlarnaQuote
{
    public KlarnaMarket Market { get; set; }

    public string Country { get; set; }

    public string CurrencyCode { get; set; }

    public decimal Rate { get; set; }

    public decimal OrderTotal { get; set; }

    public long AmountMinor { get; set; }

    public string Locale { get; set; }

    public bool RequiresShipping { get; set; }

    public int LanguageId { get; set; }

    public string ConversionNote { get; set; }

    public KlarnaLinesMode LinesMode { get; set; }

    public List<KlarnaOrderLine> Lines { get; set; }

    public long TaxMinor { get; set; }

    public KlarnaSessionRequest Request { get; set; }

    public string RequestJson { get; set; }

    public string Fingerprint { get; set; }
}

/// <summary>
/// The amounts of a cart or an order in the store's terms, from which the order lines are built.
/// </summary>
public class KlarnaCartSnapshot
{
    public bool IsCart { get; set; }

    public string Label { get; set; }

    public int LanguageId { get; set; }

    public List<KlarnaSnapshotItem> Items { get; set; } = new();

    public decimal SubTotalInclTax { get; set; }

    public decimal SubTotalExclTax { get; set; }

    public decimal SubTotalDiscountInclTax { get; set; }

    public decimal SubTotalDiscountExclTax { get; set; }

    public decimal ShippingInclTax { get; set; }

    public decimal ShippingExclTax { get; set; }

    public decimal ShippingTaxRate { get; set; }

    public string ShippingMethod { get; set; }

    public bool PickupInStore { get; set; }

    public bool RequiresShipping { get; set; }

    public decimal PaymentFeeInclTax { get; set; }

    public decimal PaymentFeeExclTax { get; set; }

    public decimal PaymentFeeTaxRate { get; set; }

    public decimal OrderTax { get; set; }

    public List<decimal> TaxRates { get; set; }

    public decimal OrderDiscount { get; set; }

    public decimal OrderTotal { get; set; }

    public List<decimal> GiftCards { get; set; } = new();

    public decimal RewardPointsAmount { get; set; }
}

/// <summary>
/// One cart item or order item of a snapshot; TaxRate is a percentage.
/// </summary>
public class KlarnaSnapshotItem
{
    public int Reference { get; set; }

    public int ProductId { get; set; }

    public string Sku { get; set; }

    public string Name { get; set; }

    public int Quantity { get; set; }

    public decimal UnitPriceInclTax { get; set; }

    public decimal UnitPriceExclTax { get; set; }

    public decimal PriceInclTax { get; set; }

    public decimal PriceExclTax { get; set; }

    public decimal TaxRate { get; set; }

    public bool IsShipEnabled { get; set; }

    public bool IsGiftCard { get; set; }
}
