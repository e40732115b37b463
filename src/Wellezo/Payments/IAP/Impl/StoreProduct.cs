/*
 * Holds one store item's identity, texts and price, and checks that the fields the current store
 * supplies are set.
 */
namespace Wellezo.Payments.IAP.Impl
{
	public class StoreProduct
	{
		public StoreProduct()
		{
		}
		
		public string ProductId  { get; set; } 
		
		public string Name { get; set; }
		
		public string Description { get; set; }
		
		public string DisplayPrice { get; set; }

		public string Currency { get; set; }

		public decimal PriceAmount { get; set; }

		/// <summary>
		/// On Amazon only the id, name, description and display price must be non-null; other
		/// devices also need a currency and a price above zero, so a zero price is invalid.
		/// </summary>
		public virtual bool IsValid()
		{
			if(Device.IsAmazon())
			{
				return this.ProductId != null && this.Name != null && this.Description != null  && this.DisplayPrice != null;
			}
			else
			{
				return this.ProductId != null && this.Name != null && this.Description != null  && this.DisplayPrice != null && this.Currency != null && this.PriceAmount > 0;
			}
		}

	}
}
