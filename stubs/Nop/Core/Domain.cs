// Stand-in for nopCommerce (Nop.Core.Domain.*): the entities, enums, settings and events the plug-in reads and writes.
// Only the members the plug-in and the host example use. Not nopCommerce's code.
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity, ILocalizedEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
        public bool IsShipEnabled { get; set; }
        public bool IsGiftCard { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        /// <summary>
        /// Every new Customer gets a fresh GUID here; nopCommerce's Customer starts with an empty
        /// GUID until code sets one.
        /// </summary>
        public Guid CustomerGuid { get; set; } = Guid.NewGuid();
        public string Email { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
    }

    public class RewardPointsHistory : BaseEntity
    {
        public decimal UsedAmount { get; set; }
    }

    /// <summary>Generic attribute keys the checkout stores on a customer.</summary>
    public static class NopCustomerDefaults
    {
        public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";
        public static string SelectedShippingOptionAttribute => "SelectedShippingOption";
        public static string SelectedPickupPointAttribute => "SelectedPickupPoint";
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string CurrencyCode { get; set; }
        /// <summary>
        /// A new Currency starts at a rate of 1 in this stub, unlike nopCommerce, where the rate
        /// starts at 0 until set.
        /// </summary>
        public decimal Rate { get; set; } = 1m;
        public int DisplayOrder { get; set; }
    }

    public class Country : BaseEntity, ILocalizedEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public string Abbreviation { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Discounts
{
    public class Discount : BaseEntity
    {
    }
}

namespace Nop.Core.Domain.Localization
{
    /// <summary>Marks an entity whose properties may have per-language values.</summary>
    public interface ILocalizedEntity
    {
    }

    public class Language : BaseEntity
    {
        public string LanguageCulture { get; set; }
        /// <summary>
        /// A new Language is published by default here; in nopCommerce, Published starts false.
        /// </summary>
        public bool Published { get; set; } = true;
        public int DisplayOrder { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public bool PickupInStore { get; set; }
        public int OrderStatusId { get; set; }
        public int ShippingStatusId { get; set; }
        public int PaymentStatusId { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CustomerCurrencyCode { get; set; }
        /// <summary>
        /// A new Order starts with a currency rate of 1 in this stub; nopCommerce's Order starts at
        /// 0 until the order is placed.
        /// </summary>
        public decimal CurrencyRate { get; set; } = 1m;
        public int CustomerLanguageId { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderSubtotalExclTax { get; set; }
        public decimal OrderSubTotalDiscountInclTax { get; set; }
        public decimal OrderSubTotalDiscountExclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
        public string TaxRates { get; set; }
        public decimal OrderTax { get; set; }
        public decimal OrderDiscount { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public int? RedeemedRewardPointsEntryId { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public string ShippingMethod { get; set; }
        public string CustomValuesXml { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public string CustomOrderNumber { get; set; }

        /// <summary>The order's lines (the plug-in reads them from the order when it captures).</summary>
        public List<OrderItem> OrderItems { get; set; } = new();

        public OrderStatus OrderStatus
        {
            get => (OrderStatus)OrderStatusId;
            set => OrderStatusId = (int)value;
        }

        public PaymentStatus PaymentStatus
        {
            get => (PaymentStatus)PaymentStatusId;
            set => PaymentStatusId = (int)value;
        }

        public ShippingStatus ShippingStatus
        {
            get => (ShippingStatus)ShippingStatusId;
            set => ShippingStatusId = (int)value;
        }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal UnitPriceExclTax { get; set; }
        public decimal PriceInclTax { get; set; }
        public decimal PriceExclTax { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Complete = 30,
        Cancelled = 40
    }

    public enum ShoppingCartType
    {
        /// <summary>
        /// This stub has only the cart type; nopCommerce also defines Wishlist = 2.
        /// </summary>
        ShoppingCart = 1
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        /// <summary>
        /// A new item defaults to the shopping cart here; in nopCommerce, ShoppingCartTypeId starts
        /// at 0 until set.
        /// </summary>
        public int ShoppingCartTypeId { get; set; } = (int)ShoppingCartType.ShoppingCart;
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }

        public ShoppingCartType ShoppingCartType
        {
            get => (ShoppingCartType)ShoppingCartTypeId;
            set => ShoppingCartTypeId = (int)value;
        }
    }

    public class OrderSettings : ISettings
    {
        public bool AutoCancelEnabled { get; set; }
    }

    public class ShoppingCartSettings : ISettings
    {
        /// <summary>
        /// True by default in this stub, unlike nopCommerce's settings class, whose property starts
        /// false until the stored setting is loaded.
        /// </summary>
        public bool RoundPricesDuringCalculation { get; set; } = true;
    }

    public class GiftCardUsageHistory : BaseEntity
    {
        public int UsedWithOrderId { get; set; }
        public decimal UsedValue { get; set; }
    }

    public class AppliedGiftCard
    {
        public decimal AmountCanBeUsed { get; set; }
    }

    public class OrderPlacedEvent
    {
        public OrderPlacedEvent(Order order) => Order = order;
        public Order Order { get; }
    }

    public class OrderStatusChangedEvent
    {
        public OrderStatusChangedEvent(Order order, OrderStatus previousOrderStatus)
        {
            Order = order;
            PreviousOrderStatus = previousOrderStatus;
        }

        public Order Order { get; }
        public OrderStatus PreviousOrderStatus { get; }
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }

    public class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class Shipment : BaseEntity
    {
        public int OrderId { get; set; }
        public DateTime? ShippedDateUtc { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    /// <summary>
    /// nopCommerce also has PartiallyShipped = 25 and Delivered = 40, so casting those ids here
    /// gives values with no name.
    /// </summary>
    public enum ShippingStatus
    {
        ShippingNotRequired = 10,
        NotYetShipped = 20,
        Shipped = 30
    }

    public class ShippingSettings : ISettings
    {
        public bool AllowPickupInStore { get; set; }
    }

    public class ShipmentSentEvent
    {
        public ShipmentSentEvent(Shipment shipment) => Shipment = shipment;
        public Shipment Shipment { get; }
    }

    public class ShippingOption
    {
        public string Name { get; set; }
        public decimal Rate { get; set; }
    }

    public class PickupPoint
    {
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}
