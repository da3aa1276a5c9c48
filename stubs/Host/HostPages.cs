// The host example's pages: the steps of nopCommerce's checkout, order details and admin that drive the plug-in's
// jobs, as plain JSON, and one HTML page for the payment-info step (Views/Checkout/PaymentInfo.cshtml). The routes
// HomePage, CheckoutCompleted and OrderDetails are the names the plug-in links to. Not nopCommerce's code.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Models.Common;
using MelveVo.Plugin.Payments.KlarnaCheckout.Services;
using Stubs.Klarna;

namespace Stubs.Host;

/// <summary>The buyer's side: the store's home page, cart, payment method, payment info, confirm and order pages.</summary>
public class CheckoutController(NopStandInData data, IWorkContext workContext, IStoreContext storeContext,
    IPaymentPluginManager paymentPluginManager, IPaymentService paymentService, IShoppingCartService shoppingCartService,
    IGenericAttributeService genericAttributeService) : Controller
{
    [HttpGet("", Name = "HomePage")]
    public async Task<IActionResult> Home([FromServices] KlarnaStandIn klarna)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var cart = await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, (await storeContext.GetCurrentStoreAsync()).Id);
        return Json(new
        {
            customer = new { customer.Id, customer.Email, customer.CustomerGuid },
            cart = cart.Select(item => new { item.ProductId, data.Find(data.Products, item.ProductId)?.Name, item.Quantity }),
            klarnaStandIn = klarna.BaseAddress
        });
    }

    /// <summary>Adds a product to the current customer's cart (as the catalog's "add to cart").</summary>
    [HttpPost("cart/add")]
    public async Task<IActionResult> AddToCart(int productId, int quantity = 1)
    {
        if (data.Find(data.Products, productId) == null || quantity <= 0)
            return NotFound();

        var customer = await workContext.GetCurrentCustomerAsync();
        data.Insert(data.ShoppingCartItems, new ShoppingCartItem
        {
            StoreId = (await storeContext.GetCurrentStoreAsync()).Id,
            CustomerId = customer.Id,
            ProductId = productId,
            Quantity = quantity
        });
        return RedirectToRoute("HomePage");
    }

    /// <summary>The payment-method step: each installed method, whether it is active or hidden for this cart, its fee and texts.</summary>
    [HttpGet("checkout/paymentmethod")]
    public async Task<IActionResult> PaymentMethods()
    {
        var (customer, store, cart) = await CheckoutAsync();
        var methods = new List<object>();
        foreach (var descriptor in data.Where(data.Plugins, plugin => plugin.Installed && typeof(IPaymentMethod).IsAssignableFrom(plugin.PluginType)))
        {
            var method = await paymentPluginManager.LoadPluginBySystemNameAsync(descriptor.SystemName, customer, store.Id);
            methods.Add(new
            {
                descriptor.SystemName,
                active = paymentPluginManager.IsPluginActive(method),
                hidden = await method.HidePaymentMethodAsync(cart),
                fee = await paymentService.GetAdditionalHandlingFeeAsync(cart, descriptor.SystemName),
                description = await method.GetPaymentMethodDescriptionAsync(),
                paymentMethodType = method.PaymentMethodType.ToString(),
                method.SkipPaymentInfo,
                configurationUrl = method.GetConfigurationPageUrl()
            });
        }

        return Json(methods);
    }

    /// <summary>The payment-info step: the selected method's view component inside the checkout form.</summary>
    [HttpGet("checkout/paymentinfo")]
    public async Task<IActionResult> PaymentInfo()
    {
        var method = await SelectedMethodAsync();
        return method == null ? NotFound() : View(method.GetPublicViewComponent());
    }

    /// <summary>
    /// Confirm: validates the payment form (unless the method skips it), places the order (process payment, order,
    /// OrderPlacedEvent) and post-processes the payment, following the redirect the method sets.
    /// </summary>
    [HttpPost("checkout/confirm")]
    public async Task<IActionResult> Confirm([FromServices] IOrderProcessingService orderProcessingService)
    {
        var method = await SelectedMethodAsync();
        if (method == null)
            return NotFound();

        var form = Request.HasFormContentType ? Request.Form : new FormCollection(null);
        // Here the payment form is validated and read at confirm. nopCommerce's checkout validates
        // it when the payment-info step is posted and keeps the payment request in the session for
        // the confirm step.
        if (!method.SkipPaymentInfo && await method.ValidatePaymentFormAsync(form) is { Count: > 0 } warnings)
            return BadRequest(new { errors = warnings });

        var (customer, store, _) = await CheckoutAsync();
        var request = await method.GetPaymentInfoAsync(form);
        request.CustomerId = customer.Id;
        request.StoreId = store.Id;
        request.PaymentMethodSystemName = method.PluginDescriptor.SystemName;
        var result = await orderProcessingService.PlaceOrderAsync(request);
        if (!result.Success)
            return BadRequest(new { errors = result.Errors });

        return await PostProcessAsync(result.PlacedOrder, "CheckoutCompleted");
    }

    [HttpGet("checkout/completed/{orderId:int}", Name = "CheckoutCompleted")]
    public async Task<IActionResult> Completed(int orderId) => await OwnOrderAsync(orderId) is { } order ? Json(OrderJson(data, order)) : NotFound();

    [HttpGet("orderdetails/{orderId:int}", Name = "OrderDetails")]
    public async Task<IActionResult> OrderDetails(int orderId)
    {
        if (await OwnOrderAsync(orderId) is not { } order)
            return NotFound();

        return Json(new { order = OrderJson(data, order), canRePostProcessPayment = await CanRePostProcessPaymentAsync(order) });
    }

    /// <summary>"Complete payment" on the order details page: post-processes the payment again.</summary>
    [HttpPost("orderdetails/{orderId:int}/repostpayment")]
    public async Task<IActionResult> RePostPayment(int orderId)
    {
        if (await OwnOrderAsync(orderId) is not { } order)
            return NotFound();

        if (!await CanRePostProcessPaymentAsync(order))
            return RedirectToRoute("OrderDetails", new { orderId });

        return await PostProcessAsync(order, "OrderDetails");
    }

    /// <summary>A redirecting method may post-process a pending, not cancelled order again when it allows it.</summary>
    private async Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        var method = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        // Unlike nopCommerce's PaymentService.CanRePostProcessPaymentAsync, this check ignores the
        // AllowRePostingPayments payment setting.
        return method?.PaymentMethodType == PaymentMethodType.Redirection && order.OrderStatus != OrderStatus.Cancelled
            && order.PaymentStatus == Nop.Core.Domain.Payments.PaymentStatus.Pending && await method.CanRePostProcessPaymentAsync(order);
    }

    private async Task<IActionResult> PostProcessAsync(Order order, string routeName)
    {
        await paymentService.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        return Response.Headers.Location.Count > 0 ? new EmptyResult() : RedirectToRoute(routeName, new { orderId = order.Id });
    }

    private async Task<Order> OwnOrderAsync(int orderId)
    {
        var order = data.Find(data.Orders, orderId);
        return order != null && !order.Deleted && order.CustomerId == (await workContext.GetCurrentCustomerAsync()).Id ? order : null;
    }

    private async Task<(Customer customer, Nop.Core.Domain.Stores.Store store, IList<ShoppingCartItem> cart)> CheckoutAsync()
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var store = await storeContext.GetCurrentStoreAsync();
        return (customer, store, await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id));
    }

    private async Task<IPaymentMethod> SelectedMethodAsync()
    {
        var (customer, store, _) = await CheckoutAsync();
        var systemName = await genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, store.Id);
        return await paymentPluginManager.LoadPluginBySystemNameAsync(systemName, customer, store.Id);
    }

    public static object OrderJson(NopStandInData data, Order order) => new
    {
        order.Id,
        order.OrderGuid,
        order.CustomOrderNumber,
        orderStatus = order.OrderStatus.ToString(),
        paymentStatus = order.PaymentStatus.ToString(),
        shippingStatus = order.ShippingStatus.ToString(),
        order.OrderTotal,
        order.RefundedAmount,
        order.PaymentMethodSystemName,
        order.AuthorizationTransactionId,
        order.AuthorizationTransactionCode,
        order.AuthorizationTransactionResult,
        order.CaptureTransactionId,
        order.CaptureTransactionResult,
        notes = data.Where(data.OrderNotes, note => note.OrderId == order.Id).Select(note => note.Note)
    };
}

/// <summary>The admin's side: order operations, schedule tasks, plug-in install/uninstall/update, settings, log and system warnings.</summary>
[Route("admin")]
public class AdminController(NopStandInData data) : Controller
{
    /// <summary>An order's payment and shipping operations, as the admin's order page offers them.</summary>
    [HttpPost("order/{orderId:int}/{operation}")]
    public async Task<IActionResult> OrderOperation(int orderId, string operation, decimal amount,
        [FromServices] IOrderProcessingService orderProcessingService)
    {
        // No admin permission is checked here. nopCommerce's admin controllers require admin
        // access and the order-management permission.
        var order = data.Find(data.Orders, orderId);
        if (order == null)
            return NotFound();

        IList<string> errors = new List<string>();
        try
        {
            switch (operation.ToLowerInvariant())
            {
                case "capture": errors = await orderProcessingService.CaptureAsync(order); break;
                case "refund": errors = await orderProcessingService.RefundAsync(order); break;
                case "partialrefund": errors = await orderProcessingService.PartiallyRefundAsync(order, amount); break;
                case "void": errors = await orderProcessingService.VoidAsync(order); break;
                case "ship": await orderProcessingService.ShipAsync(order); break;
                case "cancel": await orderProcessingService.CancelOrderAsync(order); break;
                default: return NotFound();
            }
        }
        catch (NopException exception)
        {
            errors.Add(exception.Message);
        }

        return Json(new { errors, order = CheckoutController.OrderJson(data, order) });
    }

    [HttpGet("order")]
    public IActionResult Orders() => Json(data.Where(data.Orders, _ => true).Select(order => CheckoutController.OrderJson(data, order)));

    /// <summary>An order, and the plug-in's callback URLs for it (what Klarna is told to call; k is the row's secret).</summary>
    [HttpGet("order/{orderId:int}")]
    public IActionResult Order(int orderId, [FromServices] IKlarnaPaymentManager klarnaPaymentManager)
    {
        if (data.Find(data.Orders, orderId) is not { } order)
            return NotFound();

        return Json(new
        {
            order = CheckoutController.OrderJson(data, order),
            hppStatusUrl = klarnaPaymentManager.GetHppStatusUrl(order.OrderGuid),
            notificationUrl = klarnaPaymentManager.GetNotificationUrl(order.OrderGuid)
        });
    }

    [HttpGet("scheduletask")]
    public IActionResult ScheduleTasks() => Json(data.Where(data.ScheduleTasks, _ => true).Select(task => new { task.Id, task.Type, task.Seconds, task.Enabled }));

    /// <summary>"Run now": the task is found by its stored type name and run.</summary>
    [HttpPost("scheduletask/{id:int}/run")]
    public async Task<IActionResult> RunTask(int id, [FromServices] ScheduleTaskRunner runner)
    {
        if (data.Find(data.ScheduleTasks, id) is not ScheduleTask task)
            return NotFound();

        try
        {
            await runner.ExecuteAsync(task);
            return Json(new { success = true });
        }
        catch (Exception exception)
        {
            return Json(new { success = false, error = exception.Message });
        }
    }

    /// <summary>Installs (migrations, InstallAsync, the stand-in's credentials), uninstalls or updates the plug-in.</summary>
    [HttpPost("plugin/{operation}")]
    public async Task<IActionResult> Plugin(string operation, [FromServices] PluginService pluginService, [FromServices] MigrationManager migrationManager)
    {
        var descriptor = StandInHost.Descriptor(HttpContext.RequestServices);
        switch (operation.ToLowerInvariant())
        {
            case "install" when !descriptor.Installed: await StandInHost.InstallPluginAsync(HttpContext.RequestServices); break;
            case "uninstall" when descriptor.Installed:
                await pluginService.UninstallPluginAsync(descriptor);
                migrationManager.ApplyDownMigrations(StandInHost.PluginAssembly);
                break;
            case "update" when descriptor.Installed:
                migrationManager.ApplyUpMigrations(StandInHost.PluginAssembly);
                await pluginService.GetPluginInstance(descriptor).UpdateAsync(Request.Query["currentVersion"], Request.Query["targetVersion"]);
                break;
            default: return BadRequest(new { descriptor.SystemName, descriptor.Installed });
        }

        return Json(new { descriptor.SystemName, descriptor.Installed });
    }

    /// <summary>Sets one setting by its name ("KlarnaCheckoutSettings.IntegrationType"), as the admin's all-settings page does.</summary>
    [HttpPost("setting")]
    public IActionResult Setting(string name, string value, int storeId, [FromServices] SettingService settingService)
    {
        settingService.SetSetting(name, value, storeId);
        return Json(settingService.GetSetting(name, storeId));
    }

    [HttpGet("log")]
    public IActionResult Log() => Json(data.Where(data.Logs, _ => true));

    /// <summary>The system warnings page: every consumer adds its warnings to the event.</summary>
    [HttpGet("systemwarnings")]
    public async Task<IActionResult> SystemWarnings([FromServices] IEventPublisher eventPublisher)
    {
        var warnings = new SystemWarningCreatedEvent();
        await eventPublisher.PublishAsync(warnings);
        return Json(warnings.SystemWarnings.Select(warning => new { level = warning.Level.ToString(), warning.Text, warning.DontEncode }));
    }
}
