using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core.Domain.Common;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services;

/// <summary>
/// Orchestrates Klarna payment handling.
/// </summary>
public partial class KlarnaPaymentManager : IKlarnaPaymentManager
{
    /// <summary>
    /// Checks whether a transaction carries a Klarna order and the given callback secret.
    /// </summary>
    /// <param name="secret">Callback secret to compare.</param>
    /// <param name="transaction">Klarna transaction record.</param>
    /// <returns>True if the secret matches a transaction with a Klarna order ID.</returns>
    private static bool IsCallbackSecretMatch(string secret, KlarnaTransaction transaction)
    {
        return !string.IsNullOrWhiteSpace(transaction.KlarnaOrderId) && KlarnaTextHelper.FixedTimeEquals(secret, transaction.CallbackSecret);
    }

    /// <summary>
    /// Loads the store settings for a transaction through a reusable cache and resolves its credentials.
    /// </summary>
    /// <param name="settingsByStore">Reusable store settings cache.</param>
    /// <param name="row">Klarna transaction record.</param>
    /// <returns>Store settings and credentials; credentials are null when none are configured.</returns>
    private async Task<(KlarnaCheckoutSettings Settings, KlarnaCredentials? Credentials)> LoadSettingsAndCredentialsAsync(
        Dictionary<int, KlarnaCheckoutSettings> settingsByStore, KlarnaTransaction row)
    {
        if (!settingsByStore.TryGetValue(row.StoreId, out var settings))
        {
            settings = await LoadSettingsAsync(row.StoreId);
            settingsByStore[row.StoreId] = settings;
        }

        var credentials = GetCredentials(settings, row);
        if (credentials == null)
            await logger.ErrorAsync($"{(global::a.bol("", 63528))}{DescribePurchase(row)}{(global::a.bol("", 62781))}{row.StoreId}{(global::a.bol("", 58489))}");

        return (settings, credentials);
    }

    /// <summary>
    /// Sets the address, asynchronously fetching the region name if available.
    /// </summary>
    /// <param name="address">Address object containing address details.</param>
    /// <param name="fallbackEmail">E-mail used when the address has none.</param>
    /// <returns>Task that represents the asynchronous operation.</returns>
    private async Task<KlarnaAddress?> CreateKlarnaAddressAsync(Address? address, string fallbackEmail)
    {
        KlarnaAddress? klarnaAddress = null;
        if (address != default)
        {
            const int addressMaxLength = KlarnaDefaults.AddressFieldMaxLength;
            var countryCode = await GetTwoLetterCountryCodeAsync(address);
            klarnaAddress = new KlarnaAddress
            {
                GivenName = KlarnaTextHelper.Truncate(address.FirstName, addressMaxLength),
                FamilyName = KlarnaTextHelper.Truncate(address.LastName, addressMaxLength),
                Email = KlarnaTextHelper.Truncate(string.IsNullOrWhiteSpace(address.Email) ? fallbackEmail : address.Email, addressMaxLength),
                Phone = KlarnaTextHelper.Truncate(address.PhoneNumber, addressMaxLength),
                StreetAddress = KlarnaTextHelper.Truncate(address.Address1, addressMaxLength),
                StreetAddress2 = KlarnaTextHelper.Truncate(address.Address2, addressMaxLength),
                PostalCode = KlarnaTextHelper.Truncate(address.ZipPostalCode, KlarnaDefaults.PostalCodeMaxLength),
                City = KlarnaTextHelper.Truncate(address.City, addressMaxLength),
                Region = await BuildKlarnaStateAsync(address, countryCode),
                Country = countryCode
            };
        }

        return klarnaAddress;
    }

    /// <summary>
    /// Builds the authorization data with the billing and optional shipping address.
    /// </summary>
    /// <param name="billingAddress">Billing address.</param>
    /// <param name="shippingAddress">Shipping address.</param>
    /// <param name="email">E-mail used when an address has none.</param>
    /// <returns>Authorization data.</returns>
    private async Task<KlarnaAuthorizeData> CreateAuthorizeDataAsync(Address billingAddress,
        Address? shippingAddress, string email)
    {
        var data = new KlarnaAuthorizeData();
        data.BillingAddress = await CreateKlarnaAddressAsync(billingAddress, email);
        data.ShippingAddress = shippingAddress != null ? await CreateKlarnaAddressAsync(shippingAddress, email) : null;

        return data;
    }
}
