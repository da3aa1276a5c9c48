/*
 * Renders the Klarna payment-info view for the current store and customer, and stops at the first
 * blocking condition by adding a warning to the model. InvokeAsync loads the store's settings,
 * then checks the license status, the credentials and whether Klarna is available to the customer.
 * For a non-widget integration it fills in only a redirection tip. Otherwise it checks the cart
 * and asks IKlarnaPaymentManager to prepare a widget session (client token, categories and
 * authorize data). Every exit renders the same view path with the same PaymentInfoModel, and debug
 * output goes through LogAsync only when the debug flag is set.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using MelveVo.Plugin.Payments.KlarnaCheckout.Models;
using MelveVo.Plugin.Payments.KlarnaCheckout.Services;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Components;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Components;



[ViewComponent(Name = "KlarnaCheckout")]
public class KlarnaCheckoutViewComponent : NopViewComponent
{
    #region Fields

    private readonly IKlarnaPaymentManager _klarnaPaymentManager;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly ILocalizationService _localizationService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly TestDataPlugin _testDataPlugin;
    /// <summary>
    /// Read once in the constructor from the injected KlarnaCheckoutSettings, not from the
    /// per-store settings that InvokeAsync loads, so it is the same for every store this instance
    /// serves.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public KlarnaCheckoutViewComponent(
        IKlarnaPaymentManager klarnaPaymentManager,
        IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService,
        ILocalizationService localizationService,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        KlarnaCheckoutSettings klarnaCheckoutSettings,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger)
    {
        _klarnaPaymentManager = klarnaPaymentManager;
        _shoppingCartService = shoppingCartService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _localizationService = localizationService;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _testDataPlugin = vsn;
        _showDebugInfo = klarnaCheckoutSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }
    #endregion

    #region Methods

    /// <summary>
    /// Invokes the plugin's view component for the current context.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task<IViewComponentResult> InvokeAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _klarnaPaymentManager.LoadSettingsAsync(store.Id);

        var model = new PaymentInfoModel
        {
            TestMode = settings.UseSandbox,
            IsWidget = settings.IntegrationType == KlarnaIntegrationType.Widget
        };

        // Resolved once before any check, because every return below renders this same view with
        // whatever warnings have been collected so far.
        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Views/PaymentInfo.cshtml");

        //license check
        LicenseStatus licenseStatus;
        try
        {
            licenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
        }
        catch (Exception ex)
        {
            try
            {
                await _logger.ErrorAsync(ex.Message, ex);
            }
            catch { }
            // If the license lookup throws, the error is logged and the component carries on as if
            // the status were Registered, so a failing lookup does not block checkout; the inner
            // empty catch stops a logging failure from escaping as well.
            licenseStatus = LicenseStatus.Registered;
        }

        // Only Expired and TrialExpired stop here, with the license message as the single warning;
        // every other status continues to the credential check.
        if (licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired)
        {
            model.Warnings.Add(await _testDataPlugin.GetMessageAboutLicenceAsync());
            return await ViewAsync(viewPath, model);
        }

        // Checked before the customer or cart is loaded, so a store without credentials gets only
        // the not-configured warning.
        if (!_klarnaPaymentManager.HasCredentials(settings))
        {
            model.Warnings.Add(await GetResourceAsync(KlarnaDefaults.NotConfiguredResource));
            return await ViewAsync(viewPath, model);
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        var availability = await _klarnaPaymentManager.CheckAvailabilityAsync(customer, settings);

        // Only these three availability values add a warning; any other value adds nothing and
        // flow continues.
        switch (availability)
        {
            case KlarnaAvailability.NoBillingAddress:
                model.Warnings.Add(await GetResourceAsync(KlarnaDefaults.NoBillingAddressResource));
                break;
            case KlarnaAvailability.CountryNotSupported:
                model.Warnings.Add(await GetResourceAsync(KlarnaDefaults.CountryNotSupportedResource));
                break;
            case KlarnaAvailability.CurrencyNotSupported:
                model.Warnings.Add(await GetResourceAsync(KlarnaDefaults.CurrencyNotSupportedResource));
                break;
        }

        // Any availability warning ends processing here, before either the redirect branch or the
        // widget branch runs.
        if (model.Warnings.Any())
            return await ViewAsync(viewPath, model);

        // In redirect mode the view needs only the tip, so no cart checks are made and no widget
        // session is prepared.
        if (!model.IsWidget)
        {
            model.RedirectionTip = await GetRedirectionTipAsync(settings, store.Id);

            return await ViewAsync(viewPath, model);
        }

        // The cart is checked in order: empty, then recurring, then missing total, and each
        // failure returns with its own warning.
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
        {
            model.Warnings.Add(await GetResourceAsync(KlarnaDefaults.EmptyCartResource));
            return await ViewAsync(viewPath, model);
        }

        if (await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
        {
            model.Warnings.Add(await GetResourceAsync(KlarnaDefaults.RecurringNotSupportedResource));
            return await ViewAsync(viewPath, model);
        }

        // Only the first element of the returned tuple is used; a null total means no order total
        // could be calculated for this cart.
        var (total, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        if (total is null)
        {
            model.Warnings.Add(await GetResourceAsync(KlarnaDefaults.NoCalculatedTotalResource));
            return await ViewAsync(viewPath, model);
        }

        if (model.Warnings.Any())
            return await ViewAsync(viewPath, model);

        try
        {
            // The session data is copied into the model field by field, and the categories are
            // added to the model's existing collection.
            var widgetData = await _klarnaPaymentManager.PrepareWidgetAsync(cart, customer, store, settings);
            model.ClientToken = widgetData.ClientToken;
            foreach (var category in widgetData.Categories)
                model.Categories.Add(category);
            // A blank value becomes the text null, so the field always holds valid JSON text.
            model.AuthorizeDataJson = string.IsNullOrWhiteSpace(widgetData.AuthorizeDataJson)
                ? "null"
                : widgetData.AuthorizeDataJson;
            model.Fingerprint = widgetData.Fingerprint;
            model.AlreadyAuthorized = widgetData.AlreadyAuthorized;

            // A session with no client token or with zero categories counts as failed even though
            // no exception was thrown.
            if (string.IsNullOrWhiteSpace(model.ClientToken) || !model.Categories.Any())
            {
                model.Warnings.Add(await GetResourceAsync(KlarnaDefaults.SdkSessionFailedResource));
                return await ViewAsync(viewPath, model);
            }
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"Failed to initialise Klarna SDK session for customer {customer?.Id}. {ex.Message}", ex);
            // A NopException's own message is shown as the warning, while any other exception
            // shows the generic session-failed resource and its details appear only in the log.
            model.Warnings.Add(ex is NopException
                ? ex.Message
                : await GetResourceAsync(KlarnaDefaults.SdkSessionFailedResource));
            return await ViewAsync(viewPath, model);
        }

        var language = await _workContext.GetWorkingLanguageAsync();
        // Here the localized tip is used as stored, with no default and no HTML wrapping, unlike
        // GetRedirectionTipAsync in redirect mode.
        model.RedirectionTip = await _localizationService.GetLocalizedSettingAsync(settings, x => x.RedirectionTip, language.Id, store.Id);
        // Builds a URL for the authorize route using the current request's protocol, so the view
        // gets an address on the same scheme.
        model.SaveAuthorizationUrl = Url.RouteUrl(KlarnaDefaults.AuthorizeRoute, null, _webHelper.GetCurrentRequestProtocol());

        model.SdkUrl = KlarnaDefaults.SdkUrl;

        var controller = string.Empty;
        try
        {
            // A missing or non-string controller route value gives an empty string, and the catch
            // also falls back to empty.
            controller = RouteData.Values[KlarnaDefaults.ControllerRouteValue] as string ?? string.Empty;
        }
        catch
        {
            controller = string.Empty;
        }

        // When the controller matches KlarnaDefaults.ControllerName in any letter case this is
        // false; any other value, including the empty fallback, makes it true.
        model.ExternalCheckoutPlugin = !controller.Equals(KlarnaDefaults.ControllerName, StringComparison.InvariantCultureIgnoreCase);

        if (_showDebugInfo)
            await LogAsync($"KCO Checkout comp - Store: {store.Id}, Customer: {customer?.Id}, Controller: {controller} ,Categories: {string.Join("|", model.Categories.Select(c => c.Identifier))}, AlreadyAuthorized: {model.AlreadyAuthorized}, TestMode: {model.TestMode}");

        return await ViewAsync(viewPath, model);
    }

    private async Task<string> GetRedirectionTipAsync(KlarnaCheckoutSettings settings, int storeId)
    {
        //custom language tip for redirect button
        var language = await _workContext.GetWorkingLanguageAsync();
        // A localized tip that is not blank is returned as stored, without encoding or wrapping.
        var tip = await _localizationService.GetLocalizedSettingAsync(settings, x => x.RedirectionTip, language.Id, storeId);
        if (!string.IsNullOrWhiteSpace(tip))
            return tip;

        //default
        tip = await GetResourceAsync(KlarnaDefaults.RedirectionTipResource);

        // The default resource text is HTML-encoded and wrapped in a div with id kissInstruction;
        // a blank resource returns an empty string.
        return string.IsNullOrWhiteSpace(tip) ? "" : $"<div id=\"kissInstruction\" class=\"kiss-instruction\">{WebUtility.HtmlEncode(tip)}</div>";
    }

    /// <summary>
    /// Asynchronously retrieves the resource string for the specified key from the localization service.
    /// </summary>
    /// <param name="resource">A string that specifies the resource key whose value should be retrieved. Cannot be null.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the resource string associated
    /// with the specified key.</returns>
    private async Task<string> GetResourceAsync(string resource)
    {
        return await _localizationService.GetResourceAsync(resource);
    }

    private async Task LogAsync(string message)
    {
        // The flag is checked again here, and the null check on the logger means no message is
        // written when that dependency is absent.
        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    #endregion
}
