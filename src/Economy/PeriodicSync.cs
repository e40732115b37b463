/*
 * Periodic task that refreshes data from the server on one timer. Each tick fetches the player's
 * details, or fetches the full startup data once enough time has passed since the last successful
 * full sync. Sending of transactions is paused before each fetch, and the listeners unpause it on
 * both success and error before reporting OnSync or OnSyncFailed to the primary listener. Ticks
 * that find transactions still being sent are skipped. Both intervals are set in milliseconds
 * through the two-argument ResetInterval and stored as seconds.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Economy {
	internal sealed class PeriodicSync : PeriodicTask {        
		private DateTime lastFullSyncTime = DateTime.MinValue;

        public long fullSyncInterval { get; private set; }


		internal PeriodicSync() : base (DefaultRuntimeValues.PERIODIC_PLAYER_SYNC_INTERVAL) {
            this.fullSyncInterval = DefaultRuntimeValues.PERIODIC_FULL_SYNC_INTERVAL / 1000;
			// Starting the clock at construction means the first full sync comes one full interval
			// later, not on the first tick.
			this.lastFullSyncTime = DateTime.Now;
		}

        internal override void ResetInterval(long interval)
        {
            throw new NotSupportedException("use ResetInterval(long playerSyncInterval, long fullSyncInterval)");
        }

        internal void ResetInterval(long playerSyncInterval, long fullSyncInterval)
        {
            if (!EconomyConfiguration.GetInstance().IsDeveloperMode)
            {
                if (playerSyncInterval < 0)
                {
                    EconomyLog.w(LOG_TAG, "Player Data Sync Is Disabled");
                    playerSyncInterval = -1;
                }
                else if (playerSyncInterval < 600000)
                {
                    EconomyLog.w(LOG_TAG, "Player Data Sync Interval can't be less than 10 minutes. Adjusting to 10 minutes.");
                    playerSyncInterval = 600000;
                }
                if (fullSyncInterval < 0)
                {
                    EconomyLog.w(LOG_TAG, "Full Sync Is Disabled.");
                    fullSyncInterval = -1;
                }
                else if (fullSyncInterval < 1800000)
                {
                    EconomyLog.w(LOG_TAG, "Full Sync Interval can't be less than 30 minutes. Adjusting to 30 minutes.");
                    fullSyncInterval = 1800000;
                }
            }
            // A player interval of -1 becomes 0 seconds here, and the restart below then stops the
            // task, because StartTask refuses intervals of 0 or less.
            this.interval = playerSyncInterval / 1000;
            // The -1 is kept explicitly because integer division would turn -1 into 0. A
            // fullSyncInterval of 0 would make every tick a full sync, since elapsed seconds are
            // never negative; by contrast, 1800000 ms gives 1800 seconds.
            this.fullSyncInterval = fullSyncInterval < 0 ? -1 : fullSyncInterval / 1000;
            if (this.isRunning)
            {
                base.StopCoroutine(this.task);
                this.StartTask(0);
            }
        }

        protected override void TaskToRun()
		{
			EconomyLog.i(LOG_TAG, "Periodic Sync Task Starting....");
			// Skipping the tick avoids fetching while transactions are being sent; the next tick
			// tries again.
			if (EconomyTransactionManager.GetInstance().IsSendingTransactionsToServer()) {
				EconomyLog.d(LOG_TAG, "Waiting for transactions to send to server - can't sync at this time.");
				return;
			}

			DateTime currentTime = DateTime.Now;
			// A negative fullSyncInterval (kept as -1) turns the full sync off.
			if (fullSyncInterval >= 0 && currentTime.Subtract(lastFullSyncTime).TotalSeconds >= fullSyncInterval) {
				EconomyLog.i (LOG_TAG, "Sync full data");
				// Sending stays paused until one of the listeners below unpauses it.
				EconomyTransactionManager.GetInstance().PauseSendingTransactions();
				EconomyManager.GetInstance().FetchStartupData(new FetchStartupDataGenericRequestListener(this, currentTime));
			} else {
				//Sync inventory & balances
				EconomyLog.i (LOG_TAG, "Sync player data");
				EconomyTransactionManager.GetInstance().PauseSendingTransactions();
				EconomyManager.GetInstance().FetchPlayerDetails(new FetchPlayerDetailsGenericRequestListener());
            }			
		}

		private class FetchPlayerDetailsGenericRequestListener : GenericRequestListener {
			private string LOG_TAG;
			public FetchPlayerDetailsGenericRequestListener()
			{
				this.LOG_TAG = GetType().ToString();
			}

			public void OnSuccess() {
				EconomyLog.i(LOG_TAG, "Re-sync of inventory & balances complete");
				EconomyTransactionManager.GetInstance().UnpauseSendingTransactions();
				EconomyManager.GetInstance().GetPrimaryListener().OnSync(false);
			}

			public void OnError(EconomyErrorCode errorCode, string message)
			{
				EconomyLog.e(LOG_TAG, "Failed to re-sync inventory & balances - failed with error: " + errorCode + " - " + message);
				if (EconomyTransactionManager.GetInstance() != null) {
					EconomyTransactionManager.GetInstance().UnpauseSendingTransactions();
				}
				if (EconomyManager.GetInstance() != null && EconomyManager.GetInstance().GetPrimaryListener() != null) {
					// The caller always receives ServerCommunicationError with a fixed message;
					// the errorCode received only reaches the log.
					EconomyManager.GetInstance().GetPrimaryListener().OnSyncFailed(EconomyErrorCode.ServerCommunicationError, "Could not sync data at this time.");
				}
			}
		}

		private class FetchStartupDataGenericRequestListener : GenericRequestListener {
			private string LOG_TAG;
            private PeriodicSync task;
			private DateTime currentTime;

            public FetchStartupDataGenericRequestListener(PeriodicSync task, DateTime currentTime)
			{
				this.LOG_TAG = GetType().ToString();
				this.task = task;
				this.currentTime = currentTime;
			}
			public void OnSuccess()
			{
				EconomyLog.i(LOG_TAG, "Re-sync of startup data complete");
				EconomyTransactionManager.GetInstance().UnpauseSendingTransactions();
                // Only a successful full sync moves the clock, and it moves to the time its tick
                // began, so a failed full sync is retried on the next tick.
                task.lastFullSyncTime = this.currentTime;
				EconomyManager.GetInstance().GetPrimaryListener().OnSync(true);
			}
			public void OnError(EconomyErrorCode errorCode, string message)
			{
				EconomyLog.e(LOG_TAG, "Failed to re-sync startup data - failed with error: " + errorCode + " - " + message);
				EconomyTransactionManager.GetInstance().UnpauseSendingTransactions();
				EconomyManager.GetInstance().GetPrimaryListener().OnSyncFailed(EconomyErrorCode.ServerCommunicationError, "Could not sync data at this time.");
			}
		}
	}    
}
