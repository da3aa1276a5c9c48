using System.Xml.Linq;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.KlarnaCheckout;

/// <summary>
/// Adds, updates and deletes the plug-in's locale resources, read from the English resource file
/// embedded in the assembly (Localization/Resources.xml)
/// </summary>
public static class InstallLocaleResources
{
    private const string ResourceFile = "MelveVo.Plugin.Payments.KlarnaCheckout.Localization.Resources.xml";

    public static Task InstallAsync() => UpdateAsync();

    /// <summary>
    /// Adds every resource of the file for every language, or updates it where it exists
    /// </summary>
    public static async Task UpdateAsync()
    {
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(ReadResources());
    }

    /// <summary>
    /// Deletes the resources whose names start with the prefix, and the file's resources outside it
    /// </summary>
    public static async Task UnInstallAsync(string prefix)
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        foreach (var name in ReadResources().Keys.Where(name => !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Prepend(prefix))
            await localizationService.DeleteLocaleResourcesAsync(name);
    }

    private static Dictionary<string, string> ReadResources()
    {
        using var stream = typeof(InstallLocaleResources).Assembly.GetManifestResourceStream(ResourceFile);

        return XDocument.Load(stream).Root.Elements("LocaleResource")
            .ToDictionary(resource => (string)resource.Attribute("Name"), resource => (string)resource.Element("Value"));
    }
}
