/*
 * Manages the Klarna side of a nopCommerce order: voiding or cancelling an authorization,
 * capturing automatically when a shipment is sent, and copying Klarna's order snapshot onto the
 * stored transaction row. A void first resolves settings, transaction row, credentials and Klarna
 * order id for the order, then takes a short per-order lock. It then re-reads the Klarna order and
 * acts according to its status. On success it writes the fresh snapshot back to the row and adds
 * an order note. Shipment capture only filters on plugin, settings and order state, then hands the
 * order to nopCommerce's own capture flow.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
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
    
    /// <summary>
    /// Every remote read, cancel and release in this class goes through this client.
    /// </summary>
    private readonly IKlarnaApiClient _klarnaApiClient;
    private readonly IAddressService _addressService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IProductService _productService;
    private readonly IOrderService _orderService;
    private readonly ICurrencyService _currencyService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly ITaxService _taxService;
    private readonly ILocalizationService _localizationService;
    private readonly IStoreContext _storeContext;
    private readonly ShippingSettings _shippingSettings;

    #endregion

    #region Order sync helpers

    /// <summary>
    /// A non-null Error means the context is unusable and the caller should stop. The Klarna order
    /// id comes from the stored transaction row first and from the order's
    /// AuthorizationTransactionCode otherwise. For example, with no row and an authorization code
    /// "abc", the id is "abc".
    /// </summary>
    private async Task<(
        KlarnaCheckoutSettings Settings,
        KlarnaTransaction Transaction,
        KlarnaCredentials Credentials,
        string KlarnaOrderId,
        string Error)> ResolveSyncContextAsync(Order order)
    {
        var settings = await LoadSettingsAsync(order.StoreId);
        var transaction = (await transactionService.GetByOrderIdAsync(order.Id)).FirstOrDefault();

        // The ?? only falls back when the row's id is null. A row with an empty or blank
        // KlarnaOrderId therefore yields a blank id and the not-owned error, even if the
        // authorization code is set.
        var klarnaOrderId = transaction?.KlarnaOrderId ?? order.AuthorizationTransactionCode;
        if (string.IsNullOrWhiteSpace(klarnaOrderId))
        {
            return (settings, transaction, null, null,
                await T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.Manage.OrderNotOwned"));
        }

        if (transaction != null)
            klarnaOrderId = transaction.KlarnaOrderId;

        // When no credentials resolve, the error tuple still carries the resolved order id.
        var credentials = GetCredentials(settings, transaction);
        if (credentials == null)
        {
            return (settings, transaction, null, klarnaOrderId,
                await T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.CaptureAsync.Error.CredentialsNotConfigured"));
        }

        return (settings, transaction, credentials, klarnaOrderId, null);
    }

    /// <summary>
    /// Picks the last capture in list order that has a non-blank id. Returns null when the order,
    /// the capture list or every id is missing.
    /// </summary>
    private static string GetLastCaptureId(KlarnaOrder klarnaOrder)
    {
        return klarnaOrder?.Captures?.LastOrDefault(c => !string.IsNullOrWhiteSpace(c?.CaptureId))?.CaptureId;
    }

    /// <summary>
    /// Klarna's purchase currency wins. The stored row's currency code is used only when Klarna's
    /// is blank, and the result is null when both are missing.
    /// </summary>
    private static string ResolveCurrency(KlarnaOrder klarnaOrder, KlarnaTransaction transaction)
    {
        return string.IsNullOrWhiteSpace(klarnaOrder?.PurchaseCurrency)
            ? transaction?.CurrencyCode
            : klarnaOrder.PurchaseCurrency;
    }

    /// <summary>
    /// Ok is true only when credentials, a non-blank order id and some order snapshot are all
    /// present. Otherwise it returns the localized not-updated message, in the given language, with
    /// whatever status is known.
    /// </summary>
    private async Task<(bool Ok, string Status, string Error, KlarnaOrder Order)> RefreshOrderStatusAsync(
        KlarnaCredentials credentials,
        string klarnaOrderId,
        string reference,
        KlarnaOrder klarnaOrder,
        int languageId)
    {
        // If the fetch returns null, the snapshot passed in by the caller is kept, so a stale copy
        // can still be returned.
        klarnaOrder = await _klarnaApiClient.GetOrderAsync(
            credentials,
            klarnaOrderId,
            KlarnaDefaults.RequestTimeoutSeconds) ?? klarnaOrder;

        // The status is read before the checks, so a failed result still reports the trimmed
        // status of any snapshot available.
        var status = klarnaOrder?.Status?.Trim();

        if (credentials == null || string.IsNullOrWhiteSpace(klarnaOrderId) || klarnaOrder == null)
        {
            var notUpdatedMessage = await T(
                "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.StatusCheck.NotUpdated",
                languageId);
            return (false, status, notUpdatedMessage, klarnaOrder);
        }

        status = klarnaOrder.Status?.Trim();
        if (string.IsNullOrWhiteSpace(klarnaOrderId))
        {
            var notUpdatedMessage = await T(
                "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.StatusCheck.NotUpdated",
                languageId);
            return (false, status, notUpdatedMessage, klarnaOrder);
        }


        return (true, status, null, klarnaOrder);
    }

    #endregion

    #region Payment lifecycle callbacks

    /// <summary>
    /// Failures are reported through result errors rather than thrown. NewPaymentStatus is set to
    /// Voided only when the order was cancelled now or was already cancelled or expired at Klarna.
    /// </summary>
    public virtual async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        var result = new VoidPaymentResult();
        var order = voidPaymentRequest.Order;

        try
        {
            var (settings, transaction, credentials, klarnaOrderId, syncError) = await GetOrderContextAsync(order);
            if (syncError != null)
            {
                result.AddError(syncError);
                return result;
            }

            // The lock is keyed on the order GUID and waits only briefly. If it is busy, the void
            // fails with a lock-busy message instead of queuing. The using releases the lock when
            // the method exits.
            using var orderLock = await KlarnaOrderLock.LockAsync(order.OrderGuid, KlarnaDefaults.QuickLockWaitMs);
            if (!orderLock.Entered)
            {
                result.AddError(await T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.Manage.LockBusy", order.CustomerLanguageId));
                return result;
            }

            var klarnaOrder = await _klarnaApiClient.GetOrderAsync(credentials, klarnaOrderId, KlarnaDefaults.RequestTimeoutSeconds);
            string note;

            // Only an authorized order is cancelled remotely. The idempotency key is built from a
            // fixed prefix and the Klarna order id.
            if (KlarnaStatus.Is(klarnaOrder.Status, KlarnaStatus.Authorized))
            {
                await _klarnaApiClient.CancelOrderAsync(
                    credentials,
                    klarnaOrderId,
                    KlarnaTextHelper.IdempotencyKey("void-" + klarnaOrderId));

                note = await T(
                    "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.Success",
                    order.CustomerLanguageId,
                    klarnaOrderId,
                    KlarnaMoney.Format(klarnaOrder.OrderAmount, ResolveCurrency(klarnaOrder, transaction)));
            }
            else if (KlarnaStatus.Is(klarnaOrder.Status, KlarnaStatus.Cancelled) ||
                     KlarnaStatus.Is(klarnaOrder.Status, KlarnaStatus.Expired))
            {
                // When the order is already cancelled or expired at Klarna, no remote call is
                // made. Flow still falls through, so the payment is marked Voided and the row is
                // updated.
                note = await T(
                    "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.AlreadyCaptured",
                    order.CustomerLanguageId,
                    klarnaOrderId,
                    klarnaOrder.Status.ToLowerInvariant());
            }
            else
            {
                // For a part-captured order, the uncaptured remainder is released and an order
                // note is saved. An error is still returned, so nopCommerce does not mark the
                // payment Voided.
                if (KlarnaStatus.Is(klarnaOrder.Status, KlarnaStatus.PartCaptured))
                {
                    await _klarnaApiClient.ReleaseRemainingAuthorizationAsync(
                        credentials,
                        klarnaOrderId,
                        KlarnaTextHelper.IdempotencyKey("void-release-" + klarnaOrderId));

                    var releaseMessage = await T(
                        "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.PartiallyCaptured",
                        order.CustomerLanguageId,
                        KlarnaMoney.Format(klarnaOrder.CapturedAmount, ResolveCurrency(klarnaOrder, transaction)));

                    await SaveOrderNoteAsync(
                        order,
                        await T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.StatusCheck.OrderId", order.CustomerLanguageId, klarnaOrderId) +
                        " " + releaseMessage + AdminInfo(transaction),
                        false);

                    result.AddError(releaseMessage);
                    return result;
                }

                // A fully captured order, or any other status, ends with an error and no remote
                // call.
                if (KlarnaStatus.Is(klarnaOrder.Status, KlarnaStatus.Captured))
                {
                    result.AddError(await T(
                        "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.CannotCancelAlreadyCaptured",
                        order.CustomerLanguageId));
                    return result;
                }

                result.AddError(await T(
                    "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.CannotCancelUnexpected",
                    order.CustomerLanguageId,
                    klarnaOrder.Status));
                return result;
            }

            // Reached only from the authorized branch or the cancelled/expired branch.
            result.NewPaymentStatus = PaymentStatus.Voided;

            if (transaction != null)
            {
                // The row is reloaded by id so the update applies to the latest stored values. The
                // in-memory copy is used if the reload finds nothing.
                transaction = await transactionService.GetByIdAsync(transaction.Id) ?? transaction;
                ApplyOrderSnapshot(transaction, klarnaOrder);
                // These assignments overwrite what ApplyOrderSnapshot copied. The snapshot was
                // fetched before the cancel call and may still report the authorized status.
                transaction.KlarnaStatus = KlarnaStatus.Is(klarnaOrder.Status, KlarnaStatus.Expired)
                    ? KlarnaStatus.Expired
                    : KlarnaStatus.Cancelled;
                transaction.Status = KlarnaStatus.Is(klarnaOrder.Status, KlarnaStatus.Expired)
                    ? KlarnaTransactionStatus.Expired
                    : KlarnaTransactionStatus.Cancelled;
                await transactionService.UpdateAsync(transaction);
            }

            await SaveOrderNoteAsync(order, note + AdminInfo(transaction), false);

            // The debug entry is written only when debug output is enabled.
            if (showDebugInfo)
            {
                await LogDebugAsync(
                    $"Klarna void/cancel OK for order {order.Id} klarnaOrderId={klarnaOrderId} klarnaStatus={klarnaOrder.Status}");
            }
        }
        catch (KlarnaException exception) when (exception.IsCode(KlarnaStatus.ErrorCancelNotAllowed))
        {
            // Klarna refusing the cancel gets its own message. This filtered catch must stay
            // before the general KlarnaException catch, or it would never run.
            result.AddError(await T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.CancelNotAllowed", order.CustomerLanguageId) + " " + exception.Message);
        }
        catch (KlarnaException exception)
        {
            result.AddError(await T("Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.Failed", order.CustomerLanguageId) + " " + exception.Message);
        }
        catch (Exception exception)
        {
            // Unexpected exceptions are logged with the order id. The message returned to the
            // caller prefers the inner exception's text.
            await logger.ErrorAsync(
                await T(
                    "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.VoidAsync.Error.Log",
                    null,
                    order?.Id,
                    exception.Message),
                exception);
            result.AddError(exception.InnerException != null ? exception.InnerException.Message : exception.Message);
        }

        return result;
    }

    /// <summary>
    /// Automatic capture runs only for orders paid with this plugin, in authorize mode with
    /// CaptureWhenShipped on. The order must be Authorized and its shipping status exactly Shipped,
    /// so a partially shipped order is skipped. The capture itself goes through nopCommerce's order
    /// processing.
    /// </summary>
    public virtual async Task HandleShipmentSentAsync(Shipment shipment)
    {
        if (shipment == null)
            return;

        var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
        if (order == null || !string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            return;

        var settings = await LoadSettingsAsync(order.StoreId);
        if (settings.TransactMode != TransactMode.Authorize || !settings.CaptureWhenShipped)
            return;

        if (order.PaymentStatus != PaymentStatus.Authorized || order.ShippingStatus != ShippingStatus.Shipped)
            return;

        var errors = await _orderProcessingService.CaptureAsync(order);
        // All capture errors are joined with " | " into a single order note.
        if (errors != null && errors.Any())
        {
            await SaveOrderNoteAsync(
                order,
                await T(
                    "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.HandleShipmentSentAsync.Failure",
                    order.CustomerLanguageId,
                    string.Join(" | ", errors)),
                true);
            return;
        }

        // When the capture succeeds, only a debug log entry is written.
        await LogDebugAsync(
            await T(
                "Nop.Plugin.Payments.KlarnaCheckout.Services.PaymentManager.HandleShipmentSentAsync.FailureLog",
                order.CustomerLanguageId,
                order.Id));
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Wraps the API read and fills OrderId from the requested id when Klarna's response leaves it
    /// blank, so later code can rely on it. A null response is returned as null.
    /// </summary>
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

    /// <summary>
    /// Copies Klarna's status, fraud status and reference onto the row, truncated to 20, 20 and 50
    /// characters. The row keeps its old value wherever Truncate yields null. Nothing is changed
    /// when either argument is null.
    /// </summary>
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
            // If the expiry moves later by more than one hour, ExpiryWarned is reset so a new
            // warning can be issued. For example, a stored 10:00 moved to 11:30 resets it, while a
            // move to 10:45 does not.
            if (row.ExpiresOnUtc.HasValue && expiresOnUtc.Value > row.ExpiresOnUtc.Value.AddHours(1))
                row.ExpiryWarned = false;

            row.ExpiresOnUtc = expiresOnUtc;
        }

        // Amounts are copied as-is, with no fallback, so each refresh replaces them.
        row.CapturedAmountMinor = klarnaOrder.CapturedAmount;
        row.RefundedAmountMinor = klarnaOrder.RefundedAmount;

        // The payment method type is only filled while the row has none, so a later snapshot never
        // replaces it.
        if (string.IsNullOrWhiteSpace(row.PaymentMethodType))
            row.PaymentMethodType = KlarnaTextHelper.Truncate(klarnaOrder.InitialPaymentMethod?.Type, 60);

        // Uses the same selection as GetLastCaptureId. When there is no usable capture, the row
        // keeps its earlier CaptureId.
        var lastCapture = klarnaOrder.Captures?.LastOrDefault(capture => !string.IsNullOrWhiteSpace(capture?.CaptureId));
        if (lastCapture != null)
            row.CaptureId = lastCapture.CaptureId;
    }

    #endregion
}
