using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.KlarnaCheckout;

/// <summary>
/// Klarna Checkout plugin settings
/// </summary>
public class KlarnaCheckoutSettings : ISettings
{
    #region API

    /// <summary>
    /// Gets or sets a value indicating whether to use Klarna sandbox test environment
    /// </summary>
    public bool UseSandbox { get; set; }

    /// <summary>
    /// Gets or sets the Klarna API region
    /// </summary>
    public KlarnaRegion Region { get; set; }

    /// <summary>
    /// Gets or sets the API username (for Basic Authentication)
    /// The username is the base64 encoded part of your API credentials (before the colon ':')
    /// For example, if your credentials are [base64string]:[password],
    /// then the username is [base64string]
    /// </summary>
    public string ApiUsername { get; set; }

    /// <summary>
    /// Gets or sets the API password (for Basic Authentication)
    /// This is the password part of your API credentials (after the colon ':')
    /// </summary>
    public string ApiPassword { get; set; }

    #endregion

    #region Stores

    /// <summary>
    /// Gets or sets the purchase countries (comma-separated ISO 3166-1 alpha-2 codes)
    /// </summary>
    public string PurchaseCountries { get; set; }

    #endregion

    #region Integration

    /// <summary>
    /// Gets or sets the integration type (Widget or HostedPaymentPage)
    /// </summary>
    public KlarnaIntegrationType IntegrationType { get; set; }

    /// <summary>
    /// Gets or sets the transaction mode (Authorize or Capture)
    /// </summary>
    public TransactMode TransactMode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to capture payment when order status changes to "Shipped"
    /// </summary>
    public bool CaptureWhenShipped { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to skip nopCommerce payment info page (for Hosted Payment Page only)
    /// </summary>
    public bool SkipPaymentInfo { get; set; }

    #endregion

    #region Payment Data

    /// <summary>
    /// Gets or sets a value indicating whether to prefill customer data in Klarna checkout
    /// </summary>
    public bool PrefillCustomerData { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to send order line items to Klarna
    /// </summary>
    public bool SendOrderLines { get; set; }

    /// <summary>
    /// Gets or sets the redirection tip text shown in widget checkout
    /// </summary>
    public string RedirectionTip { get; set; }

    #endregion

    #region Currency conversion

    /// <summary>
    /// Gets or sets a value indicating whether to automatically convert currency to Klarna market currency.
    /// When enabled, customers see prices in their local currency outside the widget.
    /// Inside the widget, Klarna displays prices in the market currency.
    /// Payment is always processed in the market currency.
    /// </summary>
    public bool ConvertToMarketCurrency { get; set; }

    #endregion

    #region Additional payment fee

    /// <summary>
    /// Gets or sets the additional fee
    /// </summary>
    public decimal AdditionalFee { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the additional fee is specified in percentage (true) or fixed amount (false)
    /// </summary>
    public bool AdditionalFeePercentage { get; set; }

    #endregion

    #region Debugging

    /// <summary>
    /// Gets or sets a value indicating whether debug information should be shown and messages stored in the log
    /// </summary>
    public bool showDebugInfo { get; set; }

    #endregion

    #region Licensing

    /// <summary>
    /// Gets or sets the license serial number
    /// </summary>
    public string SerialNumber { get; set; }

    #endregion
}
