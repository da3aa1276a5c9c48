namespace MelveVo.Plugin.Payments.KlarnaCheckout;

/// <summary>
/// The plug-in's licence and trial check
/// </summary>
public class TestDataPlugin
{
    public Task<LicenseStatus> GetLicenseStatusAsync() => Task.FromResult(LicenseStatus.Unregistered);

    public Task<string> GetMessageAboutLicenceAsync() => Task.FromResult(string.Empty);

    public Task<string> GetStoreUrlAsync() => Task.FromResult(string.Empty);

    public string GetTrialPeriodEnd() => string.Empty;

    public bool HasErrors() => false;

    public IEnumerable<string> GetErrors() => Enumerable.Empty<string>();

    public Task RefreshRegisterAsync() => Task.CompletedTask;

    public Task<bool> RenewTrialPeriodAsync() => Task.FromResult(false);

    public string GetDebug() => string.Empty;
}
