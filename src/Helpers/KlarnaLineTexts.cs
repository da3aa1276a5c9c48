/*
 * Holds the display labels for the non-product order lines sent to Klarna: shipping, payment fee,
 * discounts, gift card, reward points, checkout attributes, tax and rounding. Each has a non-empty
 * default that stays in place unless a caller assigns another value.
 */
namespace MelveVo.Plugin.Payments.KlarnaCheckout.Helpers
{
    /// <summary>
    /// Labels for the order lines sent to Klarna. These labels are merchant-configurable.
    /// </summary>
    public sealed class KlarnaLineTexts
    {
        public string Shipping { get; set; } = "Frakt";
        public string PaymentFee { get; set; } = "Betalningsavgift";
        public string Discount { get; set; } = "Rabatt";
        public string OrderDiscount { get; set; } = "Ordrerabatt";
        public string GiftCard { get; set; } = "Presentkort";
        public string RewardPoints { get; set; } = "Belöningspoäng";
        public string CheckoutAttributes { get; set; } = "Tillval";
        public string Tax { get; set; } = "Moms";
        public string Rounding { get; set; } = "Avrundning";
    }
}
