namespace Wellezo.Payments.IAP
{
	/// <summary>
	/// The purchase facade that transactions report to.
	/// </summary>
	public class InAppPurchase
	{
	}
}
