using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Economy;
using UnityEngine;

namespace UnitySdk.Tests.Economy
{
	/// <summary>
	/// Starts the economy the way a game does, on a fresh PlayerPrefs file, a fresh transaction
	/// manager and the server stand-in's fresh data, in developer mode; it is the economy's listener
	/// and records what it receives. Dispose shuts the economy down.
	/// </summary>
	internal class EconomyFixture : EconomyListener, IDisposable
	{
		public const string PLAYER = "SNID-Anonymous-ZID-1001";

		/// <summary>
		/// The Guid gives each fixture its own file, so tests never read each other's saved
		/// preferences; the file doesn't exist yet, so the economy starts with an empty store.
		/// </summary>
		private readonly string prefsFile = Path.Combine(Path.GetTempPath(), "economy-" + Guid.NewGuid() + ".json");
		/// <summary>
		/// Read when the fields are initialised, before the constructor switches the path, so
		/// Dispose can restore it.
		/// </summary>
		private readonly string previousPrefsFile = PlayerPrefs.FilePath;

		public readonly GameObject GameObject;
		public readonly EconomyServerRemoteService Remote = (EconomyServerRemoteService)RemoteServiceFactory.GetInstance();
		public readonly List<string> Received = new List<string>();
		public readonly List<TransactionRecord> Finished = new List<TransactionRecord>();
		public bool FailNextSync;

		public EconomyFixture()
		{
			// The loop is reset before the GameObject is created because the GameObject
			// constructor registers itself with the loop.
			EngineLoop.Reset();
			GameObject = new GameObject("Economy");
			PlayerPrefs.FilePath = prefsFile;
			// The transaction manager and the store front live as long as the process; each test gets new ones
			typeof(EconomyTransactionManager).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static)
				.SetValue(null, Activator.CreateInstance(typeof(EconomyTransactionManager), true));
			typeof(StoreFrontFactory).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			EconomyConfiguration configuration = EconomyConfiguration.GetInstance();
			configuration.ClientReceiptKey = "economy-test-key";
			configuration.IsDeveloperMode = true;
			configuration.GameConfig = null;
			Remote.Server.Reset();
			Remote.Reachable = true;
			EconomyManager.GetInstance().SetPrimaryListener(this);
		}

		public EconomyServer.Account Account
		{
			get { return Remote.Server.GetAccount(PLAYER); }
		}

		public EconomyFixture Start()
		{
			EconomyConfiguration.GetInstance().EconomyPlayer.SetPlayerIdentity(Snid.Anonymous, null, "token", "1001", null, -1);
			EconomyManager.GetInstance().Startup(GameObject);
			return this;
		}

		public Item Item(string sku)
		{
			return EconomyManager.GetInstance().GetCatalog().ItemBySku(sku);
		}

		/// <summary>
		/// Lets the periodic task of type T run once now (as its interval had elapsed).
		/// </summary>
		public void Fire<T>() where T : PeriodicTask
		{
			// The task must already be on GameObject; if it isn't, GetComponent returns null and
			// this call throws a NullReferenceException.
			GameObject.GetComponent<T>().ResetInterval(1000);
			EngineLoop.Update();
		}

		public void Dispose()
		{
			EconomyManager.GetInstance().Shutdown();
			EngineLoop.Reset();
			Remote.Reachable = true;
			// The path is switched back before the file is deleted, so a later Save writes to the
			// previous file and doesn't recreate this one.
			PlayerPrefs.FilePath = previousPrefsFile;
			File.Delete(prefsFile);
		}

		public void OnTransactionFinished(TransactionRecord transactionRecord)
		{
			// Finished keeps the records themselves, for tests that check more than the identifier
			// written to Received.
			Finished.Add(transactionRecord);
			Received.Add("finished " + transactionRecord.TransactionIdentifier);
		}

		public void OnTransactionFailed(TransactionRecord transactionRecord, EconomyErrorCode errorCode, string message)
		{
			Received.Add("failed " + errorCode + " " + transactionRecord.TransactionIdentifier);
		}

		public void OnTransactionWarning(TransactionRecord transactionRecord)
		{
			Received.Add("warning " + transactionRecord.TransactionIdentifier);
		}

		public void OnPurchaseFinished(RealMoneyPurchase purchase)
		{
			Received.Add("purchase finished " + purchase.ItemSku);
		}

		public void OnPurchaseWarning(string itemSku, Dictionary<string, string> details)
		{
			Received.Add("purchase warning " + itemSku);
		}

		public void OnPurchaseError(string itemSku, EconomyErrorCode errorCode, string message, Dictionary<string, string> details)
		{
			Received.Add("purchase error " + errorCode + " " + itemSku);
		}

		public void HandlePurchase(RealMoneyPurchase purchase, string economyDigest, Dictionary<string, string> details)
		{
			Received.Add("handle purchase " + purchase.ItemSku);
		}

		public void OnSync(bool fullSync)
		{
			Received.Add("sync " + fullSync);
			// The flag is cleared before the throw, so only the next sync fails; its "sync" line
			// is still recorded first.
			if (FailNextSync) {
				FailNextSync = false;
				throw new InvalidOperationException("the game's sync handler failed");
			}
		}

		public void OnSyncFailed(EconomyErrorCode errorCode, string message)
		{
			Received.Add("sync failed " + errorCode);
		}
	}
}
