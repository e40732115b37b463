/*
 * Drives the economy manager singleton through an EconomyFixture. The fixture's remote server can
 * be switched between reachable and unreachable, and its Received list records listener callbacks
 * as strings in call order. Each test opens the fixture in a using block, usually starting it at
 * once. It then moves work forward with EngineLoop.Update, which runs the periodic sync once its
 * intervals have been reset, or with Fire<T> for one pass of a named periodic sender. Assertions
 * compare the manager's local view with the server account the fixture exposes.
 */
using System;
using System.Threading;
using Economy;
using UnityEngine;
using Xunit;

namespace UnitySdk.Tests.Economy
{
	/// <summary>
	/// Starting and stopping the economy, periodic sync, player messages, counters and tracking
	/// events, pause and resume.
	/// </summary>
	public class EconomyManagerTests
	{
		/// <summary>
		/// xUnit builds a new class instance per test, so this field is read once per test; every
		/// call below acts on the same manager that economy.Start and manager.Shutdown act on.
		/// </summary>
		private EconomyManager manager = EconomyManager.GetInstance();

		[Fact]
		public void StartReadsCatalogBalancesAndMessagesFromTheServer()
		{
			// Start returns an EconomyFixture, which lets it be chained into the using statement
			// so the started fixture is disposed even when an assertion throws.
			using (EconomyFixture economy = new EconomyFixture().Start()) {
				Assert.True(manager.HasStarted());
				Assert.False(manager.DidOfflineAccountCreation());
				Assert.Equal(5, economy.Item("sword").GetVirtualPrice("gems").Value);
				Assert.Equal(1000, manager.GetVirtualBalance("coins"));
				Assert.Equal(3, manager.GetQuantityInInventory("potion"));
				PlayerMessage welcome = Assert.Single(manager.GetPlayerMessages(false));
				Assert.Equal("welcome", welcome.Code);
				Assert.Equal(25, Assert.Single(welcome.CurrencyAdjustments).Amount);
				// Math.Abs lets the server clock be up to five seconds ahead of or behind the
				// local one.
				Assert.True(Math.Abs((manager.GetServerTime() - DateTime.Now).TotalSeconds) < 5);
			}
		}

		[Fact]
		public void OfflineStartIsFinishedByTheTransactionSenderOnceTheServerAnswers()
		{
			using (EconomyFixture economy = new EconomyFixture()) {
				// Set before Start, so the start itself finds the server unreachable; it still
				// completes, but as an offline creation with a zero coin balance.
				economy.Remote.Reachable = false;
				economy.Start();
				Assert.True(manager.HasStarted());
				Assert.True(manager.DidOfflineAccountCreation());
				Assert.Equal(0, manager.GetVirtualBalance("coins"));

				economy.Remote.Reachable = true;
				// One sender pass, with the server reachable again, finishes the offline start:
				// the flag clears and the server's 1000 coins and the catalog arrive.
				economy.Fire<PeriodicTransactionSender>();

				Assert.False(manager.DidOfflineAccountCreation());
				Assert.Equal(1000, manager.GetVirtualBalance("coins"));
				Assert.NotNull(economy.Item("sword"));
			}
		}

		[Fact]
		public void OfflineStartUsesTheLocalDataAndGameConfigOfTheLastStart()
		{
			using (EconomyFixture economy = new EconomyFixture()) {
				// Set before the first start, so the game config saved by that start carries the
				// batching switch the later offline start must read back.
				economy.Remote.Server.GameConfig["batch_virtual_transactions"] = "true";
				economy.Start();
				// Drinking one potion takes the inventory from 3 to 2, and the sender pass below
				// runs before the shutdown.
				EconomyTransactionManager.GetInstance().SpendVirtual(economy.Item("drink_potion"), 1, -1, 1);
				economy.Fire<PeriodicTransactionSender>();
				manager.Shutdown();

				// A new process, while the server can't be reached
				PlayerPrefs.Reload();
				// Together with the Reload above, this leaves the offline start only what local
				// storage kept on disk.
				EconomyConfiguration.GetInstance().GameConfig = null;
				economy.Remote.Reachable = false;
				economy.Start();

				Assert.True(manager.DidOfflineAccountCreation());
				Assert.Equal(2, manager.GetQuantityInInventory("potion"));
				Assert.NotNull(economy.Item("drink_potion"));
				Assert.True(EconomyConfiguration.GetInstance().GameConfig.BatchVirtualTransactions());
			}
		}

		[Fact]
		public void PeriodicSyncFetchesPlayerDetailsThenStartupDataAndReportsFailures()
		{
			using (EconomyFixture economy = new EconomyFixture().Start()) {
				// The server grants 500 coins, so the next sync should show 1000 + 500 = 1500
				// coins and a second player message.
				economy.Remote.Server.ManualAdjustment(EconomyFixture.PLAYER, "coins", 500, "Support bonus");
				// The reset makes the next Update run a sync; this one logs "sync False", the
				// first entry in the final Received check.
				manager.ResetPeriodicSyncIntervals(1000, 3600000);
				EngineLoop.Update();
				Assert.Equal(1500, manager.GetVirtualBalance("coins"));
				Assert.Equal(2, manager.GetPlayerMessages(false).Count);

				// A negative full-sync interval turns the full sync off; a listener that throws
				// does not end the periodic sync
				economy.FailNextSync = true;
				manager.ResetPeriodicSyncIntervals(1000, -1);
				EngineLoop.Update();
				// Sleeping past the 1000 interval lets the second Update sync again, which shows
				// the schedule survived the listener that threw.
				Thread.Sleep(1100);
				EngineLoop.Update();

				economy.Remote.Server.GameConfig["batch_virtual_transactions"] = "true";
				// A full-sync interval of 0 makes this sync log "sync True", and that sync picks
				// up the batching switch set just above.
				manager.ResetPeriodicSyncIntervals(1000, 0);
				EngineLoop.Update();
				Assert.True(EconomyConfiguration.GetInstance().GameConfig.BatchVirtualTransactions());

				economy.Remote.Reachable = false;
				manager.ResetPeriodicSyncIntervals(1000, 0);
				EngineLoop.Update();
				// In order: the first sync, the sync whose listener threw, the one after the
				// sleep, the full sync, and the sync against the unreachable server.
				Assert.Equal(new[] { "sync False", "sync False", "sync False", "sync True", "sync failed ServerCommunicationError" }, economy.Received);
			}
		}

		[Fact]
		public void AcknowledgedMessageGoesWithTheNextRequestAndTheServerDropsIt()
		{
			using (EconomyFixture economy = new EconomyFixture().Start()) {
				// Acknowledging drops the message from the local list at once, while the server
				// account still holds it.
				manager.AcknowledgePlayerMessage("welcome");
				Assert.Empty(manager.GetPlayerMessages(false));
				Assert.True(economy.Account.Messages.ContainsKey("welcome"));

				manager.ResetPeriodicSyncIntervals(1000, 3600000);
				// The sync request carries the acknowledgement, after which the server no longer
				// has the message.
				EngineLoop.Update();

				Assert.False(economy.Account.Messages.ContainsKey("welcome"));
				Assert.Empty(manager.GetPlayerMessages(true));
			}
		}

		[Fact]
		public void CountersAndTrackingEventsAreUploadedAndLeaveTheLocalStore()
		{
			using (EconomyFixture economy = new EconomyFixture().Start()) {
				LocalStorage storage = LocalStorageFactory.GetInstance();
				// A reward transaction raises the virtual_transaction_initiated_reward counter by
				// 1 in local storage.
				EconomyTransactionManager.GetInstance().RewardVirtual(economy.Item("daily_reward"), 1, -1, storage.GetTrack());
				EconomyEventManager.GetInstance().AddEventToQueue(new PurchaseTrackingEvent("purchase-1", EventType.PurchaseSucceeded, null,
					"coins_pack_small", "coins_pack_small", null, 1, (string)null));
				Assert.Single(storage.GetAllEvents());

				// Each sender uploads only its own kind, counters first, then events; afterwards
				// the local store holds neither.
				economy.Fire<PeriodicCounterSender>();
				economy.Fire<PeriodicEventSender>();

				Assert.Equal(1, economy.Account.Counters["virtual_transaction_initiated_reward"]);
				Assert.Single(economy.Account.Events);
				Assert.True(storage.IsCountersCollectionEmpty());
				Assert.False(storage.ActiveCountersExist());
				Assert.Empty(storage.GetAllEvents());
			}
		}

		[Fact]
		public void PauseStopsThePeriodicTasksResumeRestartsThemShutdownEndsThem()
		{
			using (EconomyFixture economy = new EconomyFixture().Start()) {
				// While the application is paused, a reset and an Update run no sync, so Received
				// stays empty.
				EngineLoop.SendApplicationPause(true);
				manager.ResetPeriodicSyncIntervals(1000, 3600000);
				EngineLoop.Update();
				Assert.Equal(new string[0], economy.Received);

				EngineLoop.SendApplicationPause(false);
				manager.ResetPeriodicSyncIntervals(1000, 3600000);
				EngineLoop.Update();
				Assert.Equal(new[] { "sync False" }, economy.Received);

				// A known player id makes the reset to "UNKNOWN" on shutdown visible.
				EconomyConfiguration.GetInstance().EconomyPlayer.PlayerId = "player-1";
				manager.Shutdown();
				Assert.False(manager.HasStarted());
				Assert.Equal("UNKNOWN", EconomyConfiguration.GetInstance().EconomyPlayer.GetLoginIdentification());
				// After shutdown the reset and the Update start nothing, so Received still holds
				// only the one sync.
				manager.ResetPeriodicSyncIntervals(1000, 3600000);
				EngineLoop.Update();
				Assert.Single(economy.Received);

				// The listener stays on the GameObject; a pause or resume now does nothing
				EngineLoop.SendApplicationPause(true);
				// No assertion follows; the test passes only if neither pause call throws.
				EngineLoop.SendApplicationPause(false);
			}
		}
	}
}
