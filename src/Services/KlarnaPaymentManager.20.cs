using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Reports;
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
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    public async Task ProcessCallbackAsync(Func<KlarnaTransaction, Task<(KlarnaCheckoutSettings cfg, KlarnaCredentials cred)>> environmentAsync, KlarnaTransaction row, DateTime now)
    {
        var (cfg, cred) = await environmentAsync(row);
        var order = await FindOrderAsync(row);
        if (cred == null || order == null)
        {
            // nothing to do, update next try time
            await UpdateNextTryDateAsync(row, null);
            return;
        }

        using var lockHandle = await KlarnaOrderLock.LockAsync(order.OrderGuid, KlarnaDefaults.OrderLockWaitMs);
        if (!lockHandle.Entered)
            return;

        var klarnaOrder = await _api.GetOrderAsync(cred, row.KlarnaOrderId, KlarnaDefaults.RequestTimeoutSeconds);
        row = await _klarnaTransactionService.GetByIdAsync(row.Id) ?? row;

        var result = await RecordCallbackAsync(order, row, klarnaOrder, cfg, cred);
        await AddOrderNoteAsync(
            $"Processed Klarna check (row #{DescribeTransaction(row)}): order status '{klarnaOrder.Status}', fraud '{klarnaOrder.FraudStatus}'. Result: {result.State}");
        await UpdateNextTryDateAsync(row, now);
    }

    private async Task<Order> UpdateAuthorizationInfoAsync(Order order, KlarnaTransaction row)
    {
        order = await _orderService.GetOrderByIdAsync(order.Id) ?? order;

        var transactionCode = KlarnaTextHelper.Truncate(row.PaymentMethodType, 200);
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
        if (string.IsNullOrWhiteSpace(paymentMethodType) || order == null)
            return;

        order = await _orderService.GetOrderByIdAsync(order.Id) ?? order;
        var customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml, false);
        var customname = await LocalizedAsync("xmelvevo.shoppingcart.klarna.float", order.CustomerLanguageId);
        if (string.IsNullOrWhiteSpace(customname))
            customname = "Klarna Checkout";

        if (customValues.Any(attr => string.Equals(attr.Name, customname, StringComparison.OrdinalIgnoreCase)))
            return;

        customValues[customname] = KlarnaDefaults.PayByPrefix + paymentMethodType.Trim();
        order.CustomValuesXml = customValues.SerializeToXml();
        await _orderService.UpdateOrderAsync(order);
    }

    public async Task<string> GetResourceAsync(string resource)
    {
        return await _localizationService.GetResourceAsync(resource);
    }

    public async Task<string> GetResourceAsync(string resource, int languageId)
    {
        if (languageId > 0)
            return await _localizationService.GetResourceAsync(resource, languageId, true, "", false);

        return await _localizationService.GetResourceAsync(resource);
    }

    public async Task<decimal> RoundAsync(decimal amount, Currency currency)
    {
        if (_orderSettings.RoundPricesDuringCalculation && currency != null)
            amount = await _priceFormatter.RoundPriceAsync(amount, currency);

        return Math.Round(amount, 2, MidpointRounding.AwayFromZero);
    }
}
