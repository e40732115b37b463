/*
 * A store-specific transaction type that only forwards its four dependencies to the base
 * constructor, so it behaves exactly like Transaction.
 */
namespace Wellezo.Payments.IAP.Impl
{
	public class AmazonTransaction : Transaction
	{
		public AmazonTransaction(ITransactionQueue transactionQueue, InAppPurchase inAppPurchase, IInAppPurchaseService service, PurchaseRequests purchaseRequests)
			: base(transactionQueue, inAppPurchase, service, purchaseRequests)
		{
		}
	}
}
