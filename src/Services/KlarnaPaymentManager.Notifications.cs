/*
 * Handles Klarna order notifications and the order bookkeeping that follows them.
 * ProcessNotificationAsync picks the order's row by callback secret and passes it to
 * ProcessCallbackAsync. That method resolves settings and credentials, takes the per-order lock,
 * re-reads the Klarna order and the row, applies the state through FetchAndApplyAsync, writes an
 * order note and pushes the outcome. Helpers copy the Klarna id, method type and status onto the
 * nop Order and tag its custom values once with the paying method. Others resolve localized
 * strings and round amounts to two decimals.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using MelveVo.Plugin.Payments.KlarnaCheckout.Infrastructure;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    public async Task ProcessCallbackAsync(Func<KlarnaTransaction, Task<(KlarnaCheckoutSettings cfg, KlarnaCredentials cred)>> environmentAsync, KlarnaTransaction row, DateTime now)
    {
        // The caller supplies settings and credentials per row, so it can cache them per store.
        var (cfg, cred) = await environmentAsync(row);
        var order = await GetOrderForTransactionAsync(row);
        // A missing order or missing credentials still goes through PushOutcomeAsync, with a null
        // time.
        if (cred == null || order == null)
        {
            // nothing to do, update next try time
            await PushOutcomeAsync(row, null);
            return;
        }

        using var lockHandle = await KlarnaOrderLock.LockAsync(order.OrderGuid, KlarnaDefaults.OrderLockWaitMs);
        // A busy lock returns without pushing an outcome, so the row stays as it was.
        if (!lockHandle.Entered)
            return;

        // Unlike TryGetKlarnaOrderAsync, a failure here propagates to the caller.
        var klarnaOrder = await _klarnaApiClient.GetOrderAsync(cred, row.KlarnaOrderId, KlarnaDefaults.RequestTimeoutSeconds);
        // The row is re-read after the lock is taken, so state written by a concurrent confirm is
        // the state applied.
        row = await transactionService.GetByIdAsync(row.Id) ?? row;

        var result = await FetchAndApplyAsync(order, row, klarnaOrder, cfg, cred);
        await SaveOrderNoteAsync(order,
            $"Processed Klarna check (row #{DescribePurchase(row)}): order status '{klarnaOrder.Status}', fraud '{klarnaOrder.FraudStatus}'. Result: {result.State}");
        await PushOutcomeAsync(row, now);
    }

    /// <summary>
    /// Processes a Klarna order notification: the secret must match a row of the order that holds a Klarna order;
    /// the Klarna order is then re-read and its state applied. An exception answers 500, so that Klarna retries.
    /// </summary>
    public virtual async Task<bool> ProcessNotificationAsync(Guid orderGuid, string secret, string body)
    {
        var rows = await transactionService.GetByOrderGuidAsync(orderGuid);
        // Only the first row whose secret matches is processed.
        var row = rows.FirstOrDefault(r => IsCallbackSecretMatch(secret, r));
        if (row == null)
        {
            // A retry cannot help an unknown order or a wrong secret
            await LogAsync($"Klarna notification for unknown order {orderGuid} ignored: {body}");
            // Returns true here as well, so an unmatched notification is only logged.
            return true;
        }

        // The per-store cache lives only for this one notification.
        var settingsByStore = new Dictionary<int, KlarnaCheckoutSettings>();
        await ProcessCallbackAsync(r => LoadSettingsAndCredentialsAsync(settingsByStore, r), row, DateTime.UtcNow);
        return true;
    }

    private async Task<Order> UpdateOrderFromTransactionAsync(Order order, KlarnaTransaction row)
    {
        // The order is reloaded first, and it is written only when at least one of the three
        // authorization fields differs.
        order = await _orderService.GetOrderByIdAsync(order.Id) ?? order;

        var transactionCode = KlarnaTextHelper.Truncate(row.PaymentMethodType, 200);
        // The result prefers KlarnaStatus and falls back to FraudStatus. Both fields are capped at
        // 200 characters.
        var transactionResult = KlarnaTextHelper.Truncate(row.KlarnaStatus ?? row.FraudStatus, 200);

        if (order.AuthorizationTransactionId != row.KlarnaOrderId
            || order.AuthorizationTransactionCode != transactionCode
            || order.AuthorizationTransactionResult != transactionResult)
        {
            order.AuthorizationTransactionId = row.KlarnaOrderId;
            order.AuthorizationTransactionCode = transactionCode;
            order.AuthorizationTransactionResult = transactionResult;
            await _orderService.UpdateOrderAsync(order);
        }

        return order;
    }

    public async Task MarkPaidWithPayByAsync(string paymentMethodType, Order order)
    {
        // Does nothing for a blank method type or a null order.
        if (string.IsNullOrWhiteSpace(paymentMethodType) || order == null)
            return;

        order = await _orderService.GetOrderByIdAsync(order.Id) ?? order;
        var customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml, false);
        var customname = await GetLocaleStringAsync("xmelvevo.shoppingcart.klarna.float", order.CustomerLanguageId);
        if (string.IsNullOrWhiteSpace(customname))
            customname = "Klarna Checkout";

        // An existing value under the same name, compared case-insensitively, is kept, so the
        // first recorded method wins.
        if (customValues.Any(attr => string.Equals(attr.Name, customname, StringComparison.OrdinalIgnoreCase)))
            return;

        // For example, type " card " is stored as PayByPrefix + "card".
        customValues[customname] = KlarnaDefaults.PayByPrefix + paymentMethodType.Trim();
        order.CustomValuesXml = customValues.SerializeToXml();
        await _orderService.UpdateOrderAsync(order);
    }

    public async Task<string> GetLocaleStringAsync(string resource)
    {
        return await _localizationService.GetResourceAsync(resource);
    }

    public async Task<string> GetLocaleStringAsync(string resource, int languageId)
    {
        // A language id of zero or less uses the overload without a language id.
        if (languageId > 0)
            return await _localizationService.GetResourceAsync(resource, languageId, true, "", false);

        return await _localizationService.GetResourceAsync(resource);
    }

    /// <summary>Localized text of a resource key, in the given language or else the working one, with optional format arguments.</summary>
    private async Task<string> T(string resourceKey, int? languageId = null, params object[] args)
    {
        var text = languageId.HasValue
            ? await GetLocaleStringAsync(resourceKey, languageId.Value)
            : await GetLocaleStringAsync(resourceKey);

        // Formatting runs only when arguments are given, so a text containing braces is returned
        // as is.
        return args is { Length: > 0 } ? string.Format(text, args) : text;
    }

    public async Task<decimal> RoundAsync(decimal amount, Currency currency)
    {
        // Currency rounding applies only when the cart setting is on and a currency is given.
        if (shoppingCartSettings.RoundPricesDuringCalculation && currency != null)
            amount = await priceCalculationService.RoundPriceAsync(amount, currency);

        // Always ends at two decimals, with midpoints rounded away from zero; for example, 10.125
        // gives 10.13 and -10.125 gives -10.13.
        return Math.Round(amount, 2, MidpointRounding.AwayFromZero);
    }
}
