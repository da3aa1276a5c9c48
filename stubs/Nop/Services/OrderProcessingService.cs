// Stand-in for nopCommerce's order processing (Nop.Services.Orders): places orders through the payment method and
// runs capture, refund, partial refund, void, shipping and cancelling through it, applying each result to the
// order and publishing the order events as nopCommerce does.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Payments;

namespace Nop.Services.Orders;

public class PlaceOrderResult
{
    public IList<string> Errors { get; } = new List<string>();
    public bool Success => !Errors.Any();
    public Order PlacedOrder { get; set; }
}

public class OrderProcessingService(NopStandInData data, IEventPublisher eventPublisher, IGenericAttributeService genericAttributeService,
        ILogger logger, IOrderService orderService, OrderTotalCalculationService orderTotalCalculationService,
        IPaymentPluginManager paymentPluginManager, IPaymentService paymentService, IShoppingCartService shoppingCartService,
        IWorkContext workContext) : IOrderProcessingService
{
    /// <summary>
    /// Processes the payment of the customer's cart, then saves the order, empties the cart and publishes
    /// OrderPlacedEvent. The caller then runs IPaymentService.PostProcessPaymentAsync for the placed order.
    /// </summary>
    public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
    {
        // Unlike nopCommerce, placing an order here applies no gift cards, reward points or
        // discounts, changes no stock, and checks neither product availability nor minimum order
        // amounts.
        var result = new PlaceOrderResult();
        var customer = data.Find(data.Customers, processPaymentRequest.CustomerId);
        var cart = customer == null ? new List<ShoppingCartItem>()
            : await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
        if (!cart.Any())
            result.Errors.Add("Cart is empty");
        if (customer?.BillingAddressId == null)
            result.Errors.Add("Billing address is not provided");
        var requiresShipping = await shoppingCartService.ShoppingCartRequiresShippingAsync(cart);
        if (requiresShipping && customer?.ShippingAddressId == null)
            result.Errors.Add("Shipping address is not provided");
        var (orderTotal, _, _, _, _, _) = await orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        if (orderTotal == null)
            result.Errors.Add("Order total couldn't be calculated");
        if (!result.Success)
            return result;

        if (processPaymentRequest.OrderGuid == Guid.Empty)
            processPaymentRequest.OrderGuid = Guid.NewGuid();
        processPaymentRequest.OrderTotal = orderTotal.Value;
        processPaymentRequest.PaymentMethodSystemName ??= await genericAttributeService.GetAttributeAsync<string>(customer,
            NopCustomerDefaults.SelectedPaymentMethodAttribute, processPaymentRequest.StoreId);

        var paymentResult = await paymentService.ProcessPaymentAsync(processPaymentRequest);
        foreach (var error in paymentResult.Errors)
            result.Errors.Add(error);
        if (!result.Success)
            return result;

        var order = await CreateOrderAsync(processPaymentRequest, customer, cart, requiresShipping, paymentResult);
        foreach (var item in cart)
            lock (data.ShoppingCartItems)
                data.ShoppingCartItems.Remove(item);

        await AddOrderNoteAsync(order, "Order placed");
        await eventPublisher.PublishAsync(new OrderPlacedEvent(order));
        if (order.PaymentStatus == PaymentStatus.Paid)
            order.PaidDateUtc = DateTime.UtcNow;
        await CheckOrderStatusAsync(order);

        result.PlacedOrder = order;
        return result;
    }

    public async Task<IList<string>> CaptureAsync(Order order)
    {
        var paymentMethod = await LoadPaymentMethodAsync(order);
        if (order.OrderStatus == OrderStatus.Cancelled || order.PaymentStatus != PaymentStatus.Authorized || paymentMethod?.SupportCapture != true)
            throw new NopException("Cannot do capture for order.");

        var result = await RunAsync(() => paymentMethod.CaptureAsync(new CapturePaymentRequest { Order = order }), new CapturePaymentResult());
        if (result.Success)
        {
            order.CaptureTransactionId = result.CaptureTransactionId;
            order.CaptureTransactionResult = result.CaptureTransactionResult;
            await ApplyPaymentStatusAsync(order, result.NewPaymentStatus, "Order has been captured");
        }

        return await ReportAsync(order, "capture", result.Errors);
    }

    public async Task<IList<string>> RefundAsync(Order order)
    {
        var paymentMethod = await LoadPaymentMethodAsync(order);
        if (order.OrderTotal == decimal.Zero || order.RefundedAmount > decimal.Zero || order.PaymentStatus != PaymentStatus.Paid
            || paymentMethod?.SupportRefund != true)
            throw new NopException("Cannot do refund for order.");

        return await RefundAsync(order, paymentMethod, order.OrderTotal, false);
    }

    public async Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund)
    {
        var paymentMethod = await LoadPaymentMethodAsync(order);
        if (amountToRefund <= decimal.Zero || amountToRefund > order.OrderTotal - order.RefundedAmount
            || order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.PartiallyRefunded) || paymentMethod?.SupportPartiallyRefund != true)
            throw new NopException("Cannot do partial refund for order.");

        return await RefundAsync(order, paymentMethod, amountToRefund, true);
    }

    public async Task<IList<string>> VoidAsync(Order order)
    {
        var paymentMethod = await LoadPaymentMethodAsync(order);
        if (order.OrderTotal == decimal.Zero || order.PaymentStatus != PaymentStatus.Authorized || paymentMethod?.SupportVoid != true)
            throw new NopException("Cannot do void for order.");

        var result = await RunAsync(() => paymentMethod.VoidAsync(new VoidPaymentRequest { Order = order }), new VoidPaymentResult());
        if (result.Success)
            await ApplyPaymentStatusAsync(order, result.NewPaymentStatus, "Order has been voided");

        return await ReportAsync(order, "void", result.Errors);
    }

    public bool CanVoidOffline(Order order) => order.OrderTotal != decimal.Zero && order.PaymentStatus == PaymentStatus.Authorized;

    public async Task VoidOfflineAsync(Order order)
    {
        if (!CanVoidOffline(order))
            throw new NopException("You can't void this order");

        await ApplyPaymentStatusAsync(order, PaymentStatus.Voided, "Order has been marked as voided");
    }

    public bool CanMarkOrderAsPaid(Order order) => order.OrderStatus != OrderStatus.Cancelled
        && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.Voided);

    public Task<bool> CanMarkOrderAsPaidAsync(Order order) => Task.FromResult(CanMarkOrderAsPaid(order));

    public async Task MarkOrderAsPaidAsync(Order order)
    {
        if (!CanMarkOrderAsPaid(order))
            throw new NopException("You can't mark this order as paid");

        await ApplyPaymentStatusAsync(order, PaymentStatus.Paid, "Order has been marked as paid");
    }

    public bool CanMarkOrderAsAuthorized(Order order) => order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Pending;

    public async Task MarkAsAuthorizedAsync(Order order)
    {
        if (!CanMarkOrderAsAuthorized(order))
            throw new NopException("You can't mark this order as authorized");

        await ApplyPaymentStatusAsync(order, PaymentStatus.Authorized, "Order has been marked as authorized");
    }

    /// <summary>Ships all of the order in one shipment and publishes ShipmentSentEvent.</summary>
    public async Task<Shipment> ShipAsync(Order order)
    {
        if (order.ShippingStatus != ShippingStatus.NotYetShipped)
            throw new NopException("This order has nothing to ship");

        var shipment = data.Insert(data.Shipments,
            new Shipment { OrderId = order.Id, CreatedOnUtc = DateTime.UtcNow, ShippedDateUtc = DateTime.UtcNow });
        order.ShippingStatus = ShippingStatus.Shipped;
        await orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order, $"Shipment #{shipment.Id} has been sent");
        await eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
        await CheckOrderStatusAsync(order);

        return shipment;
    }

    public async Task CancelOrderAsync(Order order)
    {
        if (order.OrderStatus == OrderStatus.Cancelled)
            throw new NopException("Cannot do cancel for order.");

        // Cancelling only changes the status and adds a note. nopCommerce also returns stock and
        // redeemed reward points and cancels recurring payments.
        await SetOrderStatusAsync(order, OrderStatus.Cancelled);
        await AddOrderNoteAsync(order, "Order has been cancelled");
    }

    private async Task<Order> CreateOrderAsync(ProcessPaymentRequest request, Customer customer, IList<ShoppingCartItem> cart,
        bool requiresShipping, ProcessPaymentResult paymentResult)
    {
        var currency = await workContext.GetWorkingCurrencyAsync();
        var language = await workContext.GetWorkingLanguageAsync();
        var (_, _, _, subTotal, _, _, _, _) = await orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
        var (shipping, _, _, _) = await orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);
        var (_, taxRates) = await orderTotalCalculationService.GetTaxTotalAsync(cart);
        var fee = await orderTotalCalculationService.GetPaymentMethodFeeAsync(cart);
        var shippingOption = await genericAttributeService.GetAttributeAsync<ShippingOption>(customer,
            NopCustomerDefaults.SelectedShippingOptionAttribute, request.StoreId);

        var order = new Order
        {
            OrderGuid = request.OrderGuid,
            StoreId = request.StoreId,
            CustomerId = customer.Id,
            BillingAddressId = customer.BillingAddressId.Value,
            ShippingAddressId = requiresShipping ? customer.ShippingAddressId : null,
            OrderStatus = OrderStatus.Pending,
            ShippingStatus = requiresShipping ? ShippingStatus.NotYetShipped : ShippingStatus.ShippingNotRequired,
            PaymentStatus = paymentResult.NewPaymentStatus,
            PaymentMethodSystemName = request.PaymentMethodSystemName,
            CustomerCurrencyCode = currency?.CurrencyCode,
            CurrencyRate = currency?.Rate ?? 1m,
            CustomerLanguageId = language?.Id ?? 0,
            OrderSubtotalInclTax = subTotal,
            OrderSubtotalExclTax = subTotal,
            OrderShippingInclTax = shipping ?? decimal.Zero,
            OrderShippingExclTax = shipping ?? decimal.Zero,
            ShippingMethod = shippingOption?.Name,
            PaymentMethodAdditionalFeeInclTax = fee,
            PaymentMethodAdditionalFeeExclTax = fee,
            TaxRates = OrderService.FormatTaxRates(taxRates),
            OrderTotal = request.OrderTotal,
            AuthorizationTransactionId = paymentResult.AuthorizationTransactionId,
            AuthorizationTransactionCode = paymentResult.AuthorizationTransactionCode,
            AuthorizationTransactionResult = paymentResult.AuthorizationTransactionResult,
            CaptureTransactionId = paymentResult.CaptureTransactionId,
            CaptureTransactionResult = paymentResult.CaptureTransactionResult,
            CreatedOnUtc = DateTime.UtcNow
        };
        foreach (var item in cart)
        {
            var product = data.Find(data.Products, item.ProductId);
            order.OrderItems.Add(new OrderItem
            {
                Id = item.Id,
                ProductId = item.ProductId,
                Quantity = item.Quantity,
                UnitPriceInclTax = product.Price,
                UnitPriceExclTax = product.Price,
                PriceInclTax = product.Price * item.Quantity,
                PriceExclTax = product.Price * item.Quantity
            });
        }

        data.Insert(data.Orders, order);
        order.CustomOrderNumber = order.Id.ToString();
        foreach (var item in order.OrderItems)
            item.OrderId = order.Id;

        return order;
    }

    private async Task<IList<string>> RefundAsync(Order order, IPaymentMethod paymentMethod, decimal amountToRefund, bool isPartialRefund)
    {
        var request = new RefundPaymentRequest { Order = order, AmountToRefund = amountToRefund, IsPartialRefund = isPartialRefund };
        var result = await RunAsync(() => paymentMethod.RefundAsync(request), new RefundPaymentResult());
        if (result.Success)
        {
            // No OrderRefundedEvent is published after a refund or partial refund, unlike
            // nopCommerce.
            order.RefundedAmount += amountToRefund;
            await ApplyPaymentStatusAsync(order, result.NewPaymentStatus, $"Order has been refunded. Amount = {amountToRefund:0.00}");
        }

        return await ReportAsync(order, isPartialRefund ? "partially refund" : "refund", result.Errors);
    }

    private async Task<TResult> RunAsync<TResult>(Func<Task<TResult>> operation, TResult failed) where TResult : PaymentResultBase
    {
        try
        {
            return await operation() ?? failed;
        }
        catch (Exception exception)
        {
            failed.AddError($"Error: {exception.Message}. Full exception: {exception}");
            return failed;
        }
    }

    private async Task<IList<string>> ReportAsync(Order order, string operation, IList<string> errors)
    {
        if (errors.Any())
        {
            var message = $"Unable to {operation} order #{order.Id}. {string.Join(". ", errors)}";
            await AddOrderNoteAsync(order, message);
            await logger.ErrorAsync(message);
        }

        return errors;
    }

    /// <summary>
    /// Moving to Paid only stamps the paid date. No OrderPaidEvent is published and no customer
    /// notice is sent, unlike nopCommerce's handling of an order that becomes paid.
    /// </summary>
    private async Task ApplyPaymentStatusAsync(Order order, PaymentStatus paymentStatus, string note)
    {
        order.PaymentStatus = paymentStatus;
        if (paymentStatus == PaymentStatus.Paid)
            order.PaidDateUtc = DateTime.UtcNow;
        await orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order, note);
        await CheckOrderStatusAsync(order);
    }

    /// <summary>Pending becomes Processing once paid, authorized or shipped; Complete once paid and shipped (or nothing to ship).</summary>
    private async Task CheckOrderStatusAsync(Order order)
    {
        // Only Shipped moves a pending order to Processing. nopCommerce also does so for partially
        // shipped or delivered orders.
        if (order.OrderStatus == OrderStatus.Pending && (order.PaymentStatus is PaymentStatus.Authorized or PaymentStatus.Paid
            || order.ShippingStatus == ShippingStatus.Shipped))
            await SetOrderStatusAsync(order, OrderStatus.Processing);

        // A paid order completes as soon as it is shipped. nopCommerce does this only when its
        // setting to complete orders on delivery is off; otherwise it waits for Delivered.
        if (order.OrderStatus is not (OrderStatus.Cancelled or OrderStatus.Complete) && order.PaymentStatus == PaymentStatus.Paid
            && order.ShippingStatus is ShippingStatus.ShippingNotRequired or ShippingStatus.Shipped)
            await SetOrderStatusAsync(order, OrderStatus.Complete);
    }

    private async Task SetOrderStatusAsync(Order order, OrderStatus status)
    {
        var previousOrderStatus = order.OrderStatus;
        if (previousOrderStatus == status)
            return;

        order.OrderStatus = status;
        await orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order, $"Order status has been changed to {status}");
        await eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previousOrderStatus));
    }

    private Task AddOrderNoteAsync(Order order, string note) => orderService.InsertOrderNoteAsync(new OrderNote
    {
        OrderId = order.Id,
        Note = note,
        DisplayToCustomer = false,
        CreatedOnUtc = DateTime.UtcNow
    });

    private Task<IPaymentMethod> LoadPaymentMethodAsync(Order order) =>
        paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
}
