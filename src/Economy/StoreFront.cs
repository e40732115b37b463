using System.Collections.Generic;

namespace Economy
{
	/// <summary>
	/// A store that sells real money items: the purchase flow of one billing platform and the
	/// shared create, finish, reconcile and fail paths that AbstractStoreFront gives every store.
	/// </summary>
	public interface StoreFront
	{
		void Initialize();

		void Startup();

		void OnDestroy();

		void Purchase(Item item, Dictionary<string, object> additionalProperties, string trackingId);

		void ClosePurchase(RealMoneyPurchase purchase);

		void UpdateItemPrices(List<string> itemSkus);

		void RestoreNonConsumablePurchases();

		void EnableLogging();

		bool CanMakePayments();

		void FinishPurchase(RealMoneyPurchase purchase);

		void CreateFailedPurchase(string transactionIdentifier, string itemSku, string variantCode, string errorMessage);

		void ReconcilePurchase(RealMoneyPurchase purchase);

		void RecordFailedPurchase(RealMoneyPurchase purchase);

		void CreatePurchase(RealMoneyPurchase purchase, string requestId);

		Dictionary<string, string> GetAdditionalPurchaseDetails(string requestId);
	}
}
