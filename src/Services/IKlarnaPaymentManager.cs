/*
 * Declares the service that joins the nopCommerce payment pipeline to Klarna. It loads per-store
 * settings and credentials, reports whether a customer can use Klarna through KlarnaAvailability,
 * and builds quotes from a cart or an existing order. It exposes two checkout paths. On the widget
 * path, it prepares client data, saves the authorization token and turns it into a payment while
 * the order is processed. On the hosted page path, it starts a session for a placed order and
 * completes it from a return or status callback. The remaining members answer capture, void and
 * refund requests, react to order cancellation and shipment, and run synchronization.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Helpers;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services
{
	public interface IKlarnaPaymentManager
	{
		Task<KlarnaCheckoutSettings> LoadSettingsAsync(int storeId);
		bool HasCredentials(KlarnaCheckoutSettings settings);
		KlarnaCredentials GetCredentials(KlarnaCheckoutSettings settings);
		KlarnaCredentials GetCredentials(KlarnaCheckoutSettings settings, KlarnaTransaction row);
		Task<KlarnaMarket> GetMarketAsync(Address billingAddress, KlarnaCheckoutSettings settings);
		Task<KlarnaAvailability> CheckAvailabilityAsync(Customer customer, KlarnaCheckoutSettings settings);
		Task<string> TestCountrySessionAsync(KlarnaCredentials credentials, KlarnaMarket market);
		bool IsPublicUrl(string url);
		/// <summary>
		/// The secret parameter is optional and defaults to null. FindHppRowAsync,
		/// ProcessHppStatusAsync and ProcessNotificationAsync take the same order GUID and secret
		/// pair.
		/// </summary>
		string GetNotificationUrl(Guid orderGuid, string secret = null);
		string GetHppStatusUrl(Guid orderGuid, string secret = null);
		Task SaveOrderNoteAsync(Order order, string note, bool error = false);
		Task<KlarnaQuote> BuildCartQuoteAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, KlarnaCheckoutSettings settings);
		Task<KlarnaQuote> BuildOrderQuoteAsync(Order order, KlarnaCheckoutSettings settings);
		Task<KlarnaWidgetData> PrepareWidgetAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, KlarnaCheckoutSettings settings);
		Task<KlarnaAuthorizationResult> SaveAuthorizationAsync(string authorizationToken, string fingerprint);
		Task<bool> HasFreshAuthorizationAsync(Customer customer, int storeId, KlarnaCheckoutSettings settings);
		Task<ProcessPaymentResult> ProcessWidgetPaymentAsync(ProcessPaymentRequest request);
		Task AttachOrderAsync(Order order);
		Task<string> StartHppAsync(Order order, string returnUrl, string cancelUrl);
		Task<KlarnaTransaction> FindHppRowAsync(Guid orderGuid, string hppSessionId, string secret);
		Task<KlarnaConfirmResult> CompleteHppAsync(KlarnaTransaction row, string tokenFromQuery, bool quick = false);
		Task ProcessHppStatusAsync(Guid orderGuid, string secret, string body);
		Task HandleOrderCancelledAsync(Order order);
		Task<bool> ProcessNotificationAsync(Guid orderGuid, string secret, string body);
		Task SynchronizeAsync();
		Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
		Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
		Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
		Task HandleShipmentSentAsync(Shipment shipment);
	}
}
