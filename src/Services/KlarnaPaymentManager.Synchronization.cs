/*
 * Runs the periodic Klarna reconciliation and holds the manager's dependencies, constructor and
 * shared helpers. SynchronizeAsync works in a fixed order: it abandons stale attempts, then
 * recovers orphans, open hosted payment page sessions, pending-fraud rows and expiring
 * authorizations. Settings load once per store per run through a local cache, and rows whose mode
 * or region no longer match get no credentials. Each row runs in its own try/catch, so one failure
 * is logged and, except in the expiry pass, renews that row's lock without stopping the batch. The
 * helpers cover debug logging, the store URL, currency rates, country codes, language fallback and
 * text that names a transaction.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;
using Nop.Web.Framework;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    #region Fields

    private readonly IKlarnaTransactionService transactionService;
    private readonly ICountryService countryService;
    private readonly IPriceCalculationService priceCalculationService;
    private readonly IGiftCardService giftCardService;
    private readonly IRewardPointService rewardPointService;
    private readonly IPaymentService paymentService;
    private readonly ISettingService settingService;
    private readonly ILanguageService languageService;
    private readonly IWorkContext workContext;
    private readonly IWebHelper webHelper;
    private readonly ILogger logger;
    private readonly CurrencySettings currencySettings;
    private readonly ShoppingCartSettings shoppingCartSettings;
    /// <summary>
    /// Read once from the Klarna settings in the constructor and not refreshed afterwards.
    /// </summary>
    private readonly bool showDebugInfo;
    /// <summary>
    /// Receives every debug message, whatever showDebugInfo is set to.
    /// </summary>
    private readonly ZENDATRALogger zendatraLogger;

    #endregion

    #region Synchronization

    public virtual async Task SynchronizeAsync()
    {
        // One timestamp serves as the base for every cutoff, so all passes in a run agree on what
        // counts as stale.
        var now = DateTime.UtcNow;

        try
        {
            // Cutoffs are the token lifetime in minutes and the session lifetime in hours before
            // now; a failure here is logged and the later passes still run.
            var abandoned = await transactionService.AbandonStaleAsync(
                now.AddMinutes(-KlarnaDefaults.TokenLifetimeMinutes),
                now.AddHours(-KlarnaDefaults.SessionLifetimeHours));

            if (abandoned > 0)
                await LogDebugAsync($"{abandoned} identifiierat Klarna-försök markerades som övergivna.");
        }
        catch (Exception ex)
        {
            await logger.ErrorAsync($"{PluginLog.SystemName}: kunde inte arkivera övergivna Klarna-transaktioner: {ex.Message}", ex);
        }

        // Caches settings by StoreId for this run, so each store's settings load at most once
        // however many rows share it.
        var settingsByStore = new Dictionary<int, KlarnaCheckoutSettings>();
        async Task<(KlarnaCheckoutSettings Settings, KlarnaCredentials Credentials)> environmentAsync(KlarnaTransaction row)
        {
            if (!settingsByStore.TryGetValue(row.StoreId, out var settings))
            {
                settings = await settingService.LoadSettingAsync<KlarnaCheckoutSettings>(row.StoreId);
                settingsByStore[row.StoreId] = settings;
            }

            // Credentials are null when the store lacks credentials or the row's mode or region
            // differs from the current settings.
            var credentials = GetCredentials(settings, row);
            return (settings, credentials);
        }

        foreach (var row in await transactionService.GetOrphanCandidatesAsync(
                     now.AddMinutes(-KlarnaDefaults.OrphanAfterMinutes), KlarnaDefaults.OrphanBatchSize))
        {
            try
            {
                var existing = row.OrderGuid != Guid.Empty ? await _orderService.GetOrderByGuidAsync(row.OrderGuid) : null;
                // An order with this guid, paid through this plugin and carrying the Klarna order
                // id as its trimmed, case-insensitive authorization id, is attached instead of
                // treated as an orphan.
                if (existing != null && PluginLog.SystemName.Equals(
                        existing.PaymentMethodSystemName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existing.AuthorizationTransactionId?.Trim(), row.KlarnaOrderId, StringComparison.OrdinalIgnoreCase))
                {
                    await AttachOrderAsync(existing);
                    continue;
                }

                var (_, credentials) = await environmentAsync(row);
                if (credentials == null)
                {
                    // Without usable credentials the Klarna order is left alone and the row is
                    // only saved back.
                    await transactionService.UpdateAsync(row);
                    continue;
                }

                await VoidOrphanedKlarnaOrderAsync(credentials, row);
            }
            catch (Exception ex)
            {
                await logger.ErrorAsync($"Klarna orphan recovery failed for {DescribePurchase(row)}: {ex.Message}", ex);
                // After a failure the row's lock is renewed, and any error from that is logged
                // rather than thrown.
                await RenewLockAsync(row);
            }
        }

        // Rows created within the session lifetime but older than the HPP check delay, up to the
        // task batch size.
        foreach (var row in await transactionService.GetOpenHppAsync(
                     now.AddHours(-KlarnaDefaults.SessionLifetimeHours),
                     now.AddMinutes(-KlarnaDefaults.HppCheckAfterMinutes),
                     KlarnaDefaults.TaskBatchSize))
        {
            try
            {
                var (_, credentials) = await environmentAsync(row);
                if (credentials == null)
                {
                    await RenewLockAsync(row);
                    continue;
                }
                var order = await GetOrderForTransactionAsync(row);

                // A session still Created whose order is missing, deleted, no longer pending or
                // cancelled can't be paid any more, so it is disabled at Klarna and marked
                // Abandoned.
                if (row.Status == KlarnaTransactionStatus.Created &&
                    (order == null || order.Deleted || order.PaymentStatus != PaymentStatus.Pending || order.OrderStatus == OrderStatus.Cancelled))
                {
                    // Only a KlarnaException from disabling is logged as debug so the row is still
                    // abandoned; any other exception goes to the outer catch.
                    try { await _klarnaApiClient.DisableHppSessionAsync(credentials, row.HppSessionId); }
                    catch (KlarnaException ex) { await LogDebugAsync($"Klarna could not disable expired HPP session {row.HppSessionId} ({ex.Message})."); }

                    row.Status = KlarnaTransactionStatus.Abandoned;
                    row.Note = "Klarna-sessionen stängdes som övergiven.";
                    await transactionService.UpdateAsync(row);
                    continue;
                }

                var result = await CompleteHppAsync(row, null, false);
                await LogDebugAsync($"{DescribePurchase(row)} recovered from Klarna checkout: {result.State}, {result.Message}");
                // Unlike the failure path, this renewal passes the run's timestamp as
                // onlyIfBefore.
                await RenewLockAsync(row, now);
            }
            catch (Exception ex)
            {
                await logger.ErrorAsync($"Klarna open checkout recovery failed for {DescribePurchase(row)}: {ex.Message}", ex);
                await RenewLockAsync(row);
            }
        }

        // Pending-fraud rows older than the fraud check delay are reconciled the same way as
        // past-expiry rows.
        foreach (var row in await transactionService.GetPendingFraudAsync(
                     now.AddMinutes(-KlarnaDefaults.PendingFraudCheckAfterMinutes), KlarnaDefaults.TaskBatchSize))
        {
            try
            {
                await ReconcileHppAsync(row, environmentAsync, now);
            }
            catch (Exception ex)
            {
                await logger.ErrorAsync($"Klarna fraud recovery failed for {DescribePurchase(row)}: {ex.Message}", ex);
                await RenewLockAsync(row);
            }
        }


        // Rows whose authorization expires before now plus the warning window, up to the batch
        // size.
        foreach (var row in await transactionService.GetExpiringAsync(
                     now.AddDays(KlarnaDefaults.ExpiryWarningDays), KlarnaDefaults.TaskBatchSize))
        {
            try
            {
                // Already expired rows are reconciled instead of warned about.
                if (row.ExpiresOnUtc.HasValue && row.ExpiresOnUtc.Value < now)
                {
                    await ReconcileHppAsync(row, environmentAsync, now);
                    continue;
                }

                // The saved ExpiryWarned flag limits the warning to once per row.
                if (row.ExpiryWarned)
                    continue;

                var order = await GetOrderForTransactionAsync(row);
                var message = $"{DescribePurchase(row)}: Klarna-auktoriseringen utlöper {row.ExpiresOnUtc:yyyy-MM-dd}. Kontrollera och reservera om det behövs.{AdminInfo(row)}";
                if (order != null)
                    await SaveOrderNoteAsync(order, message, false);

                // The warning is logged even without a shop order, falling back to the row's own
                // order number.
                await logger.WarningAsync($"Klarna expiry warning for order {order?.CustomOrderNumber ?? row.OrderNumber}: {message}");
                row.ExpiryWarned = true;
                await transactionService.UpdateAsync(row);
            }
            catch (Exception ex)
            {
                // This pass renews no lock on failure, so the row keeps its current lock state.
                await logger.ErrorAsync($"Klarna expiry warning failed for {DescribePurchase(row)}: {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Three outcomes: no credentials renews the lock and stops; a paid, undeleted order settles
    /// the row without calling Klarna; anything else completes the session through CompleteHppAsync
    /// and then renews the lock.
    /// </summary>
    private async Task ReconcileHppAsync(KlarnaTransaction row, Func<KlarnaTransaction, Task<(KlarnaCheckoutSettings Settings, KlarnaCredentials Credentials)>> environmentAsync, DateTime now)
    {
        var environment = await environmentAsync(row);
        var credentials = environment.Credentials;
        if (credentials == null)
        {
            await RenewLockAsync(row);
            return;
        }

        var order = await GetOrderForTransactionAsync(row);
        if (order != null && !order.Deleted && order.PaymentStatus == PaymentStatus.Paid)
        {
            FinalizePaidTransaction(row);
            await transactionService.UpdateAsync(row);
            return;
        }

        var result = await CompleteHppAsync(row, null, false);
        await LogDebugAsync($"{DescribePurchase(row)} reconciled from Klarna checkout: {result.State}, {result.Message}");
        await RenewLockAsync(row);
    }

    // The shop order is already paid: the row is settled and leaves the authorized and pending-fraud checks.
    private static void FinalizePaidTransaction(KlarnaTransaction row)
    {
        // Refunded stays Refunded; every other status becomes Captured, and both tokens are
        // cleared.
        if (row.Status != KlarnaTransactionStatus.Refunded)
            row.Status = KlarnaTransactionStatus.Captured;
        row.AuthorizationToken = null;
        row.ClientToken = null;
    }

    private async Task RenewLockAsync(KlarnaTransaction row, DateTime? onlyIfBefore = null)
    {
        // Errors are logged and swallowed, so this can run inside catch blocks and loops without
        // throwing again.
        try
        {
            await PushOutcomeAsync(row, onlyIfBefore);
        }
        catch (Exception ex)
        {
            await logger.ErrorAsync(
                $"Klarna reconcile could not renew its processing lock for {DescribePurchase(row)}: {ex.Message}", ex);
        }
    }

    #endregion

    #region Ctor

    /// <summary>
    /// The Klarna settings object must be non-null, because its showDebugInfo value is read here.
    /// </summary>
    public KlarnaPaymentManager(
        IKlarnaApiClient apiClient,
        IKlarnaTransactionService transactionService,
        IAddressService addressService,
        ICountryService countryService,
        IStateProvinceService stateProvinceService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        IProductService productService,
        IOrderService orderService,
        ICurrencyService currencyService,
        IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IOrderProcessingService orderProcessingService,
        IPriceCalculationService priceCalculationService,
        ITaxService taxService,
        IGiftCardService giftCardService,
        IRewardPointService rewardPointService,
        IPaymentService paymentService,
        ISettingService settingService,
        ILocalizationService localizationService,
        ILanguageService languageService,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        CurrencySettings currencySettings,
        ShippingSettings shippingSettings,
        ShoppingCartSettings shoppingCartSettings,
        KlarnaCheckoutSettings klarnaCheckoutSettings,
        ZENDATRALogger zendatraLogger)
    {
        _klarnaApiClient = apiClient;
        this.transactionService = transactionService;
        _addressService = addressService;
        this.countryService = countryService;
        _stateProvinceService = stateProvinceService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _productService = productService;
        _orderService = orderService;
        _currencyService = currencyService;
        _shoppingCartService = shoppingCartService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _orderProcessingService = orderProcessingService;
        this.priceCalculationService = priceCalculationService;
        _taxService = taxService;
        this.giftCardService = giftCardService;
        this.rewardPointService = rewardPointService;
        this.paymentService = paymentService;
        this.settingService = settingService;
        _localizationService = localizationService;
        this.languageService = languageService;
        this.workContext = workContext;
        _storeContext = storeContext;
        this.webHelper = webHelper;
        this.logger = logger;
        this.currencySettings = currencySettings;
        _shippingSettings = shippingSettings;
        this.shoppingCartSettings = shoppingCartSettings;
        showDebugInfo = klarnaCheckoutSettings.showDebugInfo;
        this.zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Observability

    /// <summary>
    /// Every message goes to the zendatra logger, and to the information log with the system name
    /// prefix only when showDebugInfo is set.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        await zendatraLogger.LogMessageAsync(message);
        if (showDebugInfo) await logger.InformationAsync($"{PluginLog.SystemName}: {message}");
    }

    #endregion


    #region Resource and comparison helpers

    private string GetStoreUrl()
    {
        var value = webHelper.GetStoreLocation();
        // A store location without a trailing slash gets one, so appended paths always have a
        // separator.
        return value.EndsWith("/", StringComparison.Ordinal) ? value : value + "/";
    }

    /// <summary>
    /// Falls back to the primary store currency when there is no working currency.
    /// </summary>
    private async Task<Currency> DisplayCurrencyAsync()
        => await workContext.GetWorkingCurrencyAsync()
           ?? await _currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);

    /// <summary>
    /// Null counts as empty and values are trimmed and compared ignoring case, so " sek" equals
    /// "SEK".
    /// </summary>
    private static bool CurrencyCodesEqual(string left, string right)
        => string.Equals((left ?? "").Trim(), (right ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    private static decimal CurrencyRate(Currency source, Currency target)
    {
        // Returns 1 when either currency is missing, both are the same, or either rate is zero or
        // negative.
        if (source == null || target == null || source.Id == target.Id || target.Rate <= 0 || source.Rate <= 0)
            return 1;

        // A source rate of 10 against a target rate of 1 gives 10.
        return source.Rate / target.Rate;
    }

    private async Task<decimal> ConvertFromPrimaryAsync(decimal amount, Currency currency)
    {
        var primary = await _currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
        // Multiplies by the given currency's rate over the primary rate: with primary 1 and
        // currency 10, an amount of 5 becomes 50; a null currency leaves it unchanged.
        return amount * CurrencyRate(currency, primary);
    }

    #endregion

    #region Address, language, and diagnostics

    private async Task<string> ResolveCountryCodeAsync(Address address)
    {
        // A missing address, a missing country id and country id 0 all give an empty string, as
        // does an unknown country.
        if (address?.CountryId is not int id || id == 0)
            return "";

        var country = await countryService.GetCountryByIdAsync(id);

        return country?.TwoLetterIsoCode?.Trim().ToUpperInvariant() ?? "";
    }

    /// <summary>
    /// Fallback order is the requested id, then the working language, then the first language in
    /// the store.
    /// </summary>
    private async Task<Language> GetAddressLanguageAsync(int languageId)
        => await languageService.GetLanguageByIdAsync(languageId)
           ?? await workContext.GetWorkingLanguageAsync()
           ?? (await languageService.GetAllLanguagesAsync()).FirstOrDefault();

    /// <summary>
    /// Test-mode rows get an extra line in admin messages.
    /// </summary>
    private static string AdminInfo(KlarnaTransaction row)
        => row is { IsTest: true } ? "\nKlarna testmiljö." : "";

    private static string DescribeAmount(KlarnaTransaction row)
        => KlarnaMoney.Format(row.AmountMinor, row.CurrencyCode);

    private static string DescribePurchase(KlarnaTransaction row)
    {
        if (row == null)
            return "order saknas";

        // Without a Klarna order id the row is named by its HPP session id, or by its session id
        // when that is blank, together with its row Id.
        if (string.IsNullOrWhiteSpace(row.KlarnaOrderId))
            return $"session {(string.IsNullOrWhiteSpace(row.HppSessionId) ? row.SessionId : row.HppSessionId)}, transaktion {row.Id}";

        return $"Klarna-order {row.KlarnaOrderId}";
    }

    #endregion
}
