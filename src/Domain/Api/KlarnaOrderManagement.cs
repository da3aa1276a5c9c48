using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;

/// <summary>
/// Order management API: an order as Klarna reports it. Amounts are in minor units.
/// </summary>
public class KlarnaOrder : KlarnaOrderCreated
{
    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("purchase_currency")]
    public string PurchaseCurrency { get; set; }

    [JsonProperty("original_order_amount")]
    public long OriginalOrderAmount { get; set; }

    [JsonProperty("captured_amount")]
    public long CapturedAmount { get; set; }

    [JsonProperty("refunded_amount")]
    public long RefundedAmount { get; set; }

    [JsonProperty("remaining_authorized_amount")]
    public long RemainingAuthorizedAmount { get; set; }

    [JsonProperty("klarna_reference")]
    public string KlarnaReference { get; set; }

    [JsonProperty("expires_at")]
    public string ExpiresAt { get; set; }

    [JsonProperty("initial_payment_method")]
    public KlarnaPaymentMethod InitialPaymentMethod { get; set; }

    [JsonProperty("captures")]
    public List<KlarnaCapture> Captures { get; set; }
}

public class KlarnaCapture
{
    [JsonProperty("capture_id")]
    public string CaptureId { get; set; }
}

public class KlarnaCaptureRequest
{
    [JsonProperty("captured_amount")]
    public long CapturedAmount { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("reference")]
    public string Reference { get; set; }

    [JsonProperty("order_lines")]
    public List<KlarnaOrderLine> OrderLines { get; set; }
}

public class KlarnaRefundRequest
{
    [JsonProperty("refunded_amount")]
    public long RefundedAmount { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("reference")]
    public string Reference { get; set; }
}

public class KlarnaMerchantReferences
{
    [JsonProperty("merchant_reference1")]
    public string MerchantReference1 { get; set; }

    [JsonProperty("merchant_reference2")]
    public string MerchantReference2 { get; set; }
}

/// <summary>
/// The error body Klarna answers with.
/// </summary>
public class KlarnaError
{
    [JsonProperty("error_code")]
    public string ErrorCode { get; set; }

    [JsonProperty("error_messages")]
    public List<string> ErrorMessages { get; set; }

    [JsonProperty("error_message")]
    public string ErrorMessage { get; set; }

    [JsonProperty("correlation_id")]
    public string CorrelationId { get; set; }
}

/// <summary>
/// The outcome of a credentials test: accepted, rejected, or neither when Klarna could not be reached.
/// </summary>
public class KlarnaTestResult
{
    public bool Accepted { get; set; }

    public bool Rejected { get; set; }

    public string Text { get; set; }
}
