/*
 * Periodic task that moves purchases along. Each tick first walks the locally stored real-money
 * transactions by state, then asks the transaction manager to send virtual transactions to the
 * server.
 */
using Economy;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Economy {
	internal sealed class PeriodicTransactionSender : PeriodicTask {        
		internal PeriodicTransactionSender() : base (DefaultRuntimeValues.PERIODIC_TRANSACTION_SENDER_INTERVAL) {
		}

        internal override void ResetInterval(long interval)
        {
            // Outside developer mode anything under 60000 ms, negatives included, is raised to
            // 60000, so this sender cannot be switched off through this call.
            if (!EconomyConfiguration.GetInstance().IsDeveloperMode)
            {
                if (interval < 60000)
                {
                    EconomyLog.w(LOG_TAG, "Transaction Sender Interval can't be less than 1 minute. Adjusting to 1 minute.");
                    interval = 60000;
                }
            }
            base.ResetInterval(interval);
        }

        protected override void TaskToRun()
		{
			//Send Pending Transactions
			ProcessRealMoneyTransactions ();

			//Process Virtual Transactions
			ProcessVirtualTransactions ();
		}

		private void ProcessRealMoneyTransactions() {

			//Tell listeners about partial processed transactions
			List <TransactionRecord> processedTxns = LocalStorageFactory.GetInstance().GetProcessedRealTransactions();
			// On every tick, each processed transaction is passed to the primary listener's
			// HandlePurchase, with null as the third argument.
			foreach (var processedTxn in processedTxns) {
				EconomyLog.i(LOG_TAG, "Process real money purchase in Processed State: " + processedTxn.TransactionIdentifier);
				EconomyManager.GetInstance().GetPrimaryListener().HandlePurchase((RealMoneyPurchase)processedTxn.Purchase, processedTxn.EconomyDigest, null);
			}                     

			List <TransactionRecord> pendingTxns = LocalStorageFactory.GetInstance().GetPendingRealTransactions();
			foreach (var pendingTxn in pendingTxns) {
				EconomyLog.i(LOG_TAG, "Process real money purchase in Pending State: " + pendingTxn.TransactionIdentifier);
				String requestId = ((RealMoneyPurchase)pendingTxn.Purchase).RequestId;
				// In WebPayments mode a missing RequestId falls back to the record's
				// TransactionIdentifier; in other modes a null RequestId is passed on as it is.
				if (requestId == null && EconomyConfiguration.GetInstance().PurchaseProcessingMode == PurchaseProcessingMode.WebPayments) {
					EconomyLog.d(LOG_TAG, "RequestId is null. Using TransactionId instead.");
					requestId = pendingTxn.TransactionIdentifier;
				}
				EconomyManager.GetInstance().HandlePendingPurchase((RealMoneyPurchase)pendingTxn.Purchase, requestId);
				// The break limits each tick to the first pending record, and the finished and
				// failed loops below do the same. As a result, each tick handles at most one
				// record in each of those three states.
				break;
			}

			List <TransactionRecord> finishedTxns = LocalStorageFactory.GetInstance().GetFinishedRealTransactions();
			foreach (var finishedTxn in finishedTxns) {
				EconomyLog.i(LOG_TAG, "Process real money purchase in Finished State: " + finishedTxn.TransactionIdentifier);
				EconomyManager.GetInstance().HandleFinishedPurchase((RealMoneyPurchase)finishedTxn.Purchase);
				break;
			}

			List <TransactionRecord> failedTxns = LocalStorageFactory.GetInstance().GetFailedRealTransactions();
			foreach (var failedTxn in failedTxns) {
				EconomyLog.i(LOG_TAG, "Process real money purchase in Failed State: " + failedTxn.TransactionIdentifier);
				EconomyManager.GetInstance().HandleFailedPurchase((RealMoneyPurchase)failedTxn.Purchase);
				break;
			}             
		}

		/**
         * Process Virtual Transactions - update last transaction and attempt to send
         */
		private void ProcessVirtualTransactions() {
			EconomyLog.i(LOG_TAG, "Process virtual transactions");
			EconomyTransactionManager.GetInstance().SendTransactionsToServer ();
		}
    }   
}
