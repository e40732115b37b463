/*
 * Checks the in-app purchase model: how PurchaseRequest builds, times out and compares requests,
 * and how StoreProduct validity depends on the static Device.StoreName. It also checks which
 * platform transaction TransactionFactory creates for each store name. Because tests change that
 * static, Dispose sets it back to "google" after each one.
 */
using System;
using System.Collections.Generic;
using Wellezo.Payments.IAP;
using Wellezo.Payments.IAP.Impl;
using Xunit;

namespace UnitySdk.Tests.Iap
{
	public class IapTests : IDisposable
	{
		private static StoreProduct Product(decimal price, string currency)
		{
			// Only the price amount and currency vary between calls.
			return new StoreProduct {ProductId = "gems_100", Name = "Gems", Description = "100 gems", DisplayPrice = "$0.99", Currency = currency, PriceAmount = price};
		}

		public void Dispose()
		{
			Device.StoreName = "google";
		}

		[Fact]
		public void PurchaseRequestForItemHasFreshIdMetadataTimeoutAndEqualityById()
		{
			var catalogProduct = new CatalogProduct {Id = "gems", GameSkuId = 7, Tags = new List<string>(), Metadata = new Dictionary<string, object>()};
			var item = new PurchasableItem(catalogProduct, Product(0.99m, "USD"));
			var meta = new Dictionary<string, object> {{"source", "shop"}};

			var plain = PurchaseRequest.CreateRequest(item);
			var withMeta = PurchaseRequest.CreateRequest(item, meta);

			// Each request gets its own RequestId; without metadata an empty dictionary is used,
			// and a given one is kept as the same object.
			Assert.NotEqual(plain.RequestId, withMeta.RequestId);
			Assert.Same(item, plain.PurchasableItem);
			Assert.Empty(plain.Metadata);
			Assert.Same(meta, withMeta.Metadata);
			Assert.False(plain.HasTimeout());
			// A request started 16 minutes ago counts as timed out.
			plain.StartTime = DateTime.Now.AddMinutes(-16);
			Assert.True(plain.HasTimeout());

			// Equality and hash code go by RequestId alone, so a bare request equals one carrying
			// an item.
			var sameId = new PurchaseRequest {RequestId = plain.RequestId};
			Assert.True(plain.Equals((object)sameId));
			Assert.Equal(plain.GetHashCode(), sameId.GetHashCode());
			Assert.False(plain.Equals((object)withMeta));
			Assert.False(plain.Equals("not a request"));
			Assert.False(plain.Equals((PurchaseRequest)null));
		}

		[Fact]
		public void StoreProductValidityDependsOnDevice()
		{
			var unpriced = Product(0m, null);
			var priced = Product(0.99m, "USD");

			// On amazon a zero price with no currency is valid, but a product with no price fields
			// at all is not.
			Device.StoreName = "amazon";
			Assert.True(unpriced.IsValid());
			Assert.False(new StoreProduct {ProductId = "gems_100", Name = "Gems", Description = "100 gems"}.IsValid());

			// On google a product needs both a nonzero price and a currency.
			Device.StoreName = "google";
			Assert.False(unpriced.IsValid());
			Assert.False(Product(0.99m, null).IsValid());
			Assert.True(priced.IsValid());
		}

		[Fact]
		public void TransactionFactoryPicksPlatformTransaction()
		{
			// Null dependencies are enough to create transactions, and each CreateTransaction call
			// reads Device.StoreName again.
			var factory = new TransactionFactory(new InAppPurchase(), null, null, new PurchaseRequests());

			Device.StoreName = "amazon";
			var amazon = factory.CreateTransaction();
			Device.StoreName = "google";
			var other = factory.CreateTransaction();

			Assert.IsType<AmazonTransaction>(amazon);
			Assert.IsType<GooglePlayTransaction>(other);
		}
	}
}
