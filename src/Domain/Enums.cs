/*
 * Defines the value sets that the Klarna checkout code uses for availability results, region,
 * integration style, order-line detail, the transaction lifecycle, confirmation outcome and
 * capture timing.
 */
namespace MelveVo.Plugin.Payments.KlarnaCheckout.Domain
{
	public enum KlarnaAvailability
	{
		Available,
		NoBillingAddress,
		CountryNotSupported,
		CurrencyNotSupported
	}
	public enum KlarnaRegion
	{
		Europe,
		NorthAmerica = 10,
		Oceania = 20
	}
	public enum KlarnaIntegrationType
	{
		Widget,
		HostedPaymentPage = 10
	}
	public enum KlarnaLinesMode
	{
		Summary,
		Detailed
	}
	/// <summary>
	/// Members step by ten, except Expired at 55, which sits between Cancelled (50) and Refunded
	/// (60).
	/// </summary>
	public enum KlarnaTransactionStatus
	{
		Created,
		TokenReceived = 10,
		PendingFraud = 20,
		Authorized = 30,
		Captured = 40,
		Cancelled = 50,
		Expired = 55,
		Refunded = 60,
		Failed = 70,
		Abandoned = 80,
		Orphan = 90,
		Error = 100
	}
	public enum KlarnaConfirmState
	{
		Paid,
		Authorized,
		Pending,
		NotPaid,
		Failed,
		Busy
	}
	public enum TransactMode
	{
		Authorize,
		AuthorizeAndCapture = 2
	}
}
