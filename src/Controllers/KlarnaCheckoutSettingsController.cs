/*
 * Serves the admin configuration page for the Klarna payment plugin. The GET Configure action
 * loads the settings for the active store scope, builds the view model, and queues warnings about
 * credentials, markets, currencies and license state. The POST actions share one form and are told
 * apart by the submit button's field: "save" writes the settings back and "clearlog" empties the
 * plugin log. Both then re-render through the GET action. TestConnection answers with JSON and
 * saves nothing. ExtendTrial and GetLogFile end by redirecting back to Configure when they do not
 * return content.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using MelveVo.Plugin.Payments.KlarnaCheckout.Models;
using MelveVo.Plugin.Payments.KlarnaCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Services.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System.Collections.Generic;
using System.Linq;
using Nop.Core.Domain.Payments;
using System.Runtime.CompilerServices;
using Nop.Core.Domain.Localization;
using Nop.Web.Framework;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Controllers;

/// <summary>
/// Every action requires the payment-method management permission. Actions that change state finish
/// by calling the GET Configure action or Back(), so their notifications appear on the
/// configuration page.
/// </summary>
public class KlarnaCheckoutSettingsController : BaseAdminController
{
    #region Fields

    private readonly IKlarnaPaymentManager klarnaPaymentManager;
    private readonly IKlarnaApiClient apiClient;
    private readonly ICountryService countryService;
    private readonly ICurrencyService currencyService;
    private readonly ISettingService settingService;
    private readonly IStaticCacheManager staticCacheManager;
    private readonly ILanguageService languageService;
    private readonly ILocalizationService localizationService;
    private readonly INotificationService notificationService;
    private readonly IStoreContext storeContext;

    private readonly ILogger logger;
    private readonly OrderSettings orderSettings;
    /// <summary>
    /// Copied once in the constructor, so a save during this request does not change it. Debug()
    /// and the save-time log check read it.
    /// </summary>
    private bool showDebugInfo;
    /// <summary>
    /// Supplies license status, store URL, trial data and error lists. Configure, ExtendTrial and
    /// the save path all depend on it.
    /// </summary>
    private readonly TestDataPlugin vsn;
    /// <summary>
    /// Writes the plugin's own log file, which ClearLogFile empties and GetLogFile downloads.
    /// </summary>
    private readonly ZENDATRALogger zendatraLogger;
    #endregion

    #region Ctor

    public KlarnaCheckoutSettingsController
    (
        IKlarnaPaymentManager klarnaPaymentManager,
        IKlarnaApiClient apiClient,
        ICountryService countryService,
        ICurrencyService currencyService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        ILanguageService languageService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreContext storeContext,
        ILogger logger,
        OrderSettings orderSettings,
        KlarnaCheckoutSettings klarnaCheckoutSettings,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger
    )
    {
        this.klarnaPaymentManager = klarnaPaymentManager;
        this.apiClient = apiClient;
        this.countryService = countryService;
        this.currencyService = currencyService;
        this.settingService = settingService;
        this.staticCacheManager = staticCacheManager;
        this.languageService = languageService;
        this.localizationService = localizationService;
        this.notificationService = notificationService;
        this.storeContext = storeContext;
        this.logger = logger;
        this.orderSettings = orderSettings;
        // Only the flag is kept from the injected settings object. Every action reloads the full
        // settings per store scope instead of using that object.
        this.showDebugInfo = klarnaCheckoutSettings.showDebugInfo;
        this.vsn = vsn;
        this.zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Writes to the plugin log only when debug output was enabled at construction time. Otherwise
    /// the message is dropped without being awaited.
    /// </summary>
    private async Task Debug(string message)
    {
        if (showDebugInfo)
            await zendatraLogger.LogMessageAsync(message);
    }

    #region File handling

    /// <summary>
    /// Builds the view path under the plugin folder. For example, "Settings.cshtml" becomes
    /// PluginLog.Folder + "/Views/Settings.cshtml".
    /// </summary>
    private string GetFilePath(string s)
    {
        return PluginLog.Folder + "/Views/" + s;
    }

    #endregion

    #region Check license

    /// <summary>
    /// An empty or null message means nothing is shown. Any other text becomes an error
    /// notification on the page.
    /// </summary>
    private async Task CheckLicenceAsync()
    {
        string licStatusMessage = await vsn.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(licStatusMessage))
            Error(licStatusMessage, true);
    }

    #endregion

    #region Notifications

    /// <summary>
    /// These three helpers pass the message and flag straight to the notification service, with the
    /// flag defaulting to true.
    /// </summary>
    private void Error(string message, bool durable = true)
    {
        notificationService.ErrorNotification(message, durable);
    }

    private void Warning(string message, bool durable = true)
    {
        notificationService.WarningNotification(message, durable);
    }

    private void Success(string message, bool durable = true)
    {
        notificationService.SuccessNotification(message, durable);
    }

    /// <summary>
    /// Redirects to the GET Configure action in the admin area. It is used by actions that return
    /// no view of their own.
    /// </summary>
    private IActionResult Back()
    {
        return RedirectToAction("Configure", "KlarnaCheckoutSettings", new { area = AreaNames.ADMIN });
    }

    #endregion

    #region Localization

    private async Task<string> Localize(string resource)
    {
        return await localizationService.GetResourceAsync(resource);
    }

    /// <summary>
    /// Trims and upper-cases the submitted codes, then keeps only codes that match a known market,
    /// in the order of KlarnaMarkets.All rather than input order. Take the input [" se", "de",
    /// "XX", ""]: it normalises to SE, DE, XX, and XX is dropped. If All lists DE before SE, the
    /// result is DE, SE. A null input gives an empty list. Each market in All is checked once, so
    /// duplicate codes in the input do not repeat.
    /// </summary>
    private static List<string> NormalizeCountryCodes(IEnumerable<string> codes)
    {
        var normalized = (codes ?? Enumerable.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim().ToUpperInvariant())
            .ToList();

        // Contains is a case-sensitive match, so only market codes stored in upper case can match
        // the upper-cased input.
        return KlarnaMarkets.All
            .Where(m => normalized.Contains(m.Country))
            .Select(m => m.Country)
            .ToList();
    }

    /// <summary>
    /// Falls back to the raw code when the store has no country with that ISO code. For example, a
    /// market with country SE and currency SEK shows as "Sweden (SE, SEK)", or as "SE (SE, SEK)" if
    /// the country is missing.
    /// </summary>
    private async Task<string> MarketText(KlarnaMarket market)
    {
        var c = await countryService.GetCountryByTwoLetterIsoCodeAsync(market.Country);
        var name = c == null ? market.Country : await localizationService.GetLocalizedAsync(c, x => x.Name);
        return $"{name} ({market.Country}, {market.Currency})";
    }
    #endregion

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> Configure()
    {
        // Awaited on every GET render, before any resource lookups below.
        await InstallLocaleResources.UpdateAsync();

        // A scope id of 0 means the all-stores level. A positive id means a single store, and only
        // then are the override checkboxes filled in below.
        var storeId = await storeContext.GetActiveStoreScopeConfigurationAsync();
        var klarnaCheckoutSettings = await settingService.LoadSettingAsync<KlarnaCheckoutSettings>(storeId);
        var purchaseCountries = KlarnaMarkets.ParseCountries(klarnaCheckoutSettings.PurchaseCountries);
        var model = new ConfigurationModel
        {
            UseSandbox = klarnaCheckoutSettings.UseSandbox,
            RegionId = (int)klarnaCheckoutSettings.Region,
            ApiUsername = klarnaCheckoutSettings.ApiUsername,
            ApiPassword = "",
            ApiPasswordMasked = string.IsNullOrWhiteSpace(klarnaCheckoutSettings.ApiPassword) ? "" : KlarnaTextHelper.Mask(klarnaCheckoutSettings.ApiPassword),
            SelectedPurchaseCountries = purchaseCountries,
            IntegrationTypeId = (int)klarnaCheckoutSettings.IntegrationType,
            TransactModeId = (int)klarnaCheckoutSettings.TransactMode,
            CaptureWhenShipped = klarnaCheckoutSettings.CaptureWhenShipped,
            SkipPaymentInfo = klarnaCheckoutSettings.SkipPaymentInfo,
            PrefillCustomerData = klarnaCheckoutSettings.PrefillCustomerData,
            SendOrderLines = klarnaCheckoutSettings.SendOrderLines,
            RedirectionTip = klarnaCheckoutSettings.RedirectionTip,
            AdditionalFee = klarnaCheckoutSettings.AdditionalFee,
            AdditionalFeePercentage = klarnaCheckoutSettings.AdditionalFeePercentage,
            showDebugInfo = klarnaCheckoutSettings.showDebugInfo,
            SerialNumber = klarnaCheckoutSettings.SerialNumber,
            RegionValues = await klarnaCheckoutSettings.Region.ToSelectListAsync(),
            IntegrationTypeValues = await klarnaCheckoutSettings.IntegrationType.ToSelectListAsync(),
            TransactModeValues = await klarnaCheckoutSettings.TransactMode.ToSelectListAsync(),
            ActiveStoreScopeConfiguration = storeId
        };

        // One option is offered for every known market, whatever the region. The selected flag
        // comes from the stored purchase-country list.
        foreach (var market in KlarnaMarkets.All)
        {
            model.AvailablePurchaseCountries.Add(new SelectListItem
            {
                Text = await MarketText(market),
                Value = market.Country,
                Selected = purchaseCountries.Contains(market.Country)
            });
        }

        await AddLocalesAsync(
            languageService,
            model.Locales,
            async (locale, languageId) =>
            {
                // Reads each language's RedirectionTip translation at store id 0, so translations
                // come from the all-stores level whatever the active scope is.
                locale.RedirectionTip = await localizationService.GetLocalizedSettingAsync(
                    klarnaCheckoutSettings, x => x.RedirectionTip, languageId, 0, false, false);
            }
        );

        // The mode label is set only when credentials exist, so the page shows no sandbox or live
        // label before setup.
        if (klarnaPaymentManager.HasCredentials(klarnaCheckoutSettings))
        {
            model.ApiMode = await Localize(klarnaCheckoutSettings.UseSandbox ? "Client.SandboxMode" : "Client.LiveMode");
        }

        model.LicenseStatus = await vsn.GetLicenseStatusAsync();
        model.StoreUrl = await vsn.GetStoreUrlAsync();

        model.TrialPeriodEnd = vsn.GetTrialPeriodEnd();

        // Each flag records whether this store has its own stored value for the setting. An
        // unchecked box on save then falls back to the all-stores value.
        if (storeId > 0)
        {
            model.UseSandbox_OverrideForStore = await settingService.SettingExistsAsync(
                klarnaCheckoutSettings, x => x.UseSandbox, storeId);
            model.RegionId_OverrideForStore = await settingService.SettingExistsAsync(
                klarnaCheckoutSettings, x => x.Region, storeId);
            model.ApiUsername_OverrideForStore = await settingService.SettingExistsAsync(
                klarnaCheckoutSettings, x => x.ApiUsername, storeId);
            model.ApiPassword_OverrideForStore = await settingService.SettingExistsAsync(
                klarnaCheckoutSettings, x => x.ApiPassword, storeId);
            model.PurchaseCountries_OverrideForStore = await settingService.SettingExistsAsync(
                klarnaCheckoutSettings, x => x.PurchaseCountries, storeId);
            model.IntegrationTypeId_OverrideForStore = await settingService.SettingExistsAsync(
                klarnaCheckoutSettings, x => x.IntegrationType, storeId);
            model.TransactModeId_OverrideForStore = await settingService.SettingExistsAsync(
                klarnaCheckoutSettings, x => x.TransactMode, storeId);
            model.CaptureWhenShipped_OverrideForStore = await settingService.SettingExistsAsync(
                klarnaCheckoutSettings, x => x.CaptureWhenShipped, storeId);
            model.SkipPaymentInfo_OverrideForStore = await settingService.SettingExistsAsync(
                klarnaCheckoutSettings, x => x.SkipPaymentInfo, storeId);
            model.PrefillCustomerData_OverrideForStore = await settingService.SettingExistsAsync(
                klarnaCheckoutSettings, x => x.PrefillCustomerData, storeId);
            model.SendOrderLines_OverrideForStore = await settingService.SettingExistsAsync(
                klarnaCheckoutSettings, x => x.SendOrderLines, storeId);
            model.RedirectionTip_OverrideForStore = await settingService.SettingExistsAsync(
                klarnaCheckoutSettings, x => x.RedirectionTip, storeId);
            model.AdditionalFee_OverrideForStore = await settingService.SettingExistsAsync(
                klarnaCheckoutSettings, x => x.AdditionalFee, storeId);
            model.AdditionalFeePercentage_OverrideForStore = await settingService.SettingExistsAsync(
                klarnaCheckoutSettings, x => x.AdditionalFeePercentage, storeId);
        }

        // Errors gathered by the license component earlier in this request are shown one
        // notification each.
        if (vsn.HasErrors())
        {
            foreach (var error in vsn.GetErrors())
                Error(error, true);
        }

        await CheckLicenceAsync();

        // The sandbox warning appears only once credentials exist. Without credentials, only the
        // setup warning is shown.
        if (!klarnaPaymentManager.HasCredentials(klarnaCheckoutSettings))
        {
            Warning(await Localize("MelveVo.KlarnaCheckout.Settings.SetupCredentials"));
        }
        else
        {
            if (klarnaCheckoutSettings.UseSandbox == true)
            {
                Warning(await Localize("MelveVo.KlarnaCheckout.Settings.RunningInSandboxMode"));
            }
        }

        // Builds a notification URL with an empty id purely to test whether the callback address
        // is reachable from outside.
        if (!klarnaPaymentManager.IsPublicUrl(klarnaPaymentManager.GetNotificationUrl(Guid.Empty)))
            Warning(await Localize("MelveVo.KlarnaCheckout.Settings.UrlNotPublic"));

        // Lists selected countries whose market belongs to a different region than the configured
        // one. A code that Get does not recognise yields null, which compares unequal, so it is
        // listed too.
        var ignoredPurchaseCountries = purchaseCountries.Where(c => KlarnaMarkets.Get(c)?.Region != klarnaCheckoutSettings.Region).ToList();
        if (ignoredPurchaseCountries.Any())
            Warning(string.Format(await Localize("MelveVo.KlarnaCheckout.Settings.SPA.IgnoredMarkets"), string.Join(", ", ignoredPurchaseCountries)));

        // Counts markets whose currency is not installed, to cap the number of warnings.
        var missingCurrencyMarkets = 0;
        foreach (var market in KlarnaMarkets.Available(klarnaCheckoutSettings.Region, klarnaCheckoutSettings.PurchaseCountries))
        {
            var currency = await currencyService.GetCurrencyByCodeAsync(market.Currency);
            if (currency != null)
                continue;

            // The counter is incremented before the test, so at most five warnings appear. With
            // seven missing currencies, warnings are shown for the first five, and the sixth
            // raises the count to 6 and stops the loop.
            if (++missingCurrencyMarkets > 5)
                break;

            Warning(string.Format(
                await Localize("MelveVo.KlarnaCheckout.Settings.CurrencyNotInstalled"),
                market.Currency,
                await MarketText(market)));
        }

        // This warning applies only when hosted payment page integration and the order auto-cancel
        // setting are both on.
        if (
            klarnaCheckoutSettings.IntegrationType == KlarnaIntegrationType.HostedPaymentPage &&
            orderSettings.AutoCancelEnabled
        )
        {
            Warning(await Localize("MelveVo.KlarnaCheckout.Settings.AutoCancelIsEnabled"));
        }

        return View(GetFilePath("Settings.cshtml"), model);
    }

    /// <summary>
    /// FormValueRequired("save") picks this overload only when the form posts a "save" field.
    /// ClearLogFile shares the action name but needs "clearlog".
    /// </summary>
    [HttpPost]
    [FormValueRequired("save")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // On invalid input nothing is saved. The page is rebuilt from the stored settings.
        if (!ModelState.IsValid)
            return await Configure();

        var storeId = await storeContext.GetActiveStoreScopeConfigurationAsync();
        var klarnaCheckoutSettings = await settingService.LoadSettingAsync<KlarnaCheckoutSettings>(storeId);
        klarnaCheckoutSettings.UseSandbox = model.UseSandbox;
        // An id not defined in the enum leaves the stored region unchanged. The integration type
        // and transaction mode below follow the same rule.
        if (Enum.IsDefined(typeof(KlarnaRegion), model.RegionId))
            klarnaCheckoutSettings.Region = (KlarnaRegion)model.RegionId;
        klarnaCheckoutSettings.ApiUsername = (model.ApiUsername ?? "").Trim();
        // A blank password field keeps the stored password. Because the form never receives the
        // real value, this is the only way to save other fields without re-entering it.
        if (!string.IsNullOrWhiteSpace(model.ApiPassword))
            klarnaCheckoutSettings.ApiPassword = model.ApiPassword.Trim();
        klarnaCheckoutSettings.PurchaseCountries = string.Join(",", NormalizeCountryCodes(model.SelectedPurchaseCountries));
        if (Enum.IsDefined(typeof(KlarnaIntegrationType), model.IntegrationTypeId)) klarnaCheckoutSettings.IntegrationType = (KlarnaIntegrationType)model.IntegrationTypeId;
        // The old mode is captured before it is overwritten, so the warning below fires only on a
        // change into AuthorizeAndCapture.
        var prevTransactMode = klarnaCheckoutSettings.TransactMode;
        if (Enum.IsDefined(typeof(TransactMode), model.TransactModeId)) klarnaCheckoutSettings.TransactMode = (TransactMode)model.TransactModeId;
        klarnaCheckoutSettings.CaptureWhenShipped = model.CaptureWhenShipped;
        klarnaCheckoutSettings.SkipPaymentInfo = model.SkipPaymentInfo;
        klarnaCheckoutSettings.PrefillCustomerData = model.PrefillCustomerData;
        klarnaCheckoutSettings.SendOrderLines = model.SendOrderLines;
        klarnaCheckoutSettings.RedirectionTip = (model.RedirectionTip ?? "").Trim();
        klarnaCheckoutSettings.AdditionalFee = model.AdditionalFee;
        klarnaCheckoutSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
        klarnaCheckoutSettings.showDebugInfo = model.showDebugInfo;
        klarnaCheckoutSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

        // The debug flag and serial number are always saved at store id 0, so they are shared by
        // all stores and have no per-store override.
        await settingService.SaveSettingAsync(klarnaCheckoutSettings, x => x.showDebugInfo, 0, false);
        await settingService.SaveSettingAsync(klarnaCheckoutSettings, x => x.SerialNumber, 0, false);

        // Each call either writes the value for this store or removes the store-specific value,
        // depending on its override checkbox. The final false skips the cache clear, which happens
        // once afterwards.
        await settingService.SaveSettingOverridablePerStoreAsync(klarnaCheckoutSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeId, false);
        await settingService.SaveSettingOverridablePerStoreAsync(klarnaCheckoutSettings, x => x.Region, model.RegionId_OverrideForStore, storeId, false);
        await settingService.SaveSettingOverridablePerStoreAsync(klarnaCheckoutSettings, x => x.ApiUsername, model.ApiUsername_OverrideForStore, storeId, false);
        await settingService.SaveSettingOverridablePerStoreAsync(klarnaCheckoutSettings, x => x.ApiPassword, model.ApiPassword_OverrideForStore, storeId, false);
        await settingService.SaveSettingOverridablePerStoreAsync(klarnaCheckoutSettings, x => x.PurchaseCountries, model.PurchaseCountries_OverrideForStore, storeId, false);
        await settingService.SaveSettingOverridablePerStoreAsync(klarnaCheckoutSettings, x => x.IntegrationType, model.IntegrationTypeId_OverrideForStore, storeId, false);
        await settingService.SaveSettingOverridablePerStoreAsync(klarnaCheckoutSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeId, false);
        await settingService.SaveSettingOverridablePerStoreAsync(klarnaCheckoutSettings, x => x.CaptureWhenShipped, model.CaptureWhenShipped_OverrideForStore, storeId, false);
        await settingService.SaveSettingOverridablePerStoreAsync(klarnaCheckoutSettings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeId, false);
        await settingService.SaveSettingOverridablePerStoreAsync(klarnaCheckoutSettings, x => x.PrefillCustomerData, model.PrefillCustomerData_OverrideForStore, storeId, false);
        await settingService.SaveSettingOverridablePerStoreAsync(klarnaCheckoutSettings, x => x.SendOrderLines, model.SendOrderLines_OverrideForStore, storeId, false);
        await settingService.SaveSettingOverridablePerStoreAsync(klarnaCheckoutSettings, x => x.RedirectionTip, model.RedirectionTip_OverrideForStore, storeId, false);
        await settingService.SaveSettingOverridablePerStoreAsync(klarnaCheckoutSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeId, false);
        await settingService.SaveSettingOverridablePerStoreAsync(klarnaCheckoutSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeId, false);

        await settingService.ClearCacheAsync();

        // Makes sure an all-stores RedirectionTip row exists even when the value was saved only as
        // a store override.
        if (!await settingService.SettingExistsAsync(klarnaCheckoutSettings, x => x.RedirectionTip, 0))
        {
            await settingService.SaveSettingAsync(klarnaCheckoutSettings, x => x.RedirectionTip, 0);
        }

        // Removes the cached settings dictionary so later reads see the new values.
        await staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        // Empty translations are saved as empty strings after trimming null to "".
        foreach (var locale in model.Locales)
        {
            await localizationService.SaveLocalizedSettingAsync(klarnaCheckoutSettings,
                x => x.RedirectionTip,
                locale.LanguageId,
                (locale.RedirectionTip ?? "").Trim());
        }

        await vsn.RefreshRegisterAsync();

        // Compares against the mode captured before the update, so re-saving an unchanged
        // AuthorizeAndCapture setting shows no warning.
        if (klarnaCheckoutSettings.TransactMode == TransactMode.AuthorizeAndCapture && prevTransactMode != TransactMode.AuthorizeAndCapture)
        {
            var infoMessage = await Localize("MelveVo.KlarnaCheckout.Settings.AuthorizeAndCaptureWarning");
            Warning(infoMessage);
        }

        // Uses the old field or the newly posted flag. Turning logging on records this save, and
        // turning it off still records this one last save. The password is masked, but the
        // username is written as is.
        if (showDebugInfo || model.showDebugInfo)
            await zendatraLogger.LogMessageAsync(
                $"[Configure] selected: {storeId}, " +
                $"UseSandbox: {klarnaCheckoutSettings.UseSandbox}, " +
                $"Region: {klarnaCheckoutSettings.Region}, " +
                $"ApiUsername: {klarnaCheckoutSettings.ApiUsername}, " +
                $"ApiPassword: {KlarnaTextHelper.Mask(klarnaCheckoutSettings.ApiPassword)}, " +
                $"PurchaseCountries: {klarnaCheckoutSettings.PurchaseCountries}, " +
                $"IntegrationType: {klarnaCheckoutSettings.IntegrationType}, " +
                $"TransactMode: {klarnaCheckoutSettings.TransactMode}, " +
                $"CaptureWhenShipped: {klarnaCheckoutSettings.CaptureWhenShipped}, " +
                $"SkipPaymentInfo: {klarnaCheckoutSettings.SkipPaymentInfo}, " +
                $"PrefillCustomerData: {klarnaCheckoutSettings.PrefillCustomerData}, " +
                $"SendOrderLines: {klarnaCheckoutSettings.SendOrderLines}, " +
                $"ConvertToMarketCurrency: {klarnaCheckoutSettings.ConvertToMarketCurrency}"
            );

        Success(await Localize("Admin.Plugins.Saved"));

        // Clears the posted values so the re-rendered page shows the freshly loaded settings
        // rather than the submitted form data.
        ModelState.Clear();

        return await Configure();
    }

    /// <summary>
    /// Tests the connection with the values currently on the form, without saving them. It returns
    /// JSON shaped as { messages: [ { success, text } ] }.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> TestConnection(ConfigurationModel model)
    {
        var messages = new List<object>();

        var storeId = await storeContext.GetActiveStoreScopeConfigurationAsync();
        var klarnaCheckoutSettings = await settingService.LoadSettingAsync<KlarnaCheckoutSettings>(storeId);
        // The region, username and password each fall back to the stored value when the form's
        // value is undefined or blank. The sandbox flag is always taken from the form.
        var region = Enum.IsDefined(typeof(KlarnaRegion), model.RegionId) ? (KlarnaRegion)model.RegionId : klarnaCheckoutSettings.Region;
        var credentials = new KlarnaCredentials(
            string.IsNullOrWhiteSpace(model.ApiUsername) ? (klarnaCheckoutSettings.ApiUsername ?? "").Trim() : model.ApiUsername.Trim(),
            string.IsNullOrWhiteSpace(model.ApiPassword) ? (klarnaCheckoutSettings.ApiPassword ?? "").Trim() : model.ApiPassword.Trim(),
            model.UseSandbox,
            region
        );

        // Without both credentials no request is made, and a single failure message is returned.
        if (string.IsNullOrWhiteSpace(credentials.Username) || string.IsNullOrWhiteSpace(credentials.Password))
        {
            var text = await Localize("MelveVo.KlarnaCheckout.Settings.MissingCredentialsForConnectionTest");
            messages.Add(new { success = false, text });
        }
        else
        {
            try
            {
                var test = await apiClient.TestCredentialsAsync(credentials);
                await Debug($"[TestConnection] env: {credentials.EnvironmentText}, username: {credentials.Username}, passwordMask: {KlarnaTextHelper.Mask(credentials.Password)}, accepted: {test.Accepted}, rejected: {test.Rejected}, message: {test.Text}");

                // Test outcomes are handled in this order: accepted, rejected, and anything else
                // as a failure. Each adds one message formatted with the response text.
                if (test.Accepted)
                {
                    var text = await Localize("MelveVo.KlarnaCheckout.Settings.ConnectionTestAccepted");
                    messages.Add(new { success = true, text = string.Format(text, test.Text) });

                    // After an accepted login, at most five selected countries in the tested
                    // region each get a market session test.
                    foreach (var market in NormalizeCountryCodes(model.SelectedPurchaseCountries).Where(c => KlarnaMarkets.Get(c)?.Region == region).Take(5))
                    {
                        var marketInfo = KlarnaMarkets.Get(market);
                        var marketText = await MarketText(marketInfo);

                        // A KlarnaException fails only that market and the loop goes on. Any other
                        // exception reaches the outer catch, ending the remaining market tests but
                        // keeping the messages already added.
                        try
                        {
                            var categories = await klarnaPaymentManager.TestCountrySessionAsync(credentials, marketInfo);
                            string text2 = await Localize("MelveVo.KlarnaCheckout.Settings.MarketSessionTestAccepted");
                            messages.Add(new { success = true, text = string.Format(text2, marketText, categories) });
                        }
                        catch (KlarnaException ex)
                        {
                            string text2 = await Localize("MelveVo.KlarnaCheckout.Settings.MarketSessionTestFailed");
                            messages.Add(new { success = false, text = string.Format(text2, marketText, ex.Message) });
                        }
                    }
                }
                else if (test.Rejected)
                {
                    var text = await Localize("MelveVo.KlarnaCheckout.Settings.ConnectionTestRejected");
                    messages.Add(new { success = false, text = string.Format(text, test.Text) });
                }
                else
                {
                    var text = await Localize("MelveVo.KlarnaCheckout.Settings.ConnectionTestFailed");
                    messages.Add(new { success = false, text = string.Format(text, test.Text) });
                }
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged as warnings with the exception and reported to the
                // page as a failed connection test.
                await logger.WarningAsync(
                    $"{Tools.PluginFriendlyName}: {ex.Message}", ex
                );
                var text = await Localize("MelveVo.KlarnaCheckout.Settings.ConnectionTestFailed");
                messages.Add(new { success = false, text = string.Format(text, ex.Message) });
            }
        }

        return Json(new { messages });
    }

    /// <summary>
    /// Posted from the same form as Configure and selected by the "clearlog" field. The model is
    /// not used and the form is not validated before the log is cleared.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    [ActionName("Configure")]
    [FormValueRequired("clearlog")]
    public async Task<IActionResult> ClearLogFile(ConfigurationModel model)
    {
        zendatraLogger.ClearLogFile();

        Success(await Localize("Admin.Common.Logging.TruncateLog.Success"));

        // Drops the button's entry from ModelState before the page is re-rendered.
        ModelState.Remove("clearlog");

        return await Configure();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]

    public async Task<IActionResult> GetLogFile()
    {
        // A null result means there is no log content. The user is then sent back to the
        // configuration page instead of getting an empty download.
        byte[] content = await zendatraLogger.ReadAllBytesAsync();

        if (content != null)
        {
            // The download is named after the log file's own name, taken from its full path.
            return File(content, "text/plain", Path.GetFileName(zendatraLogger.GetLogFilePath()));
        }
        else
        {
            return Back();
        }
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> ExtendTrial()
    {
        // On failure, the component's debug text is logged only when debug output is on, and any
        // errors it collected are shown. Either way the user returns to the configuration page.
        if (!await vsn.RenewTrialPeriodAsync()) {
            await Debug(vsn.GetDebug());
            if (vsn.HasErrors()) {
                foreach (var message in vsn.GetErrors()) {
                    Error(message);
                }
            }
        } else {
            Success(await Localize("MelveVo.KlarnaCheckout.Settings.TrialPeriodSuccessfullyExtended"));
        }
        return Back();
    }

    #endregion
}
