using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Requests;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    #region Fields
    
    private readonly IKlarnaApiClient _klarnaApiClient;
    private readonly IKlarnaTransactionService _klarnaTransactionService;
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IProductService _productService;
    private readonly IOrderService _orderService;
    private readonly ICurrencyService _currencyService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly ITaxService _taxService;
    private readonly IGiftCardService _giftCardService;
    private readonly IRewardPointService _rewardPointService;
    private readonly IPaymentService _paymentService;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly ILanguageService _languageService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly CurrencySettings _currencySettings;
    private readonly ShippingSettings _shippingSettings;
    private readonly ShoppingCartSettings _shoppingCartSettings;
    private readonly bool _klarnaDebugLogging;
    private readonly ZENDATRALogger _klarnaZENDATRALogger;

    #endregion

    #region Order sync helpers

    private async Task<(
        KlarnaCheckoutSettings Settings,
        KlarnaTransaction Transaction,
        KlarnaCredentials Credentials,
        string KlarnaOrderId,
        string Error)> ResolveSyncContextAsync(Order order)
    {
        var settings = await LoadSettingsAsync(order.StoreId);
        var transaction = await GetTransactionByOrderAsync(order);

        var klarnaOrderId = transaction?.KlarnaOrderId ?? order.AuthorizationTransactionCode;
        if (string.IsNullOrWhiteSpace(klarnaOrderId))
        {
            return (settings, transaction, null, null,
                T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.Manage.OrderNotOwned"));
        }

        if (transaction != null)
            klarnaOrderId = transaction.KlarnaOrderId;

        var credentials = await KlarnaSetupPresets.BuildCredentialsAsync(_settingService, settings);
        if (credentials == null || !credentials.IsValid())
        {
            return (settings, transaction, null, klarnaOrderId,
                T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.CaptureAsync.Error.CredentialsNotConfigured"));
        }

        return (settings, transaction, credentials, klarnaOrderId, null);
    }

    private static string GetLastCaptureId(KlarnaOrder klarnaOrder)
    {
        return klarnaOrder?.Captures?.LastOrDefault(c => !string.IsNullOrWhiteSpace(c?.CaptureId))?.CaptureId;
    }

    private static string ResolveCurrency(KlarnaOrder klarnaOrder, KlarnaTransaction transaction)
    {
        return string.IsNullOrWhiteSpace(klarnaOrder?.PurchaseCurrency)
            ? transaction?.CurrencyCode
            : klarnaOrder.PurchaseCurrency;
    }

    private async Task<(bool Ok, string Status, string Error, KlarnaOrder Order)> RefreshOrderStatusAsync(
        KlarnaCredentials credentials,
        string klarnaOrderId,
        string reference,
        KlarnaOrder klarnaOrder,
        int languageId)
    {
        klarnaOrder = klarnaOrder ?? await _klarnaApiClient.GetOrderAsync(
            credentials,
            klarnaOrderId,
            KlarnaDefaults.RequestTimeoutSeconds);

        var status = klarnaOrder?.Status?.Trim();

        if (credentials == null || string.IsNullOrWhiteSpace(klarnaOrderId) || klarnaOrder == null)
        {
            var notUpdatedMessage = T(
                "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.StatusCheck.NotUpdated",
                languageId);
            return (false, status, notUpdatedMessage, klarnaOrder);
        }

        status = klarnaOrder.Status?.Trim();
        if (string.IsNullOrWhiteSpace(klarnaOrderId))
        {
            var notUpdatedMessage = T(
                "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.StatusCheck.NotUpdated",
                languageId);
            return (false, status, notUpdatedMessage, klarnaOrder);
        }


        return (true, status, null, klarnaOrder);
    }

    #endregion

    #region Payment lifecycle callbacks

    public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        var result = new CapturePaymentResult();
        var order = capturePaymentRequest.Order;

        try
        {
            var settings = await LoadSettingsAsync(order.StoreId);
            var transaction = await GetTransactionByOrderAsync(order);

            var klarnaOrderId = transaction?.KlarnaOrderId ?? order.AuthorizationTransactionCode;
            if (string.IsNullOrWhiteSpace(klarnaOrderId))
            {
                result.AddError(T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.Manage.OrderNotOwned"));
                return result;
            }

            if (transaction != null && settings.LocalCancelOnly)
            {
                result.AddError(T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.Manage.LocalCancelOnly"));
                return result;
            }

            var credentials = await KlarnaSetupPresets.BuildCredentialsAsync(_settingService, settings);
            if (credentials == null || !credentials.IsValid())
            {
                result.AddError(T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.CaptureAsync.Error.CredentialsNotConfigured"));
                return result;
            }

            var amountMinor = transaction?.AuthorizedAmountMinor ?? KlarnaMoney.ToMinorUnits(order.OrderTotal);

            using (var orderLock = await KlarnaOrderLock.LockAsync(order.OrderGuid, KlarnaDefaults.CaptureLockWaitMs))
            {
                if (!orderLock.Entered)
                {
                    result.AddError(T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.Manage.LockBusy"));
                    return result;
                }

                var klarnaOrder = await _klarnaApiClient.GetOrderAsync(credentials, klarnaOrderId, KlarnaDefaults.RequestTimeoutSeconds);
                if (KlarnaStatus.Is(klarnaOrder.Status, PaymentStatusMapper.Captured))
                {
                    result.NewPaymentStatus = PaymentStatus.Paid;
                    result.CaptureTransactionId = GetLastCaptureId(klarnaOrder) ?? order.CaptureTransactionId;
                    result.AddError(T(
                        "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.CaptureAsync.AlreadyCaptured",
                        order.CustomerLanguageId,
                        klarnaOrderId));

                    if (transaction != null)
                    {
                        transaction = await _klarnaTransactionService.GetByIdAsync(transaction.Id) ?? transaction;
                        if (!string.IsNullOrWhiteSpace(result.CaptureTransactionId))
                            transaction.CaptureId = result.CaptureTransactionId;
                        ApplyOrderSnapshot(transaction, klarnaOrder);
                        transaction.KlarnaStatus = PaymentStatusMapper.Captured;
                        transaction.Status = KlarnaTransactionStatus.Captured;
                        await _klarnaTransactionService.UpdateAsync(transaction);
                    }

                    await SaveOrderNoteAsync(order, result.Errors[0] + BuildNoteSuffix(transaction), false);
                    return result;
                }

                var authorizedMinor = KlarnaMoney.ToMinorUnits(order.OrderTotal);
                if (amountMinor <= 0 && authorizedMinor > 0)
                    amountMinor = authorizedMinor;

                if (amountMinor <= 0)
                    amountMinor = klarnaOrder.OrderAmount;

                if (klarnaOrder.OrderAmount > 0 && authorizedMinor > 0 && klarnaOrder.OrderAmount != authorizedMinor)
                    amountMinor = authorizedMinor;

                if (amountMinor <= 0)
                    amountMinor = authorizedMinor;

                var request = new KlarnaCaptureRequest
                {
                    CaptureAmount = amountMinor,
                    OrderLines = KlarnaCartBuilder.BuildOrderLines(
                        order.OrderItems,
                        order.OrderTotal,
                        ResolveCurrency(klarnaOrder, transaction)),
                    Description = T(
                        "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.CaptureAsync.Description",
                        order.CustomerLanguageId,
                        order.CustomOrderNumber)
                };

                var idempotencyKey = KlarnaTextHelper.IdempotencyKey(
                    (settings.Mode == KlarnaMode.Fake ? "fake-" : "nop-") + "capture-" + klarnaOrderId);

                await _klarnaApiClient.CaptureOrderAsync(credentials, klarnaOrderId, request, idempotencyKey);

                var (refreshOk, _, refreshError, refreshedOrder) = await RefreshOrderStatusAsync(
                    credentials,
                    klarnaOrderId,
                    order.AuthorizationTransactionCode,
                    klarnaOrder,
                    order.CustomerLanguageId);

                if (!refreshOk)
                {
                    result.AddError(refreshError);
                    return result;
                }

                result.NewPaymentStatus = PaymentStatus.Paid;
                result.CaptureTransactionId = GetLastCaptureId(refreshedOrder) ?? idempotencyKey;

                if (transaction != null)
                {
                    transaction = await _klarnaTransactionService.GetByIdAsync(transaction.Id) ?? transaction;
                    transaction.CaptureId = result.CaptureTransactionId;
                    ApplyOrderSnapshot(transaction, refreshedOrder);
                    transaction.KlarnaStatus = PaymentStatusMapper.Captured;
                    transaction.Status = KlarnaTransactionStatus.Captured;
                    await _klarnaTransactionService.UpdateAsync(transaction);
                }

                await SaveOrderNoteAsync(
                    order,
                    T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.CaptureAsync.Success", order.CustomerLanguageId) +
                    BuildNoteSuffix(transaction),
                    false);

                if (_klarnaDebugLogging)
                {
                    _ = _klarnaZENDATRALogger.LogOrderBrowserPaymentAsync(
                        "Capture",
                        order.Id,
                        klarnaOrderId,
                        $"Klarna capture OK status={refreshedOrder?.Status} fraud={refreshedOrder?.FraudStatus} captureId={result.CaptureTransactionId} for order {order.Id} klarnaOrderId={klarnaOrderId}");
                }
            }

            return result;
        }
        catch (KlarnaException exception) when (exception.IsCode(KlarnaError.CaptureNotAllowed, KlarnaError.OrderLocked))
        {
            result.AddError(T(
                "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.CaptureAsync.Pending",
                order.CustomerLanguageId) + " " + exception.Message);
        }
        catch (KlarnaException exception)
        {
            result.AddError(T(
                "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.CaptureAsync.Error.KlarnaContext",
                order.CustomerLanguageId) + " " + exception.Message);
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(
                T(
                    "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.CaptureAsync.Error.Log",
                    null,
                    order?.Id,
                    exception.Message),
                exception);
            result.AddError(exception.InnerException != null ? exception.InnerException.Message : exception.Message);
        }

        return result;
    }

    public virtual async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        var result = new VoidPaymentResult();
        var order = voidPaymentRequest.Order;

        try
        {
            var (settings, transaction, credentials, klarnaOrderId, syncError) = await ResolveSyncContextAsync(order);
            if (syncError != null)
            {
                result.AddError(syncError);
                return result;
            }

            using var orderLock = await KlarnaOrderLock.LockAsync(order.OrderGuid, KlarnaDefaults.QuickLockWaitMs);
            if (!orderLock.Entered)
            {
                result.AddError(T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.Manage.LockBusy", order.CustomerLanguageId));
                return result;
            }

            var klarnaOrder = await _klarnaApiClient.GetOrderAsync(credentials, klarnaOrderId, KlarnaDefaults.RequestTimeoutSeconds);
            string note;

            if (KlarnaStatus.Is(klarnaOrder.Status, PaymentStatusMapper.Authorized))
            {
                await _klarnaApiClient.CancelOrderAsync(
                    credentials,
                    klarnaOrderId,
                    KlarnaTextHelper.IdempotencyKey("void-" + klarnaOrderId));

                note = T(
                    "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.Success",
                    order.CustomerLanguageId,
                    klarnaOrderId,
                    KlarnaMoney.Format(klarnaOrder.OrderAmount, ResolveCurrency(klarnaOrder, transaction)));
            }
            else if (KlarnaStatus.Is(klarnaOrder.Status, PaymentStatusMapper.Cancelled) ||
                     KlarnaStatus.Is(klarnaOrder.Status, PaymentStatusMapper.Expired))
            {
                note = T(
                    "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.AlreadyCaptured",
                    order.CustomerLanguageId,
                    klarnaOrderId,
                    klarnaOrder.Status.ToLowerInvariant());
            }
            else
            {
                if (KlarnaStatus.Is(klarnaOrder.Status, PaymentStatusMapper.PartCaptured))
                {
                    await _klarnaApiClient.ReleaseRemainingAuthorizationAsync(
                        credentials,
                        klarnaOrderId,
                        KlarnaTextHelper.IdempotencyKey("void-release-" + klarnaOrderId));

                    var releaseMessage = T(
                        "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.PartiallyCaptured",
                        order.CustomerLanguageId,
                        KlarnaMoney.Format(klarnaOrder.CapturedAmount, ResolveCurrency(klarnaOrder, transaction)));

                    await SaveOrderNoteAsync(
                        order,
                        T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.StatusCheck.OrderId", order.CustomerLanguageId, klarnaOrderId) +
                        " " + releaseMessage + BuildNoteSuffix(transaction),
                        false);

                    result.AddError(releaseMessage);
                    return result;
                }

                if (KlarnaStatus.Is(klarnaOrder.Status, PaymentStatusMapper.Captured))
                {
                    result.AddError(T(
                        "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.CannotCancelAlreadyCaptured",
                        order.CustomerLanguageId));
                    return result;
                }

                result.AddError(T(
                    "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.CannotCancelUnexpected",
                    order.CustomerLanguageId,
                    klarnaOrder.Status));
                return result;
            }

            result.NewPaymentStatus = PaymentStatus.Voided;

            if (transaction != null)
            {
                transaction = await _klarnaTransactionService.GetByIdAsync(transaction.Id) ?? transaction;
                ApplyOrderSnapshot(transaction, klarnaOrder);
                transaction.KlarnaStatus = KlarnaStatus.Is(klarnaOrder.Status, PaymentStatusMapper.Expired)
                    ? PaymentStatusMapper.Expired
                    : PaymentStatusMapper.Cancelled;
                transaction.Status = KlarnaStatus.Is(klarnaOrder.Status, PaymentStatusMapper.Expired)
                    ? KlarnaTransactionStatus.Expired
                    : KlarnaTransactionStatus.Voided;
                await _klarnaTransactionService.UpdateAsync(transaction);
            }

            await SaveOrderNoteAsync(order, note + BuildNoteSuffix(transaction), false);

            if (_klarnaDebugLogging)
            {
                await LogDebugAsync(
                    $"Klarna void/cancel OK for order {order.Id} klarnaOrderId={klarnaOrderId} klarnaStatus={klarnaOrder.Status}");
            }
        }
        catch (KlarnaException exception) when (exception.IsCode(KlarnaError.CancelNotAllowed))
        {
            result.AddError(T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.CancelNotAllowed", order.CustomerLanguageId) + " " + exception.Message);
        }
        catch (KlarnaException exception)
        {
            result.AddError(T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.Failed", order.CustomerLanguageId) + " " + exception.Message);
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(
                T(
                    "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.Error.Log",
                    null,
                    order?.Id,
                    exception.Message),
                exception);
            result.AddError(exception.InnerException != null ? exception.InnerException.Message : exception.Message);
        }

        return result;
    }

    public virtual async Task HandleShipmentSentAsync(Shipment shipment)
    {
        if (shipment == null)
            return;

        var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
        if (order == null || !string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            return;

        var settings = await LoadSettingsAsync(order.StoreId);
        if (settings.TransactMode != KlarnaTransactMode.Authorize || !settings.CaptureWhenShipped)
            return;

        if (order.PaymentStatus != PaymentStatus.Authorized || order.ShippingStatus != ShippingStatus.Shipped)
            return;

        var errors = await _orderProcessingService.CaptureAsync(order);
        if (errors != null && errors.Any())
        {
            await SaveOrderNoteAsync(
                order,
                T(
                    "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.HandleShipmentSentAsync.Failure",
                    order.CustomerLanguageId,
                    string.Join(" | ", errors)),
                true);
            return;
        }

        await LogDebugAsync(
            T(
                "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.HandleShipmentSentAsync.FailureLog",
                order.CustomerLanguageId,
                order.Id));
    }

    #endregion

    #region Helpers

    private async Task<KlarnaOrderCreated> ExecuteCreateOrderAsync(
        KlarnaTransaction row,
        KlarnaCredentials credentials,
        int timeoutSeconds)
    {
        if (row.Status == KlarnaTransactionStatus.Completed && !string.IsNullOrWhiteSpace(row.KlarnaOrderId))
        {
            var orderAmount = row.AuthorizedAmountMinor > 0
                ? row.AuthorizedAmountMinor
                : KlarnaMoney.ToMinorUnits(
                    (decimal?)JsonHelper.Deserialize<KlarnaCreateOrderRequest>(row.RequestJson)?.OrderAmount);

            return new KlarnaOrderCreated
            {
                OrderId = row.KlarnaOrderId,
                FraudStatus = string.IsNullOrWhiteSpace(row.FraudStatus) ? null : row.FraudStatus,
                RedirectUrl = row.RedirectUrl,
                OrderAmount = orderAmount
            };
        }

        if (!string.IsNullOrWhiteSpace(row.KlarnaOrderId))
        {
            try
            {
                var existingOrder = await _klarnaApiClient.GetOrderAsync(credentials, row.KlarnaOrderId, timeoutSeconds);
                if (existingOrder != null && string.IsNullOrWhiteSpace(existingOrder.OrderId))
                    existingOrder.OrderId = row.KlarnaOrderId;

                if (existingOrder != null)
                    return existingOrder;
            }
            catch
            {
            }
        }

        row.Status = KlarnaTransactionStatus.Sent;
        row.SentOnUtc = DateTime.UtcNow;
        await _klarnaTransactionService.UpdateAsync(row);

        var created = await _klarnaApiClient.CreateOrderAsync(
            credentials,
            row.Request(),
            row.OperationReference,
            timeoutSeconds);

        KlarnaGuards.AssertCreatedSessionMatch(row, created);
        return created;
    }

    private async Task<KlarnaOrder> GetOrderAsync(
        KlarnaCredentials credentials,
        string klarnaOrderId,
        int timeoutSeconds)
    {
        var klarnaOrder = await _klarnaApiClient.GetOrderAsync(
            credentials,
            klarnaOrderId,
            timeoutSeconds);

        if (klarnaOrder != null && string.IsNullOrWhiteSpace(klarnaOrder.OrderId))
            klarnaOrder.OrderId = klarnaOrderId;

        return klarnaOrder;
    }

    private static void ApplyOrderSnapshot(KlarnaTransaction row, KlarnaOrder klarnaOrder)
    {
        if (row == null || klarnaOrder == null)
            return;

        row.KlarnaStatus = KlarnaTextHelper.Truncate(klarnaOrder.Status, 20) ?? row.KlarnaStatus;
        row.FraudStatus = KlarnaTextHelper.Truncate(klarnaOrder.FraudStatus, 20) ?? row.FraudStatus;
        row.KlarnaReference = KlarnaTextHelper.Truncate(klarnaOrder.KlarnaReference, 50) ?? row.KlarnaReference;

        var expiresOnUtc = KlarnaTextHelper.ParseUtc(klarnaOrder.ExpiresAt);
        if (expiresOnUtc.HasValue)
        {
            if (row.ExpiresOnUtc.HasValue && expiresOnUtc.Value > row.ExpiresOnUtc.Value.AddHours(1))
                row.ExpiryWarned = false;

            row.ExpiresOnUtc = expiresOnUtc;
        }

        row.CapturedAmountMinor = klarnaOrder.CapturedAmount;
        row.RefundedAmountMinor = klarnaOrder.RefundedAmount;

        if (string.IsNullOrWhiteSpace(row.PaymentMethodType))
            row.PaymentMethodType = KlarnaTextHelper.Truncate(klarnaOrder.InitialPaymentMethod?.Type, 60);

        var lastCapture = klarnaOrder.Captures?.LastOrDefault(capture => !string.IsNullOrWhiteSpace(capture?.CaptureId));
        if (lastCapture != null)
            row.CaptureId = lastCapture.CaptureId;
    }

    #endregion
}
