using System;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;

/// <summary>
/// Every fixed string on the wire, held in exactly one place.
/// </summary>
/// <remarks>
/// <para>
/// Comparison is case-insensitive and trimmed, since the API uses both
/// upper-case values ("AUTHORIZED") and lower-case ones ("physical")
/// depending on the endpoint and the field.
/// </para>
/// </remarks>
public static class KlarnaStatus
{
    public static bool Is(string value, string expected)
        => string.Equals((value ?? "").Trim(), expected, StringComparison.OrdinalIgnoreCase);

    // ----- Order status ------------------------------------------------------

    public const string Authorized = "AUTHORIZED";
    public const string PartCaptured = "PART_CAPTURED";
    public const string Captured = "CAPTURED";
    public const string Cancelled = "CANCELLED";
    public const string Expired = "EXPIRED";
    public const string Closed = "CLOSED";

    // ----- Risk verdict (fraud_details.status, fraud_updates[].status) -------

    public const string FraudAccepted = "ACCEPTED";
    public const string FraudPending = "PENDING";
    public const string FraudRejected = "REJECTED";

    // ----- HPP session / authorization token status --------------------------

    public const string HppWaiting = "WAITING";
    public const string HppBack = "BACK";
    public const string HppInProgress = "IN_PROGRESS";
    public const string HppManualIdCheck = "MANUAL_ID_CHECK";
    public const string HppCompleted = "COMPLETED";
    public const string HppCancelled = "CANCELLED";
    public const string HppFailed = "FAILED";
    public const string HppDisabled = "DISABLED";
    public const string HppError = "ERROR";
    public const string HppTimeout = "TIMEOUT";

    // ----- Fraud risk events --------------------------------------------------

    public const string EventFraudRiskAccepted = "FRAUD_RISK_ACCEPTED";
    public const string EventFraudRiskRejected = "FRAUD_RISK_REJECTED";
    public const string EventFraudRiskStopped = "FRAUD_RISK_STOPPED";

    // ----- error_code / error_messages[] --------------------------------------

    public const string ErrorPermissionDenied = "PERMISSION_DENIED";
    public const string ErrorUnauthorized = "UNAUTHORIZED";
    public const string ErrorForbidden = "FORBIDDEN";
    public const string ErrorBadValue = "BAD_VALUE";
    public const string ErrorNoSuchOrder = "NO_SUCH_ORDER";
    public const string ErrorCaptureNotAllowed = "CAPTURE_NOT_ALLOWED";
    public const string ErrorRefundNotAllowed = "REFUND_NOT_ALLOWED";
    public const string ErrorCancelNotAllowed = "CANCEL_NOT_ALLOWED";

    // ----- order_lines[].type -------------------------------------------------

    public const string LinePhysical = "physical";
    public const string LineDigital = "digital";
    public const string LineDiscount = "discount";
    public const string LineShippingFee = "shipping_fee";
    public const string LineSalesTax = "sales_tax";
    public const string LineGiftCard = "gift_card";
    public const string LineStoreCredit = "store_credit";
    public const string LineSurcharge = "surcharge";
}
