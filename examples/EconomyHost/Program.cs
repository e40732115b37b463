/*
 * Runs the economy as a console host. It points PlayerPrefs at a fresh temp file, fills in the
 * developer-mode configuration and an anonymous player, starts the manager on a GameObject, and
 * issues two purchases and one reward. It then drives the engine loop for eight seconds with a
 * pause in the middle, printing the balances before and after, and shuts the manager down. The
 * manager, the configuration and the transaction manager are all reached through their GetInstance
 * singletons, and the configuration is filled in before Startup is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Economy;
using UnityEngine;

// Plays Unity's and a game's part for the economy: creates the GameObject and the configuration, starts the
// economy for a player (in developer mode, for short task intervals), buys and earns a little, runs the engine
// loop so the periodic tasks fire, pauses and resumes, prints what the listener received and the balances,
// and shuts down. Lines of the host start with "host:"; the others are the economy's log.
public static class Program
{
	/// <summary>
	/// Prints one line per callback, naming the record's reason, the item SKU or the error code, so
	/// the output shows which callbacks fired and in what order; messages and detail dictionaries
	/// are not printed.
	/// </summary>
	private class Listener : EconomyListener
	{
		public void OnTransactionFinished(TransactionRecord record) { Print("listener: transaction finished " + record.Reason); }
		public void OnTransactionFailed(TransactionRecord record, EconomyErrorCode errorCode, string message) { Print("listener: transaction failed " + errorCode); }
		public void OnTransactionWarning(TransactionRecord record) { Print("listener: transaction warning " + record.Reason); }
		public void OnPurchaseFinished(RealMoneyPurchase purchase) { Print("listener: purchase finished " + purchase.ItemSku); }
		public void OnPurchaseWarning(string itemSku, Dictionary<string, string> details) { Print("listener: purchase warning " + itemSku); }
		public void OnPurchaseError(string itemSku, EconomyErrorCode errorCode, string message, Dictionary<string, string> details) { Print("listener: purchase error " + itemSku + " " + errorCode); }
		public void HandlePurchase(RealMoneyPurchase purchase, string economyDigest, Dictionary<string, string> details) { Print("listener: handle purchase " + purchase.ItemSku); }
		public void OnSync(bool fullSync) { Print("listener: sync, full " + fullSync); }
		public void OnSyncFailed(EconomyErrorCode errorCode, string message) { Print("listener: sync failed " + errorCode); }
	}

	public static void Main()
	{
		// The prefs file is chosen and deleted before the economy reads anything, so every run
		// starts with no stored balances, catalog or login identification.
		PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "economy-host-prefs.json");
		File.Delete(PlayerPrefs.FilePath);
		EconomyConfiguration configuration = EconomyConfiguration.GetInstance();
		configuration.ClientReceiptKey = "economy-host-key";
		configuration.IsDeveloperMode = true;
		configuration.EconomyPlayer.SetPlayerIdentity(Snid.Anonymous, null, "token", "4242", null, -1);

		EconomyManager manager = EconomyManager.GetInstance();
		manager.SetPrimaryListener(new Listener());
		manager.Startup(new GameObject("Game"));
		manager.ResetPeriodicSyncIntervals(2000, 3000);
		Print("host: started, " + manager.GetCatalog().Items.Count + " items in the catalog");
		foreach (PlayerMessage message in manager.GetPlayerMessages(false)) {
			Print("host: message " + message.Code + ": " + message.Title);
			// Each message is acknowledged right after it is printed, so every message the manager
			// returns here is printed once and then acknowledged.
			manager.AcknowledgePlayerMessage(message.Code);
		}
		PrintBalances(manager);

		// The track is read from local storage once and passed unchanged to all three
		// transactions.
		int track = LocalStorageFactory.GetInstance().GetTrack();
		Catalog catalog = manager.GetCatalog();
		EconomyTransactionManager.GetInstance().PurchaseVirtual(catalog.ItemBySku("sword"), "coins", 1, -1, track);
		EconomyTransactionManager.GetInstance().RewardVirtual(catalog.ItemBySku("daily_reward"), 1, -1, track);
		// This second sword purchase names gems and 20 where the first named coins and 1; the
		// balances printed after the loop show how all three transactions changed the account.
		EconomyTransactionManager.GetInstance().PurchaseVirtual(catalog.ItemBySku("sword"), "gems", 20, -1, track);

		Print("host: running the engine loop");
		EngineLoop.RunFor(TimeSpan.FromSeconds(4));
		Print("host: pause");
		// One second of loop time runs between the pause and resume notices, and three more
		// seconds after the resume.
		EngineLoop.SendApplicationPause(true);
		EngineLoop.RunFor(TimeSpan.FromSeconds(1));
		Print("host: resume");
		EngineLoop.SendApplicationPause(false);
		EngineLoop.RunFor(TimeSpan.FromSeconds(3));
		PrintBalances(manager);

		manager.Shutdown();
		// HasStarted is read after Shutdown, so the last line shows whether shutdown cleared the
		// started state.
		Print("host: shut down, started " + manager.HasStarted());
	}

	private static void PrintBalances(EconomyManager manager)
	{
		// Reports the same four values each time, so the two calls in Main can be compared line by
		// line.
		Print("host: coins " + manager.GetVirtualBalance("coins") + ", gems " + manager.GetVirtualBalance("gems")
			+ ", swords " + manager.GetQuantityInInventory("sword") + ", potions " + manager.GetQuantityInInventory("potion"));
	}

	private static void Print(string line)
	{
		Console.WriteLine(line);
	}
}
