using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Authentication;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

/// <summary>
/// Payment manager for Klarna Checkout
/// </summary>
public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    #region Methods

    /// <summary>
    /// Builds the Klarna create-session request from a quote
    /// </summary>
    /// <param name="quote">Sensitive Klarna-ready quote</param>
    /// <returns>Klarna session request</returns>
    private static KlarnaSessionRequest BuildSessionRequest(KlarnaQuote quote)
    {
        return new KlarnaSessionRequest
        {
            AcquiringChannel = KlarnaDefaults.AcquiringChannel,
            Intent = KlarnaDefaults.IntentBuy,
            PurchaseCountry = quote.Request.PurchaseCountry,
            PurchaseCurrency = quote.Request.PurchaseCurrency,
            Locale = quote.Request.Locale,
            OrderAmount = quote.Request.OrderAmount,
            OrderTaxAmount = quote.Request.OrderTaxAmount,
            OrderLines = quote.Request.OrderLines
        };
    }

    /// <summary>
    /// Injects merchant credentials and callback URLs into the Klarna order request
    /// </summary>
    /// <param name="klarnaOrderJson">Create-order JSON from Klarna Widget.js</param>
    /// <param name="merchantReference1">Merchant reference 1</param>
    /// <param name="merchantReference2">Merchant reference 2</param>
    /// <param name="notificationUrl">Notification URL</param>
    /// <param name="authorizeData">Captured browser address data, used when prefill is enabled</param>
    /// <returns>Updated request JSON</returns>
    private string InjectOrderRequestData(string klarnaOrderJson, string merchantReference1, string merchantReference2, string notificationUrl, KlarnaAuthorizeData authorizeData)
    {
        var request = KlarnaJson.Deserialize<KlarnaCreateOrderRequest>(klarnaOrderJson) ??
            throw new NopException("Plugins.MelveVo.KlarnaCheckout.AuthorizeMissingOrderRequest");

        request.MerchantReference1 = KlarnaTextHelper.Truncate(merchantReference1, KlarnaDefaults.ReferenceMaxLength);
        request.MerchantReference2 = KlarnaTextHelper.Truncate(merchantReference2, KlarnaDefaults.ReferenceMaxLength);
        request.MerchantUrls = IsPublicUrl(notificationUrl) ? new KlarnaMerchantUrls { Notification = notificationUrl } : null;
        request.AutoCapture = false;

        // Attach collected addresses so Klarna gets full billing/shipping information
        if (KlarnaDefaults.SendAddressesOnCreateOrder && authorizeData != null)
        {
            request.BillingAddress = authorizeData.BillingAddress;
            request.ShippingAddress = authorizeData.ShippingAddress;
        }

        return KlarnaJson.Serialize(request);
    }

    /// <summary>
    /// Serializes the payment method categories of a Klarna session
    /// </summary>
    /// <param name="session">Klarna session result</param>
    /// <returns>Payment method categories JSON</returns>
    private static string SerializePaymentCategories(KlarnaSession session)
    {
        return KlarnaJson.Serialize((session?.PaymentMethodCategories ?? new List<KlarnaPaymentMethodCategory>())
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Identifier))
            .Select(x => new KlarnaWidgetCategory
            {
                Identifier = x.Identifier.Trim(),
                Name = string.IsNullOrWhiteSpace(x.Name) ? x.Identifier.Trim() : x.Name.Trim(),
                IconUrl = x.AssetUrls?.Standard
            })
            .ToList());
    }

    /// <summary>
    /// Refunds an order at Klarna
    /// </summary>
    /// <param name="refundPaymentRequest">Refund request</param>
    /// <returns>A task that resolves the refund result</returns>
    public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        var result = new RefundPaymentResult();
        var order = refundPaymentRequest.Order;

        try
        {
            var (_, row, credentials, klarnaOrderId, resolveError) = await GetOrderContextAsync(order);
            if (resolveError != null)
            {
                result.AddError(resolveError);
                return result;
            }

            using var orderLock = await KlarnaOrderLock.LockAsync(order.OrderGuid, KlarnaDefaults.QuickLockWaitMs);
            if (!orderLock.Entered)
            {
                result.AddError(await T("Plugins.MelveVo.KlarnaCheckout.OrderBusy"));
                return result;
            }

            // Always refresh Klarna state - whether refund is possible is Klarna's decision
            var klarnaOrder = await _klarnaApiClient.GetOrderAsync(credentials, klarnaOrderId, KlarnaDefaults.RequestTimeoutSeconds);
            var currency = ResolveCurrency(klarnaOrder, row);
            var refundable = klarnaOrder.CapturedAmount - klarnaOrder.RefundedAmount;
            if (refundable <= 0)
            {
                result.AddError(await T("Plugins.MelveVo.KlarnaCheckout.RefundNothing"));
                return result;
            }

            if (order.OrderTotal <= decimal.Zero)
            {
                result.AddError(await T("Plugins.MelveVo.KlarnaCheckout.RefundNegligible"));
                return result;
            }

            var orderMinor = klarnaOrder.OriginalOrderAmount > 0 ? klarnaOrder.OriginalOrderAmount : klarnaOrder.OrderAmount;
            var amount = (long)Math.Round(refundPaymentRequest.AmountToRefund * orderMinor / order.OrderTotal,
                0, MidpointRounding.AwayFromZero);
            if (!refundPaymentRequest.IsPartialRefund || Math.Abs(refundable - amount) <= KlarnaDefaults.RefundToleranceMinor)
            {
                amount = refundable;
            }

            if (amount <= 0)
            {
                result.AddError(await T("Plugins.MelveVo.KlarnaCheckout.RefundNegligible"));
                return result;
            }
            if (amount > refundable)
            {
                result.AddError($"{await T("Plugins.MelveVo.KlarnaCheckout.RefundTooMuch")} {KlarnaMoney.Format(amount, currency)}. {await T("Plugins.MelveVo.KlarnaCheckout.RefundableLeft")} {KlarnaMoney.Format(refundable, currency)}.");
                return result;
            }

            var description = string.Format(await T("Plugins.MelveVo.KlarnaCheckout.RefundDescription", order.CustomerLanguageId), order.CustomOrderNumber);
            var refundRequest = new KlarnaRefundRequest
            {
                RefundedAmount = amount,
                Description = KlarnaTextHelper.Truncate(description, KlarnaDefaults.DescriptionMaxLength),
                Reference = KlarnaTextHelper.Truncate(order.CustomOrderNumber, KlarnaDefaults.ReferenceMaxLength)
            };

            // Nop may retry after a network timeout - the same key then protects Klarna-side
            var refundIdempotencyKey = KlarnaTextHelper.IdempotencyKey(
                $"refund|{klarnaOrderId}|{klarnaOrder.RefundedAmount}|{amount}");
            var refundId = await _klarnaApiClient.RefundAsync(credentials, klarnaOrderId, refundRequest, refundIdempotencyKey);

            result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund ? PaymentStatus.PartiallyRefunded : PaymentStatus.Refunded;

            // Re-read current row state before finalizing so callback/reconcile updates are not overwritten
            if (row != null)
            {
                row = await transactionService.GetByIdAsync(row.Id) ?? row;
                ApplyOrderSnapshot(row, klarnaOrder);
                row.RefundedAmountMinor = klarnaOrder.RefundedAmount + amount;
                if (row.RefundedAmountMinor >= row.CapturedAmountMinor)
                {
                    row.Status = KlarnaTransactionStatus.Refunded;
                }
                await transactionService.UpdateAsync(row);
            }

            await SaveOrderNoteAsync(order,
                $"Klarna refund {klarnaOrderId}: {KlarnaMoney.Format(amount, currency)} ({(refundPaymentRequest.IsPartialRefund ? "partial" : "full")} refund of {refundPaymentRequest.AmountToRefund}). Refund id: {refundId}. Refunded total {KlarnaMoney.Format(klarnaOrder.RefundedAmount + amount, currency)} of captured {KlarnaMoney.Format(klarnaOrder.CapturedAmount, currency)}. Status: {DescribePurchase(row)}.", false);
            if (showDebugInfo)
            {
                await LogDebugAsync($"Klarna refund for order {order?.Id}: klarnaOrderId={klarnaOrderId}, amountMinor={amount}, capturedMinor={refundable}, isPartial={refundPaymentRequest.IsPartialRefund}, refundId={refundId}");
            }
        }
        catch (KlarnaException ex) when (ex.IsCode("INSUFFICIENT_CAPTURED_AMOUNT"))
        {
            result.AddError(await T("Plugins.MelveVo.KlarnaCheckout.RefundInsufficient") + ex.Message);
        }
        catch (KlarnaException ex)
        {
            result.AddError(await T("Plugins.MelveVo.KlarnaCheckout.RefundFailed") + ex.Message);
        }
        catch (Exception ex)
        {
            await logger.ErrorAsync($"Klarna refund error for order {order?.Id}: {ex.Message}", ex);
            // Once Klarna has refunded (the new status is set), a failure of the bookkeeping after it is only logged
            if (result.NewPaymentStatus == PaymentStatus.Pending)
                result.AddError(ex.InnerException?.Message ?? ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Checks whether the stored Klarna token is still usable for creating an order
    /// </summary>
    /// <param name="transaction">Transaction to check</param>
    /// <returns>True if the token can still be used</returns>
    private static bool TokenUsable(KlarnaTransaction transaction)
    {
        return transaction is { Status: KlarnaTransactionStatus.TokenReceived }
            && !string.IsNullOrWhiteSpace(transaction.AuthorizationToken)
            && transaction.AuthorizedOnUtc.HasValue
            && transaction.AuthorizedOnUtc.Value > DateTime.UtcNow.AddMinutes(-KlarnaDefaults.TokenUseMinutes);
    }

    /// <summary>
    /// Clears a used or stale Klarna token so a fresh session is created next time
    /// </summary>
    /// <param name="transaction">Transaction to reset</param>
    private static void ResetWidgetTransaction(KlarnaTransaction transaction)
    {
        transaction.AuthorizationToken = null;
        transaction.AuthorizedOnUtc = null;
        transaction.OrderRequestJson = null;
        transaction.Status = KlarnaTransactionStatus.Created;
    }

    /// <summary>
    /// Copies quote totals and the fingerprint onto the widget transaction
    /// </summary>
    /// <param name="transaction">Widget transaction to update</param>
    /// <param name="quote">Quote with the cart totals</param>
    private static void ApplyQuoteToTransaction(KlarnaTransaction transaction, KlarnaQuote quote)
    {
        transaction.PurchaseCountry = quote.Country;
        transaction.CurrencyCode = quote.CurrencyCode;
        transaction.Locale = quote.Locale;
        transaction.AmountMinor = quote.AmountMinor;
        transaction.TaxAmountMinor = quote.TaxMinor;
        transaction.CurrencyRate = quote.Rate;
        transaction.OrderTotal = quote.OrderTotal;
        transaction.CartFingerprint = quote.Fingerprint;
        transaction.LinesMode = quote.LinesMode;
        transaction.RequestJson = quote.RequestJson;
    }

    /// <summary>
    /// Parses the stored widget payment categories
    /// </summary>
    /// <param name="json">Payment categories JSON</param>
    /// <returns>Payment categories</returns>
    private static List<KlarnaWidgetCategory> PaymentCategories(string json)
    {
        var list = KlarnaJson.TryDeserialize<List<KlarnaWidgetCategory>>(json) ?? new List<KlarnaWidgetCategory>();
        return list.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Identifier)).ToList();
    }

    /// <summary>
    /// Creates or refreshes the widget Klarna session for the current cart and returns the widget data
    /// </summary>
    /// <param name="cart">Shopping cart items</param>
    /// <param name="customer">Customer</param>
    /// <param name="store">Store</param>
    /// <param name="settings">Klarna settings</param>
    /// <returns>Widget data</returns>
    public virtual async Task<KlarnaWidgetData> PrepareWidgetAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, KlarnaCheckoutSettings settings)
    {
        var quote = await BuildCartQuoteAsync(cart, customer, store, settings);
        var openRow = await transactionService.GetOpenWidgetTransactionAsync(customer.Id, store.Id, settings.UseSandbox, (int)settings.Region);
        var row = await PrepareWidgetTransactionAsync(quote, customer, store, settings, openRow);

        // Prefill is optional
        var authorizeDataJson = "{}";
        if (settings.PrefillCustomerData)
        {
            var billing = await _customerService.GetCustomerBillingAddressAsync(customer);
            var shipping = quote.RequiresShipping
                ? await _customerService.GetCustomerShippingAddressAsync(customer)
                : null;
            authorizeDataJson = KlarnaJson.Serialize(await CreateAuthorizeDataAsync(billing, shipping, customer.Email));
        }

        if (!string.Equals(row.AddressJson, authorizeDataJson, StringComparison.Ordinal))
        {
            row.AddressJson = authorizeDataJson;
            await transactionService.UpdateAsync(row);
        }

        return new KlarnaWidgetData
        {
            ClientToken = row.ClientToken,
            Categories = PaymentCategories(row.CategoriesJson),
            AuthorizeDataJson = authorizeDataJson,
            Fingerprint = row.CartFingerprint,
            AlreadyAuthorized = TokenUsable(row)
        };
    }

    /// <summary>
    /// Gets the widget transaction for a quote: the open one while the cart is unchanged, the open one on its
    /// updated Klarna session when the cart changed, otherwise a new one on a new Klarna session
    /// </summary>
    /// <param name="quote">Quote of the current cart</param>
    /// <param name="customer">Customer</param>
    /// <param name="store">Store</param>
    /// <param name="settings">Klarna settings</param>
    /// <param name="openRow">Open widget transaction of the customer, if any</param>
    /// <returns>Widget transaction</returns>
    private async Task<KlarnaTransaction> PrepareWidgetTransactionAsync(KlarnaQuote quote, Customer customer, Store store, KlarnaCheckoutSettings settings, KlarnaTransaction openRow)
    {
        var credentials = GetCredentials(settings);
        if (openRow != null && string.Equals(openRow.CartFingerprint, quote.Fingerprint, StringComparison.Ordinal))
            return openRow;

        if (openRow != null)
        {
            try
            {
                await _klarnaApiClient.UpdateSessionAsync(credentials, openRow.SessionId, BuildSessionRequest(quote), KlarnaDefaults.RequestTimeoutSeconds);
            }
            catch (KlarnaException ex)
            {
                // The session can no longer be updated (it expired, for one): a new session replaces it
                await LogAsync($"Klarna session {openRow.SessionId} of customer {customer.Id} could not be updated: {ex.Message}");
                openRow = null;
            }
        }

        if (openRow != null)
        {
            // An authorization given for the previous cart must not be used for the new one
            if (!string.IsNullOrWhiteSpace(openRow.AuthorizationToken))
            {
                try
                {
                    await _klarnaApiClient.CancelAuthorizationAsync(credentials, openRow.AuthorizationToken);
                }
                catch (KlarnaException ex)
                {
                    await LogAsync($"Could not cancel the Klarna authorization of session {openRow.SessionId}: {ex.Message}");
                }
            }

            ResetWidgetTransaction(openRow);
            ApplyQuoteToTransaction(openRow, quote);
            await transactionService.UpdateAsync(openRow);
            return openRow;
        }

        var session = await _klarnaApiClient.CreateSessionAsync(credentials, BuildSessionRequest(quote), KlarnaDefaults.RequestTimeoutSeconds);
        var row = new KlarnaTransaction
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            Mode = KlarnaIntegrationType.Widget,
            Status = KlarnaTransactionStatus.Created,
            IsTest = credentials.IsTest,
            Region = credentials.Region,
            SessionId = session.SessionId,
            ClientToken = session.ClientToken,
            CategoriesJson = SerializePaymentCategories(session),
            CallbackSecret = KlarnaTextHelper.NewSecret()
        };
        ApplyQuoteToTransaction(row, quote);
        await transactionService.InsertAsync(row);

        // Only one open widget transaction per customer and store
        await transactionService.AbandonOpenWidgetTransactionsAsync(customer.Id, store.Id, row.Id);

        return row;
    }

    #endregion
}
