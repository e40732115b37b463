/*
 * Builds a purchase transaction for the device's store, handing each one the queue, purchase
 * object, service and request collection given to the constructor. The Amazon check decides which
 * transaction type comes back.
 */
namespace Wellezo.Payments.IAP.Impl
{
	public class TransactionFactory
	{
		private ITransactionQueue transactionQueue;
		
		private InAppPurchase inAppPurchase;

		private IInAppPurchaseService service;

		private PurchaseRequests purchaseRequests;

		public TransactionFactory( InAppPurchase inAppPurchase, ITransactionQueue transactionQueue, IInAppPurchaseService service , PurchaseRequests purchaseRequests)
		{
			this.inAppPurchase = inAppPurchase;
			this.transactionQueue = transactionQueue;
			this.service = service;
			this.purchaseRequests = purchaseRequests;
		}
		
		public Transaction CreateTransaction()
		{
			// Every device that is not Amazon gets a Google Play transaction; no other store is
			// checked.
			if(Device.IsAmazon())
			{
				return new AmazonTransaction(this.transactionQueue,this.inAppPurchase,this.service, purchaseRequests);
			}
			else
			{
				return new GooglePlayTransaction(this.transactionQueue,this.inAppPurchase,this.service, purchaseRequests);
			}
		}
	}
}
