/*
 * Periodic task that pushes usage counters to the remote service. Each tick checks local storage
 * for new or still-pending counters, builds one collection from them and sends it with
 * StoreCounters. The response listener then wipes the local collection on success, or persists it
 * on error so that a later tick resends it.
 */
using Economy;
using System.Collections.Generic;
using System.Linq;
/**
 * Periodic process to sync counter data with server
 */
namespace Economy {
	internal sealed class PeriodicCounterSender : PeriodicTask {       
        internal PeriodicCounterSender() : base (DefaultRuntimeValues.PERIODIC_COUNTER_SENDER_INTERVAL) {
        }

        /// <summary>
        /// Takes milliseconds. Outside developer mode a negative value becomes -1, which the base
        /// turns into 0 seconds, so the task does not run. Values from 0 to 179999 are raised to
        /// 180000; for example, 60000 becomes 180000, which is 180 seconds between sends.
        /// </summary>
        internal override void ResetInterval(long interval)
        {
            if (!EconomyConfiguration.GetInstance().IsDeveloperMode)
            {
                if (interval < 0)
                {
                    //Disable
                    interval = -1;
                }
                else if (interval < 180000)
                {
                    EconomyLog.w(LOG_TAG, "COUNTER_SENDER_TIMER: Adjusting counter sender timer interval to 3 minutes.");
                    interval = 180000;
                }
            }            
            base.ResetInterval(interval);
        }

        private class StoreCounterRemoteRequestListener : RemoteRequestListener
        {
            string LOG_TAG;
            public StoreCounterRemoteRequestListener()
            {
                LOG_TAG = this.GetType().ToString();
            }
            public void OnSuccess(Dictionary<string, object> data)
            {
                EconomyLog.i(LOG_TAG, "Counter data sent to remote service successfully");               
                // Clearing only after the server confirms keeps counters from being lost when a
                // send fails.
                LocalStorageFactory.GetInstance().WipeCountersCollection();
            }
            public void OnError(int errorCode, string message, Dictionary<string, object> data)
            {
                EconomyLog.w(LOG_TAG, "Failed to send counters to server - write data to disk for retry in the future");
                LocalStorageFactory.GetInstance().PersistCountersCollection();
            }
        }

        protected override void TaskToRun()
        {            
            // New counters alone, or counters left over from an earlier failed send, are enough to
            // trigger a send; with neither, the tick does nothing.
            bool activeCountersExist = LocalStorageFactory.GetInstance().ActiveCountersExist();
            bool pendingCountersExist = !LocalStorageFactory.GetInstance().IsCountersCollectionEmpty();          
            bool shouldSync = activeCountersExist || pendingCountersExist;            
            EconomyLog.i(LOG_TAG, "Are new counters present? " + activeCountersExist + " Are pending counters present?  " + pendingCountersExist + " Should we sync? " + shouldSync);
            if (shouldSync)
            {
                CountersCollection countersCollection = LocalStorageFactory.GetInstance().PrepareCountersForSync();
                var dataToStore = countersCollection.ToDictionary();                
                EconomyLog.i(LOG_TAG, "Counters data to be sent over remote service " + DictionaryUtils.Print(dataToStore));
                RemoteServiceFactory.GetInstance().StoreCounters(dataToStore, new StoreCounterRemoteRequestListener());
            }
        }
    }
}
