/*
 * Keeps each kind of economy data in an in-memory DAO and mirrors every change into a file-backed
 * store, reading all of them back on Startup. Startup must run before any other member except
 * AddCounter, because until then every DAO field is null; OnDestroy saves, then nulls the fields
 * again, and a later Startup rebuilds them. Whole lists such as goods, messages, the catalog and
 * tracking events are rewritten through FileUtil after each change. Reads come from memory, except
 * the real-money record lists, which come from the transaction file DAO.
 */
using System.Collections.Generic;
using System;
namespace Economy {
	/// <summary>
	/// The persistent local storage: every store is cached in memory and written through to the
	/// PlayerPrefs stores of FileUtil, so a restart finds all of it again. Balances, inventory and
	/// virtual transaction records reach disk in batches, on SaveTransactionsToDisk.
	/// </summary>
	public class DefaultLocalStorage : LocalStorage {
		/// <summary>
		/// Tag for EconomyLog lines; Startup uses it when it detects a new login identification.
		/// </summary>
		private const string LOG_TAG = "LOCAL_STORAGE";

		/// <summary>
		/// The constructor is public, so the shared instance from GetInstance is not the only one
		/// that can exist.
		/// </summary>
		public DefaultLocalStorage() {}

		/// <summary>
		/// Created by the static initializer and not started; Startup still has to be called on it.
		/// </summary>
		private static readonly DefaultLocalStorage instance = new DefaultLocalStorage();

		public static DefaultLocalStorage GetInstance() {
			return instance;
		}

		/// <summary>
		/// Lets Startup and OnDestroy each do their work once per start and stop cycle.
		/// </summary>
		protected bool started;
		protected ConfigurationDataInMemoryDao configurationDataInMemoryDao;
		protected GoodsInMemoryDao goodsInMemoryDao;
		protected PlayerMessageInMemoryDao playerMessageInMemoryDao;
		protected UserAccountInMemoryDao userAccountInMemoryDao;
		protected CatalogInMemoryDao catalogInMemoryDao;
		protected CountersInMemoryDao countersInMemoryDao;
		protected TrackingEventInMemoryDao trackingEventsInMemoryDao;
		protected TransactionHistoryInMemoryDao transactionHistoryInMemoryDao;
		protected TransactionHistoryFileDao transactionHistoryFileDao;
		/// <summary>
		/// Created only by this class's Startup; the web variant leaves it null and keeps the
		/// account and the used transaction ids in memory only.
		/// </summary>
		private UserAccountFileDao userAccountFileDao;

		#region Init and shut down
		/// <summary>
		/// Writes what is still only in memory, then drops the caches.
		/// </summary>
		public virtual void OnDestroy() {
			// OnDestroy before Startup, or a second OnDestroy, returns here; the DAO fields would
			// otherwise be null when dereferenced below.
			if (!started) {
				return;
			}
			// Saving comes before the fields are nulled, since anything the file DAOs still hold
			// in memory would be lost with them.
			SaveTransactionsToDisk();
			// Counters not yet moved into the collection would be lost with the cache.
			countersInMemoryDao.PrepareCountersForSync();
			PersistCountersCollection();

			// After this, any member other than AddCounter throws until Startup runs again.
			started = false;
			configurationDataInMemoryDao = null;
			goodsInMemoryDao = null;
			playerMessageInMemoryDao = null;
			userAccountInMemoryDao = null;
			catalogInMemoryDao = null;
			countersInMemoryDao = null;
			trackingEventsInMemoryDao = null;

			transactionHistoryInMemoryDao = null;
			transactionHistoryFileDao = null;
			userAccountFileDao = null;
		}

		/// <summary>
		/// Creates the caches and fills them from the file stores. When the stored data belongs to
		/// another login identification, it is wiped first. A repeated call is a no-op.
		/// </summary>
		public virtual bool Startup(string loginIdentification) {
			// A repeated call ignores its loginIdentification, so switching to another identity
			// needs OnDestroy first.
			if (started) {
				return true;
			}

			configurationDataInMemoryDao = new ConfigurationDataInMemoryDao();
			goodsInMemoryDao = new GoodsInMemoryDao();
			playerMessageInMemoryDao = new PlayerMessageInMemoryDao();
			userAccountInMemoryDao = new UserAccountInMemoryDao();
			catalogInMemoryDao = new CatalogInMemoryDao();
			countersInMemoryDao = new CountersInMemoryDao();
			trackingEventsInMemoryDao = new TrackingEventInMemoryDao();
			userAccountFileDao = new UserAccountFileDao();
			transactionHistoryFileDao = new TransactionHistoryFileDao();
			// The used transaction ids are read from the file DAO before the identity check below.
			transactionHistoryInMemoryDao = new TransactionHistoryInMemoryDao(transactionHistoryFileDao.GetDistinctTransactionIds());

			string storedLoginIdentification = userAccountFileDao.GetLoginIdentification();
			// A null stored identification means nothing was stored yet, so nothing is wiped.
			// Example: stored "A" and new "B" wipes everything; stored "A" and new "A" keeps the
			// data.
			if (storedLoginIdentification != null && storedLoginIdentification != loginIdentification) {
				EconomyLog.i(LOG_TAG, "New startup detected: " + loginIdentification);
				WipeAll();
			}

			// These reads come after the identity check, so after a wipe they read the wiped
			// stores and data of the previous identity never reaches the caches.
			transactionHistoryInMemoryDao.SetItemPurchaseQueue(transactionHistoryFileDao.GetItemPurchaseQueue());
			transactionHistoryInMemoryDao.SetTransactionRecords(transactionHistoryFileDao.GetTransactionRecords());

			// Each stored dictionary is turned back into an object with its type's FromDictionary.
			configurationDataInMemoryDao.SetCurrencies(FileUtil.GetInstance().Read(FileUtil.DatabaseType.ConfigurationData).ConvertAll(Currency.FromDictionary));
			goodsInMemoryDao.SetGoods(FileUtil.GetInstance().Read(FileUtil.DatabaseType.Goods).ConvertAll(Good.FromDictionary));

			Dictionary<string, object> catalog = FileUtil.GetInstance().ReadOne(FileUtil.DatabaseType.Catalog);
			// An empty dictionary from ReadOne means no catalog was stored, so the cache is wiped
			// instead of parsed.
			if (catalog.Count > 0) {
				catalogInMemoryDao.SetCatalog(Catalog.FromDictionary(catalog));
			} else {
				catalogInMemoryDao.WipeAll();
			}

			playerMessageInMemoryDao.SetPlayerMessages(FileUtil.GetInstance().Read(FileUtil.DatabaseType.PlayerMessage).ConvertAll(PlayerMessage.FromDictionary));

			// Unlike the catalog, an empty stored dictionary is passed to
			// CountersCollection.FromDictionary as is.
			countersInMemoryDao.SetCountersCollection(CountersCollection.FromDictionary(FileUtil.GetInstance().ReadOne(FileUtil.DatabaseType.Counters)));

			trackingEventsInMemoryDao.AddEventsToQueue(FileUtil.GetInstance().Read(FileUtil.DatabaseType.EventTrackingEvent).ConvertAll(PurchaseTrackingEvent.FromDictionary));

			userAccountInMemoryDao.SetBalances(userAccountFileDao.GetBalances());
			userAccountInMemoryDao.SetInventory(userAccountFileDao.GetInventory());
			userAccountInMemoryDao.SetInventoryExpiries(userAccountFileDao.GetInventoryExpiries());
			userAccountInMemoryDao.SetCohorts(userAccountFileDao.GetCohorts());
			userAccountInMemoryDao.SetCatalogTimestamp(userAccountFileDao.GetCatalogTimestamp());
			userAccountInMemoryDao.SetGoodsTimestamp(userAccountFileDao.GetGoodsTimestamp());
			userAccountInMemoryDao.SetTrack(userAccountFileDao.GetTrack());
			userAccountInMemoryDao.SetServerTimeOffset(userAccountFileDao.GetServerTimeOffset());
			// Records the new identity in memory and in the file DAO, so the next Startup with the
			// same identity keeps the data.
			SetLoginIdentification(loginIdentification);

			started = true;
			return true;
		}

		/// <summary>
		/// Wipe all the cached data and every file store
		/// </summary>
		public virtual void WipeAll() {
			// Needs the DAOs that Startup creates; Startup itself calls this after creating them
			// and before filling the caches. The DAOs are wiped first, then the FileUtil stores.
			configurationDataInMemoryDao.WipeAll();
			goodsInMemoryDao.WipeAll();
			userAccountInMemoryDao.WipeAll();
			playerMessageInMemoryDao.WipeAll();
			catalogInMemoryDao.WipeAll();
			countersInMemoryDao.WipeAll();
			trackingEventsInMemoryDao.wipeAll();
			transactionHistoryFileDao.WipeAll();
			transactionHistoryInMemoryDao.WipeAll();
			userAccountFileDao.WipeAll();
			FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.ConfigurationData);
			FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.Goods);
			FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.Catalog);
			FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.PlayerMessage);
			FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.Counters);
			FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.EventTrackingEvent);
		}
		#endregion

		#region configuration data
		public virtual bool SetCurrencies(List<Currency> currencies) {
			// Returns the memory DAO's result; the file write that follows has no effect on it.
			bool ret = configurationDataInMemoryDao.SetCurrencies(currencies);
			FileUtil.GetInstance().Write(FileUtil.DatabaseType.ConfigurationData, currencies.ConvertAll(currency => currency.ToDictionary()));
			return ret;
		}

		public List<Currency> GetCurrencies() {
			return configurationDataInMemoryDao.GetCurrencies();
		}

		public List<string> GetCurrencyCodes() {
			// Codes are in the same order as GetCurrencies, which lets GetCurrency use the ordinal
			// as an index into that list.
			List<string> codes = new List<string>();
			foreach (Currency currency in GetCurrencies()) {
				codes.Add(currency.Code);
			}
			return codes;
		}

		public Currency GetCurrency(string currencyCode) {
			// Example: with codes "coins" and "gems", "gems" gives ordinal 1 and the second
			// currency; an unknown code gives -1 and null.
			int ordinal = GetCurrencyOrdinal(currencyCode);
			return ordinal < 0 ? null : GetCurrencies()[ordinal];
		}

		public int GetNumberOfCurrencies() {
			return GetCurrencies().Count;
		}

		public int GetCurrencyOrdinal(string currencyCode) {
			// IndexOf returns the first match or -1; the list of codes is rebuilt on every call.
			return GetCurrencyCodes().IndexOf(currencyCode);
		}
		#endregion

		#region goods
		/// <summary>
		/// The explicit interface members forward to protected virtual methods, so subclasses can
		/// override them, while callers can reach them only through a LocalStorage reference.
		/// </summary>
		bool LocalStorage.AddGoods(List<Good> goods) {
			return AddGoods(goods);
		}

		bool LocalStorage.SetGoods(List<Good> goods) {
			return SetGoods(goods);
		}

		/// <summary>
		/// Add the new goods to the end of list
		/// </summary>
		protected virtual bool AddGoods(List<Good> goods) {
			// When goods are disabled the call reports success without storing anything.
			if (EconomyConfiguration.GetInstance().DisableGoods) {
				return true;
			}
			// The whole goods list is rewritten after the add, not only the new goods.
			bool ret = goodsInMemoryDao.AddGoods(goods);
			WriteGoods();
			return ret;
		}

		/// <summary>
		/// Set the new goods with complete new goods list
		/// </summary>
		protected virtual bool SetGoods(List<Good> goods) {
			if (EconomyConfiguration.GetInstance().DisableGoods) {
				return true;
			}
			// Returns the memory DAO's result; the whole list is then rewritten to the goods
			// store.
			bool ret = goodsInMemoryDao.SetGoods(goods);
			WriteGoods();
			return ret;
		}

		public List<Good> GetGoods() {
			return goodsInMemoryDao.GetGoods();
		}

		public Good GetGood(string goodCode) {
			// Linear search that returns the first good with the code, or null when none has it.
			foreach (Good good in GetGoods()) {
				if (good.Code == goodCode) {
					return good;
				}
			}
			return null;
		}

		private void WriteGoods() {
			FileUtil.GetInstance().Write(FileUtil.DatabaseType.Goods, GetGoods().ConvertAll(good => good.ToDictionary()));
		}
		#endregion

		#region Cohort
		public virtual bool SetCohorts(List<Cohort> cohorts) {
			// Like the other account setters here, the file DAO is written first and the memory
			// DAO's result is returned.
			userAccountFileDao.SetCohorts(cohorts);
			return userAccountInMemoryDao.SetCohorts(cohorts);
		}
		#endregion

		#region Inventory
		public virtual bool SetInventory(Dictionary<string, long> inventory) {
			userAccountFileDao.SetInventory(inventory);
			return userAccountInMemoryDao.SetInventory(inventory);
		}

		public Dictionary<string, long> GetInventory() {
			return userAccountInMemoryDao.GetInventory();
		}

		public virtual bool SetInventoryExpiries(Dictionary<string, DateTime> inventoryExpiries) {
			userAccountFileDao.SetInventoryExpiries(inventoryExpiries);
			return userAccountInMemoryDao.SetInventoryExpiries(inventoryExpiries);
		}
		#endregion

		#region Balance
		public virtual bool SetBalances(Dictionary<string, long> balances) {
			userAccountFileDao.SetBalances(balances);
			return userAccountInMemoryDao.SetBalances(balances);
		}

		public Dictionary<string, long> GetBalances() {
			return userAccountInMemoryDao.GetBalances();
		}

		/// <summary>
		/// Goes through the virtual setters, so each variant stores the data its own way.
		/// </summary>
		public void StorePlayerData(EconomyPlayerData playerData, bool flushToDisk) {
			// Balances, inventory, expiries and cohorts are stored in that order before the
			// optional save, so the save covers all four; with flushToDisk false they wait for a
			// later SaveTransactionsToDisk.
			SetBalances(playerData.KeyedBalances);
			SetInventory(playerData.Inventory);
			SetInventoryExpiries(playerData.InventoryExpiries);
			SetCohorts(playerData.Cohorts);
			if (flushToDisk) {
				SaveTransactionsToDisk();
			}
		}
		#endregion

		#region Player message
		public virtual bool AcknowledgePlayerMessage(string code) {
			// The message list is rewritten even when the acknowledgement returns false.
			bool ret = playerMessageInMemoryDao.AcknowledgePlayerMessage(code);
			WritePlayerMessages();
			return ret;
		}

		public virtual bool SetPlayerMessages(List<PlayerMessage> playerMessages) {
			bool ret = playerMessageInMemoryDao.SetPlayerMessages(playerMessages);
			WritePlayerMessages();
			return ret;
		}

		public List<PlayerMessage> GetPlayerMessages() {
			return playerMessageInMemoryDao.GetPlayerMessages();
		}

		private void WritePlayerMessages() {
			FileUtil.GetInstance().Write(FileUtil.DatabaseType.PlayerMessage, GetPlayerMessages().ConvertAll(playerMessage => playerMessage.ToDictionary()));
		}
		#endregion

		#region catalog
		bool LocalStorage.AddCatalog(Catalog catalog) {
			return AddCatalog(catalog);
		}

		bool LocalStorage.SetCatalog(Catalog catalog) {
			return SetCatalog(catalog);
		}

		/// <summary>
		/// Merge the catalog with the old catalog
		/// </summary>
		protected virtual bool AddCatalog(Catalog catalog) {
			// With no cached catalog, the new one is stored as is; otherwise it is combined into
			// the old one.
			Catalog oldCatalog = catalogInMemoryDao.GetCatalog();
			bool ret = catalogInMemoryDao.SetCatalog(oldCatalog != null ? oldCatalog.Combine(catalog) : catalog);
			WriteCatalog();
			return ret;
		}

		/// <summary>
		/// Set the catalog with new catalog data
		/// </summary>
		protected virtual bool SetCatalog(Catalog catalog) {
			bool ret = catalogInMemoryDao.SetCatalog(catalog);
			WriteCatalog();
			return ret;
		}

		/// <summary>
		/// An empty catalog stands in until one is stored.
		/// </summary>
		public Catalog GetCatalog() {
			Catalog catalog = catalogInMemoryDao.GetCatalog();
			// The empty Catalog returned here is not stored, so each call before a catalog is set
			// yields a new object.
			return catalog != null ? catalog : new Catalog();
		}

		/// <summary>
		/// Each dictionary is keyed by item code and applied on its own, so an item can appear in
		/// any of the three; the catalog is written once, after all updates.
		/// </summary>
		public virtual void UpdateItemsFromPaymentProvider(Dictionary<string, string> localizedNames, Dictionary<string, string> localizedDescriptions, Dictionary<string, Price> localizedPrices) {
			foreach (string itemCode in localizedNames.Keys) {
				catalogInMemoryDao.UpdateLocalizedNameFromPaymentSource(itemCode, localizedNames[itemCode]);
			}
			foreach (string itemCode in localizedDescriptions.Keys) {
				catalogInMemoryDao.UpdateLocalizedDescriptionFromPaymentSource(itemCode, localizedDescriptions[itemCode]);
			}
			foreach (string itemCode in localizedPrices.Keys) {
				catalogInMemoryDao.UpdateLocalizedPriceFromPaymentSource(itemCode, localizedPrices[itemCode]);
			}
			WriteCatalog();
		}

		/// <summary>
		/// Same steps as the overload above, with prices given as strings.
		/// </summary>
		public virtual void UpdateItemsFromPaymentProvider(Dictionary<string, string> localizedNames, Dictionary<string, string> localizedDescriptions, Dictionary<string, string> localizedPrices) {
			foreach (string itemCode in localizedNames.Keys) {
				catalogInMemoryDao.UpdateLocalizedNameFromPaymentSource(itemCode, localizedNames[itemCode]);
			}
			foreach (string itemCode in localizedDescriptions.Keys) {
				catalogInMemoryDao.UpdateLocalizedDescriptionFromPaymentSource(itemCode, localizedDescriptions[itemCode]);
			}
			foreach (string itemCode in localizedPrices.Keys) {
				catalogInMemoryDao.UpdateLocalizedPriceFromPaymentSource(itemCode, localizedPrices[itemCode]);
			}
			WriteCatalog();
		}

		private void WriteCatalog() {
			// Goes through GetCatalog, so an empty catalog is written when none is cached.
			FileUtil.GetInstance().WriteOne(FileUtil.DatabaseType.Catalog, GetCatalog().ToDictionary());
		}
		#endregion

		#region transaction history
		/// <summary>
		/// Writes the virtual transaction records and the account, which are kept in memory between
		/// these calls.
		/// </summary>
		public virtual void SaveTransactionsToDisk() {
			// Called by StorePlayerData when asked, by both bulk incurred-record updates and by
			// OnDestroy.
			transactionHistoryFileDao.FlushVirtualTransactions();
			userAccountFileDao.FlushUserAccount();
		}

		// The memory and file stores hold the same virtual record objects, so an in-place change
		// made through one store reaches the other.
		public virtual bool AddVirtualTransactionRecord(TransactionRecord transactionRecord, bool isSet) {
			// The memory DAO's result is returned; both account stores then apply the record, with
			// isSet passed through unchanged.
			bool ret = transactionHistoryInMemoryDao.AddVirtualTransactionRecord(transactionRecord);
			transactionHistoryFileDao.AddVirtualTransactionRecord(transactionRecord);
			userAccountInMemoryDao.ApplyTransaction(transactionRecord, isSet);
			userAccountFileDao.ApplyTransaction(transactionRecord, isSet);
			return ret;
		}

		public bool AddRealTransactionRecord(TransactionRecord transactionRecord, bool isSet) {
			// For real-money records the file DAO goes first and its result is returned. The
			// account file DAO is applied only when it exists, which is only after this class's
			// Startup.
			bool ret = transactionHistoryFileDao.AddRealTransactionRecord(transactionRecord);
			transactionHistoryInMemoryDao.AddRealTransactionRecord(transactionRecord);
			userAccountInMemoryDao.ApplyTransaction(transactionRecord, isSet);
			if (userAccountFileDao != null) {
				userAccountFileDao.ApplyTransaction(transactionRecord, isSet);
			}
			return ret;
		}

		public TransactionRecord GetTransactionRecord(string transactionIdentifier) {
			return transactionHistoryInMemoryDao.GetTransactionRecord(transactionIdentifier);
		}

		public virtual bool DeleteRealTransactionRecord(string transactionIdentifier) {
			transactionHistoryInMemoryDao.DeleteVirtualTransactionRecord(transactionIdentifier);
			return transactionHistoryFileDao.DeleteRealTransactionRecord(transactionIdentifier);
		}

		public virtual bool UpdateVirtualTransactionStatus(string transactionIdentifier, TransactionStatus status) {
			// Virtual updates return the memory DAO's result and real-money updates return the
			// file DAO's result, matching where each kind of record is read from.
			bool ret = transactionHistoryInMemoryDao.UpdateVirtualTransactionStatus(transactionIdentifier, status);
			transactionHistoryFileDao.UpdateVirtualTransactionStatus(transactionIdentifier, status);
			return ret;
		}

		public virtual bool UpdateRealTransactionStatus(string transactionIdentifier, TransactionStatus status) {
			bool ret = transactionHistoryFileDao.UpdateRealTransactionStatus(transactionIdentifier, status);
			transactionHistoryInMemoryDao.UpdateRealTransactionStatus(transactionIdentifier, status);
			return ret;
		}

		public virtual bool UpdateVirtualTransactionDigestAndStatus(string transactionIdentifier, string digest, TransactionStatus status) {
			bool ret = transactionHistoryInMemoryDao.UpdateVirtualTransactionDigestAndStatus(transactionIdentifier, digest, status);
			transactionHistoryFileDao.UpdateVirtualTransactionDigestAndStatus(transactionIdentifier, digest, status);
			return ret;
		}

		public bool UpdateRealTransactionDigestAndStatus(string transactionIdentifier, string digest, TransactionStatus status) {
			bool ret = transactionHistoryFileDao.UpdateRealTransactionDigestAndStatus(transactionIdentifier, digest, status);
			transactionHistoryInMemoryDao.UpdateRealTransactionDigestAndStatus(transactionIdentifier, digest, status);
			return ret;
		}

		public virtual bool UpdateTransactionTrack(string transactionIdentifier, int track) {
			// Only virtual records have their track updated here.
			bool ret = transactionHistoryInMemoryDao.UpdateVirtualTransactionTrack(transactionIdentifier, track);
			transactionHistoryFileDao.UpdateVirtualTransactionTrack(transactionIdentifier, track);
			return ret;
		}

		public virtual bool DeleteTransactionRecord(string transactionIdentifier) {
			bool ret = transactionHistoryInMemoryDao.DeleteVirtualTransactionRecord(transactionIdentifier);
			transactionHistoryFileDao.DeleteVirtualTransactionRecord(transactionIdentifier);
			return ret;
		}

		/// <summary>
		/// The record object is shared with the file store, so adding it once reaches both.
		/// </summary>
		public virtual bool AddAdjustmentToTransaction(string transactionIdentifier, AccountAdjustmentRecord adjustment) {
			bool ret = transactionHistoryInMemoryDao.AddAdjustmentToVirtualTransaction(transactionIdentifier, adjustment);
			// The account changes only when the memory DAO accepted the adjustment, so an unknown
			// transaction id leaves the balances as they are.
			if (ret) {
				userAccountInMemoryDao.ApplyAccountAdjustment(adjustment);
				userAccountFileDao.ApplyAccountAdjustment(adjustment);
			}
			return ret;
		}

		/// <summary>
		/// Incurred records, and records still without a status, which the transaction manager
		/// counts as incurred too.
		/// </summary>
		public List<TransactionRecord> GetIncurredVirtualTransactions() {
			return FilterRecords(transactionHistoryInMemoryDao.GetTransactionRecords(), false, TransactionStatus.None, TransactionStatus.Incurred);
		}

		public List<TransactionRecord> GetPendingVirtualTransactions() {
			return FilterRecords(transactionHistoryInMemoryDao.GetTransactionRecords(), false, TransactionStatus.Pending);
		}

		// Real-money records are read from the file store, which always holds their current status.
		public List<TransactionRecord> GetProcessedRealTransactions() {
			return FilterRecords(transactionHistoryFileDao.GetTransactionRecords(), true, TransactionStatus.Processed);
		}

		public List<TransactionRecord> GetPendingRealTransactions() {
			return FilterRecords(transactionHistoryFileDao.GetTransactionRecords(), true, TransactionStatus.Pending);
		}

		public List<TransactionRecord> GetFinishedRealTransactions() {
			return FilterRecords(transactionHistoryFileDao.GetTransactionRecords(), true, TransactionStatus.Finished);
		}

		public List<TransactionRecord> GetFailedRealTransactions() {
			return FilterRecords(transactionHistoryFileDao.GetTransactionRecords(), true, TransactionStatus.Failed);
		}

		private List<TransactionRecord> FilterRecords(List<TransactionRecord> records, bool realPurchase, params TransactionStatus[] statuses) {
			// Keeps the non-null records whose real-money flag matches and whose status is in the
			// list. Example: a Pending real-money record passes GetPendingRealTransactions but not
			// GetPendingVirtualTransactions.
			List<TransactionRecord> output = new List<TransactionRecord>();
			foreach (TransactionRecord record in records) {
				if (record != null && record.IsRealPurchase() == realPurchase && Array.IndexOf(statuses, record.Status) >= 0) {
					output.Add(record);
				}
			}
			return output;
		}

		public int GetHighestIncurredCheckpoint() {
			return transactionHistoryInMemoryDao.GetHighestIncurredCheckpoint();
		}

		public virtual void UpdateIncurredTransactionsTrack(int track, int checkpoint) {
			// Both stores are updated, then saved at once, unlike the single-record updates, which
			// wait for SaveTransactionsToDisk.
			transactionHistoryInMemoryDao.UpdateIncurredVirtualTransactionsTrack(track, checkpoint);
			transactionHistoryFileDao.UpdateIncurredVirtualTransactionsTrack(track, checkpoint);
			SaveTransactionsToDisk();
		}

		public virtual void UpdateIncurredTransactionsStatus(List<string> transactionIds) {
			transactionHistoryInMemoryDao.UpdateIncurredVirtualTransactionsStatus(transactionIds);
			transactionHistoryFileDao.UpdateIncurredVirtualTransactionsStatus(transactionIds);
			SaveTransactionsToDisk();
		}

		public bool IsTransactionIdDistinct(string transactionId) {
			return transactionHistoryInMemoryDao.IsTransactionIdDistinct(transactionId);
		}

		public bool InsertDistinctTransactionId(string transactionId) {
			// The id reaches the file store only when the account file DAO exists; the returned
			// result comes from the memory DAO.
			if (userAccountFileDao != null) {
				transactionHistoryFileDao.InsertDistinctTransactionId(transactionId);
			}
			return transactionHistoryInMemoryDao.InsertDistinctTransactionId(transactionId);
		}
		#endregion

		#region purchase queue
		// The queue is read from memory; after each change the file store gets a copy of it.
		public bool AddItemPurchaseToQueue(string requestId, string jsonData) {
			bool ret = transactionHistoryInMemoryDao.AddItemPurchaseToQueue(requestId, jsonData);
			transactionHistoryFileDao.SetItemPurchaseQueue(transactionHistoryInMemoryDao.GetItemPurchaseQueue());
			return ret;
		}

		public bool GetPurchasePendingApproval(string requestId) {
			// Answered from memory only.
			return transactionHistoryInMemoryDao.GetPurchasePendingApproval(requestId);
		}

		/// <summary>
		/// Purchases made outside a request have no request id, so there is nothing to delete.
		/// </summary>
		public bool DeleteItemPurchaseFromQueue(string requestId) {
			if (requestId == null) {
				return false;
			}
			bool ret = transactionHistoryInMemoryDao.DeleteItemPurchaseFromQueue(requestId);
			transactionHistoryFileDao.SetItemPurchaseQueue(transactionHistoryInMemoryDao.GetItemPurchaseQueue());
			return ret;
		}
		#endregion

		#region misc. storage operations
		public virtual void SetCatalogTimestamp(DateTime dateTime) {
			userAccountInMemoryDao.SetCatalogTimestamp(dateTime);
			userAccountFileDao.SetCatalogTimestamp(dateTime);
		}

		public virtual void SetGoodsTimestamp(DateTime dateTime) {
			// With goods disabled the timestamp stays as it is, matching AddGoods and SetGoods.
			if (EconomyConfiguration.GetInstance().DisableGoods) {
				return;
			}
			userAccountInMemoryDao.SetGoodsTimestamp(dateTime);
			userAccountFileDao.SetGoodsTimestamp(dateTime);
		}

		public virtual void SetLoginIdentification(string loginIdentification) {
			userAccountInMemoryDao.SetLoginIdentification(loginIdentification);
			userAccountFileDao.SetLoginIdentification(loginIdentification);
		}

		public virtual bool SetTrack(int track) {
			// Writes the file DAO first and returns the memory DAO's result.
			userAccountFileDao.SetTrack(track);
			return userAccountInMemoryDao.SetTrack(track);
		}

		public int GetTrack() {
			return userAccountInMemoryDao.GetTrack();
		}
		#endregion

		#region counters
		/// <summary>
		/// Counts made while this storage is not started (e.g. while the web variant starts) are
		/// dropped.
		/// </summary>
		public void AddCounter(Counter counter) {
			if (countersInMemoryDao != null) {
				countersInMemoryDao.AddCounter(counter);
			}
		}

		public bool ActiveCountersExist() {
			// Unlike AddCounter, the counter members below need Startup to have run.
			return countersInMemoryDao.ActiveCountersExist();
		}

		public bool IsCountersCollectionEmpty() {
			return countersInMemoryDao.GetCountersCollection().IsEmpty();
		}

		public CountersCollection PrepareCountersForSync() {
			// Changes only the memory DAO; PersistCountersCollection has to follow to store the
			// result, as it does in OnDestroy.
			return countersInMemoryDao.PrepareCountersForSync();
		}

		public virtual void PersistCountersCollection() {
			FileUtil.GetInstance().WriteOne(FileUtil.DatabaseType.Counters, countersInMemoryDao.GetCountersCollection().ToDictionary());
		}

		public virtual void WipeCountersCollection() {
			// Clears the memory collection and the counters file together.
			countersInMemoryDao.WipeCountersCollection();
			FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.Counters);
		}
		#endregion

		#region server time
		public virtual bool SetServerTimeOffset(TimeSpan serverTimeOffset) {
			userAccountFileDao.SetServerTimeOffset(serverTimeOffset);
			return userAccountInMemoryDao.SetServerTimeOffset(serverTimeOffset);
		}

		public TimeSpan GetServerTimeOffset() {
			return userAccountInMemoryDao.GetServerTimeOffset();
		}
		#endregion

		#region Tracking Queue
		public virtual void AddEventToQueue(TrackingEvent current) {
			// An interval of zero stops events from being queued or updated; deletes still go
			// through.
			if (EconomyConfiguration.GetInstance().GameConfig.EventSerderInterval() == 0) {
				return;
			}
			trackingEventsInMemoryDao.AddEventToQueue(current);
			WriteEvents();
		}

		public virtual void UpdateEventInQueue(TrackingEvent current) {
			if (EconomyConfiguration.GetInstance().GameConfig.EventSerderInterval() == 0) {
				return;
			}
			trackingEventsInMemoryDao.UpdateEventInQueue(current);
			WriteEvents();
		}

		public virtual void DeleteEventsFromQueue(List<TrackingEvent> events) {
			// Not gated by the send interval, so queued events can always be removed.
			trackingEventsInMemoryDao.DeleteEventsFromQueue(events);
			WriteEvents();
		}

		public virtual void DeleteAllEvents() {
			trackingEventsInMemoryDao.wipeAll();
			WriteEvents();
		}

		public List<TrackingEvent> GetEventsByNumber(int max) {
			// Returns at most max events from the memory queue.
			return trackingEventsInMemoryDao.GetEventsByNumber(max);
		}

		public List<TrackingEvent> GetAllEvents() {
			return trackingEventsInMemoryDao.allEvents();
		}

		private void WriteEvents() {
			// Rewrites the whole event queue from memory after each change.
			FileUtil.GetInstance().Write(FileUtil.DatabaseType.EventTrackingEvent, GetAllEvents().ConvertAll(trackingEvent => trackingEvent.ToDictionary()));
		}
		#endregion
	}
}
