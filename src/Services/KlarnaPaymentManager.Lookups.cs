/*
 * Shared lookups for the payment manager. They cover debug-only logging, loading the order behind
 * a transaction row, the primary store currency, a US/CA/AU region code built from an address, and
 * a Klarna order read that turns API errors into null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services
{
    public partial class KlarnaPaymentManager : IKlarnaPaymentManager
    {
        private async Task LogAsync(string message)
        {
            // Every LogAsync call in the manager is dropped unless showDebugInfo is set.
            if (showDebugInfo)
                await zendatraLogger.LogMessageAsync(message);
        }

        private async Task<Order> GetOrderForTransactionAsync(KlarnaTransaction row)
        {
            // The order id wins when positive and found. Otherwise the lookup uses the GUID, and
            // an empty GUID yields null.
            if (row.OrderId > 0)
            {
                var orderById = await _orderService.GetOrderByIdAsync(row.OrderId);
                if (orderById != null)
                    return orderById;
            }

            if (row.OrderGuid != Guid.Empty)
                return await _orderService.GetOrderByGuidAsync(row.OrderGuid);

            return null;
        }

        private async Task<Currency> GetPrimaryCurrencyAsync()
        {
            // Unlike the currency lookups that can return null, a missing primary currency throws.
            return await _currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId)
                ?? throw new NopException("Primary store currency is not configured.");
        }

        private async Task<string> BuildKlarnaStateAsync(Address address, string country)
        {
            if (address?.StateProvinceId == null)
                return null;

            // Only these countries get a region. Any other country yields null.
            if (country != "US" && country != "CA" && country != "AU")
                return null;

            var province = await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value);
            var abbreviation = (province?.Abbreviation ?? string.Empty).Trim().ToUpperInvariant();

            // The abbreviation must be 2 or 3 ASCII letters or digits after trimming and
            // upper-casing; for example, " ny" in US gives "US-NY".
            if (abbreviation.Length < 2 || abbreviation.Length > 3 || !abbreviation.All(char.IsAsciiLetterOrDigit))
                return null;

            return $"{country}-{abbreviation}";
        }

        private async Task<KlarnaOrder> TryGetKlarnaOrderAsync(KlarnaCredentials credentials, string klarnaOrderId, int timeoutSeconds)
        {
            try
            {
                return await _klarnaApiClient.GetOrderAsync(credentials, klarnaOrderId, timeoutSeconds);
            }
            catch (KlarnaException exc)
            {
                // Any KlarnaException becomes null, and callers pass that null on to
                // FetchAndApplyAsync.
                await LogAsync("Could not read Klarna order " + klarnaOrderId + ": " + exc.Message);
                return null;
            }
        }
    }
}
