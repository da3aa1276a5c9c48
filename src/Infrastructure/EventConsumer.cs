/*
 * Reacts to three nopCommerce events for orders paid with this plugin's payment method. A placed
 * order is attached on the Klarna side, an order newly moved to Cancelled is cancelled there, and
 * a sent shipment goes to the payment manager's shipment handler. Each handler checks the order's
 * payment method first and then delegates to the payment manager. Any exception is logged with the
 * order or shipment id rather than rethrown.
 */
using System.Threading.Tasks;

using MelveVo.Plugin.Payments.KlarnaCheckout.Services;

using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Infrastructure
{
    /// <summary>
    /// Drives the Klarna order lifecycle from nopCommerce events. Every handler is gated on the order
    /// belonging to this payment method, and failures are logged rather than thrown.
    /// </summary>
    public class EventConsumer : IConsumer<OrderPlacedEvent>,
        IConsumer<OrderStatusChangedEvent>,
        IConsumer<ShipmentSentEvent>
    {
        #region Fields

        private readonly IKlarnaPaymentManager klarnaPaymentManager;
        private readonly IOrderService orderService;
        private readonly ILogger logger;

        #endregion

        #region Ctor

        public EventConsumer(IKlarnaPaymentManager klarnaPaymentManager, IOrderService orderService, ILogger logger)
        {
            this.klarnaPaymentManager = klarnaPaymentManager;
            this.orderService = orderService;
            this.logger = logger;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Compares the order's payment method system name with the plugin's, ignoring case. A null
        /// order counts as not belonging to the plugin.
        /// </summary>
        private static bool IsKlarnaOrder(Order order)
        {
            return order != null && string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, System.StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Methods

        public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
        {
            var order = eventMessage?.Order;
            if (!IsKlarnaOrder(order))
            {
                return;
            }

            try
            {
                await klarnaPaymentManager.AttachOrderAsync(order);
            }
            catch (System.Exception exc)
            {
                // Catching here keeps a Klarna failure from propagating out of the handler.
                await logger.ErrorAsync($"Klarna checkout: attaching order #{order.Id} to Klarna failed. {exc.Message}", exc);
            }
        }

        public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
        {
            var order = eventMessage?.Order;
            // Acts only on the transition into Cancelled. An update such as Cancelled to Cancelled
            // is skipped, so the Klarna cancellation is not requested twice.
            if (!IsKlarnaOrder(order)
                || order.OrderStatus != OrderStatus.Cancelled
                || eventMessage.PreviousOrderStatus == OrderStatus.Cancelled)
            {
                return;
            }

            try
            {
                await klarnaPaymentManager.HandleOrderCancelledAsync(order);
            }
            catch (System.Exception exc)
            {
                await logger.ErrorAsync($"Klarna checkout: cancelling the Klarna side of order #{order.Id} failed. {exc.Message}", exc);
            }
        }

        public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
        {
            var shipment = eventMessage?.Shipment;
            // Without a shipment there is no order id to look up and no id to log.
            if (shipment is null)
            {
                return;
            }

            try
            {
                // The shipment event carries only the order id, so the order is loaded here. The
                // lookup sits inside the try, so its failures are logged too.
                var order = await orderService.GetOrderByIdAsync(shipment.OrderId);
                if (!IsKlarnaOrder(order))
                {
                    return;
                }

                await klarnaPaymentManager.HandleShipmentSentAsync(shipment);
            }
            catch (System.Exception exc)
            {
                await logger.ErrorAsync($"Klarna checkout: capturing for shipment #{shipment.Id} failed. {exc.Message}", exc);
            }
        }

        #endregion
    }
}
