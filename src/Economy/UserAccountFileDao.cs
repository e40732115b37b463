using System;
using System.Collections.Generic;
using System.Linq;

namespace Economy {
    /// <summary>
    /// Balances, inventory and expiries live in memory behind userAccountLock and reach disk only
    /// through FlushUserAccount; the properties and cohort files are read and written directly on
    /// each call.
    /// </summary>
    public class UserAccountFileDao : UserAccountDataAccessObject {

        // Object lock
        private readonly object userAccountLock = new Object();

        // Member variables
        private Dictionary<string, long> balances;
        /// <summary>
        /// Item code to quantity; goods given a duration are tracked in inventoryExpiries instead.
        /// </summary>
        private Dictionary<string, long> inventory;
        /// <summary>
        /// Item code to expiry time, stored on disk as ISO 8601 strings.
        /// </summary>
        private Dictionary<string, DateTime> inventoryExpiries;

        /// <summary>
        /// Dirty flag: set by every mutator, cleared only by a flush or a wipe, so FlushUserAccount
        /// writes nothing when no change happened.
        /// </summary>
        private bool userAccountChanged;

        // Constants
        private const string LOG_TAG = "USER_ACCOUNT_FILE_DAO";

        /// <summary>
        /// Constructor - creates missing databases and loads the user account from disk
        /// </summary>
        public UserAccountFileDao() {
            // Every file is created before the loads below, so each read always has a file to
            // open, even on first launch.
            if (!FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.Cohort)) {
                FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.Cohort);
            }

            if (!FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.Properties)) {
                FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.Properties);
            }

            if (!FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.Balance)) {
                FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.Balance);
            }

            if (!FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.Inventory)) {
                FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.Inventory);
            }

            if (!FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.InventoryExpiries)) {
                FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.InventoryExpiries);
            }

            // Loaded without taking the lock; the object is not yet visible to other threads while
            // the constructor runs.
            this.balances = GetBalancesFromDisk();
            this.inventory = GetInventoryFromDisk();
            this.inventoryExpiries = GetInventoryExpiriesFromDisk();
            // The in-memory state matches disk right after loading, so the first flush is skipped
            // until something changes.
            this.userAccountChanged = false;

            EconomyLog.i(LOG_TAG, "Balances loaded from memory: " + balances.Count);
            foreach (KeyValuePair<string, long> kvp in balances) {
                EconomyLog.i(LOG_TAG, kvp.Key + " = " + kvp.Value);
            }
        }

        #region UserAccountDataAccessObject Methods

        /// <summary>
        /// Delete all data in the database
        /// </summary>
        public void WipeAll() {
            // Cohort and properties are wiped outside the lock because they have no in-memory
            // copy; they are recreated empty rather than deleted so later reads still find a file.
            if (FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.Cohort)) {
                FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.Cohort);
                FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.Cohort);
            }

            if (FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.Properties)) {
                FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.Properties);
                FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.Properties);
            }

            // Files and in-memory dictionaries are reset under one lock, so a concurrent flush
            // cannot write the old balances back after the wipe.
            lock (userAccountLock) {

                if (FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.Balance)) {
                    FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.Balance);
                    FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.Balance);
                }

                if (FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.Inventory)) {
                    FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.Inventory);
                    FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.Inventory);
                }

                if (FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.InventoryExpiries)) {
                    FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.InventoryExpiries);
                    FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.InventoryExpiries);
                }

                balances = new Dictionary<string, long>();
                inventory = new Dictionary<string, long>();
                inventoryExpiries = new Dictionary<string, DateTime>();
                // Cleared rather than set: memory and disk are both empty, so there is nothing to
                // flush.
                userAccountChanged = false;
            }
        }

        /// <summary>
        /// Get balances
        /// </summary>
        /// <returns>Dictionary of currency codes to balances. If wiped, this will be an empty dictionary.</returns>
        public Dictionary<string, long> GetBalances() {
            lock (userAccountLock) {
                // A copy is returned so callers can neither change the stored balances nor iterate
                // them while another thread writes.
                return new Dictionary<string, long>(balances);
            }
        }

        /// <summary>
        /// Get inventory
        /// </summary>
        /// <returns>Dictionary of item codes to quantities. If wiped, this will be an empty dictionary.</returns>
        public Dictionary<string, long> GetInventory() {
            lock (userAccountLock) {
                return new Dictionary<string, long>(inventory);
            }
        }

        /// <summary>
        /// Get inventory expiries
        /// </summary>
        /// <returns>Dictionary of good codes to expiries</returns>
        public Dictionary<string, DateTime> GetInventoryExpiries() {
            lock (userAccountLock) {
                return new Dictionary<string, DateTime>(inventoryExpiries);
            }
        }

        /// <summary>
        /// Set balances
        /// </summary>
        /// <param name="balances">Dictionary of currency codes to balances. <code>null</code> value will delete all balances.</param>
        /// <returns>Success or failure</returns>
        public bool SetBalances(Dictionary<string, long> balances) {
            lock (userAccountLock) {
                // The input is copied, so later changes to the caller's dictionary do not reach
                // the stored state; null gives an empty account.
                this.balances = balances == null ? new Dictionary<string, long>() : new Dictionary<string, long>(balances);
                userAccountChanged = true;
            }
            return true;
        }

        /// <summary>
        /// Set inventory
        /// </summary>
        /// <param name="inventory">Dictionary of item codes to quantities. <code>null</code> value will delete all inventory.</param>
        /// <returns>Success or failure</returns>
        public bool SetInventory(Dictionary<string, long> inventory) {
            lock (userAccountLock) {
                this.inventory = inventory == null ? new Dictionary<string, long>() : new Dictionary<string, long>(inventory);
                userAccountChanged = true;
            }
            return true;
        }

        /// <summary>
        /// Set inventory expiries
        /// </summary>
        /// <param name="inventoryExpiries">Dictionary of good code to inventory expiries.</param>
        /// <returns>Success or failure</returns>
        public bool SetInventoryExpiries(Dictionary<string, DateTime> inventoryExpiries) {
            lock (userAccountLock) {
                // Unlike SetBalances and SetInventory, there is no null branch here; the argument
                // is copied directly.
                this.inventoryExpiries = new Dictionary<string, DateTime>(inventoryExpiries);
                userAccountChanged = true;
            }
            return true;
        }

        /// <summary>
        /// Sets the cohorts.
        /// </summary>
        /// <returns><c>true</c>, if cohorts was set, <c>false</c> otherwise.</returns>
        /// <param name="cohorts">Cohorts.</param>
        public bool SetCohorts(List<Cohort> cohorts) {
            // Written to disk straight away, with no lock and no dirty flag, unlike balances and
            // inventory.
            List<Dictionary<string, object>> cohortsList = new List<Dictionary<string, object>>(cohorts.Count);
            foreach (Cohort cohort in cohorts) {
                cohortsList.Add(cohort.ToDictionary());
            }

            FileUtil.GetInstance().Write(FileUtil.DatabaseType.Cohort, cohortsList);
            return true;
        }

        /// <summary>
        /// Gets the cohorts.
        /// </summary>
        /// <returns>The cohorts.</returns>
        public List<Cohort> GetCohorts() {
            List<Dictionary<string, object>> cohortsListInDictionary = FileUtil.GetInstance().Read(FileUtil.DatabaseType.Cohort);
            List<Cohort> cohorts = new List<Cohort>(cohortsListInDictionary.Count);

            foreach (Dictionary<string, object> cohortDictionary in cohortsListInDictionary) {
                cohorts.Add(Cohort.FromDictionary(cohortDictionary));
            }

            return cohorts;
        }

        /**
         * Account Adjustments
         */

        /// <summary>
        /// Apply adjustment record
        /// </summary>
        /// <param name="adjustment">Adjustment record</param>
        public void ApplyAccountAdjustment(AccountAdjustmentRecord adjustment) {
            // The change stays in memory until the next FlushUserAccount.
            lock (userAccountLock) {
                if (adjustment.IsCurrencyAdjustment()) {
                    AdjustCurrency(adjustment);
                } else {
                    AdjustGood(adjustment);
                }
                userAccountChanged = true;
            }
        }

        /// <summary>
        /// Apply transaction
        /// </summary>
        /// <param name="transaction">Transaction record</param>
        /// <param name="isSet">Is reset user account to match transaction? If false, just apply adjustments</param>
        public void ApplyTransaction(TransactionRecord transaction, bool isSet) {
            // The whole transaction is applied under one lock, so readers see either none or all
            // of its adjustments.
            lock (userAccountLock) {
                foreach (AccountAdjustmentRecord adjustment in transaction.AdjustmentRecords) {
                    if (isSet) {
                        if (adjustment.IsCurrencyAdjustment()) {
                            // In set mode the stored value is overwritten with the signed amount
                            // rather than added to it.
                            balances[adjustment.Code] = adjustment.GetAmountPlusOrMinus();
                        } else {
                            // For a timed good the signed amount counts as seconds after the
                            // transaction date. Example: a date at Unix time 1000 with amount 3600
                            // gives an expiry at Unix time 4600. The quantity is left alone.
                            if (adjustment.Duration > 0) {
                                // Add duration
                                long expirationSecs = (long)DateUtils.ConvertToUnixTimestampSeconds(transaction.Date) + adjustment.GetAmountPlusOrMinus();
                                inventoryExpiries[adjustment.Code] = DateUtils.ConvertFromUnixTimestampSeconds(expirationSecs);
                            } else {
                                inventory[adjustment.Code] = adjustment.GetAmountPlusOrMinus();
                            }
                        }
                    } else {
                        if (adjustment.IsCurrencyAdjustment()) {
                            AdjustCurrency(adjustment);
                        } else {
                            AdjustGood(adjustment);
                        }
                    }
                }
                // Marked changed even when the transaction has no adjustments.
                userAccountChanged = true;
            }
        }

        /**
         * Properties
         */

        /// <summary>
        /// Set when the catalog was last updated
        /// </summary>
        /// <param name="dateTime">When for the last update</param>
        public void SetCatalogTimestamp(DateTime dateTime) {
            // Stored as an ISO 8601 string because the properties file holds only string values
            // that GetValueForProperty accepts.
            SetValueForProperty(SerializingConstants.CATALOG_TIMESTAMP, DateUtils.DateToISO8601(dateTime));
        }

        /// <summary>
        /// Set when the goods lookup list was last updated
        /// </summary>
        /// <param name="dateTime">When for the last update</param>
        public void SetGoodsTimestamp(DateTime dateTime) {
            SetValueForProperty(SerializingConstants.GOODS_TIMESTAMP, DateUtils.DateToISO8601(dateTime));
        }

        /// <summary>
        /// Get the time of the most recent catalog update
        /// </summary>
        /// <returns>Datetime of last catalog update</returns>
        public DateTime GetCatalogTimestamp() {
            return DateUtils.DateFromISO8601(GetValueForProperty(SerializingConstants.CATALOG_TIMESTAMP));
        }

        /// <summary>
        /// Get the time of the most recent goods lookup list update
        /// </summary>
        /// <returns>Datetime of last goods lookup list update</returns>
        public DateTime GetGoodsTimestamp() {
            return DateUtils.DateFromISO8601(GetValueForProperty(SerializingConstants.GOODS_TIMESTAMP));
        }

        /// <summary>
        /// Get the login identification to be used in the header for HTTP requests
        /// </summary>
        /// <returns>The login identification</returns>
        public string GetLoginIdentification() {
            return GetValueForProperty(SerializingConstants.LOGIN_IDENTIFICATION);
        }

        /// <summary>
        /// Set the login identification to be used in the header for HTTP requests
        /// </summary>
        /// <param name="loginIdentification">The login identification</param>
        public void SetLoginIdentification(string loginIdentification) {
            SetValueForProperty(SerializingConstants.LOGIN_IDENTIFICATION, loginIdentification);
        }

        /// <summary>
        /// Get the track to be used for LiveOps
        /// </summary>
        /// <returns>The track</returns>
        public int GetTrack() {
            // A missing track gives -1; a stored value that is not an integer makes int.Parse
            // throw.
            if (GetValueForProperty(SerializingConstants.TRACK) == null) {
                return -1;
            }
            return int.Parse(GetValueForProperty(SerializingConstants.TRACK));
        }

        /// <summary>
        /// Set the track to be used for LiveOps
        /// </summary>
        /// <param name="track">To set track to</param>
        public bool SetTrack(int track) {
            SetValueForProperty(SerializingConstants.TRACK, track.ToString());
            return true;
        }

        /// <summary>
        /// Get the language info
        /// </summary>
        /// <returns>Language used by the app</returns>
        public string GetLanguageInfo() {
            return GetValueForProperty(SerializingConstants.LANGUAGE_INFO);
        }

        /// <summary>
        /// Set the language info
        /// </summary>
        /// <param name="language">Language used by the app</param>
        public void SetLanguageInfo(string language) {
            SetValueForProperty(SerializingConstants.LANGUAGE_INFO, language);
        }

        /// <summary>
        /// Sets the key-value to the properties plist.
        /// </summary>
        /// <param name="key">The property key.</param>
        /// <param name="val">The property value.</param>
        private void SetValueForProperty(string key, string val) {
            // Read-modify-write of the whole properties file, with no lock: two concurrent setters
            // can each lose the other's key.
            Dictionary<string, object> oneDictionary = FileUtil.GetInstance().ReadOne(FileUtil.DatabaseType.Properties);

            if (oneDictionary == null) {
                oneDictionary = new Dictionary<string, object>();
            }

            // The value is stored even when null, and a null value then reads back as missing.
            oneDictionary[key] = val;
            FileUtil.GetInstance().WriteOne(FileUtil.DatabaseType.Properties, oneDictionary);
        }

        /// <summary>
        /// Gets the value from the key from the properties plist.
        /// </summary>
        /// <returns>The property value.</returns>
        /// <param name="key">The property key.</param>
        private string GetValueForProperty(string key) {
            Dictionary<string, object> oneDictionary = FileUtil.GetInstance().ReadOne(FileUtil.DatabaseType.Properties);
            string output = null;
            // A value that is not a string reads back as null, just like a missing key.
            if (oneDictionary != null && oneDictionary.ContainsKey(key) && oneDictionary[key] is string) {
                output = (string)oneDictionary[key];
            }
            return output;
        }

        /// <summary>
        /// Get the server time offset
        /// </summary>
        /// <returns>The server time offset</returns>
        public TimeSpan GetServerTimeOffset() {
            string timeSpanInString = GetValueForProperty(SerializingConstants.SERVER_TIME);
            // Zero is returned both when no offset has been stored and when the stored text does
            // not parse.
            TimeSpan timeSpanToReturn = new TimeSpan(0);

            if (timeSpanInString != null && !TimeSpan.TryParse(timeSpanInString, out timeSpanToReturn)) {
                // Log when not able to parse TimeSpan from timeSpanInString to timeSpanToReturn
                EconomyLog.e(LOG_TAG, "Cannot parse timespan from string");
            }

            return timeSpanToReturn;
        }

        /// <summary>
        /// Set the server time offset
        /// </summary>
        /// <param name="serverTimeOffset">The serer time offset</param>
        public bool SetServerTimeOffset(TimeSpan serverTimeOffset) {

            // Convert Server Time TimeSpan object to string and store it in plist
            string timeSpanToString = serverTimeOffset.ToString();
            // The TimeSpan round-trips through its default ToString format, which
            // TimeSpan.TryParse reads back in GetServerTimeOffset.
            SetValueForProperty(SerializingConstants.SERVER_TIME, timeSpanToString);

            return true;
        }

        #endregion

        /// <summary>
        /// Flushes the user account to disk so that we do less frequent writes
        /// </summary>
        public void FlushUserAccount() {
            // All three files are written under the lock, so no mutator can change the
            // dictionaries partway through a flush.
            lock (userAccountLock) {
                if (!this.userAccountChanged) {
                    return;
                }

                WriteBalancesToDisk(balances);
                WriteInventoryToDisk(inventory);
                WriteInventoryExpiriesToDisk(inventoryExpiries);
                // Cleared only after all three writes return; if one throws, the flag stays set
                // and the next flush tries again.
                userAccountChanged = false;
            }
        }

        /// <summary>
        /// Read balances from disk
        /// balance.plist
        /// With the following structure:
        /// {
        ///     'currencyCode': NSNumber
        /// }
        /// </summary>
        /// <returns>Balances</returns>
        private Dictionary<string, long> GetBalancesFromDisk() {
            Dictionary<string, long> result = new Dictionary<string, long>();
            // Read balances from IO

            Dictionary<string, object> result_balance = FileUtil.GetInstance().ReadOne(FileUtil.DatabaseType.Balance);
            if (result_balance != null) {
                foreach (KeyValuePair<string, object> balance in result_balance) {
                    // The unboxing cast needs the stored number to be a boxed long; a boxed int or
                    // double throws InvalidCastException.
                    result[balance.Key] = (long)balance.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Read inventory from disk
        /// inventory.plist
        /// With following structure:
        /// {
        ///     'inventoryCode': NSNumber
        /// }
        /// </summary>
        /// <returns>Inventory</returns>
        private Dictionary<string, long> GetInventoryFromDisk() {
            Dictionary<string, long> result = new Dictionary<string, long>();
            // Read inventory from IO
            Dictionary<string, object> inventory = FileUtil.GetInstance().ReadOne(FileUtil.DatabaseType.Inventory);
            if (inventory != null) {
                foreach (KeyValuePair<string, object> item in inventory) {
                    result[item.Key] = (long)item.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Read inventory expiries from disk
        /// inventory_expiries.plist
        /// With following structure:
        /// {
        ///     'inventoryCode': ISO 8601 date string
        /// }
        /// </summary>
        /// <returns>Inventory</returns>
        private Dictionary<string, DateTime> GetInventoryExpiriesFromDisk() {
            Dictionary<string, DateTime> result = new Dictionary<string, DateTime>();
            // Read inventory expiries from IO
            Dictionary<string, object> expiries = FileUtil.GetInstance().ReadOne(FileUtil.DatabaseType.InventoryExpiries);
            if (expiries != null) {
                foreach (KeyValuePair<string, object> expiry in expiries) {
                    // Each value must be an ISO 8601 string, matching how
                    // WriteInventoryExpiriesToDisk writes it.
                    result[expiry.Key] = DateUtils.DateFromISO8601((string)expiry.Value);
                }
            }
            return result;
        }

        // Write balances to disk
        private bool WriteBalancesToDisk(Dictionary<string, long> balances) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            foreach (KeyValuePair<string, long> balance in balances) {
                dictionary[balance.Key] = balance.Value;
            }
            FileUtil.GetInstance().WriteOne(FileUtil.DatabaseType.Balance, dictionary);
            return true;
        }

        // Write inventory to disk
        private bool WriteInventoryToDisk(Dictionary<string, long> inventory) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            foreach (KeyValuePair<string, long> item in inventory) {
                dictionary[item.Key] = item.Value;
            }
            FileUtil.GetInstance().WriteOne(FileUtil.DatabaseType.Inventory, dictionary);
            return true;
        }

        // Write inventory expiries to disk
        private bool WriteInventoryExpiriesToDisk(Dictionary<string, DateTime> inventoryExpiries) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            foreach (KeyValuePair<string, DateTime> expiry in inventoryExpiries) {
                dictionary[expiry.Key] = DateUtils.DateToISO8601(expiry.Value);
            }
            FileUtil.GetInstance().WriteOne(FileUtil.DatabaseType.InventoryExpiries, dictionary);
            return true;
        }

        /// <summary>
        /// Adjust currency
        /// </summary>
        /// <param name="adjustment">AccountAdjustmentRecord object</param>
        private void AdjustCurrency(AccountAdjustmentRecord adjustment) {
            // A missing code starts from the signed amount, so a negative first adjustment leaves
            // a negative balance.
            if (!balances.ContainsKey(adjustment.Code)) {
                balances[adjustment.Code] = adjustment.GetAmountPlusOrMinus();
            } else {
                balances[adjustment.Code] += adjustment.GetAmountPlusOrMinus();
            }
        }

        /// <summary>
        /// Adjust good
        /// </summary>
        /// <param name="adjustment">AccountAdjustmentRecord object</param>
        private void AdjustGood(AccountAdjustmentRecord adjustment) {
            // Same rule as AdjustCurrency: no lower bound, so quantities can go below zero.
            if (adjustment.Duration > 0) {
                // A timed good moves its expiry, from now when it has none, and keeps its quantity.
                DateTime expiry;
                inventoryExpiries[adjustment.Code] = (inventoryExpiries.TryGetValue(adjustment.Code, out expiry) ? expiry : DateTime.Now).AddMilliseconds(adjustment.IsGrant() ? adjustment.Duration : -adjustment.Duration);
            } else if (!inventory.ContainsKey(adjustment.Code)) {
                inventory[adjustment.Code] = adjustment.GetAmountPlusOrMinus();
            } else {
                inventory[adjustment.Code] += adjustment.GetAmountPlusOrMinus();
            }
        }
    }
}
