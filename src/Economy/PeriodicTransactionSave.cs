/*
 * Periodic task whose every tick asks local storage to save transactions to disk, using the base
 * ResetInterval without any clamping.
 */
using Economy;
using UnityEngine;
/*
 Periodically save data to local storage
 */
namespace Economy {
	internal sealed class PeriodicTransactionSave : PeriodicTask {       
        internal PeriodicTransactionSave() : base (DefaultRuntimeValues.PERIODIC_TRANSACTION_SAVE_INTERVAL) {
        }
            
        protected override void TaskToRun()
        {
            LocalStorageFactory.GetInstance().SaveTransactionsToDisk();
        }
    }
}
