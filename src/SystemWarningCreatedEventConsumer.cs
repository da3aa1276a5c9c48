/*
 * Adds a warning to the admin system warnings list when SystemWarningCreatedEvent is raised and
 * the injected checker returns a message, prefixing the text with the plugin's system name.
 */
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.KlarnaCheckout;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _licenseChecker;

    public SystemWarningCreatedEventConsumer(TestDataPlugin licenseChecker)
    {
        _licenseChecker = licenseChecker;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var result = await _licenseChecker.GetMessageAboutLicenceAsync();
        // A null or empty result adds no warning.
        if (string.IsNullOrEmpty(result))
            return;

        eventMessage.SystemWarnings.Add(
            new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = $"{PluginLog.SystemName} {result}",
                DontEncode = true
            }
        );
    }
}
