using System.Collections.Generic;

namespace Wellezo.Payments.IAP.Impl
{
	/// <summary>
	/// A product as the game's catalog lists it; PurchasableItem joins it with the store's StoreProduct.
	/// </summary>
	public class CatalogProduct
	{
		public CatalogProduct()
		{
		}

		public string Id { get; set; }

		public int GameSkuId { get; set; }

		public string Category { get; set; }

		public int Priority { get; set; }

		public List<string> Tags { get; set; }

		public Dictionary<string, object> Metadata { get; set; }

		public Dictionary<string, long> Adjustments { get; set; }
	}
}
