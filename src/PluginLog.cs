namespace MelveVo.Plugin.Payments.KlarnaCheckout;

/// <summary>
/// The plug-in's identity: its system name, folder and the prefix of its log lines
/// </summary>
public static class PluginLog
{
    public const string SystemName = "MelveVo.Payments.KlarnaCheckout";

    public const string Folder = "~/Plugins/" + SystemName;

    public const string LogPrefix = "[" + SystemName + "]";
}

public static class Tools
{
    public const string PluginFriendlyName = "Klarna Checkout";
}

/// <summary>
/// Resource keys of the texts the quotes raise or write
/// </summary>
public static class PluginLoggingLocales
{
    public const string CartEmpty = "MelveVo.KlarnaCheckout.Quote.CartEmpty";
    public const string NoBillingAddress = "MelveVo.KlarnaCheckout.Quote.NoBillingAddress";
    public const string NoMarket = "MelveVo.KlarnaCheckout.Quote.NoMarket";
    public const string NoCurrency = "MelveVo.KlarnaCheckout.Quote.NoCurrency";
    public const string ZeroTotal = "MelveVo.KlarnaCheckout.Quote.ZeroTotal";
    public const string SummaryLine = "MelveVo.KlarnaCheckout.Quote.SummaryLine";

    /// <summary>
    /// A format string; {0} is the order number
    /// </summary>
    public const string PaymentNoteLabel = "MelveVo.KlarnaCheckout.Quote.PaymentNoteLabel";
}
