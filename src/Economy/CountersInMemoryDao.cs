/*
 * Buffers counters in memory. AddCounter appends to an active list, and PrepareCountersForSync
 * hands that list to a collection, empties the list and returns the collection for syncing. The
 * collection keeps what it is given until WipeCountersCollection clears it, so counters from
 * several prepares build up. Separate locks guard the list and the collection; when both are held,
 * the list lock is taken first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Economy;

namespace Economy {
    public class CountersInMemoryDao {

        private readonly object activeCountersLock = new Object();
        private readonly object collectionLock = new Object();

        private List<Counter> activeCounters;
        private CountersCollection countersCollection;

        // Constants
        private const string LOG_TAG = "COUNTER_INMEMORY_DAO";

        public CountersInMemoryDao() {
            this.activeCounters = new List<Counter>(0);
            this.countersCollection = new CountersCollection();
        }

        public void AddCounter(Counter counter) {
            lock (activeCountersLock) {
                activeCounters.Add(counter);
            }
        }

        public bool ActiveCountersExist() {
            lock (activeCountersLock) {
                return activeCounters.Count > 0;
            }
        }

        public CountersCollection PrepareCountersForSync() {
            lock (activeCountersLock) {
                lock (collectionLock) {
                    this.countersCollection.AddCounters(activeCounters);
                }
                // AddCounter also holds the list lock, so no counter can be added between the
                // hand-off and this clear.
                this.activeCounters.Clear();
            }
            // Returns the shared instance, not a copy, so a later wipe empties what the caller
            // holds.
            return this.countersCollection;
        }

        public CountersCollection GetCountersCollection() {
            lock (collectionLock) {
                return this.countersCollection;
            }
        }

        public void SetCountersCollection(CountersCollection countersCollection) {
            lock (collectionLock) {
                this.countersCollection = countersCollection;
            }
        }

        // Wipe after getting counters collection, only when sync successfully
        // i.e. only when TrackingManager sends good status;
        public void WipeCountersCollection() {
            lock (collectionLock) {
                this.countersCollection.WipeAll();
            }
        }

        public void WipeAll() {
            lock (activeCountersLock) {
                this.activeCounters.Clear();
            }
            // The two locks are taken one after the other, so a prepare can run between these
            // steps.
            WipeCountersCollection();
        }
    }
}
