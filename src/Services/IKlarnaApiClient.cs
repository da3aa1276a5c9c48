/*
 * Declares the asynchronous calls against Klarna's payment and order management APIs, each taking
 * a KlarnaCredentials value first. The widget flow creates and updates a session, then turns an
 * authorization token into an order. The hosted payment page flow creates, polls and disables its
 * own session. Order calls read, capture, refund, cancel, release and relabel an existing order by
 * its Klarna id.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain;
using MelveVo.Plugin.Payments.KlarnaCheckout.Domain.Api;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services
{
	public interface IKlarnaApiClient
	{
		Task<KlarnaSession> CreateSessionAsync(KlarnaCredentials credentials, KlarnaSessionRequest request, int timeoutSeconds);
		Task UpdateSessionAsync(KlarnaCredentials credentials, string sessionId, KlarnaSessionRequest request, int timeoutSeconds);
		Task<KlarnaOrderCreated> CreateOrderAsync(KlarnaCredentials credentials, string authorizationToken, string bodyJson, int timeoutSeconds);
		/// <summary>
		/// This call and several others take no timeout argument, so their time limit is left to
		/// the implementation.
		/// </summary>
		Task CancelAuthorizationAsync(KlarnaCredentials credentials, string authorizationToken);
		Task<KlarnaHppSession> CreateHppSessionAsync(KlarnaCredentials credentials, KlarnaHppRequest request);
		Task<KlarnaHppSessionStatus> GetHppSessionAsync(KlarnaCredentials credentials, string sessionId, int timeoutSeconds);
		Task DisableHppSessionAsync(KlarnaCredentials credentials, string sessionId);
		Task<KlarnaOrder> GetOrderAsync(KlarnaCredentials credentials, string orderId, int timeoutSeconds);
		/// <summary>
		/// Capture and refund return a string. Like the other order-changing calls, they take an
		/// idempotency key, so a repeated request can reuse the same key.
		/// </summary>
		Task<string> CaptureAsync(KlarnaCredentials credentials, string orderId, KlarnaCaptureRequest request, string idempotencyKey);
		Task<string> RefundAsync(KlarnaCredentials credentials, string orderId, KlarnaRefundRequest request, string idempotencyKey);
		Task CancelOrderAsync(KlarnaCredentials credentials, string orderId, string idempotencyKey);
		Task ReleaseRemainingAuthorizationAsync(KlarnaCredentials credentials, string orderId, string idempotencyKey);
		Task UpdateMerchantReferencesAsync(KlarnaCredentials credentials, string orderId, KlarnaMerchantReferences references, string idempotencyKey, int timeoutSeconds);
		Task<KlarnaTestResult> TestCredentialsAsync(KlarnaCredentials credentials);
	}
}
