using MelveVo.Plugin.Payments.KlarnaCheckout.Components;
using MelveVo.Plugin.Payments.KlarnaCheckout.Services;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;
using Microsoft.Extensions.DependencyInjection;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using System.Runtime.CompilerServices;
using Nop.Core.Infrastructure;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Customers;
using Nop.Services.Configuration;
using Nop.Services.ScheduleTasks;
using Nop.Services.Helpers;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.KlarnaCheckout;

/// <summary>
/// Klarna Checkout payment processor plugin
/// </summary>
public class KlarnaCheckoutProcessor : BasePlugin, IPaymentMethod
{
    #region Fields

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly INopUrlHelper _nopUrlHelper;
    private readonly IKlarnaPaymentManager _klarnaPaymentManager;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly ISettingService _settingService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly KlarnaCheckoutSettings _klarnaCheckoutSettings;
    private readonly bool isDebugMode;
    private readonly ZENDATRALogger? _zendatraLogger;

    #endregion

    #region Ctor

    public KlarnaCheckoutProcessor(
        IHttpContextAccessor httpContextAccessor,
        INopUrlHelper nopUrlHelper,
        IKlarnaPaymentManager klarnaPaymentManager,
        ICustomerService customerService,
        ILocalizationService localizationService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IShoppingCartService shoppingCartService,
        ISettingService settingService,
        IScheduleTaskService scheduleTaskService,
        IStoreContext storeContext,
        IWorkContext workContext,
        IWebHelper webHelper,
        ILogger logger,
        KlarnaCheckoutSettings klarnaCheckoutSettings,
        ZENDATRALogger zendatraLogger)
    {
        _httpContextAccessor = httpContextAccessor;
        _nopUrlHelper = nopUrlHelper;
        _klarnaPaymentManager = klarnaPaymentManager;
        _customerService = customerService;
        _localizationService = localizationService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _shoppingCartService = shoppingCartService;
        _settingService = settingService;
        _scheduleTaskService = scheduleTaskService;
        _storeContext = storeContext;
        _workContext = workContext;
        _webHelper = webHelper;
        _logger = logger;
        _klarnaCheckoutSettings = klarnaCheckoutSettings;
        isDebugMode = klarnaCheckoutSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets a value indicating whether capture is supported
    /// </summary>
    public bool SupportCapture => true;

    /// <summary>
    /// Gets a value indicating whether partial refund is supported
    /// </summary>
    public bool SupportPartiallyRefund => true;

    /// <summary>
    /// Gets a value indicating whether refund is supported
    /// </summary>
    public bool SupportRefund => true;

    /// <summary>
    /// Gets a value indicating whether void is supported
    /// </summary>
    public bool SupportVoid => true;

    /// <summary>
    /// Gets a recurring payment type of payment method
    /// </summary>
    public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

    /// <summary>
    /// Gets a payment method type
    /// </summary>
    public PaymentMethodType PaymentMethodType
    {
        get
        {
            return _klarnaCheckoutSettings.IntegrationType == KlarnaIntegrationType.Widget
                ? PaymentMethodType.Standard
                : PaymentMethodType.Redirection;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the plugin is in skip payment info mode.
    /// Only applies to the Hosted Payment Page integration.
    /// </summary>
    public bool SkipPaymentInfo => _klarnaCheckoutSettings.IntegrationType == KlarnaIntegrationType.HostedPaymentPage
                                   && _klarnaCheckoutSettings.SkipPaymentInfo;

    #endregion

    #region Methods

    /// <summary>
    /// Process a payment
    /// </summary>
    /// <param name="processPaymentRequest">Payment info required for an order processing</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        var settings = await _klarnaPaymentManager.LoadSettingsAsync(processPaymentRequest.StoreId);
        if (settings.IntegrationType == KlarnaIntegrationType.HostedPaymentPage)
            return new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };

        try
        {
            return await _klarnaPaymentManager.ProcessWidgetPaymentAsync(processPaymentRequest);
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync(
                $"Klarna: ProcessPayment failed for customer {processPaymentRequest.CustomerId}, order {processPaymentRequest.OrderGuid}: {ex.Message}",
                ex);
            var result = new ProcessPaymentResult();
            result.AddError(await _localizationService.GetResourceAsync("MelveVo.Klarna.Debug.OrderCreationFailed"));
            return result;
        }
    }

    /// <summary>
    /// Post process payment (used by payment gateways that require redirecting to a third-party URL)
    /// </summary>
    /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        var order = postProcessPaymentRequest?.Order;

        // Already authorized (typically widget flow) — nothing to do.
        if (order == null || !string.IsNullOrEmpty(order.AuthorizationTransactionId))
            return;

        var redirectUrl = _nopUrlHelper.RouteUrl(
            KlarnaDefaults.RedirectRoute,
            new { orderId = order.Id },
            _webHelper.GetCurrentRequestProtocol());

        if (isDebugMode)
            await LogMessageAsync($"Klarna: Redirecting for order {order.Id} → {redirectUrl}");

        _httpContextAccessor.HttpContext?.Response.Redirect(redirectUrl);
    }

    /// <summary>
    /// Returns a value indicating whether payment method should be hidden during checkout
    /// </summary>
    /// <param name="cart">Shopping cart</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        try
        {
            // Subscription carts can't use Klarna Checkout.
            if (cart != null && cart.Count > 0 && await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
                return true;

            if (!_klarnaPaymentManager.HasCredentials(_klarnaCheckoutSettings))
                return true;

            var customer = await _workContext.GetCurrentCustomerAsync();
            var availability = await _klarnaPaymentManager.CheckAvailabilityAsync(customer, _klarnaCheckoutSettings);

            // Hide only if country is not supported or currency is not supported
            return availability == KlarnaAvailability.CountryNotSupported ||
                   availability == KlarnaAvailability.CurrencyNotSupported;
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("Klarna: HidePaymentMethod error: " + ex.Message, ex);
            return false; // Don't hide on error
        }
    }

    /// <summary>
    /// Gets additional handling fee
    /// </summary>
    /// <param name="cart">Shopping cart</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(
            cart, _klarnaCheckoutSettings.AdditionalFee, _klarnaCheckoutSettings.AdditionalFeePercentage);
    }

    /// <summary>
    /// Captures payment
    /// </summary>
    /// <param name="capturePaymentRequest">Capture payment request</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        return await _klarnaPaymentManager.CaptureAsync(capturePaymentRequest);
    }

    /// <summary>
    /// Refunds a payment
    /// </summary>
    /// <param name="refundPaymentRequest">Request</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        return await _klarnaPaymentManager.RefundAsync(refundPaymentRequest);
    }

    /// <summary>
    /// Voids a payment
    /// </summary>
    /// <param name="voidPaymentRequest">Request</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        return await _klarnaPaymentManager.VoidAsync(voidPaymentRequest);
    }

    /// <summary>
    /// Process recurring payment - not supported by Klarna Checkout
    /// </summary>
    /// <param name="processPaymentRequest">Payment info required for an order processing</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        // Initial recurring payment should be processed normally
        if (processPaymentRequest.InitialOrder == null)
            return await ProcessPaymentAsync(processPaymentRequest);

        // Subsequent recurring payments are not supported
        var result = new ProcessPaymentResult();
        result.AddError(await _localizationService.GetResourceAsync("MelveVo.Klarna.Debug.RecurringPaymentNotSupported"));
        return result;
    }

    /// <summary>
    /// Cancels a recurring payment - not applicable
    /// </summary>
    /// <param name="cancelPaymentRequest">Request</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        var result = new CancelRecurringPaymentResult();
        result.AddError(await _localizationService.GetResourceAsync("MelveVo.Klarna.Debug.RecurringPaymentNotSupported"));
        return result;
    }

    /// <summary>
    /// Determines whether the order can be repost
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order, nameof(order));

        // Allow repost for pending Klarna orders that never got an authorization id
        return Task.FromResult(order.PaymentStatus == PaymentStatus.Pending &&
                               string.IsNullOrEmpty(order.AuthorizationTransactionId));
    }

    /// <summary>
    /// Validate payment form
    /// </summary>
    /// <param name="form">Form</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
    {
        var warnings = new List<string>();

        try
        {
            // Only applicable in Widget mode - verify embedded payment panel was used
            if (_klarnaCheckoutSettings.IntegrationType != KlarnaIntegrationType.Widget)
                return warnings;

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var hasFreshAuth = await _klarnaPaymentManager.HasFreshAuthorizationAsync(
                customer, store.Id, _klarnaCheckoutSettings);

            if (!hasFreshAuth)
                warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Klarna.PaymentPanelNotCompleted"));
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("Klarna: ValidatePaymentForm error: " + ex.Message, ex);
            warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Klarna.PaymentPanelNotCompleted"));
        }

        return warnings;
    }

    /// <summary>
    /// Gets a payment info required for a payment processing on checkout confirm.
    /// Form payment data is not used by Klarna.
    /// </summary>
    /// <param name="form">Form</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {
        return Task.FromResult(new ProcessPaymentRequest());
    }

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        return _webHelper.GetStoreLocation() + "Admin/KlarnaCheckoutSettings/Configure";
    }

    /// <summary>
    /// Gets a type of a view component for displaying plugin in public store ("payment info" checkout step)
    /// </summary>
    /// <returns>View component type</returns>
    public Type GetPublicViewComponent()
    {
        return typeof(KlarnaCheckoutViewComponent);
    }

    /// <summary>
    /// Gets a payment method description that will be displayed on checkout pages
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<string> GetPaymentMethodDescriptionAsync()
    {
        return await _localizationService.GetResourceAsync("MelveVo.Klarna.PaymentMethodDescription");
    }

    /// <summary>
    /// Install the plugin
    /// </summary>
    public override async Task InstallAsync()
    {
        // Locale resources
        await InstallLocaleResources.InstallAsync();

        // Settings
        var settings = new KlarnaCheckoutSettings
        {
            UseSandbox = true,
            Region = KlarnaRegion.Europe,
            ApiUsername = "",
            ApiPassword = "",
            PurchaseCountries = "",
            IntegrationType = KlarnaIntegrationType.Widget,
            TransactMode = TransactMode.Authorize,
            CaptureWhenShipped = false,
            SkipPaymentInfo = true,
            PrefillCustomerData = true,
            SendOrderLines = true,
            RedirectionTip = "",
            ConvertToMarketCurrency = true,
            AdditionalFee = 0,
            AdditionalFeePercentage = false,
            showDebugInfo = false,
            SerialNumber = ""
        };
        await _settingService.SaveSettingAsync(settings);

        // The trial starts with the first install; uninstalling keeps its start
        if (await _settingService.GetSettingByKeyAsync<DateTime?>(KlarnaDefaults.TrialStartSettingKey) == null)
            await _settingService.SetSettingAsync(KlarnaDefaults.TrialStartSettingKey, DateTime.UtcNow);

        // Enable the plugin by default
        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(paymentSettings);
        }

        await AddMaintenanceTaskAsync();

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    public override async Task UninstallAsync()
    {
        // Locales
        await InstallLocaleResources.UnInstallAsync("MelveVo.Klarna");

        // Settings
        await _settingService.DeleteSettingAsync<KlarnaCheckoutSettings>();

        // Disable in active methods if needed
        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(paymentSettings);
        }

        var scheduleTask = await _scheduleTaskService.GetTaskByTypeAsync(KlarnaDefaults.TaskType);
        if (scheduleTask != null)
            await _scheduleTaskService.DeleteTaskAsync(scheduleTask);

        await base.UninstallAsync();
    }

    /// <summary>
    /// Update plugin
    /// </summary>
    /// <param name="currentVersion">Current version</param>
    /// <param name="targetVersion">Target version</param>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        await InstallLocaleResources.UpdateAsync();
        await AddMaintenanceTaskAsync();
    }

    private async Task AddMaintenanceTaskAsync()
    {
        if (await _scheduleTaskService.GetTaskByTypeAsync(KlarnaDefaults.TaskType) != null)
            return;

        await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
        {
            Name = KlarnaDefaults.TaskName,
            Seconds = KlarnaDefaults.TaskSeconds,
            Type = KlarnaDefaults.TaskType,
            Enabled = true,
            StopOnError = false
        });
    }
    private async Task LogMessageAsync(string message)
    {
        if (isDebugMode && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    #endregion
}
