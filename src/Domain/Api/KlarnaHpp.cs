using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;

/// <summary>
/// Hosted payment page API: the body of a create-session request.
/// </summary>
public class KlarnaHppRequest
{
    [JsonProperty("payment_session_url")]
    public string PaymentSessionUrl { get; set; }

    [JsonProperty("merchant_urls")]
    public KlarnaHppMerchantUrls MerchantUrls { get; set; }

    [JsonProperty("options")]
    public KlarnaHppOptions Options { get; set; }
}

public class KlarnaHppMerchantUrls
{
    [JsonProperty("success")]
    public string Success { get; set; }

    [JsonProperty("cancel")]
    public string Cancel { get; set; }

    [JsonProperty("back")]
    public string Back { get; set; }

    [JsonProperty("failure")]
    public string Failure { get; set; }

    [JsonProperty("error")]
    public string Error { get; set; }

    [JsonProperty("status_update")]
    public string StatusUpdate { get; set; }
}

public class KlarnaHppOptions
{
    [JsonProperty("place_order_mode")]
    public string PlaceOrderMode { get; set; }

    [JsonProperty("purchase_type")]
    public string PurchaseType { get; set; }

    [JsonProperty("page_title")]
    public string PageTitle { get; set; }
}

/// <summary>
/// Hosted payment page API: a created session.
/// </summary>
public class KlarnaHppSession
{
    [JsonProperty("session_id")]
    public string SessionId { get; set; }

    [JsonProperty("redirect_url")]
    public string RedirectUrl { get; set; }

    [JsonProperty("expires_at")]
    public string ExpiresAt { get; set; }
}

/// <summary>
/// Hosted payment page API: a session's state, as read or as sent in a status callback.
/// </summary>
public class KlarnaHppSessionStatus
{
    [JsonProperty("session_id")]
    public string SessionId { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("authorization_token")]
    public string AuthorizationToken { get; set; }

    [JsonProperty("klarna_reference")]
    public string KlarnaReference { get; set; }
}

/// <summary>
/// Hosted payment page API: the body of a status_update callback.
/// </summary>
public class KlarnaHppStatusCallback
{
    [JsonProperty("event_id")]
    public string EventId { get; set; }

    [JsonProperty("session")]
    public KlarnaHppSessionStatus Session { get; set; }
}
