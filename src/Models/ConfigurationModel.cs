/*
 * Holds the admin configuration form for a payment plugin built on nopCommerce. It carries each
 * setting, a matching _OverrideForStore flag, option lists for dropdowns, license display fields
 * and per-language copies of the redirection tip. The form view reads it, and the admin post binds
 * back into it.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Models;

public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
{
    #region Ctor

    /// <summary>
    /// Only the three list properties get empty lists here, so views and the model binder can add
    /// to them safely. The SelectList properties stay null until they are assigned.
    /// </summary>
    public ConfigurationModel()
    {
        Locales = new List<ConfigurationLocalizedModel>();
        SelectedPurchaseCountries = new List<string>();
        AvailablePurchaseCountries = new List<SelectListItem>();
    }

    #endregion Ctor

    #region Properties

    /// <summary>
    /// This is the nopCommerce store scope. A value of zero means settings apply to all stores. A
    /// nonzero store id lets each _OverrideForStore flag mark that setting as stored for that
    /// store.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.UseSandbox")]
    public bool UseSandbox { get; set; }
    public bool UseSandbox_OverrideForStore { get; set; }
    /// <summary>
    /// This has no display attribute or override flag, so it is a plain value carried alongside
    /// UseSandbox.
    /// </summary>
    public string ApiMode { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.Region")]
    public int RegionId { get; set; }
    public bool RegionId_OverrideForStore { get; set; }
    /// <summary>
    /// These are the dropdown options for RegionId. The selected value posts back as the int.
    /// </summary>
    public SelectList RegionValues { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.ApiUsername")]
    public string ApiUsername { get; set; }
    public bool ApiUsername_OverrideForStore { get; set; }

    /// <summary>
    /// The password data type renders a masked input. NoTrim stops the binder trimming spaces,
    /// which could be part of the secret.
    /// </summary>
    [DataType(DataType.Password)]
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.ApiPassword")]
    [NoTrim]
    public string ApiPassword { get; set; }
    public bool ApiPassword_OverrideForStore { get; set; }
    /// <summary>
    /// This is a separate display string kept apart from ApiPassword, so the form can show
    /// something without echoing the raw value.
    /// </summary>
    public string ApiPasswordMasked { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.PurchaseCountries")]
    public IList<string> SelectedPurchaseCountries { get; set; }
    public bool PurchaseCountries_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailablePurchaseCountries { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.IntegrationType")]
    public int IntegrationTypeId { get; set; }
    public bool IntegrationTypeId_OverrideForStore { get; set; }
    public SelectList IntegrationTypeValues { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.TransactMode")]
    public int TransactModeId { get; set; }
    public bool TransactModeId_OverrideForStore { get; set; }
    public SelectList TransactModeValues { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.CaptureWhenShipped")]
    public bool CaptureWhenShipped { get; set; }
    public bool CaptureWhenShipped_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.SkipPaymentInfo")]
    public bool SkipPaymentInfo { get; set; }
    public bool SkipPaymentInfo_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.PrefillCustomerData")]
    public bool PrefillCustomerData { get; set; }
    public bool PrefillCustomerData_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.SendOrderLines")]
    public bool SendOrderLines { get; set; }
    public bool SendOrderLines_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.RedirectionTip")]
    public string RedirectionTip { get; set; }
    public bool RedirectionTip_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.AdditionalFee")]
    public decimal AdditionalFee { get; set; }
    public bool AdditionalFee_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.AdditionalFeePercentage")]
    public bool AdditionalFeePercentage { get; set; }
    public bool AdditionalFeePercentage_OverrideForStore { get; set; }

    /// <summary>
    /// This and the next two settings have no override flag, so the form offers no per-store
    /// override for them.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.StoreUrl")]
    public string StoreUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.SerialNumber")]
    public string SerialNumber { get; set; }
    /// <summary>
    /// The license fields are only for display. TrialPeriodEnd is kept as preformatted text rather
    /// than a date.
    /// </summary>
    public LicenseStatus LicenseStatus { get; set; }
    public string TrialPeriodEnd { get; set; }
    public IList<ConfigurationLocalizedModel> Locales { get; set; }

    #endregion Properties

    #region Nested classes

    /// <summary>
    /// Each entry holds the RedirectionTip for the language given by LanguageId. This lets the tip
    /// be localized per language beside the default value above.
    /// </summary>
    public class ConfigurationLocalizedModel : ILocalizedLocaleModel
    {
        public int LanguageId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.KlarnaCheckout.RedirectionTip")]
        public string RedirectionTip { get; set; }
    }

    #endregion Nested classes
}
