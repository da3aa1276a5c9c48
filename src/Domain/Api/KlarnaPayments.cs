using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;

/// <summary>
/// Payments API: the body of a session create/update request. Amounts are in minor units.
/// </summary>
public class KlarnaSessionRequest
{
    [JsonProperty("acquiring_channel")]
    public string AcquiringChannel { get; set; }

    [JsonProperty("intent")]
    public string Intent { get; set; }

    [JsonProperty("purchase_country")]
    public string PurchaseCountry { get; set; }

    [JsonProperty("purchase_currency")]
    public string PurchaseCurrency { get; set; }

    [JsonProperty("locale")]
    public string Locale { get; set; }

    [JsonProperty("order_amount")]
    public long OrderAmount { get; set; }

    [JsonProperty("order_tax_amount")]
    public long OrderTaxAmount { get; set; }

    [JsonProperty("order_lines")]
    public List<KlarnaOrderLine> OrderLines { get; set; }

    [JsonProperty("merchant_reference1")]
    public string MerchantReference1 { get; set; }

    [JsonProperty("merchant_reference2")]
    public string MerchantReference2 { get; set; }

    [JsonProperty("merchant_urls")]
    public KlarnaMerchantUrls MerchantUrls { get; set; }

    [JsonProperty("billing_address")]
    public KlarnaAddress BillingAddress { get; set; }

    [JsonProperty("shipping_address")]
    public KlarnaAddress ShippingAddress { get; set; }
}

/// <summary>
/// Payments API: the body of a create-order request, the session request plus the order's own fields.
/// </summary>
public class KlarnaCreateOrderRequest : KlarnaSessionRequest
{
    [JsonProperty("auto_capture")]
    public bool AutoCapture { get; set; }
}

/// <summary>
/// Payments API: a created session.
/// </summary>
public class KlarnaSession
{
    [JsonProperty("session_id")]
    public string SessionId { get; set; }

    [JsonProperty("client_token")]
    public string ClientToken { get; set; }

    [JsonProperty("payment_method_categories")]
    public List<KlarnaPaymentMethodCategory> PaymentMethodCategories { get; set; }
}

public class KlarnaPaymentMethodCategory
{
    [JsonProperty("identifier")]
    public string Identifier { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("asset_urls")]
    public KlarnaAssetUrls AssetUrls { get; set; }
}

public class KlarnaAssetUrls
{
    [JsonProperty("standard")]
    public string Standard { get; set; }
}

public class KlarnaMerchantUrls
{
    [JsonProperty("notification")]
    public string Notification { get; set; }
}

public class KlarnaAddress
{
    [JsonProperty("given_name")]
    public string GivenName { get; set; }

    [JsonProperty("family_name")]
    public string FamilyName { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("phone")]
    public string Phone { get; set; }

    [JsonProperty("street_address")]
    public string StreetAddress { get; set; }

    [JsonProperty("street_address2")]
    public string StreetAddress2 { get; set; }

    [JsonProperty("postal_code")]
    public string PostalCode { get; set; }

    [JsonProperty("city")]
    public string City { get; set; }

    [JsonProperty("region")]
    public string Region { get; set; }

    [JsonProperty("country")]
    public string Country { get; set; }
}

/// <summary>
/// The data the widget passes to the SDK's authorize call.
/// </summary>
public class KlarnaAuthorizeData
{
    [JsonProperty("billing_address")]
    public KlarnaAddress BillingAddress { get; set; }

    [JsonProperty("shipping_address")]
    public KlarnaAddress ShippingAddress { get; set; }
}

/// <summary>
/// Payments API: the answer to a create-order request.
/// </summary>
public class KlarnaOrderCreated
{
    [JsonProperty("order_id")]
    public string OrderId { get; set; }

    [JsonProperty("fraud_status")]
    public string FraudStatus { get; set; }

    [JsonProperty("redirect_url")]
    public string RedirectUrl { get; set; }

    [JsonProperty("order_amount")]
    public long OrderAmount { get; set; }

    [JsonProperty("authorized_payment_method")]
    public KlarnaPaymentMethod AuthorizedPaymentMethod { get; set; }
}

public class KlarnaPaymentMethod
{
    [JsonProperty("type")]
    public string Type { get; set; }
}

/// <summary>
/// An order line. Amounts are in minor units, the tax rate in basis points.
/// </summary>
public class KlarnaOrderLine
{
    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("reference")]
    public string Reference { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("quantity")]
    public int Quantity { get; set; }

    [JsonProperty("quantity_unit")]
    public string QuantityUnit { get; set; }

    [JsonProperty("unit_price")]
    public long UnitPrice { get; set; }

    [JsonProperty("tax_rate")]
    public long TaxRate { get; set; }

    [JsonProperty("total_amount")]
    public long TotalAmount { get; set; }

    [JsonProperty("total_discount_amount")]
    public long TotalDiscountAmount { get; set; }

    [JsonProperty("total_tax_amount")]
    public long TotalTaxAmount { get; set; }
}
