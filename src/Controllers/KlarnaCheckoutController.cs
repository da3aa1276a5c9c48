/*
 * Drives the buyer-facing steps and the server callbacks of Klarna's hosted payment page flow for
 * nopCommerce orders. RedirectHandler checks that the order belongs to the current customer and is
 * still pending. It then tries to complete up to three earlier unfinished hosted-page
 * registrations, and otherwise asks IKlarnaPaymentManager to start a new session with return and
 * cancel URLs built from the order GUID. ReturnHandler and CancelHandler look up the stored
 * transaction row from the query values and turn the outcome into a redirect or the shared error
 * view. HppStatus and Notification read the raw body and pass it to the payment manager, and every
 * action consults IsActiveAsync first.
 */
using MelveVo.Plugin.Payments.KlarnaCheckout;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using MelveVo.Plugin.Payments.KlarnaCheckout.Models;
using MelveVo.Plugin.Payments.KlarnaCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WebUtility = System.Net.WebUtility;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Controllers;

/// <summary>
/// Klarna Checkout (HPP) MVC controller. Redirects the buyer to Klarna's hosted payment page and
/// handles the buyer's return or cancellation as well as Klarna's status and notification callbacks.
/// The status/notification endpoints are called by Klarna's servers, so antiforgery cannot apply.
/// </summary>
public class KlarnaCheckoutController : BasePaymentController
{
    /// <summary>
    /// Upper bound, in characters, on how much of a callback body ReadRequestBodyAsync keeps;
    /// anything past the first 65536 decoded characters is dropped.
    /// </summary>
    private const int MaximumBodyLength = 65536;

    private readonly IKlarnaPaymentManager _klarnaPaymentManager;
    private readonly IKlarnaTransactionService _transactionService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IOrderService _orderService;
    private readonly ILocalizationService _localizationService;
    private readonly IWorkContext _workContext;
    private readonly Nop.Services.Helpers.IWebHelper _webHelper;
    private readonly ILogger _logger;
    /// <summary>
    /// Read once from the settings in the constructor, so LogDebugAsync follows the value present
    /// when this controller instance was built.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    public KlarnaCheckoutController(
        IKlarnaPaymentManager klarnaPaymentManager,
        IKlarnaTransactionService transactionService,
        IPaymentPluginManager paymentPluginManager,
        IOrderService orderService,
        ILocalizationService localizationService,
        IWorkContext workContext,
        Nop.Services.Helpers.IWebHelper webHelper,
        ILogger logger,
        KlarnaCheckoutSettings klarnaCheckoutSettings,
        ZENDATRALogger zendatraLogger)
    {
        _klarnaPaymentManager = klarnaPaymentManager;
        _transactionService = transactionService;
        _paymentPluginManager = paymentPluginManager;
        _orderService = orderService;
        _localizationService = localizationService;
        _workContext = workContext;
        _webHelper = webHelper;
        _logger = logger;
        _showDebugInfo = klarnaCheckoutSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Writes to the ZENDATRALogger only when showDebugInfo was on and a logger was injected;
    /// otherwise the message is silently discarded.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (!_showDebugInfo || _zendatraLogger == null)
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }

    private async Task<string> GetResourceAsync(string resource)
    {
        return await _localizationService.GetResourceAsync(resource);
    }

    /// <summary>
    /// True only when the plugin registered under PluginLog.SystemName loads as a
    /// KlarnaCheckoutProcessor and is reported active; a plugin of another type under that name
    /// counts as inactive because the as cast yields null.
    /// </summary>
    private async Task<bool> IsActiveAsync()
    {
        var processor = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) as KlarnaCheckoutProcessor;
        return processor != null && _paymentPluginManager.IsPluginActive(processor);
    }

    /// <summary>
    /// Stores the client authorization token and fingerprint from the embedded checkout iframe.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveAuthorization(string authorizationToken, string fingerprint)
    {
        // An inactive plugin gets a JSON message without a success flag here, instead of the
        // exception the GET handlers throw.
        if (!await IsActiveAsync())
        {
            var inactiveMessage = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.PaymentMethodInactive");
            return Json(new { message = inactiveMessage });
        }

        // The manager does the work; this action only maps its result to one of three JSON shapes,
        // told apart by the success and stale flags.
        var result = await _klarnaPaymentManager.SaveAuthorizationAsync(authorizationToken, fingerprint);
        if (result.Success)
            return Json(new { success = true });

        // A stale result also returns the client token and fingerprint that the manager supplied,
        // along with its message.
        if (result.Stale)
            return Json(new { stale = true, clientToken = result.ClientToken, fingerprint = result.Fingerprint, message = result.Message });

        return Json(new { message = result.Message });
    }

    /// <summary>Called by nopCommerce right after checkout completes for a Klarna order in the HPP flow. Redirects the buyer to Klarna's hosted payment page.</summary>
    public async Task<IActionResult> RedirectHandler(int orderId)
    {
        // Thrown before any try block, so it is not turned into the error view and reaches the
        // framework's own error handling.
        if (!await IsActiveAsync())
            throw new NopException("Plugin not active");

        var customer = await _workContext.GetCurrentCustomerAsync();
        var order = await _orderService.GetOrderByIdAsync(orderId);
        // The order must exist, not be deleted, belong to the signed-in customer and use this
        // payment method (compared case-insensitively); every one of these failures shows the same
        // not-found page linking to the home page.
        if (order == null || order.Deleted || order.CustomerId != customer.Id || !string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
        {
            var missingOrderMessage = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.OrderNotFound");
            var missingOrderBackUrl = Url.RouteUrl("HomePage");
            var missingOrderBackText = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Button.BackToShop");
            return await AddErrorsAndReturnViewAsync(missingOrderMessage, missingOrderBackUrl, missingOrderBackText);
        }

        await LogDebugAsync($"RedirectHandler called. OrderId = {order.Id}, PaymentStatus = {order.PaymentStatus}, AuthorizationTransactionId = {order.AuthorizationTransactionId}");

        var backUrl = GetOrderDetailsUrl(order.Id);
        var backText = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Button.BackToOrderDetails");

        // An order counts as handled once payment is no longer Pending, the order is cancelled, or
        // an authorization transaction id is recorded; for example, a Pending order that already
        // has AuthorizationTransactionId set stops here and no new Klarna session is opened.
        var alreadyHandled = order.PaymentStatus != PaymentStatus.Pending || order.OrderStatus == OrderStatus.Cancelled || !string.IsNullOrEmpty(order.AuthorizationTransactionId);
        if (alreadyHandled)
        {
            var message = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Message.PaymentAlreadyCompleted");
            return await AddErrorsAndReturnViewAsync(message, backUrl, backText);
        }

        // Complete an existing HPP registration before creating another.
        try
        {
            // Candidates are hosted-page rows still in Created or TokenReceived with no Klarna
            // order id yet, capped at three in the order GetByOrderGuidAsync returns them; each is
            // confirmed without a token before a new session is considered.
            var rows = (await _transactionService.GetByOrderGuidAsync(order.OrderGuid))
                .Where(t => t.Mode == KlarnaIntegrationType.HostedPaymentPage && (t.Status == KlarnaTransactionStatus.Created || t.Status == KlarnaTransactionStatus.TokenReceived) && string.IsNullOrWhiteSpace(t.KlarnaOrderId))
                .Take(3)
                .ToList();
            foreach (var row in rows)
            {
                // Authorized or Paid sends the buyer to the completed page; Pending with an
                // authorization id on the returned order shows the already-completed message; any
                // other state moves on to the next row.
                var confirm = await _klarnaPaymentManager.CompleteHppAsync(row, null, false);
                if (confirm.State is KlarnaConfirmState.Authorized or KlarnaConfirmState.Paid)
                    return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
                if (confirm.State == KlarnaConfirmState.Pending && !string.IsNullOrEmpty(confirm.Order?.AuthorizationTransactionId))
                {
                    var message = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Message.PaymentAlreadyCompleted");
                    return await AddErrorsAndReturnViewAsync(message, backUrl, backText);
                }
            }

            order = await _orderService.GetOrderByIdAsync(order.Id); // pick up anything an earlier iteration recorded
            // StartHppAsync receives absolute return and cancel URLs built from the order GUID and
            // returns the Klarna URL the buyer is redirected to.
            var redirectUrl = await _klarnaPaymentManager.StartHppAsync(order, GetReturnUrl(order.OrderGuid), GetCancelUrl(order.OrderGuid));
            await LogDebugAsync($"RedirectHandler redirecting OrderId = {order.Id} to HPP URL.");
            return Redirect(redirectUrl);
        }
        catch (KlarnaException exc)
        {
            // The failure is logged and also written as an order note; an unauthorized error shows
            // the credentials message, anything else the service-error text with Klarna's message
            // HTML-encoded into its placeholder.
            await _logger.ErrorAsync($"Klarna Checkout redirect failed for order {order.Id}: {exc.Message}", exc);
            await _klarnaPaymentManager.SaveOrderNoteAsync(order, "Klarna checkout could not be started: " + exc.Message, false);

            var starterMessage = exc.IsUnauthorized
                ? await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Message.StarterCredentials")
                : string.Format((await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Message.ServiceError")), WebUtility.HtmlEncode(exc.MessageText));
            return await AddErrorsAndReturnViewAsync(starterMessage, backUrl, backText);
        }
        catch (NopException exc)
        {
            // NopException messages are shown to the buyer as they are and go only to the debug
            // log, not the error log.
            await LogDebugAsync($"HPP warning for order {order.Id}: {exc.Message}");
            return await AddErrorsAndReturnViewAsync(exc.Message, backUrl, backText);
        }
        catch (Exception exc)
        {
            // Any other exception is logged in full, but the buyer sees only the generic
            // unexpected-error text.
            await _logger.ErrorAsync($"Klarna Checkout redirect failed for order {order.Id}: {exc.Message}", exc);
            var message = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Message.UnexpectedError");
            return await AddErrorsAndReturnViewAsync(message, backUrl, backText);
        }
    }

    /// <summary>The buyer returns here from Klarna's hosted payment page.</summary>
    public async Task<IActionResult> ReturnHandler(Guid orderGuid, string sid, string at, string k)
    {
        if (!await IsActiveAsync())
            throw new NopException("Plugin not active");

        // The row is looked up from the order GUID together with sid and k; when nothing matches,
        // the buyer gets the trace-not-found page pointing to the home page.
        var row = await _klarnaPaymentManager.FindHppRowAsync(orderGuid, sid, k);
        if (row == null)
        {
            await LogDebugAsync($"ReturnHandler could not resolve payment transaction for order guid {orderGuid}; some nopCommerce plugins can strip URL parameters, so this is a snag.");
            var missingTraceMessage = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Message.PaymentTraceNotFound");
            var missingTraceBackUrl = Url.RouteUrl("HomePage");
            var missingTraceBackText = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Button.BackToShop");
            return await AddErrorsAndReturnViewAsync(missingTraceMessage, missingTraceBackUrl, missingTraceBackText);
        }

        var currentCustomer = await _workContext.GetCurrentCustomerAsync();
        // A missing customer also counts as different, so such a session never gets an
        // order-details link or the checkout-completed redirect.
        var differentCustomer = currentCustomer == null || currentCustomer.Id != row.CustomerId;

        KlarnaConfirmResult result;
        try
        {
            // Completion runs whichever customer is signed in; only the response shown afterwards
            // depends on differentCustomer.
            result = await _klarnaPaymentManager.CompleteHppAsync(row, at, false);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"Klarna Checkout return processing failed for order {orderGuid}: {exc.Message}", exc);
            // Any exception is turned into a Pending result carrying the exception message, so the
            // buyer sees the pending page instead of an error.
            result = KlarnaConfirmResult.Of(KlarnaConfirmState.Pending, null, exc.Message);
        }

        // The order in the result is preferred; when it has none, as after an exception, the order
        // is reloaded by GUID and may still be null.
        var order = result.Order ?? await _orderService.GetOrderByGuidAsync(orderGuid);
        await LogDebugAsync($"ReturnHandler: orderGuid = {orderGuid}, transactionId = {row.Id}, state = {result.State}, message = {result.Message}, orderId = {order?.Id}, differentCustomer = {differentCustomer}");

        // No link back is offered to a different customer or when no order was found.
        var backUrl = differentCustomer || order == null ? null : GetOrderDetailsUrl(order.Id);
        var backText = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Button.BackToOrderDetails");
        switch (result.State)
        {
            case KlarnaConfirmState.Paid:
            case KlarnaConfirmState.Authorized:
                // A confirmed payment with no local order shows its own message and no link.
                if (order == null)
                {
                    var confirmedNoOrderMessage = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Message.PaymentConfirmedNoOrder");
                    return await AddErrorsAndReturnViewAsync(confirmedNoOrderMessage, null, null);
                }

                if (differentCustomer)
                {
                    var busyOtherCustomerMessage = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Message.ReturnBusyOtherCustomer");
                    // For another customer the message is formatted with the custom order number
                    // instead of redirecting to the completed page.
                    return await AddErrorsAndReturnViewAsync(string.Format(busyOtherCustomerMessage, order.CustomOrderNumber), null, null);
                }

                return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });

            case KlarnaConfirmState.Pending:
            case KlarnaConfirmState.Busy:
                var pendingMessage = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Message.PaymentPending");
                return await AddErrorsAndReturnViewAsync(pendingMessage, backUrl, backText);

            // Any state not listed above is shown to the buyer as cancelled.
            default:
                var failedMessage = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Message.PaymentCancelled");
                return await AddErrorsAndReturnViewAsync(failedMessage, backUrl, backText);
        }
    }

    /// <summary>
    /// The buyer aborted on Klarna's page, or payment failed/expired/was denied. An order note
    /// (for the administrator) and the debug log record the reason.
    /// </summary>
    public async Task<IActionResult> CancelHandler(Guid orderGuid, string r, string k)
    {
        if (!await IsActiveAsync())
            throw new NopException("Plugin not active");

        // Unlike the return path, the row is matched on the order GUID and k alone.
        var row = await _klarnaPaymentManager.FindHppRowAsync(orderGuid, null, k);
        if (row == null)
        {
            var missingTraceMessage = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Message.PaymentTraceNotFound");
            var missingTraceBackUrl = Url.RouteUrl("HomePage");
            var missingTraceBackText = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Button.BackToShop");
            return await AddErrorsAndReturnViewAsync(missingTraceMessage, missingTraceBackUrl, missingTraceBackText);
        }

        // The reason is trimmed and lower-cased; a missing r, or one that does not then equal one
        // of the four CancelReason constants, becomes CancelReasonAborted.
        var reason = (r ?? "").Trim().ToLowerInvariant();
        if (reason != KlarnaDefaults.CancelReasonAborted && reason != KlarnaDefaults.CancelReasonFailed && reason != KlarnaDefaults.CancelReasonExpired && reason != KlarnaDefaults.CancelReasonDenied)
            reason = KlarnaDefaults.CancelReasonAborted;

        var orderByGuid = await _orderService.GetOrderByGuidAsync(orderGuid);
        // The note is written only when the order exists and quotes the row's HppSessionId; this
        // handler changes no order or payment status itself.
        if (orderByGuid != null)
            await _klarnaPaymentManager.SaveOrderNoteAsync(orderByGuid, $"Klarna Checkout payment was not completed (reason: {reason}, Klarna order {row.HppSessionId}); the buyer may retry from the order details page.", false);
        await LogDebugAsync($"CancelHandler: orderGuid = {orderGuid}, reason = {reason}, transactionId = {row.Id}");

        var currentCustomer = await _workContext.GetCurrentCustomerAsync();
        var differentCustomer = currentCustomer == null || currentCustomer.Id != row.CustomerId;
        // Only the aborted reason gets the aborted text; failed, expired and denied share the
        // failed text.
        var message = await GetResourceAsync(reason == KlarnaDefaults.CancelReasonAborted ? "MelveVo.Payments.KlarnaCheckout.Message.PaymentCancelledAborted" : "MelveVo.Payments.KlarnaCheckout.Message.PaymentCancelledFailed");
        var backUrl = differentCustomer || orderByGuid == null ? null : GetOrderDetailsUrl(orderByGuid.Id);
        var backText = await GetResourceAsync("MelveVo.Payments.KlarnaCheckout.Button.BackToOrderDetails");
        return await AddErrorsAndReturnViewAsync(message, backUrl, backText);
    }

    /// <summary>Renders the plugin's error page with the warnings and an optional way back.</summary>
    private async Task<IActionResult> AddErrorsAndReturnViewAsync(string warning, string returnUrl = null, string returnText = null)
    {
        // Wraps the single warning in a list so both overloads render through the same code.
        return await AddErrorsAndReturnViewAsync(new List<string> { warning }, returnUrl, returnText);
    }

    private async Task<IActionResult> AddErrorsAndReturnViewAsync(IList<string> warnings, string returnUrl = null, string returnText = null)
    {
        var model = new ErrorMessageModel
        {
            ReturnUrl = returnUrl,
            ReturnText = returnText
        };

        // A null list and blank entries are skipped, so the view can receive no warnings at all.
        foreach (var warning in warnings ?? new List<string>())
            if (!string.IsNullOrWhiteSpace(warning))
                model.Warnings.Add(warning);

        // The view's path is resolved by ResolveViewPathHelper from the plugin-relative name on
        // each call.
        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Views/ErrorMessage.cshtml");
        return View(viewPath, model);
    }

    private string GetOrderDetailsUrl(int orderId)
    {
        return Url.RouteUrl("OrderDetails", new { orderId });
    }

    private string GetReturnUrl(Guid orderGuid)
    {
        // Passing the protocol makes RouteUrl produce an absolute URL, needed because the buyer
        // comes back from an outside site; the cancel URL is built the same way.
        return Url.RouteUrl(KlarnaDefaults.ReturnRoute, new { orderGuid }, _webHelper.GetCurrentRequestProtocol());
    }

    private string GetCancelUrl(Guid orderGuid)
    {
        return Url.RouteUrl(KlarnaDefaults.CancelRoute, new { orderGuid }, _webHelper.GetCurrentRequestProtocol());
    }

    /// <summary>HPP status endpoint called by Klarna's servers; always answers 200.</summary>
    [HttpPost]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> HppStatus(Guid orderGuid, string k)
    {
        try
        {
            // The body is read before the active check, so it is consumed either way; unlike
            // Notification, any failure here is only logged and the answer is still 200.
            var body = await ReadRequestBodyAsync();
            if (await IsActiveAsync())
                await _klarnaPaymentManager.ProcessHppStatusAsync(orderGuid, k, body);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"Klarna Checkout hpp status processing failed for order {orderGuid}: {exc.Message}", exc);
        }
        return Ok();
    }

    /// <summary>HPP notification endpoint; processing errors answer 500 so Klarna retries.</summary>
    [HttpPost]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> Notification(Guid orderGuid, string k)
    {
        // ok starts true, so an inactive plugin answers 200 without processing; only a false
        // return from ProcessNotificationAsync or an exception yields 500.
        var ok = true;
        try
        {
            var body = await ReadRequestBodyAsync();
            if (await IsActiveAsync())
                ok = await _klarnaPaymentManager.ProcessNotificationAsync(orderGuid, k, body);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"Klarna Checkout notification processing failed for order {orderGuid}: {exc.Message}", exc);
            ok = false;
        }
        return ok ? Ok() : StatusCode(500);
    }

    /// <summary>Reads up to 64 KB of the raw request body; returns an empty string on failure.</summary>
    private async Task<string> ReadRequestBodyAsync()
    {
        try
        {
            // Decodes as UTF-8 and fills at most one buffer, since ReadBlockAsync keeps reading
            // until the buffer is full or the stream ends; for example, a 100-character body
            // returns 100 characters, while a longer one returns only its first 65536.
            using var reader = new StreamReader(Request.Body, Encoding.UTF8);
            var buffer = new char[MaximumBodyLength];
            var read = await reader.ReadBlockAsync(buffer, 0, buffer.Length);
            return new string(buffer, 0, read);
        }
        catch
        {
            // Any read error yields an empty string, which the callers pass on to the manager like
            // any other body.
            return "";
        }
    }
}
