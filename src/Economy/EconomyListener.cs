using System.Collections.Generic;

namespace Economy
{
	/// <summary>
	/// The game's callbacks from the economy, set on the manager as its primary listener.
	/// </summary>
	public interface EconomyListener
	{
		/// <summary>
		/// The server confirmed a virtual transaction; called once per record.
		/// </summary>
		void OnTransactionFinished(TransactionRecord transactionRecord);

		/// <summary>
		/// The transaction was refused, locally for lack of funds or by the server for good.
		/// </summary>
		void OnTransactionFailed(TransactionRecord transactionRecord, EconomyErrorCode errorCode, string message);

		/// <summary>
		/// Sending the transaction failed for now; it stays queued and is sent again.
		/// </summary>
		void OnTransactionWarning(TransactionRecord transactionRecord);

		void OnPurchaseFinished(RealMoneyPurchase purchase);

		void OnPurchaseWarning(string itemSku, Dictionary<string, string> details);

		void OnPurchaseError(string itemSku, EconomyErrorCode errorCode, string message, Dictionary<string, string> details);

		/// <summary>
		/// Grant the real money purchase in the game. Purchases still processed are handed on
		/// again on later ticks, so granting must be done once per purchase.
		/// </summary>
		void HandlePurchase(RealMoneyPurchase purchase, string economyDigest, Dictionary<string, string> details);

		void OnSync(bool fullSync);

		void OnSyncFailed(EconomyErrorCode errorCode, string message);
	}
}
