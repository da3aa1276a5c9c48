namespace MelveVo.Plugin.Payments.KlarnaCheckout;
public static class ResolveViewPathHelper
{
    public static Task<string> GetViewPathAsync(string relativePath) => Task.FromResult(PluginLog.Folder + "/" + relativePath);
}
