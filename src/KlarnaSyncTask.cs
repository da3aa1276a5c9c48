/*
 * Runs the plugin's background synchronization as a scheduled task: it checks that the plugin is
 * installed, then calls the payment manager's synchronization, logging any exception rather than
 * letting it escape.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Payments.KlarnaCheckout;

/// <summary>
/// Schedule task for the background synchronization
/// </summary>
public class KlarnaSyncTask : IScheduleTask
{
    private readonly IPluginService _pluginService;
    private readonly IKlarnaPaymentManager _klarnaPaymentManager;
    private readonly ILogger _logger;

    public KlarnaSyncTask(IPluginService pluginService, IKlarnaPaymentManager klarnaPaymentManager, ILogger logger)
    {
        _pluginService = pluginService;
        _klarnaPaymentManager = klarnaPaymentManager;
        _logger = logger;
    }

    public async Task ExecuteAsync()
    {
        //Only run when the plugin is installed
        try
        {
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
            // A null descriptor also fails this pattern, so an unknown or uninstalled plugin skips
            // the sync.
            if (descriptor is not { Installed: true })
                return;
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("Klarna sync failed", ex);
            return;
        }

        try
        {
            // Errors here are logged and swallowed, so ExecuteAsync completes without throwing.
            await _klarnaPaymentManager.SynchronizeAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("Klarna sync failed", ex);
        }
    }
}
