using Nop.Core;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Domain;

/// <summary>
/// One Klarna payment attempt (widget session or hosted payment page) and what Klarna reported about it.
/// Amounts ending in Minor are in minor currency units.
/// </summary>
public class KlarnaTransaction : BaseEntity
{
    public int StoreId { get; set; }

    public int CustomerId { get; set; }

    public Guid OrderGuid { get; set; }

    public int OrderId { get; set; }

    public string OrderNumber { get; set; }

    public string KlarnaOrderId { get; set; }

    public string SessionId { get; set; }

    public string HppSessionId { get; set; }

    public string ClientToken { get; set; }

    public string AuthorizationToken { get; set; }

    public string CallbackSecret { get; set; }

    public string RedirectUrl { get; set; }

    public string KlarnaReference { get; set; }

    public string FraudStatus { get; set; }

    public string KlarnaStatus { get; set; }

    public string PaymentMethodType { get; set; }

    public string PurchaseCountry { get; set; }

    public string CurrencyCode { get; set; }

    public string Locale { get; set; }

    public string CartFingerprint { get; set; }

    public string CaptureId { get; set; }

    public string Note { get; set; }

    public int StatusId { get; set; }

    public KlarnaTransactionStatus Status
    {
        get => (KlarnaTransactionStatus)StatusId;
        set => StatusId = (int)value;
    }

    public int ModeId { get; set; }

    public KlarnaIntegrationType Mode
    {
        get => (KlarnaIntegrationType)ModeId;
        set => ModeId = (int)value;
    }

    public bool IsTest { get; set; }

    public int RegionId { get; set; }

    public KlarnaRegion Region
    {
        get => (KlarnaRegion)RegionId;
        set => RegionId = (int)value;
    }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public DateTime? AuthorizedOnUtc { get; set; }

    public DateTime? ExpiresOnUtc { get; set; }

    public bool ExpiryWarned { get; set; }

    public DateTime? SessionExpiresOnUtc { get; set; }

    public long AmountMinor { get; set; }

    public long TaxAmountMinor { get; set; }

    public long CapturedAmountMinor { get; set; }

    public long RefundedAmountMinor { get; set; }

    public decimal CurrencyRate { get; set; }

    public decimal OrderTotal { get; set; }

    public int LinesModeId { get; set; }

    public KlarnaLinesMode LinesMode
    {
        get => (KlarnaLinesMode)LinesModeId;
        set => LinesModeId = (int)value;
    }

    public string RequestJson { get; set; }

    public string OrderRequestJson { get; set; }

    public string AddressJson { get; set; }

    public string CategoriesJson { get; set; }

    public int Attempts { get; set; }

    #region Columns of the table builder

    public int AuthorizationByCustomerId { get; set; }

    public int CaptureByCustomerId { get; set; }

    public string OrderJson { get; set; }

    public string CompletedOrderJson { get; set; }

    public string KlarnaReservation { get; set; }

    public string Email { get; set; }

    public string PaymentMethod { get; set; }

    public string BillingPostalCode { get; set; }

    public string ShippingPostalCode { get; set; }

    public int AdditionalCheckboxesTrace { get; set; }

    public string AuthorizationRequestJson { get; set; }

    public string AuthorizationResponseJson { get; set; }

    public string CaptureResponseJson { get; set; }

    public string KlarnaAuthorizationId { get; set; }

    public long FullyCapturedAt { get; set; }

    public long LastCaptureAt { get; set; }

    public bool OrderApproved { get; set; }

    #endregion
}
