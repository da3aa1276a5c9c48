// Stand-in for nopCommerce's database: the in-memory tables the stand-in services read and write.
// The host example seeds them (store, customer, addresses, currency, country, language, products, cart).
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Plugins;

namespace Nop.Services;

/// <summary>A setting value for one store (0: all stores).</summary>
public record Setting(string Name, string Value, int StoreId);

/// <summary>A log entry written through ILogger.</summary>
public record Log(string Level, string Message, string Exception, int? CustomerId, DateTime CreatedOnUtc);

public class NopStandInData
{
    public List<Store> Stores { get; } = new();
    public List<Customer> Customers { get; } = new();
    public List<Address> Addresses { get; } = new();
    public List<Country> Countries { get; } = new();
    public List<StateProvince> StateProvinces { get; } = new();
    public List<Currency> Currencies { get; } = new();
    public List<Language> Languages { get; } = new();
    public List<Product> Products { get; } = new();
    public List<ShoppingCartItem> ShoppingCartItems { get; } = new();
    public List<Order> Orders { get; } = new();
    public List<OrderNote> OrderNotes { get; } = new();
    public List<Shipment> Shipments { get; } = new();
    public List<GiftCardUsageHistory> GiftCardUsageHistory { get; } = new();
    public List<RewardPointsHistory> RewardPointsHistory { get; } = new();
    public List<ScheduleTask> ScheduleTasks { get; } = new();
    public List<PluginDescriptor> Plugins { get; } = new();
    public List<Log> Logs { get; } = new();

    /// <summary>Settings by lower-cased name and store.</summary>
    public ConcurrentDictionary<(string Name, int StoreId), Setting> Settings { get; } = new();

    /// <summary>Locale resources by language and lower-cased resource name.</summary>
    public ConcurrentDictionary<(int LanguageId, string Name), string> LocaleResources { get; } = new();

    /// <summary>Localized values by entity kind ("Product", "Setting:name:store", ...), entity id, key and language.</summary>
    public ConcurrentDictionary<(string KeyGroup, int EntityId, string Key, int LanguageId), string> LocalizedProperties { get; } = new();

    /// <summary>Generic attributes by entity kind, entity id, key and store.</summary>
    public ConcurrentDictionary<(string KeyGroup, int EntityId, string Key, int StoreId), string> GenericAttributes { get; } = new();

    /// <summary>Adds the entity to its table and gives it the next Id.</summary>
    public T Insert<T>(List<T> table, T entity) where T : BaseEntity
    {
        lock (table)
        {
            entity.Id = table.Count == 0 ? 1 : table.Max(e => e.Id) + 1;
            table.Add(entity);
        }

        return entity;
    }

    /// <summary>The entity with the Id, or null.</summary>
    public T Find<T>(List<T> table, int id) where T : BaseEntity
    {
        lock (table)
            return table.FirstOrDefault(e => e.Id == id);
    }

    /// <summary>A copy of the table's rows that match, safe to enumerate while others write.</summary>
    public List<T> Where<T>(List<T> table, Func<T, bool> predicate)
    {
        lock (table)
            return table.Where(predicate).ToList();
    }
}

/// <summary>Converts stored string values to and from property types.</summary>
public static class StoredValue
{
    public static string From(object value, Type type)
    {
        if (value == null)
            return null;
        if (value is string text)
            return text;
        if (value is IEnumerable<string> list)
            return string.Join(",", list);

        var converter = TypeDescriptor.GetConverter(type);
        return converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string))
            ? converter.ConvertToInvariantString(value)
            : JsonSerializer.Serialize(value, type);
    }

    public static object To(string value, Type type)
    {
        if (type == typeof(string))
            return value;
        if (type == typeof(List<string>))
            return (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (string.IsNullOrEmpty(value))
            return type.IsValueType ? Activator.CreateInstance(type) : null;

        var converter = TypeDescriptor.GetConverter(type);
        return converter.CanConvertFrom(typeof(string))
            ? converter.ConvertFromString(null, CultureInfo.InvariantCulture, value)
            : JsonSerializer.Deserialize(value, type);
    }
}
