// Stand-in for nopCommerce's settings (Nop.Services.Configuration) and static cache: settings classes are stored
// property by property as "{class}.{property}" per store, a store's value overriding the shared one (store 0).
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Extensions.Caching.Memory;
using Nop.Core.Caching;
using Nop.Core.Configuration;

namespace Nop.Services.Configuration
{
    public class SettingService(NopStandInData data) : ISettingService
    {
        public static string GetSettingKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
        {
            if (keySelector.Body is not MemberExpression { Member: PropertyInfo property })
                throw new ArgumentException($"Expression '{keySelector}' does not select a property.");

            return $"{typeof(T).Name}.{property.Name}".ToLowerInvariant();
        }

        /// <summary>The store's value of the setting, else the shared one; null when neither exists.</summary>
        public Setting GetSetting(string key, int storeId)
        {
            key = key.ToLowerInvariant();
            // This always falls back to the shared store-0 value, while nopCommerce's settings
            // lookup does so only when its loadSharedValueIfNotFound flag is set.
            return data.Settings.GetValueOrDefault((key, storeId)) ?? data.Settings.GetValueOrDefault((key, 0));
        }

        public void SetSetting(string key, string value, int storeId)
        {
            key = key.ToLowerInvariant();
            data.Settings[(key, storeId)] = new Setting(key, value ?? string.Empty, storeId);
        }

        public Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0)
        {
            var setting = GetSetting(key, storeId);
            return Task.FromResult(setting == null ? defaultValue : (T)StoredValue.To(setting.Value, typeof(T)));
        }

        public Task SetSettingAsync<T>(string key, T value, int storeId = 0)
        {
            SetSetting(key, StoredValue.From(value, typeof(T)), storeId);
            return Task.CompletedTask;
        }

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            foreach (var property in SettingProperties(typeof(T)))
            {
                var setting = GetSetting($"{typeof(T).Name}.{property.Name}", storeId);
                if (setting != null)
                    property.SetValue(settings, StoredValue.To(setting.Value, property.PropertyType));
            }

            return Task.FromResult(settings);
        }

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in SettingProperties(typeof(T)))
                SetSetting($"{typeof(T).Name}.{property.Name}", StoredValue.From(property.GetValue(settings), property.PropertyType), storeId);

            return Task.CompletedTask;
        }

        /// <summary>
        /// clearCache is ignored because the stub keeps no settings cache, while nopCommerce clears
        /// its settings cache after saving when the flag is true.
        /// </summary>
        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
            where T : ISettings, new()
        {
            SetSetting(GetSettingKey(keySelector), StoredValue.From(keySelector.Compile()(settings), typeof(TPropType)), storeId);
            return Task.CompletedTask;
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else
                data.Settings.TryRemove((GetSettingKey(keySelector), storeId), out _);
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new()
        {
            return Task.FromResult(data.Settings.ContainsKey((GetSettingKey(keySelector), storeId)));
        }

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = (typeof(T).Name + ".").ToLowerInvariant();
            foreach (var key in data.Settings.Keys.Where(key => key.Name.StartsWith(prefix)))
                data.Settings.TryRemove(key, out _);

            return Task.CompletedTask;
        }

        /// <summary>Settings are read from the in-memory tables on every load, so there is no cache to clear.</summary>
        public Task ClearCacheAsync() => Task.CompletedTask;

        private static IEnumerable<PropertyInfo> SettingProperties(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite);
    }
}

namespace Nop.Core.Caching
{
    /// <summary>A process-wide cache whose keys are CacheKey patterns filled with their parameters.</summary>
    public class MemoryCacheManager(IMemoryCache memoryCache) : IStaticCacheManager
    {
        /// <summary>
        /// The parameters go through plain string.Format, so an entity parameter is written with
        /// its ToString, while nopCommerce's cache keys use the entity's Id.
        /// </summary>
        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            memoryCache.Remove(string.Format(cacheKey.Key, cacheKeyParameters ?? Array.Empty<object>()).ToLowerInvariant());
            return Task.CompletedTask;
        }
    }
}
