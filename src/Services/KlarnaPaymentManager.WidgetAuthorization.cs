/*
 * Stores the token the payment widget returns after the shopper authorizes, and answers whether a
 * usable one exists. SaveAuthorizationAsync finds the open widget transaction and rebuilds the
 * cart quote. It accepts the token only when the current cart, the posted fingerprint and the
 * stored fingerprint all match; otherwise it prepares the transaction again and returns a fresh
 * client token. ProcessWidgetPaymentAsync later reads the same record.
 */
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    public virtual async Task<MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaAuthorizationResult> SaveAuthorizationAsync(string authorizationToken, string fingerprint)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        try
        {
            var settings = await LoadSettingsAsync(store.Id);
            // Credentials are checked before the token, so a store without credentials reports
            // that, even when a token was posted.
            if (!HasCredentials(settings))
                return new MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaAuthorizationResult { Message = await GetLocaleStringAsync("MelveVo.Plugin.Payments.KlarnaCheckout.Error.MissingCredentials") };

            if (string.IsNullOrWhiteSpace(authorizationToken))
                return new MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaAuthorizationResult { Message = await GetLocaleStringAsync("MelveVo.Plugin.Payments.KlarnaCheckout.Error.GenericUserMessage") };

            // The record is keyed on customer, store, sandbox flag and region.
            // HasFreshAuthorizationAsync and ProcessWidgetPaymentAsync look it up with the same
            // four values.
            var record = await transactionService.GetOpenWidgetTransactionAsync(customer.Id, store.Id, settings.UseSandbox, (int)settings.Region);
            if (record is null)
                return new MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaAuthorizationResult { Message = await GetLocaleStringAsync("MelveVo.Plugin.Payments.KlarnaCheckout.Error.NoOpenWidget") };

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, Nop.Core.Domain.Orders.ShoppingCartType.ShoppingCart, store.Id);
            var quote = await BuildCartQuoteAsync(cart, customer, store, settings);
            // Both the current cart's fingerprint and the posted one must equal the stored one.
            // The posted value is trimmed, and null is compared as an empty string. Example:
            // stored A, cart A and posted " A " passes; cart B fails even when A is posted.
            if (!string.Equals(quote.Fingerprint, record.CartFingerprint, StringComparison.Ordinal) ||
                !string.Equals((fingerprint ?? "").Trim(), record.CartFingerprint, StringComparison.Ordinal))
            {
                // On a mismatch the token is not stored. The transaction is prepared again from
                // the current quote, and its new client token and fingerprint go back to the
                // caller.
                var updated = await PrepareWidgetTransactionAsync(quote, customer, store, settings, record);
                await LogDebugAsync($"Stale authorization for customer {customer.Id}. Posted fingerprint {fingerprint}, stored fingerprint {record.CartFingerprint}, current cart fingerprint {quote.Fingerprint}.");
                return new MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaAuthorizationResult
                {
                    Stale = true,
                    ClientToken = updated.ClientToken,
                    Fingerprint = updated.CartFingerprint,
                    Message = await GetLocaleStringAsync("MelveVo.Plugin.Payments.KlarnaCheckout.Error.CartChanged")
                };
            }

            record.AuthorizationToken = authorizationToken.Trim();
            record.AuthorizedOnUtc = DateTime.UtcNow;
            record.Status = MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaTransactionStatus.TokenReceived;
            // ProcessWidgetPaymentAsync builds the order request only when it is empty and writes
            // failure text into the note. Clearing both makes the next order placement start from
            // this token.
            record.OrderRequestJson = null;
            record.Note = null;
            await transactionService.UpdateAsync(record);
            if (showDebugInfo)
                await LogDebugAsync($"Stored authorization token for customer {customer.Id}, session {record.SessionId}. Token {MelveVo.Plugin.Payments.KlarnaCheckout.Helpers.KlarnaTextHelper.MaskToken(record.AuthorizationToken)}. Amount {MelveVo.Plugin.Payments.KlarnaCheckout.Helpers.KlarnaMoney.Format(record.AmountMinor, record.CurrencyCode)}");

            return new MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaAuthorizationResult { Success = true };
        }
        catch (Exception ex)
        {
            await logger.ErrorAsync($"Saving the authorization failed for customer {customer?.Id}: {ex.Message}", ex);
            return new MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaAuthorizationResult { Message = await GetLocaleStringAsync("MelveVo.Plugin.Payments.KlarnaCheckout.Error.GenericUserMessage") };
        }
    }

    public virtual async Task<bool> HasFreshAuthorizationAsync(Nop.Core.Domain.Customers.Customer customer, int storeId, KlarnaCheckoutSettings settings)
    {
        // A null customer or null settings gives false without any lookup. Otherwise the same
        // TokenUsable check that ProcessWidgetPaymentAsync applies decides.
        if (customer is null || settings is null)
            return false;
        var record = await transactionService.GetOpenWidgetTransactionAsync(customer.Id, storeId, settings.UseSandbox, (int)settings.Region);
        return TokenUsable(record);
    }
}
