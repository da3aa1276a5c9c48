// Stand-in for nopCommerce's localization (Nop.Services.Localization): locale resources per language, localized
// entity properties and localized settings, all in the in-memory tables.
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Services.Configuration;

namespace Nop.Services.Localization;

public class LocalizationService(NopStandInData data, IWorkContext workContext, SettingService settingService) : ILocalizationService
{
    public async Task<string> GetResourceAsync(string resourceKey)
    {
        var language = await workContext.GetWorkingLanguageAsync();
        return await GetResourceAsync(resourceKey, language?.Id ?? 0);
    }

    public Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "",
        bool returnEmptyIfNotFound = false)
    {
        resourceKey = (resourceKey ?? string.Empty).Trim().ToLowerInvariant();
        if (data.LocaleResources.TryGetValue((languageId, resourceKey), out var value))
            return Task.FromResult(value);

        // A missing resource is never logged here, whatever logIfNotFound says, whereas
        // nopCommerce writes a warning to its log.
        if (!string.IsNullOrEmpty(defaultValue))
            return Task.FromResult(defaultValue);

        return Task.FromResult(returnEmptyIfNotFound ? string.Empty : resourceKey);
    }

    public async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
        where TEntity : BaseEntity, ILocalizedEntity
    {
        languageId ??= (await workContext.GetWorkingLanguageAsync())?.Id ?? 0;
        var key = ((MemberExpression)keySelector.Body).Member.Name;
        // ensureTwoPublishedLanguages is ignored, so the localized value is looked up even when
        // only one language is published. nopCommerce returns the entity's own value in that case.
        if (data.LocalizedProperties.TryGetValue((typeof(TEntity).Name, entity.Id, key, languageId.Value), out var value)
            && !string.IsNullOrEmpty(value))
            return (TPropType)StoredValue.To(value, typeof(TPropType));

        return returnDefaultValue ? keySelector.Compile()(entity) : default;
    }

    public Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
        int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
        where TSettings : ISettings, new()
    {
        var key = SettingService.GetSettingKey(keySelector);
        var setting = settingService.GetSetting(key, storeId);
        if (setting != null
            && data.LocalizedProperties.TryGetValue(("Setting", setting.StoreId, key, languageId), out var value)
            && !string.IsNullOrEmpty(value))
            return Task.FromResult(value);

        return Task.FromResult(returnDefaultValue ? keySelector.Compile()(settings) : null);
    }

    public Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
        int languageId, string value) where TSettings : ISettings, new()
    {
        var key = SettingService.GetSettingKey(keySelector);
        var storeId = settingService.GetSetting(key, 0)?.StoreId ?? 0;
        if (string.IsNullOrEmpty(value))
            data.LocalizedProperties.TryRemove(("Setting", storeId, key, languageId), out _);
        else
            data.LocalizedProperties[("Setting", storeId, key, languageId)] = value;

        return Task.CompletedTask;
    }

    public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        foreach (var language in data.Where(data.Languages, l => languageId == null || l.Id == languageId))
        foreach (var (name, value) in resources)
            data.LocaleResources[(language.Id, name.Trim().ToLowerInvariant())] = value;

        return Task.CompletedTask;
    }

    public Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
    {
        var prefix = resourceNamePrefix.Trim().ToLowerInvariant();
        foreach (var key in data.LocaleResources.Keys.Where(k => (languageId == null || k.LanguageId == languageId) && k.Name.StartsWith(prefix)))
            data.LocaleResources.TryRemove(key, out _);

        return Task.CompletedTask;
    }
}

public class LanguageService(NopStandInData data) : ILanguageService
{
    public Task<Language> GetLanguageByIdAsync(int languageId) => Task.FromResult(data.Find(data.Languages, languageId));

    public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
    {
        // storeId is ignored, so languages limited to other stores are listed too. nopCommerce
        // filters them by store mapping.
        IList<Language> languages = data.Where(data.Languages, l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ToList();
        return Task.FromResult(languages);
    }
}
