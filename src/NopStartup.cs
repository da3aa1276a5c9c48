/*
 * Registers the plugin's Klarna services in the dependency container: the API client, transaction
 * service, payment manager and TestDataPlugin are scoped per request, while one logger instance is
 * shared application-wide.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.KlarnaCheckout;

public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IKlarnaApiClient, KlarnaApiClient>();
        services.AddScoped<IKlarnaTransactionService, KlarnaTransactionService>();
        services.AddScoped<IKlarnaPaymentManager, KlarnaPaymentManager>();
        services.AddScoped<TestDataPlugin>();
        // This single ZENDATRALogger instance is built once at startup and handed to every
        // consumer.
        services.AddSingleton(new ZENDATRALogger(true));
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Startup classes are applied in ascending Order, so this runs after those with lower values.
    /// </summary>
    public int Order => 10;
}
