/*
 * Runs real-money purchases from the factory's store front through the fixture's economy server
 * and checks both sides. Each purchase becomes a transaction record in local storage, read back by
 * id with Record. The tests follow its status through Pending, Processed, Finished, Reconciled and
 * Failed. economy.Account shows the server side: balances, the IAP transactions it created, and
 * the outcome reported per transaction id, iap_fail or iap_finish. Received lists game callbacks
 * in order, so tests can tell a purchase handed over once from one handed over twice.
 */
using System;
using System.Collections.Generic;
using Economy;
using Xunit;

namespace UnitySdk.Tests.Economy
{
	/// <summary>
	/// Real-money purchases through the store front the factory hands out (the app-store stand-in),
	/// sent to the economy-server stand-in.
	/// </summary>
	public class RealMoneyTests
	{
		/// <summary>
		/// Both are singletons, read once per test instance.
		/// </summary>
		private EconomyManager manager = EconomyManager.GetInstance();
		private StoreFront store = StoreFrontFactory.GetInstance();

		/// <summary>
		/// Looks the record up in the storage the factory returns, the same storage the purchase
		/// flow writes to.
		/// </summary>
		private static TransactionRecord Record(string transactionIdentifier)
		{
			return LocalStorageFactory.GetInstance().GetTransactionRecord(transactionIdentifier);
		}

		/// <summary>
		/// The player pays at the store for the next purchase, then buys the item.
		/// </summary>
		private void BuyPaid(EconomyFixture economy, string sku)
		{
			((AppStoreFront)store).MarkNextPurchasePaid();
			// The mark set just before covers this one purchase; each paid buy calls BuyPaid
			// again, and an unmarked Purchase ends failed.
			store.Purchase(economy.Item(sku), null, "tracking-" + sku);
		}

		[Fact]
		public void UnpaidPurchaseIsReportedFailedAndEndsReconciled()
		{
			using (EconomyFixture economy = new EconomyFixture().Start()) {
				// No mark was set, so the store reports this purchase as unpaid.
				store.Purchase(economy.Item("coins_pack_small"), null, "tracking");

				KeyValuePair<string, string> outcome = Assert.Single(economy.Account.IapOutcomes);
				Assert.Equal("iap_fail", outcome.Value);
				// Reconciled even though it failed: the failure was reported to the server, which
				// created no IAP transaction and granted no coins.
				Assert.Equal(TransactionStatus.Reconciled, Record(outcome.Key).Status);
				Assert.Empty(economy.Account.IapTransactions);
				Assert.Equal(1000, manager.GetVirtualBalance("coins"));
				Assert.Equal(1000, economy.Account.Balances["coins"]);
			}
		}

		[Fact]
		public void PaidPurchaseIsGrantedHandledAndReconciledWhenTheGameFinishesIt()
		{
			using (EconomyFixture economy = new EconomyFixture().Start()) {
				// A virtual purchase incurred until a checkpoint is not yet on the server
				EconomyTransactionManager.GetInstance().PurchaseVirtual(economy.Item("sword"), "coins", 1, 3, LocalStorageFactory.GetInstance().GetTrack());
				BuyPaid(economy, "coins_pack_small");

				TransactionRecord record = Assert.Single(LocalStorageFactory.GetInstance().GetProcessedRealTransactions());
				Assert.Equal(1400, manager.GetVirtualBalance("coins"));
				Assert.Equal(1, manager.GetQuantityInInventory("sword"));
				Assert.Equal(1500, economy.Account.Balances["coins"]);
				// The digest the server's transaction carries is kept with the record
				Assert.NotNull(record.EconomyDigest);
				Assert.Equal(DictionaryUtils.GetString(economy.Account.IapTransactions[record.TransactionIdentifier], JsonFields.ECONOMY_DIGEST), record.EconomyDigest);
				// The game is handed the purchase once and then finishes it itself below.
				Assert.Equal(new[] { "handle purchase coins_pack_small" }, economy.Received);

				// Finishing reports iap_finish, moves the record to Reconciled and adds a second
				// callback.
				store.FinishPurchase((RealMoneyPurchase)record.Purchase);

				Assert.Equal(TransactionStatus.Reconciled, Record(record.TransactionIdentifier).Status);
				Assert.Equal("iap_finish", economy.Account.IapOutcomes[record.TransactionIdentifier]);
				Assert.Equal("purchase finished coins_pack_small", economy.Received[1]);
			}
		}

		[Fact]
		public void SecondBuyCallForTheSameTransactionSendsNoCreateRequest()
		{
			using (EconomyFixture economy = new EconomyFixture().Start()) {
				BuyPaid(economy, "coins_pack_small");
				RealMoneyPurchase purchase = (RealMoneyPurchase)Assert.Single(LocalStorageFactory.GetInstance().GetProcessedRealTransactions()).Purchase;

				// A create request would now fail and warn the game
				economy.Remote.Reachable = false;
				// The copy carries the processed purchase's RequestId. It is handed to the game
				// again but not created again, so the coins stay at 1000 + 500 = 1500.
				store.CreatePurchase(new RealMoneyPurchase(purchase), purchase.RequestId);

				Assert.Equal(new[] { "handle purchase coins_pack_small", "handle purchase coins_pack_small" }, economy.Received);
				Assert.Equal(1500, manager.GetVirtualBalance("coins"));
			}
		}

		[Fact]
		public void RefusedReceiptFailsThePurchaseAndClosesIt()
		{
			using (EconomyFixture economy = new EconomyFixture().Start()) {
				// The null receipt makes the server refuse the create request.
				RealMoneyPurchase purchase = new RealMoneyPurchase("coins_pack_small", "", DateTime.Now, null, "no-receipt", "request", new Dictionary<string, object>(), "tracking");
				store.CreatePurchase(purchase, "request");

				Assert.Equal(new[] { "purchase error ServerRejectedRequest coins_pack_small" }, economy.Received);
				// The refusal fails the record instead of leaving it pending, and no coins are
				// granted.
				Assert.Equal(TransactionStatus.Failed, Record("no-receipt").Status);
				Assert.Equal(1000, manager.GetVirtualBalance("coins"));

				// Closed: delivered again, it is skipped without a request or a callback
				economy.Remote.Reachable = false;
				// With the server unreachable, any request sent would have produced another
				// callback; the single entry below shows none went out.
				store.CreatePurchase(new RealMoneyPurchase(purchase), "request");
				Assert.Single(economy.Received);
				Assert.Equal(TransactionStatus.Failed, Record("no-receipt").Status);

				// An item missing from the catalog has no prices; its refusal closes it the same way
				economy.Remote.Reachable = true;
				RealMoneyPurchase unknown = new RealMoneyPurchase("gold_bar", "", DateTime.Now, "receipt", "unknown-item", "request-2", new Dictionary<string, object>(), "tracking");
				store.CreatePurchase(unknown, "request-2");
				// Although the unknown item is delivered twice, it adds only one error callback.
				store.CreatePurchase(new RealMoneyPurchase(unknown), "request-2");
				Assert.Equal(new[] { "purchase error ServerRejectedRequest coins_pack_small", "purchase error ServerRejectedRequest gold_bar" }, economy.Received);
				Assert.Equal(TransactionStatus.Failed, Record("unknown-item").Status);
			}
		}

		[Fact]
		public void QueuedPurchaseEventKeepsItsErrorAndCurrencyAcrossARestart()
		{
			using (EconomyFixture economy = new EconomyFixture().Start()) {
				store.CreatePurchase(new RealMoneyPurchase("coins_pack_small", "", DateTime.Now, null, "no-receipt", "request", new Dictionary<string, object>(), "tracking"), "request");
				// Shutting down and starting again between queueing and sending shows the event
				// survives a restart.
				manager.Shutdown();
				economy.Start();
				economy.Fire<PeriodicEventSender>();

				Dictionary<string, object> sent = DictionaryUtils.GetDictionary((Dictionary<string, object>)Assert.Single(economy.Account.Events), SerializingConstants.EVENT_XDATA);
				// The count of 1 shows the error was kept exactly once across the restart.
				Assert.Equal(1L, DictionaryUtils.GetDictionary(sent, JsonFields.ERRORS)["Purchase has no receipt"]);
				Assert.Equal("EUR", DictionaryUtils.GetString(sent, JsonFields.LOCALIZED_UNIT_PRICE_CURRENCY));
			}
		}

		[Fact]
		public void PeriodicSenderDrivesInterruptedPurchasesToTheirEnd()
		{
			using (EconomyFixture economy = new EconomyFixture().Start()) {
				// The first paid buy is processed but never finished by the game; the server now
				// has 1500 coins.
				BuyPaid(economy, "coins_pack_small");
				string processed = Assert.Single(LocalStorageFactory.GetInstance().GetProcessedRealTransactions()).TransactionIdentifier;
				// After the second paid buy, the server has 2000 coins.
				BuyPaid(economy, "coins_pack_small");
				TransactionRecord finished = LocalStorageFactory.GetInstance().GetProcessedRealTransactions().Find(r => r.TransactionIdentifier != processed);

				// From here the server is unreachable. Finishing the second buy leaves it Finished
				// locally, a third paid buy stays Pending, and an unpaid one ends Failed.
				economy.Remote.Reachable = false;
				store.FinishPurchase((RealMoneyPurchase)finished.Purchase);
				BuyPaid(economy, "coins_pack_small");
				store.Purchase(economy.Item("coins_pack_small"), null, "tracking");
				string pending = Assert.Single(LocalStorageFactory.GetInstance().GetPendingRealTransactions()).TransactionIdentifier;
				string failed = Assert.Single(LocalStorageFactory.GetInstance().GetFailedRealTransactions()).TransactionIdentifier;
				Assert.Equal(TransactionStatus.Finished, Record(finished.TransactionIdentifier).Status);
				// 2000 = 1000 + 2 × 500, because the pending buy has not reached the server.
				Assert.Equal(2000, economy.Account.Balances["coins"]);
				// Cleared so the check below sees only callbacks from the sender pass.
				economy.Received.Clear();

				economy.Remote.Reachable = true;
				// One pass creates the pending purchase, reports the finished and failed ones, and
				// hands unfinished processed purchases to the game again.
				economy.Fire<PeriodicTransactionSender>();

				Assert.Equal(TransactionStatus.Processed, Record(pending).Status);
				// 2000 + 500 from the pending buy gives 2500 on both sides.
				Assert.Equal(2500, manager.GetVirtualBalance("coins"));
				Assert.Equal(2500, economy.Account.Balances["coins"]);
				Assert.Equal(TransactionStatus.Reconciled, Record(finished.TransactionIdentifier).Status);
				Assert.Equal("iap_finish", economy.Account.IapOutcomes[finished.TransactionIdentifier]);
				Assert.Equal(TransactionStatus.Reconciled, Record(failed).Status);
				Assert.Equal("iap_fail", economy.Account.IapOutcomes[failed]);
				// The processed purchase is handed to the game again, then the one just created
				Assert.Equal(new[] { "handle purchase coins_pack_small", "handle purchase coins_pack_small" }, economy.Received);
				// Being handed over again leaves it Processed until the game finishes it.
				Assert.Equal(TransactionStatus.Processed, Record(processed).Status);
			}
		}

		[Fact]
		public void RestoreDeliversOwnedNonConsumablesAgainAndPricesComeFromTheStore()
		{
			using (EconomyFixture economy = new EconomyFixture().Start()) {
				// remove_ads is bought, finished and then removed from local records before the
				// restore.
				BuyPaid(economy, "remove_ads");
				TransactionRecord record = Assert.Single(LocalStorageFactory.GetInstance().GetProcessedRealTransactions());
				store.FinishPurchase((RealMoneyPurchase)record.Purchase);
				// A new install knows nothing of the purchase
				DefaultLocalStorage.GetInstance().DeleteRealTransactionRecord(record.TransactionIdentifier);
				economy.Received.Clear();

				// The restore hands the purchase to the game again, rebuilds its record as
				// Processed and marks it as a restore.
				store.RestoreNonConsumablePurchases();

				Assert.Equal(new[] { "handle purchase remove_ads" }, economy.Received);
				TransactionRecord restored = Record(record.TransactionIdentifier);
				Assert.Equal(TransactionStatus.Processed, restored.Status);
				Assert.True(restored.Purchase.IsRestore);
				// The server's no_ads count is 1 after both the purchase and the restore.
				Assert.Equal(1, economy.Account.Inventory["no_ads"]);

				// Only coins_pack_small gets a price from the store, 1.09, with the payment-source
				// flag set; sword's localized price stays null and the update does not throw.
				store.UpdateItemPrices(new List<string> { "coins_pack_small", "sword" });

				Assert.Equal(1.09m, economy.Item("coins_pack_small").LocalizedPrice.Value);
				Assert.True(economy.Item("coins_pack_small").IsPriceFromPaymentSource);
				Assert.Null(economy.Item("sword").LocalizedPrice);
			}
		}
	}
}
