/*
 * A store-specific transaction type that only forwards its four dependencies to the base
 * constructor, so it behaves exactly like Transaction.
 */
namespace Wellezo.Payments.IAP.Impl
{
	public class GooglePlayTransaction : Transaction
	{
		public GooglePlayTransaction(ITransactionQueue transactionQueue, InAppPurchase inAppPurchase, IInAppPurchaseService service, PurchaseRequests purchaseRequests)
			: base(transactionQueue, inAppPurchase, service, purchaseRequests)
		{
		}
	}
}
