/*
 * Registers six controller routes, all handled by actions of the KlarnaCheckout controller, with
 * route names and URL templates taken from KlarnaDefaults. The authorize, redirect, return and
 * cancel routes are prefixed with the language route pattern so they also match localized URLs.
 * The HPP status and notification routes use their bare URLs with no language segment.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.KlarnaCheckout;

public class RouteProvider : BaseRouteProvider, IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        var langRoutesPattern = GetLanguageRoutePattern();
        // The slash separates the language segment from each prefixed URL; the bare status and
        // notification URLs skip both.
        langRoutesPattern += "/";

        endpointRouteBuilder.MapControllerRoute(KlarnaDefaults.AuthorizeRoute,
            $"{langRoutesPattern}{KlarnaDefaults.AuthorizeUrl}",
            new { controller = "KlarnaCheckout", action = "SaveAuthorization" });

        endpointRouteBuilder.MapControllerRoute(KlarnaDefaults.RedirectRoute,
            $"{langRoutesPattern}{KlarnaDefaults.RedirectUrl}",
            new { controller = "KlarnaCheckout", action = "RedirectHandler" });

        endpointRouteBuilder.MapControllerRoute(KlarnaDefaults.ReturnRoute,
            $"{langRoutesPattern}{KlarnaDefaults.ReturnUrl}",
            new { controller = "KlarnaCheckout", action = "ReturnHandler" });

        endpointRouteBuilder.MapControllerRoute(KlarnaDefaults.CancelRoute,
            $"{langRoutesPattern}{KlarnaDefaults.CancelUrl}",
            new { controller = "KlarnaCheckout", action = "CancelHandler" });

        endpointRouteBuilder.MapControllerRoute(KlarnaDefaults.HppStatusRoute,
            KlarnaDefaults.HppStatusUrl,
            new { controller = "KlarnaCheckout", action = "HppStatus" });

        endpointRouteBuilder.MapControllerRoute(KlarnaDefaults.NotificationRoute,
            KlarnaDefaults.NotificationUrl,
            new { controller = "KlarnaCheckout", action = "Notification" });
    }

    /// <summary>
    /// A constant -100; route providers are ordered by this value when their routes are registered.
    /// </summary>
    public int Priority => -100;
}
