namespace MelveVo.Plugin.Payments.KlarnaCheckout;

/// <summary>
/// Resolves a view path relative to the plug-in's folder
/// </summary>
public static class ResolveViewPathHelper
{
    public static Task<string> GetViewPathAsync(string relativePath) => Task.FromResult(PluginLog.Folder + "/" + relativePath);
}
