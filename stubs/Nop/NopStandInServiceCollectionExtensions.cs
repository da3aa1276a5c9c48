// Stand-in for nopCommerce's service registration: puts every stand-in service of stubs/Nop into the host's
// container, and what nopCommerce finds in a plug-in's assembly (settings classes, event consumers, table names).
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Tax;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Framework.Infrastructure;

public static class NopStandInServiceCollectionExtensions
{
    /// <summary>
    /// Registers the stand-in services, the SQLite data layer on <paramref name="connectionString"/>, and from each
    /// plug-in assembly its ISettings classes, IConsumer implementations and INameCompatibility table names.
    /// The host then builds the provider and calls EngineContext.Create(provider).
    /// </summary>
    public static IServiceCollection AddNopStandIns(this IServiceCollection services, string connectionString, params Assembly[] pluginAssemblies)
    {
        services.AddHttpContextAccessor();
        services.AddMemoryCache();
        services.AddHttpClient(NopHttpDefaults.DefaultHttpClient);

        services.AddSingleton<NopStandInData>();
        services.AddSingleton(new DataSettings { ConnectionString = connectionString });
        services.AddSingleton<MigrationManager>();
        services.AddScoped(typeof(IRepository<>), typeof(SqliteRepository<>));
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton<INopFileProvider, NopFileProvider>();

        services.AddScoped<IStoreContext, StoreContext>();
        services.AddScoped<IWorkContext, WorkContext>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<INopUrlHelper, NopUrlHelper>();
        services.AddScoped<SettingService>();
        services.AddScoped<ISettingService>(provider => provider.GetRequiredService<SettingService>());
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILogger, DefaultLogger>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<IStateProvinceService, StateProvinceService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IPriceCalculationService, PriceCalculationService>();
        services.AddScoped<ITaxService, TaxService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IShoppingCartService, ShoppingCartService>();
        services.AddScoped<OrderTotalCalculationService>();
        services.AddScoped<IOrderTotalCalculationService>(provider => provider.GetRequiredService<OrderTotalCalculationService>());
        services.AddScoped<IGiftCardService, GiftCardService>();
        services.AddScoped<IRewardPointService, RewardPointService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IPaymentService, PaymentService>();
        services.AddScoped<PluginService>();
        services.AddScoped<IPluginService>(provider => provider.GetRequiredService<PluginService>());
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<ScheduleTaskRunner>();

        foreach (var assembly in pluginAssemblies.Prepend(typeof(NopStandInData).Assembly).Distinct())
        {
            NameCompatibilityManager.AddFromAssembly(assembly);
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition))
            {
                if (typeof(ISettings).IsAssignableFrom(type))
                    services.AddScoped(type, provider => LoadSettingsForCurrentStore(provider, type));

                foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumer, type);
            }
        }

        return services;
    }

    private static object LoadSettingsForCurrentStore(IServiceProvider provider, Type settingsType)
    {
        var storeId = provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0;
        var load = typeof(SettingService).GetMethod(nameof(SettingService.LoadSettingAsync)).MakeGenericMethod(settingsType);
        var task = (Task)load.Invoke(provider.GetRequiredService<SettingService>(), new object[] { storeId });
        task.GetAwaiter().GetResult();

        return task.GetType().GetProperty(nameof(Task<object>.Result)).GetValue(task);
    }
}
