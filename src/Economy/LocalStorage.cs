using System;
using System.Collections.Generic;

namespace Economy {
	/// <summary>
	/// The economy's local storage, as LocalStorageFactory hands it out: currencies, goods,
	/// catalog, the player's account and messages, transaction records, the purchase queue,
	/// counters and tracking events.
	/// </summary>
	public interface LocalStorage {
		#region Init and shut down
		bool Startup(string loginIdentification);
		void OnDestroy();
		#endregion

		#region configuration data
		bool SetCurrencies(List<Currency> currencies);
		List<Currency> GetCurrencies();
		List<string> GetCurrencyCodes();
		/// <summary>null when the code is unknown</summary>
		Currency GetCurrency(string currencyCode);
		int GetNumberOfCurrencies();
		/// <summary>Index of the currency in GetCurrencies(), -1 when the code is unknown</summary>
		int GetCurrencyOrdinal(string currencyCode);
		#endregion

		#region goods
		bool SetGoods(List<Good> goods);
		bool AddGoods(List<Good> goods);
		/// <summary>null when the code is unknown</summary>
		Good GetGood(string goodCode);
		#endregion

		#region catalog
		bool SetCatalog(Catalog catalog);
		/// <summary>Merges the catalog into the stored one</summary>
		bool AddCatalog(Catalog catalog);
		/// <summary>Never null; an empty catalog until one is stored</summary>
		Catalog GetCatalog();
		void UpdateItemsFromPaymentProvider(Dictionary<string, string> localizedNames, Dictionary<string, string> localizedDescriptions, Dictionary<string, Price> localizedPrices);
		#endregion

		#region player account
		Dictionary<string, long> GetInventory();
		Dictionary<string, long> GetBalances();
		/// <summary>
		/// Replaces balances, inventory, expiries and cohorts with the player data; with
		/// flushToDisk the account is written at once instead of on the next SaveTransactionsToDisk.
		/// </summary>
		void StorePlayerData(EconomyPlayerData playerData, bool flushToDisk);
		#endregion

		#region Player message
		bool AcknowledgePlayerMessage(string code);
		bool SetPlayerMessages(List<PlayerMessage> playerMessages);
		List<PlayerMessage> GetPlayerMessages();
		#endregion

		#region transaction history
		void SaveTransactionsToDisk();
		bool AddVirtualTransactionRecord(TransactionRecord transactionRecord, bool isSet);
		bool AddRealTransactionRecord(TransactionRecord transactionRecord, bool isSet);
		/// <summary>null when the id is unknown</summary>
		TransactionRecord GetTransactionRecord(string transactionIdentifier);
		bool UpdateVirtualTransactionStatus(string transactionIdentifier, TransactionStatus status);
		bool UpdateRealTransactionStatus(string transactionIdentifier, TransactionStatus status);
		bool UpdateRealTransactionDigestAndStatus(string transactionIdentifier, string digest, TransactionStatus status);
		bool DeleteTransactionRecord(string transactionIdentifier);
		bool AddAdjustmentToTransaction(string transactionIdentifier, AccountAdjustmentRecord adjustment);
		List<TransactionRecord> GetIncurredVirtualTransactions();
		List<TransactionRecord> GetPendingVirtualTransactions();
		List<TransactionRecord> GetProcessedRealTransactions();
		List<TransactionRecord> GetPendingRealTransactions();
		List<TransactionRecord> GetFinishedRealTransactions();
		List<TransactionRecord> GetFailedRealTransactions();
		int GetHighestIncurredCheckpoint();
		void UpdateIncurredTransactionsTrack(int track, int checkpoint);
		void UpdateIncurredTransactionsStatus(List<string> transactionIds);
		/// <summary>True when the id has not been used yet</summary>
		bool IsTransactionIdDistinct(string transactionId);
		bool InsertDistinctTransactionId(string transactionId);
		#endregion

		#region purchase queue
		/// <summary>jsonData is a JSON object (variant code, tracking id, additional properties)</summary>
		bool AddItemPurchaseToQueue(string requestId, string jsonData);
		bool GetPurchasePendingApproval(string requestId);
		/// <summary>A null requestId deletes nothing</summary>
		bool DeleteItemPurchaseFromQueue(string requestId);
		#endregion

		#region misc. storage operations
		void SetCatalogTimestamp(DateTime dateTime);
		void SetGoodsTimestamp(DateTime dateTime);
		bool SetTrack(int track);
		int GetTrack();
		bool SetServerTimeOffset(TimeSpan serverTimeOffset);
		TimeSpan GetServerTimeOffset();
		#endregion

		#region counters
		void AddCounter(Counter counter);
		bool ActiveCountersExist();
		bool IsCountersCollectionEmpty();
		CountersCollection PrepareCountersForSync();
		void PersistCountersCollection();
		void WipeCountersCollection();
		#endregion

		#region Tracking Queue
		void AddEventToQueue(TrackingEvent current);
		void UpdateEventInQueue(TrackingEvent current);
		void DeleteEventsFromQueue(List<TrackingEvent> events);
		List<TrackingEvent> GetEventsByNumber(int max);
		List<TrackingEvent> GetAllEvents();
		#endregion
	}
}
