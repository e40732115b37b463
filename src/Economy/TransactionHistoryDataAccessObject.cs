/*
 * Declares the storage contract for transaction bookkeeping. Callers add virtual or real records,
 * then change a record's status, digest or track by its transaction identifier. Purchase requests
 * live in a separate queue keyed by receipt id. Most mutators report success as a bool, while
 * WipeAll and the two bulk UpdateIncurred methods return nothing.
 */
using System.Collections.Generic;

namespace Economy {
	/// <summary>
	/// Store of the virtual and real-money transaction records, the purchase queue (one JSON
	/// object string per request id) and the transaction ids already used.
	/// </summary>
	public interface TransactionHistoryDataAccessObject {
		void WipeAll();
		List<TransactionRecord> GetTransactionRecords();
		bool AddVirtualTransactionRecord(TransactionRecord record);
		bool UpdateVirtualTransactionStatus(string transactionIdentifier, TransactionStatus status);
		bool UpdateVirtualTransactionDigestAndStatus(string transactionIdentifier, string digest, TransactionStatus status);
		bool DeleteVirtualTransactionRecord(string transactionIdentifier);
		bool UpdateVirtualTransactionTrack(string transactionIdentifier, int track);
		bool AddAdjustmentToVirtualTransaction(string transactionIdentifier, AccountAdjustmentRecord adjustment);
		void UpdateIncurredVirtualTransactionsTrack(int track, int checkpoint);
		void UpdateIncurredVirtualTransactionsStatus(List<string> transactionIdentifiers);
		bool AddRealTransactionRecord(TransactionRecord record);
		bool UpdateRealTransactionStatus(string transactionIdentifier, TransactionStatus status);
		bool UpdateRealTransactionDigestAndStatus(string transactionIdentifier, string digest, TransactionStatus status);
		bool AddItemPurchaseToQueue(string receiptId, string jsonData);
		bool SetItemPurchasePendingApprovalInQueue(string receiptId);
		string GetItemVariantFromQueue(string receiptId);
		bool GetPurchasePendingApproval(string receiptId);
		string GetAdditionalPropertiesFromQueue(string receiptId);
		bool DeleteItemPurchaseFromQueue(string receiptId);
		/// <summary>
		/// Takes the whole queue as one dictionary from receipt id to JSON string, the same shape
		/// that GetItemPurchaseQueue returns; the per-receipt methods above each work on a single
		/// entry.
		/// </summary>
		bool SetItemPurchaseQueue(Dictionary<string, string> purchaseQueue);
		Dictionary<string, string> GetItemPurchaseQueue();
		/// <summary>
		/// IsTransactionIdDistinct and InsertDistinctTransactionId are two separate calls, and this
		/// interface does not make a check followed by an insert atomic.
		/// </summary>
		bool IsTransactionIdDistinct(string transactionId);
		bool InsertDistinctTransactionId(string transactionId);
	}
}
