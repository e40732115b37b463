using System;
using System.Collections.Generic;
using UnityEngine;

namespace Economy
{
	/// <summary>
	/// The economy a game starts for its player: it opens the local storage, reads the server's
	/// startup data (or starts from local data when the server can't be reached, finishing the
	/// start later), starts the transaction manager, the store front and the periodic tasks on the
	/// game's GameObject, and answers what the other parts ask of the running economy.
	/// Configure EconomyConfiguration and set the primary listener before Startup.
	/// </summary>
	public class EconomyManager
	{
		private const string LOG_TAG = "ECONOMY_MANAGER";

		private static EconomyManager instance;
		private static readonly object singletonLock = new object();

		private EconomyListener primaryListener;
		private GameObject gameObject;
		private bool hasStarted;
		private bool offlineAccountCreation;
		private string catalogVersion;
		private readonly object startupLock = new object();

		private EconomyManager()
		{
		}

		public static EconomyManager GetInstance()
		{
			lock (singletonLock) {
				if (instance == null) {
					instance = new EconomyManager();
				}
				return instance;
			}
		}

		public void SetPrimaryListener(EconomyListener listener)
		{
			this.primaryListener = listener;
		}

		public EconomyListener GetPrimaryListener()
		{
			return primaryListener;
		}

		public GameObject GetGameObject()
		{
			return gameObject;
		}

		public bool HasStarted()
		{
			return hasStarted;
		}

		public bool DidOfflineAccountCreation()
		{
			return offlineAccountCreation;
		}

		#region start and stop
		/// <summary>
		/// Starts the economy for the player set in EconomyConfiguration; the periodic tasks and the
		/// pause listener are added to the given GameObject. A second call does nothing.
		/// </summary>
		public void Startup(GameObject gameObject)
		{
			lock (startupLock) {
				if (hasStarted) {
					return;
				}
				this.gameObject = gameObject;
				LocalStorageFactory.GetInstance().Startup(EconomyConfiguration.GetInstance().EconomyPlayer.GetLoginIdentification());

				// The last game config the server sent holds until the server sends one again
				if (FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.GameConfigData)) {
					EconomyGameConfigData gameConfig = Parser.ParseGameConfig(FileUtil.GetInstance().ReadOne(FileUtil.DatabaseType.GameConfigData));
					if (Parser.CheckGameConfigDataSignature(gameConfig)) {
						EconomyConfiguration.GetInstance().GameConfig = gameConfig;
					}
				}

				EconomyTransaction.SetInitialStatus(TransactionStatus.Incurred);
				EconomyTransactionManager.GetInstance().Startup();

				RemoteServiceFactory.GetInstance().Initialize();
				RemoteServiceFactory.GetInstance().FetchStartupData(new FetchStartupDataRemoteRequestListener(new StartupGenericRequestListener()));

				StoreFrontFactory.GetInstance().Initialize();
				StoreFrontFactory.GetInstance().Startup();

				PeriodicTasksManager periodicTasksManager = PeriodicTasksManager.GetInstance();
				periodicTasksManager.AddTask(GetOrAddComponent<PeriodicSync>());
				periodicTasksManager.AddTask(GetOrAddComponent<PeriodicTransactionSender>());
				periodicTasksManager.AddTask(GetOrAddComponent<PeriodicTransactionSave>());
				periodicTasksManager.AddTask(GetOrAddComponent<PeriodicEventSender>());
				periodicTasksManager.AddTask(GetOrAddComponent<PeriodicCounterSender>());
				ApplyGameConfig();
				periodicTasksManager.StartTasks();
				GetOrAddComponent<AppPauseListener>();

				hasStarted = true;
				EconomyLog.i(LOG_TAG, "Economy started" + (offlineAccountCreation ? " from local data" : ""));
			}
		}

		/// <summary>
		/// Finishes a start made while the server could not be reached.
		/// </summary>
		public void RetryStartup()
		{
			if (!offlineAccountCreation) {
				return;
			}
			EconomyLog.i(LOG_TAG, "Retry startup");
			RemoteServiceFactory.GetInstance().FetchStartupData(new FetchStartupDataRemoteRequestListener(new StartupGenericRequestListener()));
			if (!offlineAccountCreation) {
				ApplyGameConfig();
			}
		}

		/// <summary>
		/// Stops the tasks, the store front, the remote service and the local storage (which writes
		/// what it holds) and forgets the player identity.
		/// </summary>
		public void Shutdown()
		{
			lock (startupLock) {
				if (!hasStarted) {
					return;
				}
				PeriodicTasksManager.GetInstance().StopTasks();
				PeriodicTasksManager.GetInstance().OnDestroy();
				StoreFrontFactory.GetInstance().OnDestroy();
				RemoteServiceFactory.GetInstance().OnDestroy();
				LocalStorageFactory.GetInstance().OnDestroy();
				EconomyConfiguration.GetInstance().EconomyPlayer.OnDestroy();
				hasStarted = false;
				offlineAccountCreation = false;
				catalogVersion = null;
				EconomyLog.i(LOG_TAG, "Economy shut down");
			}
		}

		/// <summary>
		/// Sets the player data sync and full sync intervals (ms); outside developer mode they are
		/// at least 10 and 30 minutes.
		/// </summary>
		public void ResetPeriodicSyncIntervals(long playerSyncInterval, long fullSyncInterval)
		{
			GetOrAddComponent<PeriodicSync>().ResetInterval(playerSyncInterval, fullSyncInterval);
		}

		public void OnAppBackground()
		{
			if (!hasStarted) {
				return;
			}
			PeriodicTasksManager.GetInstance().DisableTasks();
			LocalStorageFactory.GetInstance().SaveTransactionsToDisk();
		}

		public void OnAppForeground()
		{
			if (!hasStarted) {
				return;
			}
			PeriodicTasksManager.GetInstance().ReenableTasks();
		}
		#endregion

		#region the running economy
		public Catalog GetCatalog()
		{
			return LocalStorageFactory.GetInstance().GetCatalog();
		}

		public long GetVirtualBalance(string currencyCode)
		{
			long balance;
			return LocalStorageFactory.GetInstance().GetBalances().TryGetValue(currencyCode, out balance) ? balance : 0;
		}

		public long GetQuantityInInventory(string goodCode)
		{
			long quantity;
			return LocalStorageFactory.GetInstance().GetInventory().TryGetValue(goodCode, out quantity) ? quantity : 0;
		}

		/// <summary>
		/// The device time moved by the offset to the server's clock measured at the last startup data.
		/// </summary>
		public DateTime GetServerTime()
		{
			return DateTime.Now.Add(LocalStorageFactory.GetInstance().GetServerTimeOffset());
		}

		/// <summary>
		/// The player messages that are (true) or are not yet (false) acknowledged.
		/// </summary>
		public List<PlayerMessage> GetPlayerMessages(bool acknowledged)
		{
			return LocalStorageFactory.GetInstance().GetPlayerMessages().FindAll(delegate (PlayerMessage playerMessage) {
				return playerMessage.IsAcknowledged == acknowledged;
			});
		}

		/// <summary>
		/// Marks the message read; its code goes to the server with the next request, which drops it.
		/// </summary>
		public void AcknowledgePlayerMessage(string code)
		{
			LocalStorageFactory.GetInstance().AcknowledgePlayerMessage(code);
		}

		/// <summary>
		/// Re-reads the startup data: game config, currencies, goods, catalog and player.
		/// </summary>
		public void FetchStartupData(GenericRequestListener listener)
		{
			RemoteServiceFactory.GetInstance().FetchStartupData(new FetchStartupDataRemoteRequestListener(listener));
		}

		/// <summary>
		/// Re-reads the player's balances, inventory, cohorts, track and messages.
		/// </summary>
		public void FetchPlayerDetails(GenericRequestListener listener)
		{
			RemoteServiceFactory.GetInstance().FetchPlayerDetails(new FetchPlayerDetailsRemoteRequestListener(listener));
		}

		/// <summary>
		/// A catalog version other than the one held means the catalog changed: the startup data is
		/// read again. A reply without a version (null) changes nothing.
		/// </summary>
		public void HandleCatalogVersion(string catalogVersion)
		{
			if (catalogVersion == null || this.catalogVersion == null || catalogVersion.Equals(this.catalogVersion)) {
				return;
			}
			EconomyLog.i(LOG_TAG, "Catalog version changed from " + this.catalogVersion + " to " + catalogVersion);
			FetchStartupData(null);
		}

		public void HandlePendingPurchase(RealMoneyPurchase purchase, string requestId)
		{
			StoreFrontFactory.GetInstance().CreatePurchase(purchase, requestId);
		}

		public void HandleFinishedPurchase(RealMoneyPurchase purchase)
		{
			StoreFrontFactory.GetInstance().ReconcilePurchase(purchase);
		}

		public void HandleFailedPurchase(RealMoneyPurchase purchase)
		{
			StoreFrontFactory.GetInstance().RecordFailedPurchase(purchase);
		}
		#endregion

		#region startup data
		private T GetOrAddComponent<T>() where T : Component
		{
			T component = gameObject.GetComponent<T>();
			if (!component) {
				component = gameObject.AddComponent<T>();
			}
			return component;
		}

		/// <summary>
		/// Batch sizes and sender intervals from the game config.
		/// </summary>
		private void ApplyGameConfig()
		{
			EconomyGameConfigData gameConfig = EconomyConfiguration.GetInstance().GameConfig;
			EconomyTransactionManager.GetInstance().OverrideTransactionMaxBatchSize(gameConfig.VirtualTransactionsMaxBatchSize());
			EconomyTransactionManager.GetInstance().OverrideTransactionQueueSendTrigger(gameConfig.VirtualTransactionsQueueSendTrigger());
			GetOrAddComponent<PeriodicTransactionSender>().ResetInterval(gameConfig.TransactionSenderInterval());
			GetOrAddComponent<PeriodicEventSender>().ResetInterval(gameConfig.EventSerderInterval());
			GetOrAddComponent<PeriodicCounterSender>().ResetInterval(gameConfig.TrackLogCountSenderInterval());
		}

		/// <summary>
		/// Stores the startup data; false, with nothing more stored, at the first part whose
		/// signature fails. Currencies are stored before anything that reads them.
		/// </summary>
		private bool StoreStartupData(Dictionary<string, object> data)
		{
			LocalStorage localStorage = LocalStorageFactory.GetInstance();
			EconomyGameConfigData gameConfig = Parser.ParseGameConfig(data);
			if (!Parser.CheckGameConfigDataSignature(gameConfig)) {
				TrackHelper.LogSignatureError("gameConfig");
				return false;
			}
			EconomyConfiguration.GetInstance().GameConfig = gameConfig;
			FileUtil.GetInstance().WriteOne(FileUtil.DatabaseType.GameConfigData, gameConfig.ToDictionary());

			localStorage.SetCurrencies(Parser.ParseCurrencies(data));
			List<string> currencyCodes = localStorage.GetCurrencyCodes();

			List<Good> goods = Parser.ParseGoods(data);
			if (Parser.ParseGoodsForceUpdateFlag(data)) {
				localStorage.SetGoods(goods);
			} else {
				localStorage.AddGoods(goods);
			}
			localStorage.SetGoodsTimestamp(Parser.ParseLastGoodsTimestamp(data));

			Catalog catalog = Parser.ParseCatalog(data, currencyCodes);
			if (Parser.ParseCatalogForceUpdateFlag(data)) {
				localStorage.SetCatalog(catalog);
			} else {
				localStorage.AddCatalog(catalog);
			}
			localStorage.SetCatalogTimestamp(Parser.ParseLastCatalogTimestamp(data));
			this.catalogVersion = DictionaryUtils.GetString(data, JsonFields.CATALOG_VERSION);

			localStorage.SetServerTimeOffset(Parser.ParseServerTime(data).Subtract(DateTime.Now));
			return StorePlayerDetails(data);
		}

		/// <summary>
		/// Stores the server's player data with the transactions not yet sent replayed on top, the
		/// track and the player messages; false when the player data's signatures fail.
		/// </summary>
		private bool StorePlayerDetails(Dictionary<string, object> data)
		{
			LocalStorage localStorage = LocalStorageFactory.GetInstance();
			EconomyPlayerData playerData = Parser.ParsePlayerData(data, localStorage.GetCurrencies());
			if (!Parser.CheckPlayerDataSignatures(playerData)) {
				TrackHelper.LogSignatureError("playerData");
				return false;
			}
			localStorage.StorePlayerData(EconomyTransactionManager.GetInstance().ApplyTransactionsLocally(playerData), true);

			int track = Parser.ParseTrack(data);
			int checkpoint = localStorage.GetHighestIncurredCheckpoint();
			localStorage.SetTrack(track);
			localStorage.UpdateIncurredTransactionsTrack(track, checkpoint);
			EconomyTransactionManager.GetInstance().UpdateIncurredTransactionsTrack(track, checkpoint);

			List<PlayerMessage> playerMessages = Parser.ParsePlayerMessages(data, localStorage.GetCurrencyCodes());
			if (playerMessages != null) {
				localStorage.SetPlayerMessages(playerMessages);
			}
			return true;
		}

		private class StartupGenericRequestListener : GenericRequestListener
		{
			public void OnSuccess()
			{
				EconomyManager.GetInstance().offlineAccountCreation = false;
			}

			public void OnError(EconomyErrorCode errorCode, string message)
			{
				EconomyLog.w(LOG_TAG, "Could not read the startup data (" + message + "); starting from local data");
				EconomyManager.GetInstance().offlineAccountCreation = true;
			}
		}

		/// <summary>
		/// Tells the listener (when there is one) exactly once how the request ended.
		/// </summary>
		private class FetchStartupDataRemoteRequestListener : RemoteRequestListener
		{
			private GenericRequestListener listener;

			public FetchStartupDataRemoteRequestListener(GenericRequestListener listener)
			{
				this.listener = listener;
			}

			public void OnSuccess(Dictionary<string, object> responseData)
			{
				bool stored = EconomyManager.GetInstance().StoreStartupData(responseData);
				if (listener == null) {
					return;
				}
				if (stored) {
					listener.OnSuccess();
				} else {
					listener.OnError(EconomyErrorCode.ServerCommunicationError, "Invalid signature on startup data");
				}
			}

			public void OnError(int errorCode, string errorMessage, Dictionary<string, object> responseData)
			{
				if (listener != null) {
					listener.OnError(EconomyErrorCode.ServerCommunicationError, errorMessage);
				}
			}
		}

		private class FetchPlayerDetailsRemoteRequestListener : RemoteRequestListener
		{
			private GenericRequestListener listener;

			public FetchPlayerDetailsRemoteRequestListener(GenericRequestListener listener)
			{
				this.listener = listener;
			}

			public void OnSuccess(Dictionary<string, object> responseData)
			{
				if (EconomyManager.GetInstance().StorePlayerDetails(responseData)) {
					listener.OnSuccess();
				} else {
					listener.OnError(EconomyErrorCode.ServerCommunicationError, "Invalid signature on player data");
				}
			}

			public void OnError(int errorCode, string errorMessage, Dictionary<string, object> responseData)
			{
				listener.OnError(EconomyErrorCode.ServerCommunicationError, errorMessage);
			}
		}
		#endregion
	}
}
