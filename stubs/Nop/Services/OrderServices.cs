// Stand-in for nopCommerce's orders, cart, totals, tax and payment services (Nop.Services.Orders, .Tax, .Payments),
// on the in-memory tables. Prices at their simplest: a product's price, no tax, no discounts, the selected shipping
// option's rate, and the selected payment method's fee.
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Payments;

namespace Nop.Services.Orders
{
    public class OrderService(NopStandInData data) : IOrderService
    {
        public Task<Order> GetOrderByIdAsync(int orderId) => Task.FromResult(data.Find(data.Orders, orderId));

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid) =>
            Task.FromResult(data.Where(data.Orders, o => o.OrderGuid == orderGuid).FirstOrDefault());

        /// <summary>Orders live in memory, so the entity itself is the stored row; only a new one is added.</summary>
        public Task UpdateOrderAsync(Order order)
        {
            // No entity-updated event is published, which nopCommerce's repository does on each
            // update.
            if (data.Find(data.Orders, order.Id) == null)
                data.Insert(data.Orders, order);

            return Task.CompletedTask;
        }

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            data.Insert(data.OrderNotes, orderNote);
            return Task.CompletedTask;
        }

        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId)
        {
            IList<OrderItem> items = data.Find(data.Orders, orderId)?.OrderItems.ToList() ?? new List<OrderItem>();
            return Task.FromResult(items);
        }

        /// <summary>Reads "rate:amount;rate:amount;" (invariant culture) into rate → amount.</summary>
        public SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr)
        {
            var taxRatesDictionary = new SortedDictionary<decimal, decimal>();
            foreach (var line in (taxRatesStr ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = line.Split(':', StringSplitOptions.TrimEntries);
                if (parts.Length == 2
                    && decimal.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var rate)
                    && decimal.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var taxValue))
                    taxRatesDictionary[rate] = taxValue;
            }

            return taxRatesDictionary;
        }

        public static string FormatTaxRates(SortedDictionary<decimal, decimal> taxRates) =>
            string.Concat(taxRates.Select(kvp => string.Format(CultureInfo.InvariantCulture, "{0}:{1};   ", kvp.Key, kvp.Value)));
    }

    public class ShoppingCartService(NopStandInData data) : IShoppingCartService
    {
        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0)
        {
            IList<ShoppingCartItem> items = data.Where(data.ShoppingCartItems, item => item.CustomerId == customer?.Id
                && (shoppingCartType == null || item.ShoppingCartType == shoppingCartType)
                && (storeId == 0 || item.StoreId == storeId));
            return Task.FromResult(items);
        }

        /// <summary>The stand-in's products have no recurring schedule.</summary>
        public Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart) => Task.FromResult(false);

        public Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart) =>
            Task.FromResult(shoppingCart.Any(item => data.Find(data.Products, item.ProductId)?.IsShipEnabled == true));

        public Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(
            ShoppingCartItem shoppingCartItem, bool includeDiscounts)
        {
            // Uses the product's base price only. Attribute adjustments, tier prices and discounts
            // are not applied, and includeDiscounts is ignored, unlike nopCommerce.
            var price = data.Find(data.Products, shoppingCartItem.ProductId)?.Price ?? decimal.Zero;
            return Task.FromResult((price, decimal.Zero, new List<Discount>()));
        }

        public async Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(
            ShoppingCartItem shoppingCartItem, bool includeDiscounts)
        {
            var (unitPrice, _, _) = await GetUnitPriceAsync(shoppingCartItem, includeDiscounts);
            return (unitPrice * shoppingCartItem.Quantity, decimal.Zero, new List<Discount>(), null);
        }
    }

    public class OrderTotalCalculationService(NopStandInData data, IGenericAttributeService genericAttributeService, IPaymentService paymentService,
            IPriceCalculationService priceCalculationService, IShoppingCartService shoppingCartService) : IOrderTotalCalculationService
    {
        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards,
            int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
            bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            var (_, _, _, _, _, subTotal, _, _) = await GetShoppingCartSubTotalsAsync(cart);
            var (shipping, _, _, _) = await GetShoppingCartShippingTotalsAsync(cart);
            decimal? total = null;
            if (shipping.HasValue)
            {
                var fee = usePaymentMethodAdditionalFee ? await GetPaymentMethodFeeAsync(cart) : decimal.Zero;
                total = await priceCalculationService.RoundPriceAsync(subTotal + shipping.Value + fee);
            }

            return (total, decimal.Zero, new List<Discount>(), new List<AppliedGiftCard>(), 0, decimal.Zero);
        }

        public async Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, List<Discount> appliedDiscounts,
            decimal subTotalWithoutDiscountInclTax, decimal subTotalWithoutDiscountExclTax, decimal subTotalWithDiscountInclTax,
            decimal subTotalWithDiscountExclTax, SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart)
        {
            var subTotal = decimal.Zero;
            foreach (var item in cart)
                subTotal += (await shoppingCartService.GetSubTotalAsync(item, true)).subTotal;
            subTotal = await priceCalculationService.RoundPriceAsync(subTotal);

            return (decimal.Zero, decimal.Zero, new List<Discount>(), subTotal, subTotal, subTotal, subTotal, new SortedDictionary<decimal, decimal>());
        }

        /// <summary>Zero when nothing ships; the selected shipping option's rate; null while none is selected.</summary>
        public async Task<(decimal? shippingTotalInclTax, decimal? shippingTotalExclTax, decimal taxRate, List<Discount> appliedDiscounts)>
            GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart)
        {
            decimal? shipping = decimal.Zero;
            if (await shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
            {
                var (customer, storeId) = CartOwner(cart);
                var option = customer == null ? null : await genericAttributeService.GetAttributeAsync<ShippingOption>(customer,
                    NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
                shipping = option?.Rate;
            }

            return (shipping, shipping, decimal.Zero, new List<Discount>());
        }

        public Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart,
            bool usePaymentMethodAdditionalFee = true)
        {
            return Task.FromResult((decimal.Zero, new SortedDictionary<decimal, decimal>()));
        }

        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            if (!usePercentage || fee <= decimal.Zero)
                return fee;

            var (_, _, _, _, _, subTotal, _, _) = await GetShoppingCartSubTotalsAsync(cart);
            return await priceCalculationService.RoundPriceAsync(subTotal * fee / 100m);
        }

        /// <summary>The fee of the payment method the cart's customer selected.</summary>
        public async Task<decimal> GetPaymentMethodFeeAsync(IList<ShoppingCartItem> cart)
        {
            var (customer, storeId) = CartOwner(cart);
            var systemName = customer == null ? null : await genericAttributeService.GetAttributeAsync<string>(customer,
                NopCustomerDefaults.SelectedPaymentMethodAttribute, storeId);

            return string.IsNullOrEmpty(systemName) ? decimal.Zero : await paymentService.GetAdditionalHandlingFeeAsync(cart, systemName);
        }

        private (Customer customer, int storeId) CartOwner(IList<ShoppingCartItem> cart)
        {
            var item = cart.FirstOrDefault();
            return (item == null ? null : data.Find(data.Customers, item.CustomerId), item?.StoreId ?? 0);
        }
    }

    public class GiftCardService(NopStandInData data) : IGiftCardService
    {
        public Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order)
        {
            IList<GiftCardUsageHistory> history = data.Where(data.GiftCardUsageHistory, h => h.UsedWithOrderId == order.Id);
            return Task.FromResult(history);
        }
    }

    public class RewardPointService(NopStandInData data) : IRewardPointService
    {
        public Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId) =>
            Task.FromResult(data.Find(data.RewardPointsHistory, rewardPointsHistoryEntryId));
    }
}

namespace Nop.Services.Tax
{
    /// <summary>No tax: prices are the same with and without tax, at rate 0.</summary>
    public class TaxService : ITaxService
    {
        public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer) =>
            Task.FromResult((price, decimal.Zero));

        public Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer) =>
            Task.FromResult((price, decimal.Zero));
    }
}

namespace Nop.Services.Payments
{
    /// <summary>Calls the payment method an order or request names.</summary>
    public class PaymentService(IPaymentPluginManager paymentPluginManager) : IPaymentService
    {
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
        {
            var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName);
            var fee = paymentMethod == null ? decimal.Zero : await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
            // The fee is always rounded to two decimals. nopCommerce rounds it only when the
            // shopping cart setting for rounding during calculation is on.
            return fee < decimal.Zero ? decimal.Zero : Math.Round(fee, 2, MidpointRounding.AwayFromZero);
        }

        public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // The payment method is called even for a zero order total. nopCommerce instead
            // returns a Paid result without calling it.
            var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName)
                ?? throw new NopException("Payment method couldn't be loaded");

            return await paymentMethod.ProcessPaymentAsync(processPaymentRequest);
        }

        /// <summary>Lets the order's payment method finish the payment (a redirecting method sets the response's redirect).</summary>
        public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            // An order that is already paid is still passed to its payment method. nopCommerce
            // returns early in that case.
            var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(postProcessPaymentRequest.Order.PaymentMethodSystemName)
                ?? throw new NopException("Payment method couldn't be loaded");

            await paymentMethod.PostProcessPaymentAsync(postProcessPaymentRequest);
        }
    }
}
