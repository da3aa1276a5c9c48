namespace MelveVo.Plugin.Payments.KlarnaCheckout.Domain;

/// <summary>
/// The merchant's API credentials and the Klarna environment (region, live or playground) they belong to.
/// </summary>
public class KlarnaCredentials
{
    public KlarnaCredentials(string username, string password, bool isTest, KlarnaRegion region)
    {
        Username = username;
        Password = password;
        IsTest = isTest;
        Region = region;
    }

    public string Username { get; }

    public string Password { get; }

    public bool IsTest { get; }

    public KlarnaRegion Region { get; }

    /// <summary>
    /// The API's absolute base URL for the region and environment
    /// </summary>
    public string BaseUrl => "https://" + KlarnaDefaults.GetApiBaseUrl(Region, IsTest);

    /// <summary>
    /// The environment in words, for logs
    /// </summary>
    public string EnvironmentText => $"{(IsTest ? "playground" : "live")} ({Region})";
}
