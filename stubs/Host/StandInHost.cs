// The host example: does nopCommerce's part in starting the plug-in, and no more. It registers the nopCommerce
// stand-in's services (stubs/Nop), runs the plug-in's NopStartup, maps the plug-in's RouteProvider routes, the admin
// area route and the host's own pages (HostPages.cs), starts the Klarna stand-in (stubs/Klarna) and points
// nopCommerce's HTTP client at it, starts the licence server stand-in (stubs/Licence) and points the plug-in's licence
// check at it, runs the plug-in's migration on a SQLite file, installs the plug-in and seeds one
// store, a customer with addresses and a cart, and an admin. Not nopCommerce's code.
using System.Reflection;
using System.Text.Json;
using MelveVo.Plugin.Payments.KlarnaCheckout;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;
using Stubs.Klarna;
using Stubs.Licence;

namespace Stubs.Host;

public static class StandInHost
{
    /// <summary>The plug-in under test: nopCommerce loads it from its folder, the host by reference.</summary>
    public static Assembly PluginAssembly => typeof(KlarnaCheckoutProcessor).Assembly;

    /// <summary>
    /// Builds and starts the host with the settings of appsettings.json, the environment and <paramref name="args"/>
    /// (section "Start the host example" of README.md), then installs the plug-in and seeds the shop.
    /// <paramref name="configure"/> may change the builder (settings, services) before the app is built. The
    /// stand-ins are services of the returned app: KlarnaStandIn, LicenceStandIn and NopStandInData; app.Urls holds the store's address.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string[] args, Action<WebApplicationBuilder> configure = null)
    {
        //the host's own assembly holds its pages and views, also when another program (a test) starts it
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(StandInHost).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });
        configure?.Invoke(builder);
        var configuration = builder.Configuration;

        var klarnaSettings = configuration.GetSection("KlarnaStandIn");
        var klarna = await KlarnaStandIn.StartAsync(klarnaSettings["ListenAddress"], klarnaSettings.GetValue<int>("Port"),
            klarnaSettings["Username"], klarnaSettings["Password"]);
        builder.Services.AddSingleton(_ => klarna);

        //the plug-in's licence check asks the licence server the setting names: the stand-in, unless the setting is given
        var licenceSettings = configuration.GetSection("LicenceStandIn");
        var licence = await LicenceStandIn.StartAsync(licenceSettings["ListenAddress"], licenceSettings.GetValue<int>("Port"));
        builder.Services.AddSingleton(_ => licence);
        configuration[KlarnaDefaults.LicenceServerSetting] ??= licence.BaseAddress.ToString();

        //the shop's own data lives in memory (NopStandInData), so the plug-in's table starts empty with it
        var databaseFile = Path.GetFullPath(configuration["Host:DatabaseFile"], builder.Environment.ContentRootPath);
        Directory.CreateDirectory(Path.GetDirectoryName(databaseFile));
        File.Delete(databaseFile);
        builder.Services.AddNopStandIns(new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString(), PluginAssembly);
        builder.Services.AddHttpClient(NopHttpDefaults.DefaultHttpClient).ConfigurePrimaryHttpMessageHandler(klarna.CreateClientHandler);

        var startups = Instances<INopStartup>().OrderBy(startup => startup.Order).ToList();
        foreach (var startup in startups)
            startup.ConfigureServices(builder.Services, configuration);
        builder.Services.AddControllersWithViews().AddApplicationPart(PluginAssembly);

        var app = builder.Build();
        EngineContext.Create(app.Services);
        foreach (var startup in startups)
            startup.Configure(app);
        foreach (var routeProvider in Instances<IRouteProvider>().OrderByDescending(provider => provider.Priority))
            routeProvider.RegisterRoutes(app);
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action}/{id?}");
        app.MapControllers();

        await app.StartAsync();
        var storeUrl = app.Urls.First().TrimEnd('/') + "/";
        await RunInScopeAsync(app.Services, storeUrl, async services =>
        {
            await SeedAsync(services, storeUrl);
            await InstallPluginAsync(services);
        });
        app.Logger.LogInformation("Store at {StoreUrl}, Klarna stand-in at {KlarnaUrl}", storeUrl, klarna.BaseAddress);

        return app;
    }

    /// <summary>
    /// Runs <paramref name="action"/> as if in a request to the store, as nopCommerce installs plug-ins: the plug-in
    /// resolves services through EngineContext, which takes them from the current request.
    /// </summary>
    public static async Task RunInScopeAsync(IServiceProvider rootServices, string storeUrl, Func<IServiceProvider, Task> action)
    {
        await using var scope = rootServices.CreateAsyncScope();
        var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        var store = new Uri(storeUrl);
        accessor.HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        accessor.HttpContext.Request.Scheme = store.Scheme;
        accessor.HttpContext.Request.Host = new HostString(store.Authority);
        try
        {
            await action(scope.ServiceProvider);
        }
        finally
        {
            accessor.HttpContext = null;
        }
    }

    /// <summary>
    /// Installs the plug-in as nopCommerce does (its migrations, then InstallAsync) and enters the Klarna stand-in's
    /// credentials on its settings, as the shop owner would on the plug-in's settings page.
    /// </summary>
    public static async Task InstallPluginAsync(IServiceProvider services)
    {
        services.GetRequiredService<MigrationManager>().ApplyUpMigrations(PluginAssembly);
        await services.GetRequiredService<PluginService>().InstallPluginAsync(Descriptor(services));

        var klarna = services.GetRequiredService<KlarnaStandIn>();
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<KlarnaCheckoutSettings>();
        settings.ApiUsername = klarna.Username;
        settings.ApiPassword = klarna.Password;
        await settingService.SaveSettingAsync(settings);
    }

    /// <summary>The plug-in's descriptor: its plugin.json (copied beside the assembly, as in nopCommerce's Plugins folder).</summary>
    public static PluginDescriptor Descriptor(IServiceProvider services)
    {
        var data = services.GetRequiredService<NopStandInData>();
        var pluginJson = JsonDocument.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(PluginAssembly.Location), "plugin.json"))).RootElement;
        var systemName = pluginJson.GetProperty("SystemName").GetString();
        lock (data.Plugins)
        {
            var descriptor = data.Plugins.FirstOrDefault(plugin => plugin.SystemName == systemName);
            if (descriptor == null)
                data.Plugins.Add(descriptor = new PluginDescriptor
                {
                    SystemName = systemName,
                    PluginType = PluginAssembly.GetTypes().Single(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract)
                });

            return descriptor;
        }
    }

    /// <summary>
    /// One store, Sweden with its currency and language (a Klarna market), a customer with billing and shipping
    /// addresses there, a cart of two products with a shipping option and Klarna selected, and an admin.
    /// </summary>
    private static async Task SeedAsync(IServiceProvider services, string storeUrl)
    {
        var data = services.GetRequiredService<NopStandInData>();
        var store = data.Insert(data.Stores, new Store { Name = "Stand-in store", Url = storeUrl });
        data.Insert(data.Languages, new Language { LanguageCulture = "sv-SE" });
        var currency = data.Insert(data.Currencies, new Currency { CurrencyCode = "SEK" });
        await services.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currency.Id });
        var country = data.Insert(data.Countries, new Country { Name = "Sweden", TwoLetterIsoCode = "SE" });
        //nopCommerce's own texts that the plug-in's settings page shows
        await services.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Admin.Plugins.Saved"] = "The settings have been saved.",
            ["Admin.Common.Logging.TruncateLog.Success"] = "The log has been cleared."
        });

        Address NewAddress() => data.Insert(data.Addresses, new Address
        {
            FirstName = "Testperson-se",
            LastName = "Approved",
            Email = "customer@example.com",
            CountryId = country.Id,
            City = "Stockholm",
            Address1 = "Stårgatan 1",
            ZipPostalCode = "12345",
            PhoneNumber = "+46765260000"
        });
        //the first customer is the current one when the request names none
        var customer = data.Insert(data.Customers, new Customer
        {
            Email = "customer@example.com",
            BillingAddressId = NewAddress().Id,
            ShippingAddressId = NewAddress().Id
        });
        data.Insert(data.Customers, new Customer { Email = "admin@example.com" });

        foreach (var (name, price, quantity) in new[] { ("Linen shirt", 499m, 1), ("Coffee mug", 149m, 2) })
        {
            var product = data.Insert(data.Products, new Product { Name = name, Sku = name.ToUpperInvariant().Replace(' ', '-'), Price = price, IsShipEnabled = true });
            data.Insert(data.ShoppingCartItems, new ShoppingCartItem { StoreId = store.Id, CustomerId = customer.Id, ProductId = product.Id, Quantity = quantity });
        }

        var genericAttributeService = services.GetRequiredService<IGenericAttributeService>();
        await genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute,
            new ShippingOption { Name = "Postal delivery", Rate = 49m }, store.Id);
        await genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, Descriptor(services).SystemName, store.Id);
    }

    private static IEnumerable<T> Instances<T>() => PluginAssembly.GetTypes()
        .Where(type => typeof(T).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
        .Select(type => (T)Activator.CreateInstance(type));
}
