/*
 * Holds the four collaborators that every platform transaction shares. Subclasses hand them to the
 * protected constructor, which stores them unchanged in readonly fields. Those fields are assigned
 * only there, and subclasses read them directly.
 */
using Wellezo.Payments.IAP.Impl;

namespace Wellezo.Payments.IAP
{
	/// <summary>
	/// One store transaction; TransactionFactory picks the platform subclass.
	/// </summary>
	public abstract class Transaction
	{
		protected readonly ITransactionQueue transactionQueue;

		protected readonly InAppPurchase inAppPurchase;

		protected readonly IInAppPurchaseService service;

		protected readonly PurchaseRequests purchaseRequests;

		protected Transaction(ITransactionQueue transactionQueue, InAppPurchase inAppPurchase, IInAppPurchaseService service, PurchaseRequests purchaseRequests)
		{
			this.transactionQueue = transactionQueue;
			this.inAppPurchase = inAppPurchase;
			this.service = service;
			this.purchaseRequests = purchaseRequests;
		}
	}
}
