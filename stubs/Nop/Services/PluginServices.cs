// Stand-in for nopCommerce's plug-in, payment-plug-in, event and schedule-task services: plug-ins are the
// descriptors the host registers, events go to every IConsumer<T> in the container, schedule tasks are kept in
// memory and run by type name.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Logging;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.Services.Plugins
{
    public class PluginService(NopStandInData data, IServiceProvider serviceProvider) : IPluginService
    {
        public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin
        {
            return Task.FromResult(data.Where(data.Plugins, d => string.Equals(d.SystemName, systemName, StringComparison.OrdinalIgnoreCase)
                && typeof(TPlugin).IsAssignableFrom(d.PluginType)).FirstOrDefault());
        }

        /// <summary>An instance of the plug-in, built by the container, with its descriptor set.</summary>
        public IPlugin GetPluginInstance(PluginDescriptor descriptor)
        {
            var plugin = (IPlugin)ActivatorUtilities.GetServiceOrCreateInstance(serviceProvider, descriptor.PluginType);
            plugin.PluginDescriptor = descriptor;
            return plugin;
        }

        /// <summary>Runs the plug-in's InstallAsync and marks it installed.</summary>
        public async Task InstallPluginAsync(PluginDescriptor descriptor)
        {
            await GetPluginInstance(descriptor).InstallAsync();
            descriptor.Installed = true;
        }

        /// <summary>Runs the plug-in's UninstallAsync and marks it not installed.</summary>
        public async Task UninstallPluginAsync(PluginDescriptor descriptor)
        {
            await GetPluginInstance(descriptor).UninstallAsync();
            descriptor.Installed = false;
        }
    }
}

namespace Nop.Services.Payments
{
    public class PaymentPluginManager(NopStandInData data, PluginService pluginService, PaymentSettings paymentSettings) : IPaymentPluginManager
    {
        /// <summary>The installed payment plug-in with the system name, or null.</summary>
        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0)
        {
            var descriptor = data.Where(data.Plugins, d => d.Installed && typeof(IPaymentMethod).IsAssignableFrom(d.PluginType)
                && string.Equals(d.SystemName, systemName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            return Task.FromResult(descriptor == null ? null : (IPaymentMethod)pluginService.GetPluginInstance(descriptor));
        }

        public bool IsPluginActive(IPaymentMethod paymentMethod) =>
            paymentMethod?.PluginDescriptor is { Installed: true } descriptor
            && paymentSettings.ActivePaymentMethodSystemNames.Contains(descriptor.SystemName, StringComparer.OrdinalIgnoreCase);
    }
}

namespace Nop.Services.Events
{
    /// <summary>Hands an event to every IConsumer of its type; a consumer's failure is logged and the others still run.</summary>
    public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    await serviceProvider.GetRequiredService<ILogger>().ErrorAsync(exception.Message, exception);
                }
            }
        }
    }
}

namespace Nop.Services.ScheduleTasks
{
    public class ScheduleTaskService(NopStandInData data) : IScheduleTaskService
    {
        public Task<ScheduleTask> GetTaskByTypeAsync(string type) =>
            Task.FromResult(data.Where(data.ScheduleTasks, t => string.Equals(t.Type, type?.Trim(), StringComparison.OrdinalIgnoreCase)).FirstOrDefault());

        public Task InsertTaskAsync(ScheduleTask task)
        {
            data.Insert(data.ScheduleTasks, task);
            return Task.CompletedTask;
        }

        public Task DeleteTaskAsync(ScheduleTask task)
        {
            lock (data.ScheduleTasks)
                data.ScheduleTasks.Remove(task);

            return Task.CompletedTask;
        }
    }

    /// <summary>Runs a schedule task: builds its IScheduleTask type by name and calls ExecuteAsync.</summary>
    public class ScheduleTaskRunner(IServiceProvider serviceProvider, ILogger logger)
    {
        public async Task ExecuteAsync(ScheduleTask task)
        {
            var type = Type.GetType(task.Type)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(task.Type.Split(',')[0].Trim())).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException($"Schedule task type '{task.Type}' was not found");

            try
            {
                await ((IScheduleTask)ActivatorUtilities.GetServiceOrCreateInstance(serviceProvider, type)).ExecuteAsync();
            }
            catch (Exception exception)
            {
                await logger.ErrorAsync($"Error while running the '{task.Name}' schedule task. {exception.Message}", exception);
                if (task.StopOnError)
                    task.Enabled = false;
                throw;
            }
        }
    }
}
