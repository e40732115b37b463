namespace Economy {
	/// <summary>
	/// Store of the catalog and the item texts and prices the payment provider localizes.
	/// </summary>
	public interface CatalogDataAccessObject {
		void WipeAll();
		bool SetCatalog(Catalog catalog);
		Catalog GetCatalog();
		bool UpdateLocalizedPriceFromPaymentSource(string itemSku, Price price);
		bool UpdateLocalizedPriceFromPaymentSource(string itemSku, string price);
		bool UpdateLocalizedNameFromPaymentSource(string itemSku, string name);
		bool UpdateLocalizedDescriptionFromPaymentSource(string itemSku, string description);
	}
}
