using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    public virtual async Task<MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaAuthorizationResult> SaveAuthorizationAsync(string authorizationToken, string fingerprint)
    {
        var customer = await xd.GetCurrentCustomerAsync();
        var store = await xe.GetCurrentStoreAsync();
        try
        {
            var settings = await LoadSettingsAsync(store.Id);
            if (!HasCredentials(settings))
                return new MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaAuthorizationResult { Message = await L("MelveVo.Plugin.Payments.KlarnaCheckout.Error.MissingCredentials") };

            if (string.IsNullOrWhiteSpace(authorizationToken))
                return new MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaAuthorizationResult { Message = await L("MelveVo.Plugin.Payments.KlarnaCheckout.Error.GenericUserMessage") };

            var record = await wj.GetOpenWidgetTransactionAsync(customer.Id, store.Id, settings.UseSandbox, (int)settings.Region);
            if (record is null)
                return new MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaAuthorizationResult { Message = await L("MelveVo.Plugin.Payments.KlarnaCheckout.Error.NoOpenWidget") };

            var cart = await ws.GetShoppingCartAsync(customer, Nop.Core.Domain.Orders.ShoppingCartType.ShoppingCart, store.Id);
            var quote = await BuildCartQuoteAsync(cart, customer, store, settings);
            if (!string.Equals(quote.Fingerprint, record.CartFingerprint, StringComparison.Ordinal) ||
                !string.Equals((fingerprint ?? "").Trim(), record.CartFingerprint, StringComparison.Ordinal))
            {
                var updated = await RecreateWidgetTransactionAsync(quote, customer, store, settings, record);
                await DebugAsync($"Stale authorization for customer {customer.Id}. Posted fingerprint {fingerprint}, stored fingerprint {record.CartFingerprint}, current cart fingerprint {quote.Fingerprint}.");
                return new MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaAuthorizationResult
                {
                    Stale = true,
                    ClientToken = updated.ClientToken,
                    Fingerprint = updated.CartFingerprint,
                    Message = await L("MelveVo.Plugin.Payments.KlarnaCheckout.Error.CartChanged")
                };
            }

            record.AuthorizationToken = authorizationToken.Trim();
            record.AuthorizedOnUtc = DateTime.UtcNow;
            record.Status = MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaTransactionStatus.TokenReceived;
            record.OrderRequestJson = null;
            record.Note = null;
            await wj.UpdateAsync(record);
            if (xk)
                await DebugAsync($"Stored authorization token for customer {customer.Id}, session {record.SessionId}. Token {MelveVo.Plugin.Payments.KlarnaCheckout.Helpers.KlarnaTextHelper.MaskToken(record.AuthorizationToken)}. Amount {MelveVo.Plugin.Payments.KlarnaCheckout.Helpers.KlarnaMoney.Format(record.AmountMinor, record.CurrencyCode)}");

            return new MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaAuthorizationResult { Success = true };
        }
        catch (Exception ex)
        {
            await xg.ErrorAsync($"Saving the authorization failed for customer {customer?.Id}: {ex.Message}", ex);
            return new MelveVo.Plugin.Payments.KlarnaCheckout.Domain.KlarnaAuthorizationResult { Message = await L("MelveVo.Plugin.Payments.KlarnaCheckout.Error.GenericUserMessage") };
        }
    }

    public virtual async Task<bool> HasFreshAuthorizationAsync(Nop.Core.Domain.Customers.Customer customer, int storeId, KlarnaCheckoutSettings settings)
    {
        if (customer is null || settings is null)
            return false;
        var record = await wj.GetOpenWidgetTransactionAsync(customer.Id, storeId, settings.UseSandbox, (int)settings.Region);
        return IsFreshAuthorization(record);
    }
}
