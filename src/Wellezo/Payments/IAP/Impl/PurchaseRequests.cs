namespace Wellezo.Payments.IAP.Impl
{
	/// <summary>
	/// The purchase requests that transactions share.
	/// </summary>
	public class PurchaseRequests
	{
	}
}
