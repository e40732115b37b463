/*
 * Drives the economy transaction manager through purchases, rewards, spends, exchanges, gifts,
 * custom and transfer transactions. Each test checks the client's balances and inventory against
 * the account kept by the fixture's server. Each test starts an EconomyFixture before fetching the
 * transaction manager singleton. Uploads happen either at once or when the test fires
 * PeriodicTransactionSender by hand. Refusals arrive as "failed <reason> <id>" messages in
 * economy.Received, and accepted uploads land in economy.Finished in the order they were made.
 */
using System.Collections.Generic;
using Economy;
using Xunit;

namespace UnitySdk.Tests.Economy
{
	/// <summary>
	/// Virtual transactions made through the transaction manager, uploaded to the server stand-in.
	/// </summary>
	public class VirtualEconomyTests
	{
		/// <summary>
		/// Fetched once when the test class is built, before any fixture starts; the tests read
		/// client balances and inventory through it.
		/// </summary>
		private EconomyManager manager = EconomyManager.GetInstance();
		private EconomyTransactionManager transactions;

		/// <summary>
		/// Read anew on each use from the local storage singleton, so every transaction gets the
		/// track value current when it is made.
		/// </summary>
		private int Track
		{
			get { return LocalStorageFactory.GetInstance().GetTrack(); }
		}

		/// <summary>
		/// Starts the fixture first and only then takes the transaction manager singleton, so the
		/// field refers to the instance in use after Start; returns the fixture so it can sit in a
		/// using statement.
		/// </summary>
		private EconomyFixture Start(EconomyFixture economy)
		{
			economy.Start();
			transactions = EconomyTransactionManager.GetInstance();
			return economy;
		}

		/// <summary>
		/// Client and server must agree: coins and gems are checked on the client's manager, then
		/// on the server account, each as a two-element array so one failure shows both values.
		/// </summary>
		private void AssertBalances(EconomyServer.Account account, long coins, long gems)
		{
			Assert.Equal(new long[] { coins, gems }, new long[] { manager.GetVirtualBalance("coins"), manager.GetVirtualBalance("gems") });
			Assert.Equal(new long[] { coins, gems }, new long[] { account.Balances["coins"], account.Balances["gems"] });
		}

		[Fact]
		public void PurchaseTakesThePriceAtOnceAndThePeriodicSenderUploadsIt()
		{
			using (EconomyFixture economy = Start(new EconomyFixture())) {
				// With the server unreachable, purchases still apply locally but their upload has
				// to wait.
				economy.Remote.Reachable = false;
				string sword = transactions.PurchaseVirtual(economy.Item("sword"), "coins", 1, -1, Track);
				string potions = transactions.PurchaseVirtual(economy.Item("potion"), "coins", 2, -1, Track);
				// Using the prices the batched test implies, 100 for a sword and 30 per potion,
				// 1000 − 100 − 2 × 30 = 840 on the client at once, while the server still shows
				// 1000.
				Assert.Equal(840, manager.GetVirtualBalance("coins"));
				Assert.Equal(1000, economy.Account.Balances["coins"]);
				Assert.Empty(economy.Finished);

				economy.Remote.Reachable = true;
				economy.Fire<PeriodicTransactionSender>();

				// Finished records keep purchase order and are matched by the identifiers
				// PurchaseVirtual returned.
				Assert.Equal(new[] { sword, potions }, economy.Finished.ConvertAll(record => record.TransactionIdentifier));
				AssertBalances(economy.Account, 840, 50);
				Assert.Equal(1, manager.GetQuantityInInventory("sword"));
				Assert.Equal(5, economy.Account.Inventory["potion"]);
				Assert.False(transactions.HasTransactions());
			}
		}

		[Fact]
		public void PurchaseBeyondTheBalanceFailsWithInsufficientCurrencyAndSendsNothing()
		{
			using (EconomyFixture economy = Start(new EconomyFixture())) {
				// Eleven swords cost more than the 50 gems the account holds, so the check fails.
				Assert.False(transactions.CheckBalance(economy.Item("sword"), "gems", 11));
				string id = transactions.PurchaseVirtual(economy.Item("sword"), "gems", 11, -1, Track);

				// PurchaseVirtual still returns an identifier; the failure is the only message
				// received, and nothing reaches the server.
				Assert.Equal(new[] { "failed InsufficientCurrency " + id }, economy.Received);
				AssertBalances(economy.Account, 1000, 50);
				Assert.False(transactions.HasTransactions());
				Assert.Null(LocalStorageFactory.GetInstance().GetTransactionRecord(id));
			}
		}

		[Fact]
		public void RewardSpendExchangeAndGiftChangeBothSides()
		{
			using (EconomyFixture economy = Start(new EconomyFixture())) {
				// With the server reachable and batching not turned on, all four uploads finish
				// without firing the sender.
				transactions.RewardVirtual(economy.Item("daily_reward"), 2, -1, Track);
				transactions.SpendVirtual(economy.Item("drink_potion"), 1, -1, Track);
				transactions.ExchangeVirtual(economy.Item("gems_to_coins"), 1, -1, Track);
				transactions.PurchaseVirtualGift(economy.Item("sword"), "gems", 2, -1, Track, Snid.Facebook, "2002");

				Assert.Equal(4, economy.Finished.Count);
				AssertBalances(economy.Account, 1200, 30);
				Assert.Equal(2, manager.GetQuantityInInventory("potion"));
				Assert.Equal(2, economy.Account.Inventory["potion"]);
				// The gift goes to the friend's account found by network and id, which gets the
				// swords and a player_gift message under the key m1.
				EconomyServer.Account friend = economy.Remote.Server.GetAccount(Snid.Facebook, "2002");
				Assert.Equal(2, friend.Inventory["sword"]);
				Assert.Equal("player_gift", DictionaryUtils.GetString(friend.Messages["m1"], JsonFields.TYPE));
			}
		}

		[Fact]
		public void CustomTransactionOnceByIdTransferAndIncurredTransactionsCommittedLater()
		{
			using (EconomyFixture economy = Start(new EconomyFixture())) {
				// Opens a custom transaction under a caller-chosen id; the changes below collect
				// under it until CommitTransaction.
				Assert.True(transactions.BeginTransaction("quest-1", "quest", -1, Track, false));
				transactions.GrantVirtualCurrency("quest-1", "gems", 5);
				transactions.ReduceVirtualCurrency("quest-1", "coins", 100);
				transactions.GrantGood("quest-1", "sword", 1);
				transactions.RemoveGood("quest-1", "potion", 1);
				transactions.CommitTransaction("quest-1");
				// An id that has been used cannot begin a second transaction.
				Assert.False(transactions.BeginTransaction("quest-1", "quest", -1, Track, false));

				// The transfer gets a generated identifier and names the friend, whose coins reach
				// 1050 by the end.
				EconomyTransaction transfer = transactions.BeginTransferTransaction("help", -1, Track, Snid.Facebook, "2002");
				transactions.TransferVirtualCurrency(transfer.TransactionIdentifier, "coins", 50);
				transactions.CommitTransaction(transfer.TransactionIdentifier);

				// These carry checkpoints 3 and 4 instead of -1, and the assertions below expect
				// them to wait for CommitIncurredTransactions.
				transactions.RewardVirtual(economy.Item("daily_reward"), 1, 3, Track);
				transactions.RewardVirtual(economy.Item("daily_reward"), 1, 4, Track);
				// A good granted for a time gets an expiry, not one more in the inventory
				transactions.BeginTransaction("boost", "boost", 4, Track, false);
				transactions.GrantGoodForDuration("boost", "no_ads", 3600000);
				transactions.IncurTransaction("boost");
				Assert.Equal(0, manager.GetQuantityInInventory("no_ads"));
				LocalStorageFactory.GetInstance().SaveTransactionsToDisk();
				// Saving to disk writes the expiry store, which now has an entry for no_ads.
				Assert.True(FileUtil.GetInstance().ReadOne(FileUtil.DatabaseType.InventoryExpiries).ContainsKey("no_ads"));
				Assert.Equal(1000, manager.GetVirtualBalance("coins"));
				// The server's 900 matches the quest's reduction of 100, while the client still
				// reports 1000.
				Assert.Equal(900, economy.Account.Balances["coins"]);

				// Commits what was incurred up to checkpoint 3: three finished uploads, last
				// synced checkpoint 3, server coins from 900 to 950, client still 1000.
				transactions.CommitIncurredTransactions(3, false);

				Assert.Equal(3, economy.Finished.Count);
				Assert.Equal(3, EconomyConfiguration.GetInstance().EconomyPlayer.LastSyncedCheckpoint);
				Assert.Equal(950, economy.Account.Balances["coins"]);
				Assert.Equal(1000, manager.GetVirtualBalance("coins"));
				Assert.Equal(1, economy.Account.Inventory["sword"]);
				Assert.Equal(2, economy.Account.Inventory["potion"]);
				Assert.Equal(1050, economy.Remote.Server.GetAccount(Snid.Facebook, "2002").Balances["coins"]);
			}
		}

		[Fact]
		public void BatchedUploadLandsAndARefusalPurgesTheRestAndTakesTheServersBalances()
		{
			using (EconomyFixture economy = new EconomyFixture()) {
				// Batching is switched on in the server's game config before Start, unlike the
				// other tests, which start the fixture at once.
				economy.Remote.Server.GameConfig["batch_virtual_transactions"] = "true";
				Start(economy);
				transactions.PurchaseVirtual(economy.Item("sword"), "coins", 1, -1, Track);
				transactions.PurchaseVirtual(economy.Item("potion"), "coins", 1, -1, Track);
				// With batching on, purchases wait for the sender even though the server is
				// reachable.
				Assert.Empty(economy.Finished);
				economy.Fire<PeriodicTransactionSender>();
				Assert.Equal(2, economy.Finished.Count);
				// A sword at 100 and a potion at 30 leave 1000 − 130 = 870 on both sides.
				AssertBalances(economy.Account, 870, 50);

				// Support takes coins away on the server; the client, not yet told, spends them
				economy.Remote.Server.ManualAdjustment(EconomyFixture.PLAYER, "coins", -800, "Refund");
				// The server now holds 870 − 800 = 70 while the client still has 870, so all three
				// purchases pass locally.
				transactions.PurchaseVirtual(economy.Item("potion"), "coins", 1, -1, Track);
				string refused = transactions.PurchaseVirtual(economy.Item("sword"), "coins", 1, -1, Track);
				transactions.PurchaseVirtual(economy.Item("potion"), "coins", 1, -1, Track);
				economy.Fire<PeriodicTransactionSender>();

				// On upload the first potion takes the server to 40 and the 100-coin sword is
				// refused. The last potion is purged, so the client replaces its 710 with the
				// server's 40.
				Assert.Equal("failed ServerRejectedRequest " + refused, economy.Received[economy.Received.Count - 1]);
				Assert.Equal(3, economy.Finished.Count);
				AssertBalances(economy.Account, 40, 50);
				Assert.False(transactions.HasTransactions());
			}
		}

		[Fact]
		public void SingleUploadRefusedByTheServerTakesTheServersBalances()
		{
			using (EconomyFixture economy = Start(new EconomyFixture())) {
				// Leaves 50 − 48 = 2 gems on the server while the client, not told, still has 50.
				economy.Remote.Server.ManualAdjustment(EconomyFixture.PLAYER, "gems", -48, "Refund");
				string id = transactions.PurchaseVirtual(economy.Item("sword"), "gems", 1, -1, Track);

				Assert.Equal(new[] { "failed ServerRejectedRequest " + id }, economy.Received);
				// After the refusal the client takes the server's 1000 coins and 2 gems and keeps
				// no record of the purchase.
				AssertBalances(economy.Account, 1000, 2);
				Assert.Null(LocalStorageFactory.GetInstance().GetTransactionRecord(id));
			}
		}
	}
}
