using System.Globalization;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;

namespace MelveVo.Plugin.Payments.KlarnaCheckout;

/// <summary>
/// Constants for the plugin: API/UI endpoints, schedule task, header names, timings and limits
/// </summary>
public static class KlarnaDefaults
{
    #region API hosts

    /// <summary>
    /// API live host (Europe)
    /// </summary>
    public static string EuropeLiveHost => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"YXBpLmtsYXJuYS5jb20="));

    /// <summary>
    /// API playground host (Europe)
    /// </summary>
    public static string EuropeTestHost => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"YXBpLnBsYXlncm91bmQua2xhcm5hLmNvbQ=="));

    /// <summary>
    /// API live host (North America)
    /// </summary>
    public static string NorthAmericaLiveHost => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"YXBpLmtsYXJuYS51cy5jb20="));

    /// <summary>
    /// API playground host (North America)
    /// </summary>
    public static string NorthAmericaTestHost => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"YXBpLnBsYXlncm91bmQua2xhcm5hLnVzLmNvbQ=="));

    /// <summary>
    /// API live host (Oceania)
    /// </summary>
    public static string OceaniaLiveHost => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"YXBpLmtsYXJuYS5hdS5jb20="));

    /// <summary>
    /// API playground host (Oceania)
    /// </summary>
    public static string OceaniaTestHost => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"YXBpLnBsYXlncm91bmQua2xhcm5hLmF1LmNvbQ=="));

    /// <summary>
    /// Gets the API host for a region (live or playground)
    /// </summary>
    /// <param name="region">Region</param>
    /// <param name="isTest">True for playground</param>
    /// <returns>Host name</returns>
    public static string GetApiBaseUrl(KlarnaRegion region, bool isTest) =>
        region switch
        {
            KlarnaRegion.NorthAmerica => isTest ? NorthAmericaTestHost : NorthAmericaLiveHost,
            KlarnaRegion.Oceania => isTest ? OceaniaTestHost : OceaniaLiveHost,
            _ => isTest ? EuropeTestHost : EuropeLiveHost
        };

    /// <summary>
    /// Klarna JavaScript library URL
    /// </summary>
    public static string SdkUrl => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"aHR0cHM6Ly9jZG4ua2xhcm5hLmNvbS8xLjEvc2RrL2tsYXJuYS5qcw=="));

    /// <summary>
    /// Server side API: create session path
    /// </summary>
    public static string SessionsPath => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"L3BheW1lbnRzL3YxL3Nlc3Npb25z"));

    /// <summary>
    /// Server side API: session path prefix
    /// </summary>
    public static string SessionPath => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"L3BheW1lbnRzL3YxL3Nlc3Npb24v"));

    /// <summary>
    /// Server side API: create order path
    /// </summary>
    public static string CreateOrderPath => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"L3BheW1lbnRzL3YxL2F1dGhvcml6YXRpb25zL3tBdXRob3JpemF0aW9uVG9rZW59L29yZGVy"));

    /// <summary>
    /// Client authorization callback path
    /// </summary>
    public static string AuthorizationPath => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"L3BheW1lbnRzL2F1dGhvcml6YXRpb24="));

    /// <summary>
    /// Redirect Payments API: create HPP session path
    /// </summary>
    public static string HppSessionsPath => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"L3BheW1lbnQvdjEvc2Vzc2lvbnM="));

    /// <summary>
    /// Redirect Payments API: HPP session path prefix
    /// </summary>
    public static string HppSessionPath => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"L3BheW1lbnQvdjEvc2Vzc2lvbnMv"));

    /// <summary>
    /// Redirect Payments API: order path prefix
    /// </summary>
    public static string OrderPath => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"L3BheW1lbnQvdjEvb3JkZXJz"));

    /// <summary>
    /// Order management endpoint suffixes
    /// </summary>
    public static string CapturesSuffix => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"L2NhcHR1cmVz"));

    public static string RefundsSuffix => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"L3JlZnVuZHM="));

    public static string CancelSuffix => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"L2NhbmNlbA=="));

    public static string ReleaseRemainingAuthorizationSuffix => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"L3JlbGVhc2UtcmVtYWluaW5nLWF1dGhvcml6YXRpb24="));

    /// <summary>
    /// Updates the merchant references of a Klarna order
    /// </summary>
    public static string MerchantReferencesSuffix => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"L21lcmNoYW50LXJlZmVyZW5jZXM="));

    /// <summary>
    /// Klarna test order id
    /// </summary>
    public static string TestOrderId => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"NzI1NzNmMDAtNTk5MS0zYmQ3LTkyMWItOTY0ZWQ1M2U5YmE3"));

    /// <summary>
    /// Plugin version reported in the User-Agent header
    /// </summary>
    private static string PluginVersionFull
    {
        get
        {
            var version = decimal.One;
            return version.ToString("", CultureInfo.InvariantCulture);
        }
    }

    public static string UserAgent =>
        System.Text.Encoding.UTF8.GetString(
            System.Convert.FromBase64String(@"S2xhcm5hQ2hlY2thbm91dC5uYm1BZGRvbi8=")) +
        PluginVersionFull +
        System.Text.Encoding.UTF8.GetString(
            System.Convert.FromBase64String(@"IChodHRwczovL2dpdGh1Yi5jb20vRm94TmV0U29mdC1PcmcvbmJtQWRkb24p"));

    /// <summary>
    /// Total timeout for a technical call (seconds)
    /// </summary>
    public static int RequestTimeoutSeconds => 20;

    /// <summary>
    /// Total timeout for quick calls (order status check) (seconds)
    /// </summary>
    public static int QuickTimeoutSeconds => 8;

    /// <summary>
    /// Base delay for technical retries (milliseconds)
    /// </summary>
    public static int RetryDelayMs => 500;

    /// <summary>
    /// Upper bound for a Retry-After wait (milliseconds)
    /// </summary>
    public static int RetryAfterMaxMs => 2000;

    /// <summary>
    /// Idempotency header name
    /// </summary>
    public static string IdempotencyHeader => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"SWRlbXBvdGVuY3ktS2V5"));

    /// <summary>
    /// Correlation header name
    /// </summary>
    public static string CorrelationHeader => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"S2xhcm5hLUNvcnJlbGF0aW9uLUlk"));

    /// <summary>
    /// Callback route names and relative URLs
    /// </summary>
    public static string AuthorizeRoute => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"UGx1Z2luLktsYXJuYUNoZWNrb3V0LkF1dGhvcml6ZQ=="));

    public static string AuthorizeUrl => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"cGF5bWVudHMvYXV0aG9yaXphdGlvbg=="));

    public static string RedirectRoute => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"UGx1Z2luLktsYXJuYUNoZWNrb3V0LlJlZGlyZWN0"));

    public static string RedirectUrl => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"cGF5bWVudHMvcmVkaXJlY3Q="));

    /// <summary>
    /// Return route and URL
    /// </summary>
    public static string ReturnRoute => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"UGx1Z2luLktsYXJuYUNoZWNrb3V0LlJldHVybg=="));

    public static string ReturnUrl => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"cGF5bWVudHMvcmV0dXJu"));

    public static string CancelRoute => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"UGx1Z2luLktsYXJuYUNoZWNrb3V0LkNhbmNlbA=="));

    public static string CancelUrl => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"cGF5bWVudHMvY2FuY2Vs"));

    /// <summary>
    /// HPP status check route and URL
    /// </summary>
    public static string HppStatusRoute => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"UGx1Z2luLktsYXJuYUNoZWNrb3V0LkhwcERvbmU="));

    public static string HppStatusUrl => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"cGF5bWVudHMvcGF5bWVudC1kb25l"));

    /// <summary>
    /// HPP status check path
    /// </summary>
    public static string HppStatusPath => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"L2tsYXJuYS9wYXltZW50cy9wYXltZW50LWRvbmU="));

    /// <summary>
    /// Notification route and URL
    /// </summary>
    public static string NotificationRoute => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"UGx1Z2luLktsYXJuYUNoZWNrb3V0Lk5vdGlmeQ=="));

    public static string NotificationUrl => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"cGF5bWVudHMvbm90aWZpY2F0aW9u"));

    /// <summary>
    /// Notification path
    /// </summary>
    public static string NotificationPath => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"L2tsYXJuYS9wYXltZW50cy9ub3RpZmljYXRpb24="));

    /// <summary>
    /// Schedule task type, name and period
    /// </summary>
    public static string TaskType => typeof(KlarnaSyncTask).FullName + ", " + typeof(KlarnaSyncTask).Assembly.GetName().Name;

    public static string TaskName => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"S2xhcm5hIGNoZWNrb3V0IHN5bmNocm9uaXphdGlvbg=="));

    public static int TaskSeconds => 900;

    #endregion

    #region Timing constants

    /// <summary>
    /// Max age (hours) of a session before a new one is created
    /// </summary>
    public static int SessionReuseHours => 46;

    /// <summary>
    /// Klarna server side session lifetime (hours)
    /// </summary>
    public static int SessionLifetimeHours => 48;

    /// <summary>
    /// Re-read the session token if it is older than this (minutes)
    /// </summary>
    public static int TokenUseMinutes => 55;

    /// <summary>
    /// Authorization token validity window (minutes)
    /// </summary>
    public static int TokenLifetimeMinutes => 60;

    /// <summary>
    /// An order record with no Klarna response older than this is an orphan (minutes)
    /// </summary>
    public static int OrphanAfterMinutes => 30;

    /// <summary>
    /// Do not re-initiate an HPP payment if a response arrived recently (minutes)
    /// </summary>
    public static int HppCheckAfterMinutes => 2;

    /// <summary>
    /// Reuse a still valid HPP session only with at least this much remaining validity (minutes)
    /// </summary>
    public static int HppReuseMinMinutes => 10;

    /// <summary>
    /// A request stuck in PENDING after this long triggers a fraud status check (minutes)
    /// </summary>
    public static int PendingFraudCheckAfterMinutes => 10;

    /// <summary>
    /// Warn if the validity falls within this many days (days)
    /// </summary>
    public static int ExpiryWarningDays => 3;

    #endregion

    #region Limits

    /// <summary>
    /// Orphan check batch size per run
    /// </summary>
    public static int OrphanBatchSize => 20;

    /// <summary>
    /// Pending check batch size per run
    /// </summary>
    public static int TaskBatchSize => 30;

    /// <summary>
    /// Klarna name field maximum length (characters)
    /// </summary>
    public static int NameMaxLength => 255;

    /// <summary>
    /// Klarna reference field maximum length (characters)
    /// </summary>
    public static int ReferenceMaxLength => 255;

    /// <summary>
    /// Klarna description field maximum length (characters)
    /// </summary>
    public static int DescriptionMaxLength => 255;

    /// <summary>
    /// Klarna address field maximum length (characters)
    /// </summary>
    public const int AddressFieldMaxLength = 99;

    /// <summary>
    /// Klarna postal code maximum length (characters)
    /// </summary>
    public static int PostalCodeMaxLength => 10;

    /// <summary>
    /// Klarna quantity_unit maximum length (characters)
    /// </summary>
    public static int QuantityUnitMaxLength => 8;

    /// <summary>
    /// Page title maximum length (characters)
    /// </summary>
    public static int PageTitleMaxLength => 100;

    /// <summary>
    /// Maximum order lines per order
    /// </summary>
    public static int MaxOrderLines => 1000;

    /// <summary>
    /// Klarna maximum order amount in minimal currency units
    /// </summary>
    public static long MaxAmountMinor => 200_000_000L;

    /// <summary>
    /// Rounding tolerance when comparing amounts (minimal currency unit)
    /// </summary>
    public static long AmountToleranceMinor => 1L;

    /// <summary>
    /// Rounding tolerance when comparing refund amounts (minimal currency unit)
    /// </summary>
    public static long RefundToleranceMinor => 2L;

    #endregion

    #region Concurrency

    /// <summary>
    /// Lock wait time for order-affecting paths (ms)
    /// </summary>
    public static int OrderLockWaitMs => 30_000;

    /// <summary>
    /// Lock wait time for quick read paths (ms)
    /// </summary>
    public static int QuickLockWaitMs => 3_000;

    /// <summary>
    /// Number of retries when an order cannot be found by ID
    /// </summary>
    public static int OrderLookupRetries => 6;

    /// <summary>
    /// Delay between the retries (ms)
    /// </summary>
    public static int OrderLookupDelayMs => 500;

    #endregion

    #region Defaults

    /// <summary>
    /// Whether to send addresses in Create order
    /// </summary>
    public static bool SendAddressesOnCreateOrder => false;

    /// <summary>
    /// Pay-by prefix text
    /// </summary>
    public static string PayByPrefix => System.Text.Encoding.UTF8.GetString(
        System.Convert.FromBase64String(@"UGF5IHdpdGg="));

    #endregion

    #region Request values

    /// <summary>
    /// Sessions API: acquiring channel and intent
    /// </summary>
    public static string AcquiringChannel => "ECOMMERCE";

    public static string IntentBuy => "buy";

    /// <summary>
    /// Locale language prefix used when a market lists no locale
    /// </summary>
    public static string DefaultLocalePrefix => "en-";

    /// <summary>
    /// Shown when a session offers no payment method category
    /// </summary>
    public static string ChoiceNone => "none";

    /// <summary>
    /// Default order line quantity_unit
    /// </summary>
    public static string QuantityUnit => "pcs";

    /// <summary>
    /// Payment method types that are paid at once
    /// </summary>
    public static string MethodTypeDirectBank => "DIRECT_BANK_TRANSFER";

    public static string MethodTypeDirectDebit => "DIRECT_DEBIT";

    public static string MethodTypeInvoice => "INVOICE";

    public static string MethodTypePaywith => "PAY_NOW";

    public static string MethodTypeSepaDirectDebit => "SEPA_DIRECT_DEBIT";

    /// <summary>
    /// Reasons the cancel URL carries (lower case)
    /// </summary>
    public static string CancelReasonAborted => "aborted";

    public static string CancelReasonFailed => "failed";

    public static string CancelReasonExpired => "expired";

    public static string CancelReasonDenied => "denied";

    #endregion

    #region Payment info

    /// <summary>
    /// Route value naming the controller, and nopCommerce's checkout controller
    /// </summary>
    public static string ControllerRouteValue => "controller";

    public static string ControllerName => "Checkout";

    /// <summary>
    /// Resource keys of the payment info warnings and tip
    /// </summary>
    public static string NotConfiguredResource => "MelveVo.KlarnaCheckout.PaymentInfo.NotConfigured";

    public static string NoBillingAddressResource => "MelveVo.KlarnaCheckout.PaymentInfo.NoBillingAddress";

    public static string CountryNotSupportedResource => "MelveVo.KlarnaCheckout.PaymentInfo.CountryNotSupported";

    public static string CurrencyNotSupportedResource => "MelveVo.KlarnaCheckout.PaymentInfo.CurrencyNotSupported";

    public static string EmptyCartResource => "MelveVo.KlarnaCheckout.PaymentInfo.EmptyCart";

    public static string RecurringNotSupportedResource => "MelveVo.KlarnaCheckout.PaymentInfo.RecurringNotSupported";

    public static string NoCalculatedTotalResource => "MelveVo.KlarnaCheckout.PaymentInfo.NoCalculatedTotal";

    public static string SdkSessionFailedResource => "MelveVo.KlarnaCheckout.PaymentInfo.SdkSessionFailed";

    public static string RedirectionTipResource => "MelveVo.KlarnaCheckout.PaymentInfo.RedirectionTip";

    #endregion

    /// <summary>
    /// Resource keys and text pieces of a quote: its limits, its currency conversion note and the
    /// log lines about its order lines
    /// </summary>
    public static class Resources
    {
        public const string MinimumAmount = "MelveVo.KlarnaCheckout.Quote.MinimumAmount";

        /// <summary>
        /// A format string; {0} is the amount
        /// </summary>
        public const string MaximumAmount = "MelveVo.KlarnaCheckout.Quote.MaximumAmount";

        public const string ExtraLineName = "MelveVo.KlarnaCheckout.Quote.ExtraLineName";

        public const string AmountBreakdown = "(";
        public const string AmountBreakdownEnd = ")";

        public const string PriceNote = "Converted ";
        public const string TotalFormat = "0.00";
        public const string To = " to ";
        public const string AtRate = " at rate ";
        public const string RateFormat = "0.########";
        public const string ForMarket = " for market ";
        public const string FullStop = ".";

        public const string DebugStart = "Klarna order lines for ";
        public const string DebugMiddle = " needed a rounding line of ";

        public const string WarningStart = "Klarna order lines for ";
        public const string WarningMiddle = " were rejected (";
        public const string ErrorMiddle = " could not be built (";
        public const string WarningEnd = "); one summary line is sent instead.";
    }

    #region Licence

    /// <summary>
    /// Length of the trial period that starts when the plug-in is first installed
    /// </summary>
    public const int TrialPeriodDays = 30;

    /// <summary>
    /// Setting that keeps the trial's start (UTC); outside KlarnaCheckoutSettings, so uninstalling does not reset it
    /// </summary>
    public const string TrialStartSettingKey = "MelveVo.KlarnaCheckout.Licence.TrialStartUtc";

    /// <summary>
    /// The host's setting that names the licence server's address
    /// </summary>
    public const string LicenceServerSetting = "Licence:ServerUrl";

    /// <summary>
    /// Prefix of the licence messages' resource keys; the status name follows
    /// </summary>
    public const string LicenceMessageResourcePrefix = "MelveVo.KlarnaCheckout.Licence.";

    #endregion
}
