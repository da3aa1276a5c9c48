// Stand-in for nopCommerce's store, customer, directory, catalog, logging and notification services, working on the
// in-memory tables. The stand-in has no sign-in: the current customer is the one the host picked (cookie
// "Nop.customer" with the customer's GUID), else the first customer.
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Services;

namespace Nop.Core
{
    public class StoreContext(NopStandInData data, IHttpContextAccessor httpContextAccessor) : IStoreContext
    {
        /// <summary>The store whose URL has the request's host, else the first store.</summary>
        public Task<Store> GetCurrentStoreAsync()
        {
            var host = httpContextAccessor.HttpContext?.Request.Host.Value;
            var stores = data.Where(data.Stores, _ => true);
            return Task.FromResult(stores.FirstOrDefault(s => host != null && s.Url != null && s.Url.Contains(host, StringComparison.OrdinalIgnoreCase))
                ?? stores.FirstOrDefault());
        }

        /// <summary>0 (all stores) unless there are several stores and the admin chose one ("storeId" in the query).</summary>
        public Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            // nopCommerce reads the admin's chosen store from a generic attribute on the current
            // customer. This stub reads the "storeId" query value instead, so the choice holds
            // only for requests that carry it.
            var query = httpContextAccessor.HttpContext?.Request.Query["storeId"].ToString();
            return Task.FromResult(data.Stores.Count > 1 && int.TryParse(query, out var storeId) && data.Find(data.Stores, storeId) != null
                ? storeId
                : 0);
        }
    }

    public class WorkContext(NopStandInData data, IHttpContextAccessor httpContextAccessor, Domain.Directory.CurrencySettings currencySettings)
        : IWorkContext
    {
        public const string CustomerCookieName = "Nop.customer";

        public Task<Customer> GetCurrentCustomerAsync()
        {
            var cookie = httpContextAccessor.HttpContext?.Request.Cookies[CustomerCookieName];
            var customers = data.Where(data.Customers, _ => true);
            return Task.FromResult(customers.FirstOrDefault(c => Guid.TryParse(cookie, out var guid) && c.CustomerGuid == guid)
                ?? customers.FirstOrDefault());
        }

        /// <summary>
        /// Picks the first published language by display order and ignores the customer's saved
        /// language and the store's default language, both of which nopCommerce weighs.
        /// </summary>
        public Task<Language> GetWorkingLanguageAsync() =>
            Task.FromResult(data.Where(data.Languages, l => l.Published).OrderBy(l => l.DisplayOrder).FirstOrDefault());

        /// <summary>
        /// The customer's own currency choice is never used here, unlike nopCommerce. The primary
        /// store currency comes first, then the first currency by display order.
        /// </summary>
        public Task<Currency> GetWorkingCurrencyAsync() =>
            Task.FromResult(data.Find(data.Currencies, currencySettings.PrimaryStoreCurrencyId)
                ?? data.Where(data.Currencies, _ => true).OrderBy(c => c.DisplayOrder).FirstOrDefault());
    }
}

namespace Nop.Services.Helpers
{
    public class WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext) : IWebHelper
    {
        /// <summary>The store's base URL with a trailing slash: the request's, else the store's configured URL.</summary>
        public string GetStoreLocation()
        {
            var request = httpContextAccessor.HttpContext?.Request;
            var location = request != null
                ? $"{request.Scheme}://{request.Host}{request.PathBase}"
                : storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult()?.Url ?? string.Empty;

            return location.TrimEnd('/') + "/";
        }

        public string GetCurrentRequestProtocol() => httpContextAccessor.HttpContext?.Request.Scheme ?? Uri.UriSchemeHttps;
    }
}

namespace Nop.Services.Customers
{
    public class CustomerService(NopStandInData data) : ICustomerService
    {
        public Task<Customer> GetCustomerByIdAsync(int customerId) => Task.FromResult(data.Find(data.Customers, customerId));

        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) =>
            Task.FromResult(customer?.BillingAddressId is int id ? data.Find(data.Addresses, id) : null);

        public Task<Address> GetCustomerShippingAddressAsync(Customer customer) =>
            Task.FromResult(customer?.ShippingAddressId is int id ? data.Find(data.Addresses, id) : null);
    }
}

namespace Nop.Services.Common
{
    public class AddressService(NopStandInData data) : IAddressService
    {
        public Task<Address> GetAddressByIdAsync(int addressId) => Task.FromResult(data.Find(data.Addresses, addressId));
    }

    /// <summary>Named values attached to any entity, per store; complex values are stored as JSON.</summary>
    public class GenericAttributeService(NopStandInData data) : IGenericAttributeService
    {
        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            return Task.FromResult(data.GenericAttributes.TryGetValue((entity.GetType().Name, entity.Id, key, storeId), out var value)
                ? (TPropType)StoredValue.To(value, typeof(TPropType))
                : defaultValue);
        }

        public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var id = (entity.GetType().Name, entity.Id, key, storeId);
            var text = value == null ? null : StoredValue.From(value, typeof(TPropType));
            if (string.IsNullOrWhiteSpace(text))
                data.GenericAttributes.TryRemove(id, out _);
            else
                data.GenericAttributes[id] = text;

            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Directory
{
    public class CountryService(NopStandInData data) : ICountryService
    {
        public Task<Country> GetCountryByIdAsync(int countryId) => Task.FromResult(data.Find(data.Countries, countryId));

        public Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode) =>
            Task.FromResult(data.Where(data.Countries, c => string.Equals(c.TwoLetterIsoCode, twoLetterIsoCode, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault());
    }

    public class StateProvinceService(NopStandInData data) : IStateProvinceService
    {
        public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) =>
            Task.FromResult(data.Find(data.StateProvinces, stateProvinceId));
    }

    public class CurrencyService(NopStandInData data) : ICurrencyService
    {
        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => Task.FromResult(data.Find(data.Currencies, currencyId));

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
            Task.FromResult(data.Where(data.Currencies, c => string.Equals(c.CurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault());
    }
}

namespace Nop.Services.Catalog
{
    public class ProductService(NopStandInData data) : IProductService
    {
        public Task<Product> GetProductByIdAsync(int productId) => Task.FromResult(data.Find(data.Products, productId));
    }

    /// <summary>
    /// RoundPriceAsync ignores its currency argument and always rounds to two decimals. nopCommerce
    /// rounds by the rounding type of the given currency, or of the working currency when none is
    /// given.
    /// </summary>
    public class PriceCalculationService : IPriceCalculationService
    {
        /// <summary>Rounds to two decimals, midpoint away from zero.</summary>
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) =>
            Task.FromResult(Math.Round(value, 2, MidpointRounding.AwayFromZero));
    }
}

namespace Nop.Services.Logging
{
    /// <summary>Keeps log entries in the in-memory table and passes them to the host's logging.</summary>
    public class DefaultLogger(NopStandInData data, Microsoft.Extensions.Logging.ILogger<DefaultLogger> hostLogger) : ILogger
    {
        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(Microsoft.Extensions.Logging.LogLevel.Error, message, exception, customer);

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(Microsoft.Extensions.Logging.LogLevel.Warning, message, exception, customer);

        public Task InformationAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(Microsoft.Extensions.Logging.LogLevel.Information, message, exception, customer);

        private Task InsertLogAsync(Microsoft.Extensions.Logging.LogLevel level, string message, Exception exception, Customer customer)
        {
            lock (data.Logs)
                data.Logs.Add(new Log(level.ToString(), message, exception?.ToString(), customer?.Id, DateTime.UtcNow));
            Microsoft.Extensions.Logging.LoggerExtensions.Log(hostLogger, level, exception, "{Message}", message);

            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Messages
{
    /// <summary>A message to show on the next page, kept in TempData.</summary>
    public record NotifyData(string Type, string Message, bool Encode);

    public class NotificationService : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        public void SuccessNotification(string message, bool encode = true) => Notify("success", message, encode);
        public void WarningNotification(string message, bool encode = true) => Notify("warning", message, encode);
        public void ErrorNotification(string message, bool encode = true) => Notify("error", message, encode);

        /// <summary>Takes the messages kept for the current request's user.</summary>
        public IList<NotifyData> TakeNotifications()
        {
            var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
            return tempData[TempDataKey] is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : new List<NotifyData>();
        }

        private void Notify(string type, string message, bool encode)
        {
            var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
            var messages = tempData.Peek(TempDataKey) is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : new List<NotifyData>();
            messages.Add(new NotifyData(type, message, encode));
            tempData[TempDataKey] = JsonSerializer.Serialize(messages);
        }
    }
}
