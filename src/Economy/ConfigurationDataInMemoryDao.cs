using System;
using System.Collections.Generic;
using System.Linq;

namespace Economy {
    /// <summary>
    /// One list is reused and refilled in place, so the reference never changes.
    /// </summary>
    public class ConfigurationDataInMemoryDao : ConfigurationDataAccessObject {

        // Object lock
        private readonly object currenciesLock = new object();

        // Member variables
        private List<Currency> currencies;

        public ConfigurationDataInMemoryDao() {
            this.currencies = new List<Currency>(0);
        }

        /// <summary>
        /// Update the currencies with new data from a currency definition update
        /// </summary>
        /// <returns>Success or failure</returns>
        /// <param name="currencies">List of Currency objects</param>
        public bool SetCurrencies(List<Currency> currencies) {
            lock (currenciesLock) {
                this.currencies.Clear();
                // Clear and AddRange run under one lock, so readers never see the list half
                // filled; a null argument throws after the list has been cleared.
                this.currencies.AddRange(currencies);
            }
            return true;
        }

        /// <summary>
        /// Retrieve the currency definitions as last saved in database
        /// </summary>
        /// <returns>List of Currency objects</returns>
        public List<Currency> GetCurrencies() {
            lock (currenciesLock) {
                // A copy, so callers cannot alter the stored list.
                return new List<Currency>(currencies);
            }
        }

        /// <summary>
        /// Delete all data in the database
        /// The Dao will return empty objects if wiped after this call
        /// </summary>
        public void WipeAll() {
            lock (currenciesLock) {
                currencies.Clear();
            }
        }
    }
}
