/*
 * Starts a Klarna Hosted Payment Page flow for a placed order, and finds the transaction row
 * behind a later return or callback. StartHppAsync holds a lock on the order GUID while it builds
 * a quote. It then either reuses a matching HPP session that is still valid, or disables
 * superseded sessions and creates a new payments session plus an HPP session over the API. It
 * inserts a KlarnaTransaction row with a fresh callback secret and returns the buyer's redirect
 * URL. The same secret is placed in every merchant URL, and FindHppRowAsync later matches it
 * against stored rows.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    public virtual async Task<string> StartHppAsync(Order order, string returnUrl, string cancelUrl)
    {
        ArgumentNullException.ThrowIfNull(order);

        var settings = await LoadSettingsAsync(order.StoreId);
        // Settings without credentials fail before any lock or API call, with the message
        // localized in the customer's language.
        if (!HasCredentials(settings))
            throw new NopException(await GetLocaleStringAsync("Text.Payment.MissingSettings", order.CustomerLanguageId));

        // A new session takes its credentials from the store settings alone. Superseded rows below
        // get credentials matched to each row, and those can be null.
        var credentials = GetCredentials(settings);

        // A double-clicked Confirm button would create two Klarna HPP sessions for one nop Order.
        // One flow per Order Guid.
        using var orderLock = await KlarnaOrderLock.LockAsync(order.OrderGuid, KlarnaDefaults.OrderLockWaitMs);
        // If the lock is not obtained within OrderLockWaitMs, the caller gets an exception, so a
        // second concurrent flow never creates a second session.
        if (!orderLock.Entered)
            throw new NopException(await GetLocaleStringAsync("Error.Payment.CheckoutBusy", order.CustomerLanguageId));

        // The quote's Fingerprint decides whether a session can be reused. Its RequestJson becomes
        // the stored order request.
        var quote = await BuildOrderQuoteAsync(order, settings);

        var rows = await transactionService.GetByOrderGuidAsync(order.OrderGuid);
        // Only the first HPP row returned for the order is tried for reuse. It must still be
        // Created, carry the same cart fingerprint, test mode and region, and have a redirect URL.
        // It must also expire more than HppReuseMinMinutes from now; a session with less time left
        // is replaced.
        var newest = rows.FirstOrDefault(r => r.Mode == KlarnaIntegrationType.HostedPaymentPage);
        if (newest != null &&
            newest.Status == KlarnaTransactionStatus.Created &&
            string.Equals(newest.CartFingerprint, quote.Fingerprint, StringComparison.Ordinal) &&
            newest.IsTest == credentials.IsTest &&
            newest.RegionId == (int)credentials.Region &&
            !string.IsNullOrWhiteSpace(newest.RedirectUrl) &&
            newest.SessionExpiresOnUtc.HasValue &&
            newest.SessionExpiresOnUtc.Value > DateTime.UtcNow.AddMinutes(KlarnaDefaults.HppReuseMinMinutes))
        {
            await LogAsync($"Order={order.Id}: reusing HPP session={newest.HppSessionId}.");
            return newest.RedirectUrl;
        }

        // Every HPP row that is still Created or TokenReceived and has no Klarna order is
        // superseded, including the first row when it failed the reuse test. Afterwards the new
        // session is the only one left open for the order.
        foreach (var old in rows.Where(r =>
            r.Mode == KlarnaIntegrationType.HostedPaymentPage &&
            (r.Status == KlarnaTransactionStatus.Created || r.Status == KlarnaTransactionStatus.TokenReceived) &&
            string.IsNullOrWhiteSpace(r.KlarnaOrderId)))
        {
            var oldCredentials = GetCredentials(settings, old);
            // When no credentials fit the row, no API call is made, but the row is still marked
            // Abandoned.
            if (oldCredentials != null)
            {
                try
                {
                    await _klarnaApiClient.DisableHppSessionAsync(oldCredentials, old.HppSessionId);
                    if (!string.IsNullOrWhiteSpace(old.AuthorizationToken))
                        await _klarnaApiClient.CancelAuthorizationAsync(oldCredentials, old.AuthorizationToken);
                }
                catch (KlarnaException e)
                {
                    // A failed disable or cancel is only logged. It does not stop the new session,
                    // and the row is still abandoned locally.
                    await LogAsync($"Order={order.Id} HPP={old.HppSessionId}: could not release the superseded Klarna session ({e.Message}).");
                }
            }

            old.Status = KlarnaTransactionStatus.Abandoned;
            old.AuthorizationToken = null;
            old.Note = "Superseded by a newer Klarna HPP session.";
            await transactionService.UpdateAsync(old);
        }

        // The fresh secret goes into the row's CallbackSecret and into the success, cancel, status
        // and notification URLs, which lets FindHppRowAsync tie them back to this row.
        var secret = KlarnaTextHelper.NewSecret();
        var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

        KlarnaAuthorizeData addresses = null;
        // The shipping address is prefilled only when the quote requires shipping and the order
        // has a shipping address id.
        if (settings.PrefillCustomerData)
        {
            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            var shippingAddress = quote.RequiresShipping && order.ShippingAddressId.HasValue
                ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value)
                : null;
            addresses = await CreateAuthorizeDataAsync(billingAddress, shippingAddress, customer?.Email);
        }

        // The reference falls back to the numeric id when Truncate yields null; for example, order
        // 1234 with no custom number gives "1234".
        var orderReference = KlarnaTextHelper.Truncate(order.CustomOrderNumber, KlarnaDefaults.ReferenceMaxLength) ?? order.Id.ToString(CultureInfo.InvariantCulture);
        var orderIdText = order.Id.ToString(CultureInfo.InvariantCulture);
        var notificationUrl = GetNotificationUrl(order.OrderGuid, secret);

        var sessionRequest = BuildSessionRequest(quote);
        sessionRequest.MerchantReference1 = orderReference;
        sessionRequest.MerchantReference2 = orderIdText;
        // A notification URL that IsPublicUrl rejects is not sent at all; StatusUpdate below
        // follows the same rule.
        if (IsPublicUrl(notificationUrl))
            sessionRequest.MerchantUrls = new KlarnaMerchantUrls { Notification = notificationUrl };
        sessionRequest.BillingAddress = addresses?.BillingAddress;
        sessionRequest.ShippingAddress = addresses?.ShippingAddress;

        var session = await _klarnaApiClient.CreateSessionAsync(credentials, sessionRequest, KlarnaDefaults.RequestTimeoutSeconds);
        // The stored JSON is what CreateOrderFromAuthorizationAsync later sends together with the
        // authorization token, so the reference, ids and addresses must already be in it.
        var orderRequestJson = InjectOrderRequestData(quote.RequestJson, orderReference, orderIdText, notificationUrl, addresses);

        var statusUrl = GetHppStatusUrl(order.OrderGuid, secret);
        var store = await _storeContext.GetCurrentStoreAsync();

        // Cancel and Back share the aborted reason, while Failure and Error share the failed
        // reason. Every URL carries k=secret.
        var hppRequest = new KlarnaHppRequest
        {
            PaymentSessionUrl = credentials.BaseUrl + KlarnaApiClient.ResourcePath(KlarnaDefaults.SessionPath, session.SessionId),
            MerchantUrls = new KlarnaHppMerchantUrls
            {
                Success = AppendQuery(returnUrl, "k=" + secret),
                Cancel = AppendQuery(cancelUrl, "r=" + KlarnaDefaults.CancelReasonAborted + "&k=" + secret),
                Back = AppendQuery(cancelUrl, "r=" + KlarnaDefaults.CancelReasonAborted + "&k=" + secret),
                Failure = AppendQuery(cancelUrl, "r=" + KlarnaDefaults.CancelReasonFailed + "&k=" + secret),
                Error = AppendQuery(cancelUrl, "r=" + KlarnaDefaults.CancelReasonFailed + "&k=" + secret),
                StatusUpdate = IsPublicUrl(statusUrl) ? statusUrl : null
            },
            Options = new KlarnaHppOptions
            {
                PlaceOrderMode = "PLACE_ORDER",
                PurchaseType = "BUY",
                PageTitle = KlarnaTextHelper.Truncate(store?.Name, KlarnaDefaults.PageTitleMaxLength)
            }
        };

        var hpp = await _klarnaApiClient.CreateHppSessionAsync(credentials, hppRequest);
        // Only an absolute https URL is accepted. Anything else throws before a row is inserted.
        if (!Uri.TryCreate(hpp.RedirectUrl.Trim(), UriKind.Absolute, out var redirect) ||
            redirect.Scheme != Uri.UriSchemeHttps)
        {
            throw new NopException($"Klarna HPP checkout returned an invalid redirect URL for order {order.Id}.");
        }

        var now = DateTime.UtcNow;
        var row = new KlarnaTransaction
        {
            StoreId = order.StoreId,
            CustomerId = order.CustomerId,
            OrderGuid = order.OrderGuid,
            OrderId = order.Id,
            OrderNumber = order.CustomOrderNumber,
            Mode = KlarnaIntegrationType.HostedPaymentPage,
            Status = KlarnaTransactionStatus.Created,
            IsTest = credentials.IsTest,
            Region = credentials.Region,
            SessionId = session.SessionId,
            CategoriesJson = SerializePaymentCategories(session),
            HppSessionId = hpp.SessionId,
            RedirectUrl = redirect.ToString(),
            SessionExpiresOnUtc = KlarnaTextHelper.ParseUtc(hpp.ExpiresAt) ??
                                  now.AddHours(KlarnaDefaults.SessionLifetimeHours),
            CallbackSecret = secret,
            AddressJson = addresses != null ? KlarnaJson.Serialize(addresses) : null,
            OrderRequestJson = orderRequestJson
        };

        // Quote data is copied onto the row before the insert, so the stored row carries it from
        // the start.
        ApplyQuoteToTransaction(row, quote);
        await transactionService.InsertAsync(row);

        // The conversion text appears only when the quote has a ConversionNote. The added sentence
        // appears only when no StatusUpdate URL was sent.
        await SaveOrderNoteAsync(order, "Klarna Hosted Payment Page started for " + DescribePurchase(row) + ", locale=" + quote.Locale + ", lines=" + quote.LinesMode + ", HPP session=" + hpp.SessionId + "." + (quote.ConversionNote != null ? " Conversion: " + quote.ConversionNote : "") + (hppRequest.MerchantUrls.StatusUpdate == null ? " The payment has been manually accepted (order status: Processing); authorization is then confirmed via the Push request, and Settings > Allow safe storage of card details > Captured are marked for verification." : "") + AdminInfo(row), false);
        if (showDebugInfo)
            await LogAsync($"Order={order.Id} started HPP, session={session.SessionId}, hpp={hpp.SessionId}, tx={DescribePurchase(row)}, expires={row.SessionExpiresOnUtc:O}, statusUpdate={(hppRequest.MerchantUrls.StatusUpdate != null)}, notificationUrl={(sessionRequest.MerchantUrls != null)}");

        // The normalized Uri string is returned, the same value stored on the row, so a reused
        // session returns an identical URL.
        return row.RedirectUrl;
    }

    /// <summary>
    /// Returns null unless the secret matches the CallbackSecret of an HPP row belonging to this
    /// order GUID.
    /// </summary>
    public virtual async Task<KlarnaTransaction> FindHppRowAsync(Guid orderGuid, string hppSessionId, string secret)
    {
        // A blank secret never matches anything, even a row whose stored secret is blank.
        if (string.IsNullOrWhiteSpace(secret))
            return null;

        if (!string.IsNullOrWhiteSpace(hppSessionId))
        {
            var bySession = await transactionService.GetByHppSessionIdAsync(hppSessionId);
            // A lookup by session id counts only when the row belongs to the same order GUID and
            // its secret matches.
            if (bySession != null &&
                bySession.OrderGuid == orderGuid &&
                KlarnaTextHelper.FixedTimeEquals(secret, bySession.CallbackSecret))
            {
                return bySession;
            }
        }

        // Fallback for callers without a session id, or when the session lookup fails: the first
        // HPP row of the order with a matching secret.
        var rows = await transactionService.GetByOrderGuidAsync(orderGuid);
        return rows.FirstOrDefault(r =>
            r.Mode == KlarnaIntegrationType.HostedPaymentPage &&
            KlarnaTextHelper.FixedTimeEquals(secret, r.CallbackSecret));
    }
}
