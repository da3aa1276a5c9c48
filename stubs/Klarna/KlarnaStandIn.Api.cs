// Stand-in for Klarna's API servers, part two: the state they keep (payment sessions, authorizations, hosted payment
// page sessions, orders with their captures and refunds, idempotency keys) and the calls that read and change it.
// Routes are built at run time from the plug-in's KlarnaDefaults; bodies are the plug-in's Domain.Api classes.
using MelveVo.Plugin.Payments.KlarnaCheckout;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;

namespace Stubs.Klarna;

public sealed partial class KlarnaStandIn
{
    #region State

    private sealed class Session
    {
        public string Id;
        public string ClientToken;
        public KlarnaSessionRequest Request;
        public DateTime ExpiresAt;
    }

    private enum AuthorizationState { Valid, Used, Cancelled }

    private sealed class Authorization
    {
        public string Token;
        public long Amount;
        public string Currency;
        public string PaymentMethodType;
        public string KlarnaReference;
        public AuthorizationState State;
        public DateTime ExpiresAt;
    }

    private sealed class HppSession
    {
        public Session Session;
        public KlarnaHppRequest Request;
        public KlarnaHppSessionStatus Status;
        public DateTime ExpiresAt;
    }

    private sealed class Order : KlarnaOrder
    {
        [JsonProperty("merchant_reference1")]
        public string MerchantReference1 { get; set; }

        [JsonProperty("merchant_reference2")]
        public string MerchantReference2 { get; set; }

        [JsonProperty("refunds")]
        public List<Refund> Refunds { get; set; } = new();

        [JsonIgnore]
        public DateTime Expires { get; set; }
    }

    private sealed class Capture : KlarnaCapture
    {
        [JsonProperty("captured_amount")]
        public long CapturedAmount { get; set; }
    }

    private sealed class Refund
    {
        [JsonProperty("refund_id")]
        public string RefundId { get; set; }

        [JsonProperty("refunded_amount")]
        public long RefundedAmount { get; set; }
    }

    /// <summary>The payment method categories offered for every session: identifier, name, payment method type.</summary>
    private static readonly (string Id, string Name, string Type)[] Categories =
    [
        ("pay_later", "Pay later", KlarnaDefaults.MethodTypeInvoice),
        ("pay_over_time", "Financing", "FIXED_AMOUNT"),
        ("pay_now", "Pay now", KlarnaDefaults.MethodTypeDirectDebit)
    ];

    private readonly Dictionary<string, Session> _sessions = new();
    private readonly Dictionary<string, Authorization> _authorizations = new();
    private readonly Dictionary<string, HppSession> _hppSessions = new();
    private readonly Dictionary<string, Order> _orders = new();
    private readonly Dictionary<string, Answer> _answers = new();

    private static string NewId() => Guid.NewGuid().ToString();

    private static string NewReference() => Convert.ToHexString(Guid.NewGuid().ToByteArray(), 0, 6);

    private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

    #endregion

    #region Routes

    /// <summary>
    /// One resource's path: a path holding a {…} placeholder takes the id there, any other gets "/{id}" appended.
    /// </summary>
    private static string One(string path) => path.Contains('{') ? path : path.TrimEnd('/') + "/{id}";

    private void MapApi(IEndpointRouteBuilder routes)
    {
        var order = One(KlarnaDefaults.OrderPath);
        Api(routes, "POST", KlarnaDefaults.SessionsPath, CreateSession);
        Api(routes, "POST", One(KlarnaDefaults.SessionPath), UpdateSession);
        Api(routes, "POST", One(KlarnaDefaults.CreateOrderPath), CreateOrder);
        Api(routes, "DELETE", One(KlarnaDefaults.AuthorizationPath), CancelAuthorization);
        Api(routes, "POST", KlarnaDefaults.HppSessionsPath, CreateHppSession);
        Api(routes, "GET", One(KlarnaDefaults.HppSessionPath), GetHppSession);
        Api(routes, "DELETE", One(KlarnaDefaults.HppSessionPath), DisableHppSession);
        Api(routes, "GET", order, (context, _) => WithOrder(context, o => new Answer(200, o)));
        Api(routes, "POST", order + KlarnaDefaults.CapturesSuffix, CaptureOrder);
        Api(routes, "POST", order + KlarnaDefaults.RefundsSuffix, RefundOrder);
        Api(routes, "POST", order + KlarnaDefaults.CancelSuffix, CancelOrder);
        Api(routes, "POST", order + KlarnaDefaults.ReleaseRemainingAuthorizationSuffix, ReleaseRemainingAuthorization);
        Api(routes, "PATCH", order + KlarnaDefaults.MerchantReferencesSuffix, UpdateMerchantReferences);
    }

    #endregion

    #region Payments: sessions, authorizations, orders

    private static string Invalid(KlarnaSessionRequest request)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.PurchaseCountry) || string.IsNullOrWhiteSpace(request.PurchaseCurrency) || string.IsNullOrWhiteSpace(request.Locale))
            return "purchase_country, purchase_currency and locale are required.";
        if (request.OrderAmount <= 0 || request.OrderLines == null || request.OrderLines.Count == 0)
            return "A positive order_amount and order_lines are required.";
        var total = request.OrderLines.Sum(line => line.TotalAmount);
        return total == request.OrderAmount ? null : $"The order lines add up to {total}, not to order_amount {request.OrderAmount}.";
    }

    private Session FindSession(string id)
        => _sessions.TryGetValue(id ?? "", out var session) && session.ExpiresAt > DateTime.UtcNow ? session : null;

    private Answer CreateSession(HttpContext context, string body)
    {
        var request = KlarnaJson.Deserialize<KlarnaSessionRequest>(body);
        var invalid = Invalid(request);
        if (invalid != null)
            return Error(400, KlarnaStatus.ErrorBadValue, invalid);

        var session = new Session { Id = NewId(), ClientToken = NewId() + NewReference(), Request = request, ExpiresAt = DateTime.UtcNow.AddHours(KlarnaDefaults.SessionLifetimeHours) };
        _sessions[session.Id] = session;
        // The same three payment method categories come back for every session, whatever its
        // country, currency or amount. Klarna instead offers the categories that fit the purchase
        // and the merchant's agreement.
        return new Answer(200, new KlarnaSession
        {
            SessionId = session.Id,
            ClientToken = session.ClientToken,
            PaymentMethodCategories = Categories.Select(c => new KlarnaPaymentMethodCategory { Identifier = c.Id, Name = c.Name }).ToList()
        });
    }

    private Answer UpdateSession(HttpContext context, string body)
    {
        var session = FindSession(RouteId(context));
        if (session == null)
            return Error(404, NotFound, "The payment session is unknown or has expired.");
        var request = KlarnaJson.Deserialize<KlarnaSessionRequest>(body);
        var invalid = Invalid(request);
        if (invalid != null)
            return Error(400, KlarnaStatus.ErrorBadValue, invalid);
        session.Request = request;
        return new Answer(204);
    }

    /// <summary>Authorizes a session's amount as it stands now: what the buyer's approval in Klarna's script or page gives.</summary>
    private Authorization Authorize(Session session, (string Id, string Name, string Type) category)
    {
        var authorization = new Authorization
        {
            Token = NewId(),
            Amount = session.Request.OrderAmount,
            Currency = session.Request.PurchaseCurrency,
            PaymentMethodType = category.Type,
            KlarnaReference = NewReference(),
            ExpiresAt = DateTime.UtcNow + AuthorizationLifetime
        };
        _authorizations[authorization.Token] = authorization;
        return authorization;
    }

    /// <summary>
    /// The session's amount is approved here from its client token and a category identifier, with
    /// no buyer step. In Klarna, the authorization token comes from the buyer approving in Klarna's
    /// script in the browser.
    /// </summary>
    private Answer AuthorizeClientToken(string clientToken, string categoryId)
    {
        var session = _sessions.Values.FirstOrDefault(s => s.ClientToken == clientToken && s.ExpiresAt > DateTime.UtcNow);
        if (session == null)
            return Error(404, NotFound, "The client token is unknown or has expired.");
        var category = Categories.FirstOrDefault(c => c.Id == categoryId);
        if (category.Id == null)
            return Error(400, KlarnaStatus.ErrorBadValue, $"The session offers no payment method category '{categoryId}'.");

        var authorization = Authorize(session, category);
        return new Answer(200, new Dictionary<string, object> { ["approved"] = true, ["show_form"] = true, ["authorization_token"] = authorization.Token });
    }

    private Answer CreateOrder(HttpContext context, string body)
    {
        if (!_authorizations.TryGetValue(RouteId(context) ?? "", out var authorization) || authorization.ExpiresAt < DateTime.UtcNow)
            return Error(404, NotFound, "The authorization token is unknown or has expired.");
        if (authorization.State != AuthorizationState.Valid)
            return Error(409, NotAllowed, $"The authorization token has already been {(authorization.State == AuthorizationState.Used ? "used" : "cancelled")}.");

        var request = KlarnaJson.Deserialize<KlarnaCreateOrderRequest>(body);
        var invalid = Invalid(request) ?? (request.OrderAmount == authorization.Amount && KlarnaStatus.Is(request.PurchaseCurrency, authorization.Currency)
            ? null
            : $"The order amount {KlarnaMoney.Format(request.OrderAmount, request.PurchaseCurrency)} differs from the authorized {KlarnaMoney.Format(authorization.Amount, authorization.Currency)}.");
        if (invalid != null)
            return Error(400, KlarnaStatus.ErrorBadValue, invalid);

        authorization.State = AuthorizationState.Used;
        var expires = DateTime.UtcNow + OrderLifetime;
        var paymentMethod = new KlarnaPaymentMethod { Type = authorization.PaymentMethodType };
        // The fraud status is taken from NextFraudStatus, which a test sets and which is cleared
        // below so that it applies to one order only; otherwise it is accepted. Klarna decides an
        // order's fraud status itself.
        var order = new Order
        {
            OrderId = NewId(),
            Status = KlarnaStatus.Authorized,
            FraudStatus = NextFraudStatus ?? KlarnaStatus.FraudAccepted,
            OrderAmount = request.OrderAmount,
            OriginalOrderAmount = request.OrderAmount,
            RemainingAuthorizedAmount = request.OrderAmount,
            PurchaseCurrency = request.PurchaseCurrency,
            KlarnaReference = authorization.KlarnaReference,
            Expires = expires,
            ExpiresAt = Iso(expires),
            InitialPaymentMethod = paymentMethod,
            AuthorizedPaymentMethod = paymentMethod,
            Captures = [],
            MerchantReference1 = request.MerchantReference1,
            MerchantReference2 = request.MerchantReference2
        };
        NextFraudStatus = null;
        _orders[order.OrderId] = order;
        // This answer carries no redirect_url, which Klarna's create-order answer gives for
        // sending the buyer on after the order is placed.
        return new Answer(200, new KlarnaOrderCreated
        {
            OrderId = order.OrderId,
            FraudStatus = order.FraudStatus,
            OrderAmount = order.OrderAmount,
            AuthorizedPaymentMethod = paymentMethod
        });
    }

    private Answer CancelAuthorization(HttpContext context, string body)
    {
        if (!_authorizations.TryGetValue(RouteId(context) ?? "", out var authorization))
            return Error(404, NotFound, "The authorization token is unknown.");
        if (authorization.State == AuthorizationState.Used)
            return Error(409, NotAllowed, "The authorization token has already been turned into an order.");
        authorization.State = AuthorizationState.Cancelled;
        return new Answer(204);
    }

    #endregion

    #region Hosted payment page

    /// <summary>A live HPP session, with its timeout applied; null if unknown or disabled.</summary>
    private HppSession FindHpp(string id)
    {
        if (!_hppSessions.TryGetValue(id ?? "", out var hpp) || KlarnaStatus.Is(hpp.Status.Status, KlarnaStatus.HppDisabled))
            return null;
        if (hpp.ExpiresAt < DateTime.UtcNow && (KlarnaStatus.Is(hpp.Status.Status, KlarnaStatus.HppWaiting) || KlarnaStatus.Is(hpp.Status.Status, KlarnaStatus.HppInProgress)))
            hpp.Status.Status = KlarnaStatus.HppTimeout;
        return hpp;
    }

    private Answer CreateHppSession(HttpContext context, string body)
    {
        var request = KlarnaJson.Deserialize<KlarnaHppRequest>(body);
        var sessionId = Uri.TryCreate(request?.PaymentSessionUrl, UriKind.Absolute, out var url) ? Uri.UnescapeDataString(url.Segments[^1].TrimEnd('/')) : null;
        var session = FindSession(sessionId);
        if (session == null)
            return Error(400, KlarnaStatus.ErrorBadValue, "payment_session_url names no live payment session.");
        if (string.IsNullOrWhiteSpace(request.MerchantUrls?.Success))
            return Error(400, KlarnaStatus.ErrorBadValue, "merchant_urls.success is required.");

        var hpp = new HppSession
        {
            Session = session,
            Request = request,
            Status = new KlarnaHppSessionStatus { SessionId = NewId(), Status = KlarnaStatus.HppWaiting },
            ExpiresAt = session.ExpiresAt
        };
        _hppSessions[hpp.Status.SessionId] = hpp;
        return new Answer(201, new KlarnaHppSession
        {
            SessionId = hpp.Status.SessionId,
            RedirectUrl = new Uri(BaseAddress, HppPagePath + "/" + hpp.Status.SessionId).ToString(),
            ExpiresAt = Iso(hpp.ExpiresAt)
        });
    }

    private Answer GetHppSession(HttpContext context, string body)
    {
        var hpp = FindHpp(RouteId(context));
        return hpp == null ? Error(404, NotFound, "The HPP session is unknown or disabled.") : new Answer(200, hpp.Status);
    }

    private Answer DisableHppSession(HttpContext context, string body)
    {
        var hpp = FindHpp(RouteId(context));
        if (hpp == null)
            return Error(404, NotFound, "The HPP session is unknown or disabled.");
        hpp.Status.Status = KlarnaStatus.HppDisabled;
        return new Answer(204);
    }

    /// <summary>The buyer's choice on the HPP page; returns the merchant URL to send the buyer to ("" if the merchant gave
    /// none for that step), or null if the session is closed.</summary>
    private string FinishHpp(HppSession hpp, string action, string categoryId)
    {
        if (hpp == null || !KlarnaStatus.Is(hpp.Status.Status, KlarnaStatus.HppInProgress) && !KlarnaStatus.Is(hpp.Status.Status, KlarnaStatus.HppWaiting))
            return null;

        var urls = hpp.Request.MerchantUrls;
        var (status, target) = action switch
        {
            "pay" => (KlarnaStatus.HppCompleted, urls.Success),
            "back" => (KlarnaStatus.HppBack, urls.Back),
            "fail" => (KlarnaStatus.HppFailed, urls.Failure),
            _ => (KlarnaStatus.HppCancelled, urls.Cancel)
        };
        if (status == KlarnaStatus.HppCompleted)
        {
            var category = Categories.FirstOrDefault(c => c.Id == categoryId);
            var authorization = Authorize(hpp.Session, category.Id == null ? Categories[0] : category);
            hpp.Status.AuthorizationToken = authorization.Token;
            hpp.Status.KlarnaReference = authorization.KlarnaReference;
        }
        hpp.Status.Status = status;
        return target ?? "";
    }

    #endregion

    #region Order management

    private Answer WithOrder(HttpContext context, Func<Order, Answer> handle)
    {
        if (!_orders.TryGetValue(RouteId(context) ?? "", out var order))
            return Error(404, KlarnaStatus.ErrorNoSuchOrder, "The order does not exist.");

        // Once the authorization runs out, what was not captured is gone.
        if (order.Expires < DateTime.UtcNow && order.RemainingAuthorizedAmount > 0 &&
            (KlarnaStatus.Is(order.Status, KlarnaStatus.Authorized) || KlarnaStatus.Is(order.Status, KlarnaStatus.PartCaptured)))
        {
            order.RemainingAuthorizedAmount = 0;
            order.Status = order.CapturedAmount > 0 ? KlarnaStatus.Captured : KlarnaStatus.Expired;
        }
        return handle(order);
    }

    private Answer Created(HttpContext context, string header, string id)
        => new(201, null, new() { [header] = id, ["Location"] = new Uri(BaseAddress, context.Request.Path.Value + "/" + Uri.EscapeDataString(id)).ToString() });

    private Answer CaptureOrder(HttpContext context, string body) => WithOrder(context, order =>
    {
        var amount = KlarnaJson.Deserialize<KlarnaCaptureRequest>(body)?.CapturedAmount ?? 0;
        if (amount <= 0)
            return Error(400, KlarnaStatus.ErrorBadValue, "captured_amount must be positive.");
        var capturable = KlarnaStatus.Is(order.Status, KlarnaStatus.Authorized) || KlarnaStatus.Is(order.Status, KlarnaStatus.PartCaptured);
        if (!capturable || !KlarnaStatus.Is(order.FraudStatus, KlarnaStatus.FraudAccepted) || amount > order.RemainingAuthorizedAmount)
            return Error(403, KlarnaStatus.ErrorCaptureNotAllowed,
                $"Cannot capture {KlarnaMoney.Format(amount, order.PurchaseCurrency)}: the order is {order.Status}, fraud status {order.FraudStatus}, {KlarnaMoney.Format(order.RemainingAuthorizedAmount, order.PurchaseCurrency)} left to capture.");

        var capture = new Capture { CaptureId = NewId(), CapturedAmount = amount };
        order.Captures.Add(capture);
        order.CapturedAmount += amount;
        order.RemainingAuthorizedAmount -= amount;
        order.Status = order.RemainingAuthorizedAmount == 0 ? KlarnaStatus.Captured : KlarnaStatus.PartCaptured;
        return Created(context, "Capture-Id", capture.CaptureId);
    });

    private Answer RefundOrder(HttpContext context, string body) => WithOrder(context, order =>
    {
        var amount = KlarnaJson.Deserialize<KlarnaRefundRequest>(body)?.RefundedAmount ?? 0;
        if (amount <= 0)
            return Error(400, KlarnaStatus.ErrorBadValue, "refunded_amount must be positive.");
        if (amount > order.CapturedAmount - order.RefundedAmount)
            return Error(403, "INSUFFICIENT_CAPTURED_AMOUNT",
                $"Cannot refund {KlarnaMoney.Format(amount, order.PurchaseCurrency)}: {KlarnaMoney.Format(order.CapturedAmount - order.RefundedAmount, order.PurchaseCurrency)} captured and not refunded.");

        var refund = new Refund { RefundId = NewId(), RefundedAmount = amount };
        order.Refunds.Add(refund);
        order.RefundedAmount += amount;
        return Created(context, "Refund-Id", refund.RefundId);
    });

    private Answer CancelOrder(HttpContext context, string body) => WithOrder(context, order =>
    {
        if (!KlarnaStatus.Is(order.Status, KlarnaStatus.Authorized) || order.CapturedAmount > 0)
            return Error(403, KlarnaStatus.ErrorCancelNotAllowed, $"Only an order with nothing captured can be cancelled; this one is {order.Status}.");
        order.Status = KlarnaStatus.Cancelled;
        order.RemainingAuthorizedAmount = 0;
        return new Answer(204);
    });

    private Answer ReleaseRemainingAuthorization(HttpContext context, string body) => WithOrder(context, order =>
    {
        if (!KlarnaStatus.Is(order.Status, KlarnaStatus.PartCaptured))
            return Error(403, NotAllowed, $"Only a part-captured order has an authorization to release; this one is {order.Status}.");
        order.Status = KlarnaStatus.Captured;
        order.RemainingAuthorizedAmount = 0;
        return new Answer(204);
    });

    private Answer UpdateMerchantReferences(HttpContext context, string body) => WithOrder(context, order =>
    {
        var references = KlarnaJson.Deserialize<KlarnaMerchantReferences>(body);
        order.MerchantReference1 = references?.MerchantReference1 ?? order.MerchantReference1;
        order.MerchantReference2 = references?.MerchantReference2 ?? order.MerchantReference2;
        return new Answer(204);
    });

    #endregion
}
