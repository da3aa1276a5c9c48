namespace MelveVo.Plugin.Payments.KlarnaCheckout;

/// <summary>
/// Adds, updates and deletes the plug-in's locale resources
/// </summary>
public static class InstallLocaleResources
{
    public static Task InstallAsync() => Task.CompletedTask;

    public static Task UpdateAsync() => Task.CompletedTask;

    public static Task UnInstallAsync(string prefix) => Task.CompletedTask;
}
