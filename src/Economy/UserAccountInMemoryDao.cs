/*
 * Holds a user's account state in memory. This covers currency balances, inventory quantities,
 * expiry times for timed goods and cohorts, plus single values: track, server time offset, login
 * identification and two timestamps. Each collection has its own lock, and the single values share
 * one. ApplyTransaction brings a transaction's adjustments in, either overwriting stored values or
 * passing each one to ApplyAccountAdjustment to add it to what is stored. Collection getters
 * return copies, and collection setters copy the caller's entries in.
 */
using System;
using System.Collections.Generic;

namespace Economy
{
    /// <summary>
    /// A non persistent implementation of the UserAccountDataAccessObject.
    /// This is intended to be used in situations where some app will not persist data
    /// between launches - for example browser, facebook.
    /// </summary>
    public class UserAccountInMemoryDao : UserAccountDataAccessObject
    {
        /// <summary>
        /// There is one lock per collection, and track, offset, login and both timestamps all share
        /// primitiveDataLock. No method holds two of these locks at once.
        /// </summary>
        private readonly object balancesLock = new object();
        private readonly object inventoryLock = new object();
        private readonly object cohortsLock = new object();
        private readonly object inventoryExpiriesLock = new object();
        private readonly object primitiveDataLock = new object();

        private Dictionary<string, long> balances;
        private Dictionary<string, long> inventory;
        private Dictionary<string, Cohort> cohorts;
        /// <summary>
        /// Maps a good code to the time that timed good expires. It is kept apart from inventory
        /// quantities, which timed adjustments never change.
        /// </summary>
        private Dictionary<string, DateTime> inventoryExpiries;

        private string loginIdentification;

        private int track;
        private TimeSpan serverTimeOffset;

        /// <summary>
        /// MinValue means no timestamp has been set, and WipeAll puts it back.
        /// </summary>
        private DateTime catalogTimestamp = DateTime.MinValue;
        private DateTime goodsTimestamp = DateTime.MinValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserAccountInMemoryDao"/> class.
        /// </summary>
        public UserAccountInMemoryDao()
        {
            this.balances = new Dictionary<string, long>();
            this.inventory = new Dictionary<string, long>();
            this.cohorts = new Dictionary<string, Cohort>();
            this.inventoryExpiries = new Dictionary<string, DateTime>();
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public bool SetBalances(Dictionary<string, long> bals)
        {
            lock (this.balancesLock)
            {
                // All balances are replaced by a copy of the given map, so codes absent from it
                // are removed.
                this.balances.Clear();

                foreach (string key in bals.Keys)
                {
                    this.balances[key] = bals[key];
                }
            }
            return true;
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public Dictionary<string, long> GetBalances()
        {
            lock (this.balancesLock)
            {
                // A copy is returned so callers can change it without the lock or affecting stored
                // balances.
                return new Dictionary<string, long>(this.balances);
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public bool SetInventory(Dictionary<string, long> inventory)
        {
            lock (this.inventoryLock)
            {
                this.inventory.Clear();

                foreach (string key in inventory.Keys)
                {
                    this.inventory[key] = inventory[key];
                }
            }
            return true;
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public Dictionary<string, long> GetInventory()
        {
            lock (this.inventoryLock)
            {
                return new Dictionary<string, long>(this.inventory);
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public Dictionary<string, DateTime> GetInventoryExpiries()
        {
            lock (this.inventoryExpiriesLock)
            {
                return new Dictionary<string, DateTime>(this.inventoryExpiries);
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public bool SetInventoryExpiries(Dictionary<string, DateTime> inventoryExpiries)
        {
            lock (this.inventoryExpiriesLock)
            {
                this.inventoryExpiries.Clear();
                foreach (string key in inventoryExpiries.Keys)
                {
                    this.inventoryExpiries[key] = inventoryExpiries[key];
                }
            }
            return true;
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public bool SetInventoryExpiry(string goodCode, DateTime expiry)
        {
            lock (this.inventoryExpiriesLock)
            {
                this.inventoryExpiries[goodCode] = expiry;
            }
            return true;
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public bool SetInventory(string goodCode, long quantity)
        {
            lock (this.inventoryLock)
            {
                this.inventory[goodCode] = quantity;
            }
            return true;
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public bool SetBalance(string currencyCode, long amount)
        {
            lock (this.balancesLock)
            {
                this.balances[currencyCode] = amount;
            }
            return true;
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public void ApplyTransaction(TransactionRecord transaction, bool isSet)
        {
            // Adjustments are applied one at a time, each under its own lock, so another thread
            // can see a transaction only partly applied.
            foreach (AccountAdjustmentRecord adjustment in transaction.AdjustmentRecords)
            {
                // With isSet, each adjustment overwrites the stored value instead of adding to it.
                // A balance or an untimed good's quantity becomes the signed amount itself.
                if (isSet)
                {
                    if (adjustment.IsCurrencyAdjustment())
                    {
                        this.SetBalance(adjustment.Code, adjustment.GetAmountPlusOrMinus());
                    }
                    else
                    {
                        if (adjustment.Duration > 0)
                        {
                            // Here the signed amount, not Duration, is added to the transaction
                            // date as whole seconds to give an absolute expiry. A transaction at
                            // unix second 1000 with amount 3600 expires at unix second 4600, and
                            // Duration only marks the good as timed.
                            long serverUnixTimestampAtTransaction = (long)DateUtils.ConvertToUnixTimestampSeconds(transaction.Date) + adjustment.GetAmountPlusOrMinus();
                            this.SetInventoryExpiry(adjustment.Code, DateUtils.ConvertFromUnixTimestampSeconds(serverUnixTimestampAtTransaction));
                        }
                        else
                        {
                            this.SetInventory(adjustment.Code, adjustment.GetAmountPlusOrMinus());
                        }
                    }
                }
                else
                {
                    // Without isSet, a timed good moves its expiry (see AdjustGood).
                    ApplyAccountAdjustment(adjustment);
                }
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public void ApplyAccountAdjustment(AccountAdjustmentRecord adjustment)
        {
            // Currency and goods are routed separately, and both routes add to stored values
            // rather than replace them.
            if (adjustment.IsCurrencyAdjustment())
            {
                AdjustCurrency(adjustment);
            }
            else
            {
                AdjustGood(adjustment);
            }
        }

        private void AdjustCurrency(AccountAdjustmentRecord adjustment)
        {
            lock (this.balancesLock)
            {
                // A currency not yet present starts from the signed amount, so a balance of 100
                // with -30 gives 70 and an unknown currency with -30 gives -30. No lower bound is
                // applied.
                if (this.balances.ContainsKey(adjustment.Code))
                {
                    this.balances[adjustment.Code] += adjustment.GetAmountPlusOrMinus();
                }
                else
                {
                    this.balances[adjustment.Code] = adjustment.GetAmountPlusOrMinus();
                }
            }
        }

        private void AdjustGood(AccountAdjustmentRecord adjustment)
        {
            if (adjustment.Duration > 0)
            {
                // A timed good moves its expiry, from now when it has none, and keeps its quantity.
                lock (this.inventoryExpiriesLock)
                {
                    DateTime expiry;
                    // Duration is taken as milliseconds, added for a grant and subtracted
                    // otherwise. When no expiry is stored, the base is local DateTime.Now, so an
                    // expiry E with Duration 60000 becomes E plus one minute on a grant and E
                    // minus one minute otherwise.
                    this.inventoryExpiries[adjustment.Code] = (this.inventoryExpiries.TryGetValue(adjustment.Code, out expiry) ? expiry : DateTime.Now).AddMilliseconds(adjustment.IsGrant() ? adjustment.Duration : -adjustment.Duration);
                }
                return;
            }
            lock (this.inventoryLock)
            {
                // As with currency, an untimed good not yet present starts from the signed amount,
                // and no lower bound is applied.
                if (this.inventory.ContainsKey(adjustment.Code))
                {
                    this.inventory[adjustment.Code] += adjustment.GetAmountPlusOrMinus();
                }
                else
                {
                    this.inventory[adjustment.Code] = adjustment.GetAmountPlusOrMinus();
                }
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public bool SetCohorts(List<Cohort> cohorts)
        {
            lock (this.cohortsLock)
            {
                // Cohorts are keyed by code, so a later cohort with the same code replaces an
                // earlier one. The list must not be null.
                this.cohorts.Clear();
                foreach (Cohort cohort in cohorts)
                {
                    this.cohorts[cohort.Code] = cohort;
                }
            }
            return true;
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public List<Cohort> GetCohorts()
        {
            lock (this.cohortsLock)
            {
                return new List<Cohort>(this.cohorts.Values);
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public void WipeAll()
        {
            // The locks are taken one after another, so another thread may see some collections
            // cleared before others. Track and server time offset are not reset here, only the
            // collections, both timestamps and the login identification.
            lock (this.balancesLock)
            {
                this.balances.Clear();
            }
            lock (this.inventoryLock)
            {
                this.inventory.Clear();
            }
            lock (this.inventoryExpiriesLock)
            {
                this.inventoryExpiries.Clear();
            }
            lock (this.cohortsLock)
            {
                this.cohorts.Clear();
            }
            lock (this.primitiveDataLock)
            {
                this.catalogTimestamp = DateTime.MinValue;
                this.goodsTimestamp = DateTime.MinValue;
                this.loginIdentification = null;
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public void SetCatalogTimestamp(DateTime dateTime)
        {
            lock (this.primitiveDataLock)
            {
                this.catalogTimestamp = dateTime;
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public void SetGoodsTimestamp(DateTime dateTime)
        {
            lock (this.primitiveDataLock)
            {
                this.goodsTimestamp = dateTime;
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public DateTime GetCatalogTimestamp()
        {
            lock (this.primitiveDataLock)
            {
                return this.catalogTimestamp;
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public DateTime GetGoodsTimestamp()
        {
            lock (this.primitiveDataLock)
            {
                return this.goodsTimestamp;
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public string GetLoginIdentification()
        {
            lock (this.primitiveDataLock)
            {
                return this.loginIdentification;
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public void SetLoginIdentification(string loginIdentification)
        {
            lock (this.primitiveDataLock)
            {
                this.loginIdentification = loginIdentification;
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public int GetTrack()
        {
            lock (this.primitiveDataLock)
            {
                // Returns 0 until SetTrack has been called, since the field is never initialized
                // otherwise.
                return this.track;
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public bool SetTrack(int track)
        {
            lock (this.primitiveDataLock)
            {
                this.track = track;
            }
            return true;
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public TimeSpan GetServerTimeOffset()
        {
            lock (this.primitiveDataLock)
            {
                // Returns TimeSpan.Zero until SetServerTimeOffset is called, and WipeAll does not
                // reset it.
                return serverTimeOffset;
            }
        }

        /// <see cref="UserAccountDataAccessObject"/>
        public bool SetServerTimeOffset(TimeSpan serverTimeOffset)
        {
            lock (this.primitiveDataLock)
            {
                this.serverTimeOffset = serverTimeOffset;
            }
            return true;
        }
    }
}
