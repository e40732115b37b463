/*
 * Success is the only member and has the value zero, which also makes it the enum's default value.
 */
namespace Wellezo.Payments.IAP
{
	public enum InAppPurchaseStatus
	{
		Success
	}
}
