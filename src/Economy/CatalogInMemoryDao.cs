using System;
using System.Linq;

namespace Economy {
    /// <summary>
    /// Holds one Catalog reference; items are changed in place by the update methods below.
    /// </summary>
    public class CatalogInMemoryDao : CatalogDataAccessObject {

        // Object lock
        private readonly object catalogLock = new Object();

        // Member variables
        private Catalog catalog;

        public CatalogInMemoryDao() {
            catalog = new Catalog();
        }

        /// <summary>
        /// Delete all data in the database
        /// The Dao will return empty objects if wiped after this call
        /// </summary>
        public void WipeAll() {
            lock (catalogLock) {
                // A wipe gives an empty Catalog rather than null, so the update loops below still
                // have AllItems to walk.
                catalog = new Catalog();
            }
        }

        /// <summary>
        /// Update the currencies with new data from an updated catalog
        /// </summary>
        /// <returns>Success or failure</returns>
        /// <param name="catalog">Catalog object</param>
        public bool SetCatalog(Catalog catalog) {
            lock (catalogLock) {
                // Stores the caller's instance rather than a copy; later changes through either
                // reference are shared.
                this.catalog = catalog;
            }
            return true;
        }

        /// <summary>
        /// Retrieve the catalog as last saved in database
        /// </summary>
        /// <returns>Catalog object</returns>
        public Catalog GetCatalog() {
            lock (catalogLock) {
                // Returns the live instance; the lock guards only the reference, not later reads
                // of its items.
                return this.catalog;
            }
        }

        /// <summary>
        /// Updates the Price object for the item with the given SKU, using
        /// the specified external payment source (e.g. Google's Play, Apple's App Store).
        /// </summary>
        /// <returns>Success or failure</returns>
        /// <param name="itemSku">Item SKU</param>
        /// <param name="price">Price object</param>
        public bool UpdateLocalizedPriceFromPaymentSource(string itemSku, Price price) {
            lock (catalogLock) {
                // Every match is updated, not only the first, and both Sku and OriginalSku are
                // compared.
                for (int i = 0, len = this.catalog.AllItems.Count; i < len; i++) {
                    Item item = this.catalog.AllItems[i];
                    if (item.Sku.Equals(itemSku)) {
                        item.SetLocalizedPriceFromPaymentSource(price);
                    }
                    if (itemSku.Equals(item.OriginalSku)) {
                        item.SetOriginalLocalizedPriceFromPaymentSource(price);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Updates the price string for the item with the given SKU, using
        /// the specified external payment source (e.g. Google's Play, Apple's App Store)
        /// </summary>
        /// <returns>Success or failure</returns>
        /// <param name="itemSku">Item SKU</param>
        /// <param name="price">String</param>
        public bool UpdateLocalizedPriceFromPaymentSource(string itemSku, string price) {
            lock (catalogLock) {
                for (int i = 0, len = this.catalog.AllItems.Count; i < len; i++) {
                    Item item = this.catalog.AllItems[i];
                    if (item.Sku.Equals(itemSku)) {
                        item.SetLocalizedPriceFromPaymentSource(price);
                    }
                    if (itemSku.Equals(item.OriginalSku)) {
                        item.SetOriginalLocalizedPriceFromPaymentSource(price);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Updates the name object for the item with the given SKU, using
        /// the specified external payment source (e.g. Google's Play, Apple's App Store).
        /// </summary>
        /// <returns>Success or failure</returns>
        /// <param name="itemSku">Item SKU</param>
        /// <param name="name">Name string</param>
        public bool UpdateLocalizedNameFromPaymentSource(string itemSku, string name) {
            lock (catalogLock) {
                // Only Sku is matched here; items whose OriginalSku matches are left unchanged.
                for (int i = 0, len = this.catalog.AllItems.Count; i < len; i++) {
                    Item item = this.catalog.AllItems[i];
                    if (item.Sku.Equals(itemSku)) {
                        item.SetLocalizedNameFromPaymentSource(name);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Updates the description object for the item with the given SKU, using
        /// the specified external payment source (e.g. Google's Play, Apple's App Store).
        /// </summary>
        /// <returns>Success or failure</returns>
        /// <param name="itemSku">Item SKU</param>
        /// <param name="description">Description string</param>
        public bool UpdateLocalizedDescriptionFromPaymentSource(string itemSku, string description) {
            lock (catalogLock) {
                for (int i = 0, len = this.catalog.AllItems.Count; i < len; i++) {
                    Item item = this.catalog.AllItems[i];
                    if (item.Sku.Equals(itemSku)) {
                        item.SetLocalizedDescriptionFromPaymentSource(description);
                    }
                }
            }
            return true;
        }
    }
}
