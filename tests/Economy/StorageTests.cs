/*
 * Checks the persistent default storage and the web storage across simulated restarts. Each test
 * gets its own PlayerPrefs file. The constructor shuts both singletons down, sets a fixed receipt
 * key, clears the game config and enables goods, and Dispose restores every changed global, the
 * current culture included. NewProcess is the restart, so only what reached the PlayerPrefs file
 * survives it. Tests build records and server-shaped data with the helpers, write them through the
 * storage API, restart and read back, or edit PlayerPrefs by hand to break a checksum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Economy;
using UnityEngine;
using Xunit;

namespace UnitySdk.Tests.Economy
{
	/// <summary>
	/// Local storage: the default (persistent) variant and the web variant, each test on its own
	/// PlayerPrefs file; "a new process" is PlayerPrefs.Reload() after the storage shut down.
	/// </summary>
	public class StorageTests : IDisposable
	{
		/// <summary>
		/// A new Guid per instance gives each test its own file.
		/// </summary>
		private readonly string prefsFile = Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid() + ".json");
		/// <summary>
		/// Field initializers run before the constructor body, so these six hold the values from
		/// before the test changed them.
		/// </summary>
		private readonly string previousPrefsFile = PlayerPrefs.FilePath;
		private readonly string previousKey = EconomyConfiguration.GetInstance().ClientReceiptKey;
		private readonly EconomyGameConfigData previousGameConfig = EconomyConfiguration.GetInstance().GameConfig;
		private readonly bool previousDisableGoods = EconomyConfiguration.GetInstance().DisableGoods;
		private readonly CultureInfo previousCulture = CultureInfo.CurrentCulture;

		public StorageTests()
		{
			// Both storages are shut down before PlayerPrefs moves to this test's file; Dispose
			// does the same before moving it back.
			DefaultLocalStorage.GetInstance().OnDestroy();
			WebLocalStorage.GetInstance().OnDestroy();
			PlayerPrefs.FilePath = prefsFile;
			EconomyConfiguration.GetInstance().ClientReceiptKey = "storage-test-key";
			EconomyConfiguration.GetInstance().GameConfig = null;
			EconomyConfiguration.GetInstance().DisableGoods = false;
		}

		public void Dispose()
		{
			DefaultLocalStorage.GetInstance().OnDestroy();
			WebLocalStorage.GetInstance().OnDestroy();
			EconomyConfiguration.GetInstance().ClientReceiptKey = previousKey;
			EconomyConfiguration.GetInstance().GameConfig = previousGameConfig;
			EconomyConfiguration.GetInstance().DisableGoods = previousDisableGoods;
			PlayerPrefs.FilePath = previousPrefsFile;
			File.Delete(prefsFile);
			// Restores the culture that the first default-storage test changes.
			CultureInfo.CurrentCulture = previousCulture;
		}

		/// <summary>
		/// Shuts down, rereads PlayerPrefs from its file, then starts again under a login that may
		/// differ from the previous one.
		/// </summary>
		private static void NewProcess(LocalStorage storage, string login)
		{
			storage.OnDestroy();
			PlayerPrefs.Reload();
			storage.Startup(login);
		}

		/// <summary>
		/// An Incurred record granting amount of one currency; added over a stored balance of 100
		/// coins, a grant of 5 reads back as 105.
		/// </summary>
		private static TransactionRecord VirtualRecord(string id, string currency, long amount)
		{
			TransactionRecord record = new TransactionRecord(id, DateTime.UtcNow, TransactionStatus.Incurred, null, "reward");
			record.AddAdjustment(new AccountAdjustmentRecord(AccountAdjustmentRecordType.GrantCurrency, currency, amount));
			return record;
		}

		/// <summary>
		/// A Pending purchase of sku.gems whose purchase id equals the transaction id, under
		/// request req-1.
		/// </summary>
		private static TransactionRecord RealRecord(string id)
		{
			RealMoneyPurchase purchase = new RealMoneyPurchase("sku.gems", null, DateTime.UtcNow, "receipt", id, "req-1", null, "track-1");
			return new TransactionRecord(id, DateTime.UtcNow, TransactionStatus.Pending, purchase, "Purchase");
		}

		/// <summary>
		/// JSON text with the pending-approval key set to true; it reads back as the string "true"
		/// through the store front and as true through GetPurchasePendingApproval.
		/// </summary>
		private static readonly string PENDING_APPROVAL = "{\"" + StoreFrontConstants.PURCHASE_PENDING_APPROVAL + "\":true}";

		/// <summary>
		/// Player data as the server sends it: the coins balance and a number of swords.
		/// </summary>
		private static EconomyPlayerData PlayerData(LocalStorage storage, long coins, long swords)
		{
			// Currencies come from the storage, so SetCurrencies must run first; all three
			// signatures are null.
			return new EconomyPlayerData(new Dictionary<string, long> { { "coins", coins } }, new Dictionary<string, long> { { "sword", swords } },
				new List<Cohort>(), new Dictionary<string, DateTime>(), storage.GetCurrencies(), null, null, null);
		}

		/// <summary>
		/// Pairs arguments as key then value, so Dict("code", "coins") gives {code: coins}.
		/// </summary>
		private static Dictionary<string, object> Dict(params object[] pairs)
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			for (int i = 0; i < pairs.Length; i += 2)
			{
				dictionary[(string)pairs[i]] = pairs[i + 1];
			}
			return dictionary;
		}

		private static Catalog OneItemCatalog()
		{
			// Built from the local serialized form with SerializingConstants keys, not the
			// server's JsonFields keys.
			Item item = Item.FromDictionary(Dict(SerializingConstants.STEREOTYPE, "Purchasable", SerializingConstants.SKU, "sku.gems",
				SerializingConstants.CODE, "gem_pack", SerializingConstants.NAME, "Gem pack",
				SerializingConstants.CATEGORY_CODE, "gems", SerializingConstants.TAGS, new List<object>(),
				SerializingConstants.ADJUSTMENTS, new List<object>(), SerializingConstants.ORIGINAL_ADJUSTMENTS, new List<object>()));
			return new Catalog(new List<Category>(), new List<Campaign>(), new List<Item> { item }, new List<Experiment>());
		}

		[Fact]
		public void DefaultStorage_RestartFindsWhatWasStored_AndATamperedStoreReadsEmpty()
		{
			// A device whose calendar is not the Gregorian one
			CultureInfo.CurrentCulture = new CultureInfo("th-TH");
			// Under th-TH the default calendar is the Thai Buddhist one, yet the counter check
			// below still finds today's key formatted with the invariant culture.
			LocalStorage storage = LocalStorageFactory.GetInstance();
			storage.Startup("player-1");
			storage.SetCurrencies(new List<Currency> { Currency.FromDictionary(Dict("code", "coins", "singular_name", "Coin", "plural_name", "Coins")) });
			storage.SetGoods(new List<Good> { Good.FromDictionary(Dict("code", "sword", "name", "Sword", "durable", true)) });
			storage.SetCatalog(OneItemCatalog());
			// 100 coins and 2 swords, as the server would send them.
			storage.StorePlayerData(PlayerData(storage, 100, 2), false);
			storage.SetPlayerMessages(new List<PlayerMessage> { new PlayerMessage("msg-1", PlayerMessageType.SendMessage, DateTime.UtcNow,
				"Hi", "Welcome", Snid.None, null, new List<AccountAdjustmentRecord>(), new List<AccountAdjustmentRecord>(), false, null) });
			storage.AddVirtualTransactionRecord(VirtualRecord("v-1", "coins", 5), false);
			storage.AddRealTransactionRecord(RealRecord("r-1"), false);
			storage.AddItemPurchaseToQueue("req-1", PENDING_APPROVAL);
			storage.AddCounter(new Counter("app_start", 1, DateTime.Now));
			storage.AddEventToQueue(new PurchaseTrackingEvent("purchase-1", EventType.PurchaseSucceeded, null, null, "gem_pack", null, "sku.gems", null, null, null, 1, 1));
			// Writes the transaction records before the restart that reads them back.
			storage.SaveTransactionsToDisk();

			NewProcess(storage, "player-1");

			Assert.Equal(0, storage.GetCurrencyOrdinal("coins"));
			Assert.True(storage.GetGood("sword").IsDurable);
			Assert.Equal("Gem pack", storage.GetCatalog().ItemBySku("sku.gems").Name);
			// 100 stored coins plus the incurred grant of 5 give 105.
			Assert.Equal(105, storage.GetBalances()["coins"]);
			Assert.Equal(2, storage.GetInventory()["sword"]);
			Assert.Equal("Welcome", storage.GetPlayerMessages()[0].Message);
			Assert.Equal("v-1", Assert.Single(storage.GetIncurredVirtualTransactions()).TransactionIdentifier);
			Assert.Equal("r-1", Assert.Single(storage.GetPendingRealTransactions()).TransactionIdentifier);
			Assert.Equal("true", StoreFrontFactory.GetInstance().GetAdditionalPurchaseDetails("req-1")[StoreFrontConstants.PURCHASE_PENDING_APPROVAL]);
			// Counters are grouped by day in invariant yyyy-MM-dd form, then by counter name.
			Assert.Equal(1, storage.PrepareCountersForSync().Collection[DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)]["app_start"]);
			Assert.Equal("purchase-1", ((PurchaseTrackingEvent)Assert.Single(storage.GetAllEvents())).PurchaseId);

			// The stored balances are changed behind the storage's back; their checksum no longer fits.
			storage.OnDestroy();
			// Each store sits under its DatabaseType name followed by ".economy.db.txt".
			string key = FileUtil.DatabaseType.Balance + ".economy.db.txt";
			// The balance text is changed from 105 to 999 without updating its checksum. After the
			// restart the balances read empty, while the inventory, kept under its own key, still
			// reads 2.
			PlayerPrefs.SetString(key, PlayerPrefs.GetString(key).Replace("105", "999"));
			PlayerPrefs.Save();
			NewProcess(storage, "player-1");

			Assert.Empty(storage.GetBalances());
			Assert.Equal(2, storage.GetInventory()["sword"]);
		}

		[Fact]
		public void WebStorage_KeepsOnlyRealMoneyRecordsAndThePurchaseQueueOnDisk()
		{
			WebLocalStorage web = WebLocalStorage.GetInstance();
			web.Startup("player-1");
			// The store's names and prices may come before any catalog
			web.UpdateItemsFromPaymentProvider(new Dictionary<string, string> { { "sku.gems", "Gems" } }, new Dictionary<string, string>(), new Dictionary<string, Price>());
			web.SetCurrencies(new List<Currency> { Currency.FromDictionary(Dict("code", "coins")) });
			// 7 coins plus the incurred grant of 5 give 12 in memory.
			web.StorePlayerData(PlayerData(web, 7, 0), false);
			web.AddVirtualTransactionRecord(VirtualRecord("v-1", "coins", 5), false);
			web.AddRealTransactionRecord(RealRecord("r-1"), false);
			web.AddItemPurchaseToQueue("req-1", PENDING_APPROVAL);
			web.SaveTransactionsToDisk();

			Assert.Equal(12, web.GetBalances()["coins"]);
			// Balances and configuration never reach PlayerPrefs, the virtual history stays empty,
			// and only the real-money history holds a record.
			Assert.False(PlayerPrefs.HasKey(FileUtil.DatabaseType.Balance + ".economy.db.txt"));
			Assert.False(PlayerPrefs.HasKey(FileUtil.DatabaseType.ConfigurationData + ".economy.db.txt"));
			Assert.Empty(FileUtil.GetInstance().Read(FileUtil.DatabaseType.TransactionHistory));
			Assert.Single(FileUtil.GetInstance().Read(FileUtil.DatabaseType.RealTransactionHistory));

			// After the restart only the real record r-1 and the purchase queue come back.
			NewProcess(web, "player-1");

			Assert.Empty(web.GetBalances());
			Assert.Empty(web.GetCurrencies());
			Assert.Null(web.GetTransactionRecord("v-1"));
			Assert.Equal(TransactionStatus.Pending, web.GetTransactionRecord("r-1").Status);
			Assert.True(web.GetPurchasePendingApproval("req-1"));
		}

		[Fact]
		public void SkipChecksumMode_WhatIsWrittenReadsBack()
		{
			// With checksums skipped by the game config, the stores must still read back what was
			// written.
			EconomyConfiguration.GetInstance().GameConfig = new EconomyGameConfigData(Dict(JsonFields.SKIP_LOCAL_STORAGE_CHECKSUMS, "true"), null);
			LocalStorage storage = LocalStorageFactory.GetInstance();
			storage.Startup("player-1");
			storage.SetCurrencies(new List<Currency> { Currency.FromDictionary(Dict("code", "coins")) });
			// The stored track of 3 must survive the restart.
			storage.SetTrack(3);

			NewProcess(storage, "player-1");

			Assert.Equal(new List<string> { "coins" }, storage.GetCurrencyCodes());
			Assert.Equal(3, storage.GetTrack());
		}

		[Fact]
		public void Wipes_AnotherLoginLeavesNothingToComeBack()
		{
			LocalStorage storage = LocalStorageFactory.GetInstance();
			storage.Startup("player-1");
			// Saved under player-1.
			storage.AddVirtualTransactionRecord(VirtualRecord("v-1", "coins", 5), false);
			storage.SaveTransactionsToDisk();
			// Starting as player-2 wipes player-1's data; saving and restarting again as player-2
			// shows none of it returns.
			NewProcess(storage, "player-2");
			storage.SaveTransactionsToDisk();
			NewProcess(storage, "player-2");
			Assert.Empty(storage.GetIncurredVirtualTransactions());
			Assert.Empty(storage.GetBalances());
		}

		[Fact]
		public void RecordRules_NoAdjustmentWithoutRecord_NullRequestId_RealStatusFromTheFileStore()
		{
			WebLocalStorage web = WebLocalStorage.GetInstance();
			web.Startup("player-1");

			// Adding to an id with no record returns false and leaves the balances untouched.
			Assert.False(web.AddAdjustmentToTransaction("unknown", new AccountAdjustmentRecord(AccountAdjustmentRecordType.GrantCurrency, "coins", 5)));
			Assert.Empty(web.GetBalances());

			// A null request id returns false rather than throwing.
			Assert.False(web.DeleteItemPurchaseFromQueue(null));

			// The web storage deletes a finished record from the file but leaves its memory copy.
			web.AddRealTransactionRecord(RealRecord("r-1"), false);
			// Once the status moves from Processed to Finished, the record no longer counts as
			// processed.
			web.UpdateRealTransactionDigestAndStatus("r-1", "digest", TransactionStatus.Processed);
			web.UpdateRealTransactionStatus("r-1", TransactionStatus.Finished);
			Assert.Empty(web.GetProcessedRealTransactions());
		}
	}
}
