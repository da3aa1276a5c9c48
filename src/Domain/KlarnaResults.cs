using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Domain;

/// <summary>
/// What the payment-info step needs to show the Klarna widget.
/// </summary>
public class KlarnaWidgetData
{
    public string ClientToken { get; set; }

    public List<KlarnaWidgetCategory> Categories { get; set; } = new();

    public string AuthorizeDataJson { get; set; }

    public string Fingerprint { get; set; }

    public bool AlreadyAuthorized { get; set; }
}

/// <summary>
/// A payment method category the widget offers.
/// </summary>
public class KlarnaWidgetCategory
{
    public string Identifier { get; set; }

    public string Name { get; set; }

    public string IconUrl { get; set; }
}

/// <summary>
/// The outcome of confirming a payment with Klarna.
/// </summary>
public class KlarnaConfirmResult
{
    public KlarnaConfirmState State { get; set; }

    public Order Order { get; set; }

    public string Message { get; set; }

    public static KlarnaConfirmResult Of(KlarnaConfirmState state, Order order, string message)
    {
        return new KlarnaConfirmResult { State = state, Order = order, Message = message };
    }
}

/// <summary>
/// The outcome of saving a widget authorization; Stale carries a new session when the cart changed.
/// </summary>
public class KlarnaAuthorizationResult
{
    public bool Success { get; set; }

    public bool Stale { get; set; }

    public string ClientToken { get; set; }

    public string Fingerprint { get; set; }

    public string Message { get; set; }
}
