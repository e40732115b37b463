/*
 * Gives each outcome of a transaction or purchase a fixed counter name and routes it through
 * Count, so every reported outcome becomes one counter entry in local storage. Some names take a
 * suffix from the caller: the transaction type, the signature part or the failure reason. Each
 * different value therefore gets a counter of its own.
 */
using System;

namespace Economy
{
	/// <summary>
	/// Counts what happens to virtual transactions and real-money purchases: each call adds one to
	/// that day's counter of its name in local storage, which PeriodicCounterSender uploads.
	/// </summary>
	public static class TrackHelper
	{
		public static void LogVirtualTransactionInitiated(VirtualTransactionType type)
		{
			// The suffix is whatever EventTypeMethods.SnakeCase makes of the type's name, so each
			// transaction type is counted separately.
			Count("virtual_transaction_initiated_" + EventTypeMethods.SnakeCase(type.ToString()));
		}

		public static void LogVirtualTransactionEmpty()
		{
			Count("virtual_transaction_empty");
		}

		public static void LogVirtualTransactionTooLarge()
		{
			Count("virtual_transaction_too_large");
		}

		public static void LogVirtualTransactionInsufficientFunds()
		{
			Count("virtual_transaction_insufficient_funds");
		}

		public static void LogVirtualTransactionWarning()
		{
			Count("virtual_transaction_warning");
		}

		public static void LogVirtualTransactionSuccess()
		{
			Count("virtual_transaction_success");
		}

		public static void LogVirtualTransactionRejected()
		{
			Count("virtual_transaction_rejected");
		}

		public static void LogAfterVirtualTransactionAdjustmentNeeded()
		{
			Count("after_virtual_transaction_adjustment_needed");
		}

		public static void LogSignatureError(string what)
		{
			// The argument is appended as given, with no check, so every distinct string starts a
			// new counter name.
			Count("signature_error_" + what);
		}

		public static void LogRealMoneyPurchaseFinished()
		{
			Count("real_money_purchase_finished");
		}

		public static void LogRealMoneyPurchaseTemporaryFail(string reason)
		{
			Count("real_money_purchase_temporary_fail_" + reason);
		}

		public static void LogRealMoneyPurchaseSend()
		{
			Count("real_money_purchase_send");
		}

		public static void LogRealMoneyPurchaseRetrySend()
		{
			Count("real_money_purchase_retry_send");
		}

		public static void LogRealMoneyPurchaseRetryHandle()
		{
			Count("real_money_purchase_retry_handle");
		}

		public static void LogRealMoneyPurchaseRetryClose()
		{
			Count("real_money_purchase_retry_close");
		}

		public static void LogRealMoneyPurchaseWarning()
		{
			Count("real_money_purchase_warning");
		}

		public static void LogRealMoneyPurchaseHandle()
		{
			Count("real_money_purchase_handle");
		}

		public static void LogRealMoneyPurchaseReceiptRejected()
		{
			Count("real_money_purchase_receipt_rejected");
		}

		public static void LogStartupWebUser()
		{
			Count("startup_web_user");
		}

		private static void Count(string name)
		{
			// Each call adds a counter of 1 stamped with local DateTime.Now, not a
			// server-corrected time. When the storage is DefaultLocalStorage, a count made before
			// it starts is dropped.
			LocalStorageFactory.GetInstance().AddCounter(new Counter(name, 1, DateTime.Now));
		}
	}
}
