/*
 * Captures the remaining authorized amount of a Klarna order, and decides whether a cart needs
 * shipping. AcceptAndCaptureAsync fetches the order only when the caller passes none. It returns
 * early when the order is already captured, has a fraud status other than accepted, is expired or
 * cancelled, or has nothing left to capture. Otherwise it sends one capture and re-reads the
 * order. Klarna errors become a failed tuple with a message, so callers check Accepted instead of
 * catching.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services
{
    public partial class KlarnaPaymentManager : IKlarnaPaymentManager
    {
        /// <summary>
        /// ErrorMessage is null on success. In the catch paths, Order is the passed-in or fetched
        /// order, or null if the first fetch itself threw.
        /// </summary>
        public async Task<(bool Accepted, string CaptureId, string ErrorMessage, KlarnaOrder Order)> AcceptAndCaptureAsync(
            KlarnaCredentials credentials,
            string klarnaOrderId,
            string reference,
            KlarnaOrder klarnaOrder = null,
            int languageId = 0)
        {
            try
            {
                klarnaOrder ??= await _klarnaApiClient.GetOrderAsync(credentials, klarnaOrderId, KlarnaDefaults.RequestTimeoutSeconds).ConfigureAwait(false);

                // An order already in Captured status counts as accepted, so calling this again
                // does not capture twice.
                if (KlarnaStatus.Is(klarnaOrder.Status, KlarnaStatus.Captured))
                {
                    return (true, GetLastCaptureId(klarnaOrder), null, klarnaOrder);
                }

                // An empty fraud status passes. Any non-empty value other than accepted fails:
                // rejected gets its own message, and every other value gets the pending message.
                if (!string.IsNullOrWhiteSpace(klarnaOrder.FraudStatus)
                    && !KlarnaStatus.Is(klarnaOrder.FraudStatus, KlarnaStatus.FraudAccepted))
                {
                    var reason = KlarnaStatus.Is(klarnaOrder.FraudStatus, KlarnaStatus.FraudRejected)
                        ? await GetLocaleStringAsync("Plugins.MelveVo.KlarnaCheckout.Error.FraudRejected", languageId).ConfigureAwait(false)
                        : await GetLocaleStringAsync("Plugins.MelveVo.KlarnaCheckout.Error.FraudPending", languageId).ConfigureAwait(false);

                    return (false, null, reason, klarnaOrder);
                }

                if (KlarnaStatus.Is(klarnaOrder.Status, KlarnaStatus.Expired)
                    || KlarnaStatus.Is(klarnaOrder.Status, KlarnaStatus.Cancelled))
                {
                    var message = await GetLocaleStringAsync("Plugins.MelveVo.KlarnaCheckout.Error.OrderExpired", languageId).ConfigureAwait(false);

                    // The order status is appended to the localized text, followed by ExpiresAt in
                    // parentheses when it is present.
                    return (
                        false,
                        null,
                        $"{message} {klarnaOrder.Status}{(string.IsNullOrWhiteSpace(klarnaOrder.ExpiresAt) ? string.Empty : $" ({klarnaOrder.ExpiresAt})")}",
                        klarnaOrder);
                }

                var capturedAmount = klarnaOrder.RemainingAuthorizedAmount;
                // With nothing remaining, the result depends on earlier captures. For example,
                // remaining 0 and captured 500 succeeds with the last capture id, while captured 0
                // fails.
                if (capturedAmount <= 0)
                {
                    return klarnaOrder.CapturedAmount > 0
                        ? (true, GetLastCaptureId(klarnaOrder), null, klarnaOrder)
                        : (false, null, "The Klarna order has no remaining authorized amount to capture.", klarnaOrder);
                }

                var orderDesc = string.Format(await GetLocaleStringAsync("Plugins.MelveVo.KlarnaCheckout.Order.Description", languageId).ConfigureAwait(false), reference);
                            var captureRequest = new KlarnaCaptureRequest
                {
                    CapturedAmount = capturedAmount,
                    Description = KlarnaTextHelper.Truncate(orderDesc, KlarnaDefaults.DescriptionMaxLength),
                    Reference = KlarnaTextHelper.Truncate(reference, KlarnaDefaults.ReferenceMaxLength)
                };
                // The key combines the order id, the amount captured so far and the amount to
                // capture, e.g. "abc:0:1000". A retry of the same capture reuses the key, while a
                // later capture after a partial one gets a new key.
                var captureIdempotencyKey = KlarnaTextHelper.IdempotencyKey($"{klarnaOrderId}:{klarnaOrder.CapturedAmount}:{capturedAmount}");

                var captureLocation = await _klarnaApiClient.CaptureAsync(credentials, klarnaOrderId, captureRequest, captureIdempotencyKey).ConfigureAwait(false);
                // The order is re-read so the returned order reflects the capture. When the
                // capture gives no location, the id comes from the refreshed order's last capture.
                var refreshedOrder = await _klarnaApiClient.GetOrderAsync(credentials, klarnaOrderId, KlarnaDefaults.RequestTimeoutSeconds).ConfigureAwait(false);

                return (
                    true,
                    captureLocation ?? GetLastCaptureId(refreshedOrder),
                    null,
                    refreshedOrder ?? klarnaOrder);
            }
            catch (KlarnaException ex) when (ex.IsCode(KlarnaStatus.ErrorCaptureNotAllowed))
            {
                // Capture-not-allowed gets its own prefix. Other Klarna errors fall to the next
                // handler, and non-Klarna exceptions propagate.
                return (false, null, "Klarna payment could not be captured: " + ex.Message, klarnaOrder);
            }
            catch (KlarnaException ex)
            {
                return (false, null, "Klarna returned an error: " + ex.Message, klarnaOrder);
            }
        }


        public async Task<bool> HasShippableItemAsync(IList<ShoppingCartItem> cart, Customer customer, int storeId)
        {
            // Pickup counts only when the store allows it and the customer has a pickup point
            // saved for this store.
            var pickup = _shippingSettings.AllowPickupInStore
                && await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer,
                        NopCustomerDefaults.SelectedPickupPointAttribute, storeId) != null;

            // With pickup chosen, no shipping is needed. Otherwise the cart's own items decide.
            return !pickup && await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);
        }
    }
}
