using System;
using System.Collections.Generic;
using Wellezo.Payments.IAP;
using Wellezo.Payments.IAP.Impl;

// Plays a game's part: joins a catalog product with the store's product, asks for a purchase request,
// and lets the factory pick the platform transaction, first on a Google Play phone, then on an Amazon device.
public static class Program
{
	public static void Main()
	{
		var catalogProduct = new CatalogProduct
		{
			Id = "gems_small", GameSkuId = 1001, Category = "currency", Priority = 1,
			Tags = new List<string> {"starter"}, Metadata = new Dictionary<string, object>(),
			Adjustments = new Dictionary<string, long> {{"gems", 100}}
		};
		var storeProduct = new StoreProduct
		{
			ProductId = "com.example.gems_small", Name = "100 Gems", Description = "A pouch of gems",
			DisplayPrice = "$0.99", Currency = "USD", PriceAmount = 0.99m
		};
		var factory = new TransactionFactory(new InAppPurchase(), null, null, new PurchaseRequests());

		foreach (string store in new[] {"google", "amazon"})
		{
			Device.StoreName = store;
			Console.WriteLine("store " + store + ": product valid " + storeProduct.IsValid());
			var item = new PurchasableItem(catalogProduct, storeProduct);
			var request = PurchaseRequest.CreateRequest(item, new Dictionary<string, object> {{"screen", "shop"}});
			Console.WriteLine("  request " + request.RequestId + " for " + request.PurchasableItem.Name + " at "
			                  + request.PurchasableItem.DisplayPrice + ", timed out " + request.HasTimeout());
			Console.WriteLine("  transaction " + factory.CreateTransaction().GetType().Name);
		}
	}
}
