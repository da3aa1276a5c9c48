/*
 * Lists license states; no member is 2, and BadProof follows Expired as 4.
 */
namespace MelveVo.Plugin.Payments.KlarnaCheckout
{
	public enum LicenseStatus
	{
		Unregistered,
		Registered,
		Expired = 3,
		BadProof,
		BadSerialNumber,
		Development,
		ContactToSupport,
		TrialExpired
	}
}
