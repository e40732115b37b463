/*
 * A DefaultLocalStorage variant that keeps almost all state in in-memory DAOs for the life of the
 * session. Startup builds each DAO once, guarded by started. It then copies the purchase queue and
 * transaction records from TransactionHistoryFileDao into the in-memory transaction DAO.
 * Real-transaction deletes go to the file DAO alone, while status updates touch both. Most other
 * overrides pass straight to one DAO, and a few combine steps, such as recording a virtual
 * transaction and then applying it to the account. SaveTransactionsToDisk and
 * PersistCountersCollection are empty here. Every member except Startup and OnDestroy assumes
 * Startup has run, because the DAO fields are null before it and after OnDestroy.
 */
using System.Collections;
using System.Collections.Generic;
using System;
namespace Economy {
	public class WebLocalStorage : DefaultLocalStorage {
        private const string LOG_TAG = "LOCAL_STORAGE";
	    
		public WebLocalStorage() {}

        /// <summary>
        /// Built once when the type initializes. GetInstance is declared with new, so it hides the
        /// base static method instead of overriding it, and only calls made through WebLocalStorage
        /// return this instance.
        /// </summary>
        private static readonly WebLocalStorage instance = new WebLocalStorage();

		public static new WebLocalStorage GetInstance() {
			return instance;
		}
        
		#region Init and shut down
		/// <summary>
		/// End this instance, clean up the cache
		/// </summary>
		public override void OnDestroy() {
			// Clearing started lets a later Startup rebuild every DAO. Until then, any member that
			// uses a DAO hits a null field. In-memory data is dropped, not saved.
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
		}
		/// <summary>
		/// Initialize this instance, create the in-memory caches and load the purchase queue
		/// and transaction records from the file storage
		/// </summary>
		/// <returns>
		/// The startup.
		/// </returns>
		/// <param name='loginIdentification'>
		/// Login identification.
		/// </param>
		public override bool Startup(string loginIdentification) {
            // A repeat call returns at once, so a different login identification on a later call
            // is neither logged nor reloaded.
            if (started) {
                return true;
            }
            
			configurationDataInMemoryDao = new ConfigurationDataInMemoryDao();
			goodsInMemoryDao = new GoodsInMemoryDao();
			playerMessageInMemoryDao = new PlayerMessageInMemoryDao();
			userAccountInMemoryDao = new UserAccountInMemoryDao();
			catalogInMemoryDao = new CatalogInMemoryDao();
			transactionHistoryInMemoryDao = new TransactionHistoryInMemoryDao(null);
			transactionHistoryFileDao = new TransactionHistoryFileDao();
            countersInMemoryDao = new CountersInMemoryDao();
            trackingEventsInMemoryDao = new TrackingEventInMemoryDao();

            EconomyLog.i(LOG_TAG, "New web startup detected: " + loginIdentification);
            TrackHelper.LogStartupWebUser();

			// The queue is loaded before the records, and both come from the file DAO constructed
			// just above.
			Dictionary<string, string> itemPurchaseQueue = transactionHistoryFileDao.GetItemPurchaseQueue();
			transactionHistoryInMemoryDao.SetItemPurchaseQueue(itemPurchaseQueue);
				
			List<TransactionRecord> transactionRecords = transactionHistoryFileDao.GetTransactionRecords();
			transactionHistoryInMemoryDao.SetTransactionRecords(transactionRecords);
			
			// Set only after loading succeeds. If loading throws, started stays false and the next
			// Startup rebuilds all DAOs from scratch.
			started = true;
			return true;
		}
		/// <summary>
		/// Wipe all the cached data and the transaction history file
		/// </summary>
		
		public override void WipeAll() {
			// Clears every in-memory DAO and also the transaction history file. It requires a
			// completed Startup, since the fields are null otherwise.
			configurationDataInMemoryDao.WipeAll();
			goodsInMemoryDao.WipeAll();
			userAccountInMemoryDao.WipeAll();
			playerMessageInMemoryDao.WipeAll();
			catalogInMemoryDao.WipeAll();
			countersInMemoryDao.WipeAll();
			trackingEventsInMemoryDao.wipeAll();
			transactionHistoryFileDao.WipeAll();
			transactionHistoryInMemoryDao.WipeAll();
		}
		#endregion
		
		#region configuration data
		/// <summary>
		/// Replace the currencies with new data
		/// </summary>
		/// <param name='currencies'>
		/// New Currencies
		/// </param>
		public override bool SetCurrencies(List<Currency> currencies) {
			return configurationDataInMemoryDao.SetCurrencies(currencies);
		}
        
        #endregion
		
		#region goods
		/// <summary>
		/// Add the new goods to the end of list
		/// </summary>
		/// <param name='goods'>
		/// New Goods
		/// </param>
		protected override bool AddGoods(List<Good> goods) {
			// When goods are disabled, nothing is stored but true is still returned, so callers
			// see success and the goods stay as they were.
			if(!EconomyConfiguration.GetInstance().DisableGoods)
				return goodsInMemoryDao.AddGoods(goods);
            return true;
		}



		/// <summary>
		/// Set the new goods with complelte new goods list
		/// </summary>
		/// <param name='goods'>
		/// New Goods
		/// </param>
		protected override bool SetGoods(List<Good> goods) {
			if(!EconomyConfiguration.GetInstance().DisableGoods)
				return goodsInMemoryDao.SetGoods(goods);
            return true;
            
		}
		#endregion
		
		#region Cohort
		/// <summary>
		/// Replace the cohorts with new data
		/// </summary>
		/// <param name='cohorts'>
		/// New Cohorts
		/// </param>
		public override bool SetCohorts(List<Cohort> cohorts) {
			return userAccountInMemoryDao.SetCohorts(cohorts);
		}
		
		#endregion
		
		#region Inventory
		/// <summary>
		/// Replace the inventory with new inventory data
		/// </summary>
		/// <param name='inventory'>
		/// New inventory
		/// </param>
		public override bool SetInventory(Dictionary<string, long> inventory) {
			return userAccountInMemoryDao.SetInventory(inventory);
		}
		/// <summary>
		/// Set the new inventory expiries
		/// </summary>
		/// <param name='inventoryExpiries'>
		/// New inventory expiries
		/// </param>
		public override bool SetInventoryExpiries(Dictionary<string, DateTime> inventoryExpiries) {
			return userAccountInMemoryDao.SetInventoryExpiries(inventoryExpiries);
		}
		#endregion
		
		#region Balance
		/// <summary>
		/// Set the new balance with new balance data
		/// </summary>
		/// <param name='balances'>
		/// New Balance
		/// </param>
		public override bool SetBalances(Dictionary<string, long> balances) {
			return userAccountInMemoryDao.SetBalances(balances);
		}
		#endregion
		
		#region Player message
		/// <summary>
		/// Acknowledges the player message by a given id.
		/// </summary>
		/// <returns>
		/// whether the operation is success or not
		/// </returns>
		/// <param name='code'>The Player message code to acknowledge. </param>
		public override bool AcknowledgePlayerMessage(string code) {
			return playerMessageInMemoryDao.AcknowledgePlayerMessage(code);
		}
		
		/// <summary>
		/// Replace all the player message with new message list
		/// </summary>
		/// <param name='playerMessages'>
		/// Player message
		/// </param>
		public override bool SetPlayerMessages(List<PlayerMessage> playerMessages) {
			return playerMessageInMemoryDao.SetPlayerMessages(playerMessages);
		}
		#endregion
		
		#region catalog
		/// <summary>
		/// Merge the catalog with the old catalog
		/// </summary>
		/// <param name='catalog'>
		/// Catalog items.
		/// </param>
		protected override bool AddCatalog(Catalog catalog) {
			// With no stored catalog, the incoming one is stored as is. Otherwise the result of
			// oldCatalog.Combine(catalog) replaces the stored catalog.
			Catalog oldCatalog = catalogInMemoryDao.GetCatalog();
			Catalog newCatalog = catalog;
            if (oldCatalog != null) {
                newCatalog = oldCatalog.Combine(catalog);
            }
			return catalogInMemoryDao.SetCatalog(newCatalog);
		}
		/// <summary>
		/// Set the catalog with new catalog data
		/// </summary>
		/// <param name='catalog'>
		/// Catalog items.
		/// </param>
		protected override bool SetCatalog(Catalog catalog) {
			return catalogInMemoryDao.SetCatalog(catalog);
		}

        /// <summary>
        /// Applies names, descriptions and prices in three separate passes keyed by item code. A
        /// code present in only one dictionary updates only that field. This overload takes Price
        /// values, and the next takes price strings.
        /// </summary>
        public override void UpdateItemsFromPaymentProvider(Dictionary<string, string> localizedNames, Dictionary<string, string> localizedDescriptions, Dictionary<string, Price> localizedPrices)
        {
			foreach (string itemCode in localizedNames.Keys) { 
				catalogInMemoryDao.UpdateLocalizedNameFromPaymentSource(itemCode, localizedNames[itemCode]);
			}
			
			foreach (string itemCode in localizedDescriptions.Keys) { 
				catalogInMemoryDao.UpdateLocalizedDescriptionFromPaymentSource(itemCode, localizedDescriptions[itemCode]);
			}
			
			foreach (string itemCode in localizedPrices.Keys) { 
				catalogInMemoryDao.UpdateLocalizedPriceFromPaymentSource(itemCode, localizedPrices[itemCode]);
			}
        }

        public override void UpdateItemsFromPaymentProvider(Dictionary<string, string> localizedNames, Dictionary<string, string> localizedDescriptions, Dictionary<string, string> localizedPrices)
        {
			foreach (string itemCode in localizedNames.Keys) { 
				catalogInMemoryDao.UpdateLocalizedNameFromPaymentSource(itemCode, localizedNames[itemCode]);
			}
			
			foreach (string itemCode in localizedDescriptions.Keys) { 
				catalogInMemoryDao.UpdateLocalizedDescriptionFromPaymentSource(itemCode, localizedDescriptions[itemCode]);
			}
			
			foreach (string itemCode in localizedPrices.Keys) { 
				catalogInMemoryDao.UpdateLocalizedPriceFromPaymentSource(itemCode, localizedPrices[itemCode]);
			}
        }
		#endregion
		
		#region transaction history
		
		/// <summary>
		/// Empty in this class, so the calls to it below save nothing.
		/// </summary>
		public override void SaveTransactionsToDisk() {}
	
		/// <summary>
		/// The record is applied to the account even when adding it failed. The return value
		/// reflects only the add. isSet is passed to ApplyTransaction unchanged.
		/// </summary>
		public override bool AddVirtualTransactionRecord(TransactionRecord transactionRecord, bool isSet) {
			bool ret = transactionHistoryInMemoryDao.AddVirtualTransactionRecord(transactionRecord);
			userAccountInMemoryDao.ApplyTransaction(transactionRecord, isSet);
			return ret;
		}
		
		public override bool DeleteRealTransactionRecord(string transactionIdentifier) {
			return transactionHistoryFileDao.DeleteRealTransactionRecord(transactionIdentifier);
		}
		
		public override bool UpdateVirtualTransactionStatus(string transactionIdentifier, TransactionStatus status) {
			return transactionHistoryInMemoryDao.UpdateVirtualTransactionStatus(transactionIdentifier, status);
		}
		
		public override bool UpdateRealTransactionStatus(string transactionIdentifier,
			TransactionStatus status) {
			// Finished and Failed records are deleted from the file DAO, and that result is
			// returned without touching the in-memory DAO.
			if (status == TransactionStatus.Finished || status == TransactionStatus.Failed) {
				return transactionHistoryFileDao.DeleteRealTransactionRecord(transactionIdentifier);
			}
			
			bool ret = transactionHistoryFileDao.UpdateRealTransactionStatus(transactionIdentifier, status);
			// The && short-circuits, so when the file update fails the in-memory DAO is not
			// updated and false is returned.
			ret = ret && transactionHistoryInMemoryDao.UpdateRealTransactionStatus(transactionIdentifier, status);
			
			SaveTransactionsToDisk();
			return ret;
		}
		
		public override bool UpdateVirtualTransactionDigestAndStatus(string transactionIdentifier,
			string digest, TransactionStatus status) {
			return transactionHistoryInMemoryDao.UpdateVirtualTransactionDigestAndStatus(transactionIdentifier,
				digest, status);
		}
		
		public override bool UpdateTransactionTrack(string transactionIdentifier, int track) {
			return transactionHistoryInMemoryDao.UpdateVirtualTransactionTrack(transactionIdentifier, track);
			
		}
		
		public override bool DeleteTransactionRecord(string transactionIdentifier) {
			return transactionHistoryInMemoryDao.DeleteVirtualTransactionRecord(transactionIdentifier);
		}
		
		public override bool AddAdjustmentToTransaction(string transactionIdentifier,
			AccountAdjustmentRecord adjustment) {
			bool ret = transactionHistoryInMemoryDao.AddAdjustmentToVirtualTransaction(transactionIdentifier, adjustment);
			// The adjustment reaches the account balances only when the transaction accepted it,
			// which keeps balances and transaction history in step.
			if (ret) {
				userAccountInMemoryDao.ApplyAccountAdjustment(adjustment);
			}
			return ret;
		}
		#endregion
	
		#region misc. memory storage operations
		public override void SetCatalogTimestamp(DateTime dateTime) {
			userAccountInMemoryDao.SetCatalogTimestamp(dateTime);
		}
		
		public override void SetGoodsTimestamp(DateTime dateTime) {
			// Skipped when goods are disabled, matching AddGoods and SetGoods.
			if(!EconomyConfiguration.GetInstance().DisableGoods)
				userAccountInMemoryDao.SetGoodsTimestamp(dateTime);
		}
		
		public override void SetLoginIdentification(string loginIdentification) {
			userAccountInMemoryDao.SetLoginIdentification(loginIdentification);
		}
		
		public override bool SetTrack(int track) {
			return userAccountInMemoryDao.SetTrack(track);
		}
		
		public override void UpdateIncurredTransactionsTrack(int track, int checkpoint) {
			transactionHistoryInMemoryDao.UpdateIncurredVirtualTransactionsTrack(track, checkpoint);
			// This call does nothing here, since SaveTransactionsToDisk is empty in this class.
			SaveTransactionsToDisk();
		}
		
		public override void UpdateIncurredTransactionsStatus(List<string> transactionIds) {
			transactionHistoryInMemoryDao.UpdateIncurredVirtualTransactionsStatus(transactionIds);
			SaveTransactionsToDisk();
		}
        #endregion

        #region counters
        /// <summary>
        /// Empty here, so counters live only in memory for the session.
        /// </summary>
        public override void PersistCountersCollection() { }

        public override void WipeCountersCollection()
        {
            countersInMemoryDao.WipeCountersCollection();
        }
        #endregion

        #region server time
        public override bool SetServerTimeOffset(TimeSpan serverTimeOffset)
        {
            return userAccountInMemoryDao.SetServerTimeOffset(serverTimeOffset);
        }
        #endregion

        #region Tracking Queue

        public override void AddEventToQueue(TrackingEvent current)
        {
            // An interval of zero turns off queueing for both add and update.
            // DeleteEventsFromQueue and DeleteAllEvents still act on whatever the queue already
            // holds.
            if (EconomyConfiguration.GetInstance().GameConfig.EventSerderInterval() == 0)
            {
                return;
            }

            trackingEventsInMemoryDao.AddEventToQueue(current);
        }

        public override void UpdateEventInQueue(TrackingEvent current)
        {
            if (EconomyConfiguration.GetInstance().GameConfig.EventSerderInterval() == 0)
            {
                return;
            }

            trackingEventsInMemoryDao.UpdateEventInQueue(current);
        }

        public override void DeleteEventsFromQueue(List<TrackingEvent> events)
        {
            trackingEventsInMemoryDao.DeleteEventsFromQueue(events);
        }

        public override void DeleteAllEvents()
        {
            // Same DAO call as WipeAll uses for tracking events, so every queued event is dropped.
            trackingEventsInMemoryDao.wipeAll();
        }
        #endregion
	}
}
