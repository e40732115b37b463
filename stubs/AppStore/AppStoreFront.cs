// Stand-in for the platform's billing (the app store a native store-front plugin talks to): the store that
// StoreFrontFactory hands out. It holds the app's products, the purchases it has been paid for and the ones not
// yet closed. It answers unpaid: a purchase ends on the failed-purchase path. Only MarkNextPurchasePaid, a test's
// own call, lets the next Purchase be paid; no start, setting or host does.
using System;
using System.Collections.Generic;
using MiniJSON;

namespace Economy
{
	public class AppStoreFront : AbstractStoreFront
	{
		private static readonly string LOG_TAG = "AppStoreFront";

		/// <summary>
		/// A product as set up on the store: localized name, description and price, and whether it
		/// can be bought again (consumable) or is owned once and restorable (non-consumable).
		/// </summary>
		private class Product
		{
			public string Name;
			public string Description;
			public Price LocalizedPrice;
			public bool Consumable;

			public Product(string name, string description, Price localizedPrice, bool consumable)
			{
				Name = name;
				Description = description;
				LocalizedPrice = localizedPrice;
				Consumable = consumable;
			}
		}

		// The app's products on the store, by sku
		private Dictionary<string, Product> products = new Dictionary<string, Product>();

		// Every purchase the store was paid for, as it delivered it, by transaction identifier
		private Dictionary<string, RealMoneyPurchase> paidPurchases = new Dictionary<string, RealMoneyPurchase>();

		// Paid purchases the app has not closed yet; the store delivers them again at startup
		private Dictionary<string, RealMoneyPurchase> openPurchases = new Dictionary<string, RealMoneyPurchase>();

		private int paymentsToMake;

		private bool logging;

		public AppStoreFront()
		{
			products["coins_pack_small"] = new Product("Small coin pack", "A handful of coins", new Price(1.09m, "EUR", true), true);
			products["remove_ads"] = new Product("No ads", "Removes the ads for good", new Price(3.29m, "EUR", true), false);
		}

		/// <summary>
		/// The player pays for the next purchase. Only a test calls this.
		/// </summary>
		public void MarkNextPurchasePaid()
		{
			paymentsToMake++;
		}

		public override void Initialize()
		{
			EconomyLog.d(LOG_TAG, "Initialize");
		}

		/// <summary>
		/// Delivers again every paid purchase that was not closed, as the store does for
		/// unfinished transactions.
		/// </summary>
		public override void Startup()
		{
			foreach (RealMoneyPurchase purchase in new List<RealMoneyPurchase>(openPurchases.Values))
			{
				CreatePurchase(new RealMoneyPurchase(purchase), purchase.RequestId);
			}
		}

		public override void OnDestroy()
		{
			EconomyLog.d(LOG_TAG, "OnDestroy");
		}

		/// <summary>
		/// Unpaid, the purchase is recorded failed and reported to the server. Paid, the store
		/// hands the purchase with its receipt to CreatePurchase.
		/// </summary>
		public override void Purchase(Item item, Dictionary<string, object> additionalProperties, string trackingId)
		{
			string transactionIdentifier = CryptoUtils.GenerateGuid();
			if (paymentsToMake == 0)
			{
				EconomyLog.w(LOG_TAG, "Purchase of " + item.Sku + " was not paid.");
				CreateFailedPurchase(transactionIdentifier, item.Sku, item.VariantCode, "Payment not made");
				RecordFailedPurchase((RealMoneyPurchase)LocalStorageFactory.GetInstance().GetTransactionRecord(transactionIdentifier).Purchase);
				return;
			}
			paymentsToMake--;

			DateTime date = DateTime.Now;
			Dictionary<string, object> receipt = new Dictionary<string, object>();
			receipt[StoreFrontConstants.TRANSACTION_ID] = transactionIdentifier;
			receipt[StoreFrontConstants.ITEM_SKU] = item.Sku;
			receipt[StoreFrontConstants.DATE] = DateUtils.DateToISO8601(date);
			RealMoneyPurchase purchase = new RealMoneyPurchase(item.Sku, item.VariantCode, date, Json.Serialize(receipt), transactionIdentifier, CryptoUtils.GenerateGuid(), new Dictionary<string, object>(), trackingId);
			Dictionary<string, object> request = new Dictionary<string, object>();
			request[StoreFrontConstants.VARIANT_CODE] = item.VariantCode;
			request[StoreFrontConstants.TRACKING_ID] = trackingId;
			if (additionalProperties != null)
			{
				request[StoreFrontConstants.ADDITIONAL_PROPERTIES] = Json.Serialize(additionalProperties);
			}
			LocalStorageFactory.GetInstance().AddItemPurchaseToQueue(purchase.RequestId, Json.Serialize(request));
			if (logging)
			{
				EconomyLog.d(LOG_TAG, "Paid purchase " + transactionIdentifier + " of " + item.Sku);
			}
			paidPurchases[transactionIdentifier] = new RealMoneyPurchase(purchase);
			openPurchases[transactionIdentifier] = new RealMoneyPurchase(purchase);
			CreatePurchase(purchase, purchase.RequestId);
		}

		public override void ClosePurchase(RealMoneyPurchase purchase)
		{
			openPurchases.Remove(purchase.TransactionIdentifier);
		}

		/// <summary>
		/// Puts the store's localized names, descriptions and prices of the known skus into the
		/// catalog; skus the store does not sell are left out.
		/// </summary>
		public override void UpdateItemPrices(List<string> itemSkus)
		{
			Dictionary<string, string> names = new Dictionary<string, string>();
			Dictionary<string, string> descriptions = new Dictionary<string, string>();
			Dictionary<string, Price> prices = new Dictionary<string, Price>();
			foreach (string sku in itemSkus)
			{
				if (products.ContainsKey(sku))
				{
					names[sku] = products[sku].Name;
					descriptions[sku] = products[sku].Description;
					prices[sku] = new Price(products[sku].LocalizedPrice);
				}
			}
			LocalStorageFactory.GetInstance().UpdateItemsFromPaymentProvider(names, descriptions, prices);
		}

		/// <summary>
		/// Delivers again, marked as restored, every paid purchase of a non-consumable product.
		/// </summary>
		public override void RestoreNonConsumablePurchases()
		{
			foreach (RealMoneyPurchase p in new List<RealMoneyPurchase>(paidPurchases.Values))
			{
				if (products.ContainsKey(p.ItemSku) && !products[p.ItemSku].Consumable)
				{
					CreatePurchase(new RealMoneyPurchase(p.ItemCode, p.ItemVariantCode, p.ItemName, p.ItemDescription, p.Quantity, p.Timestamp, p.TransactionIdentifier, p.ItemXData, true, p.ItemSku, p.ItemPrice, p.ItemLocalizedPrice, p.ReceiptData, p.ReceiptSignature, p.DeveloperPayload, p.NotificationId, p.ReceiptUser, p.RequestId, new Dictionary<string, object>(), p.TrackingId, false), p.RequestId);
				}
			}
		}

		public override void EnableLogging()
		{
			logging = true;
		}
	}
}
