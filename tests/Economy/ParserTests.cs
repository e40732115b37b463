/*
 * Checks how Parser reads server payloads and verifies their HMAC signatures under the client
 * receipt key. Payloads are built as nested dictionaries with D and L and pushed through Wire, so
 * the parser sees numbers in the kinds MiniJSON gives back, not the ones written. Signatures are
 * made with Sign over the canonical text the parser must rebuild: comma-joined keys and values,
 * or, for a transaction, its id, currency amounts and goods joined by "---". The constructor
 * installs the test key, clears the game config and points PlayerPrefs at a temporary file.
 * Dispose tears down local storage and puts all three back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Economy;
using MiniJSON;
using UnityEngine;
using Xunit;

namespace UnitySdk.Tests.Economy
{
	/// <summary>
	/// Implementing IDisposable makes xUnit call Dispose after each test, and each test runs on a
	/// fresh instance.
	/// </summary>
	public class ParserTests : IDisposable
	{
		/// <summary>
		/// Installed as the client receipt key and also used by Sign; signatures verify only
		/// because both use this one value.
		/// </summary>
		private const string KEY = "parser-test-receipt-key";
		private const string EXPIRY = "2030-01-02T03:04:05.678Z";

		/// <summary>
		/// Field initializers run before the constructor body, so these hold the values from before
		/// this test changed them.
		/// </summary>
		private readonly string savedKey = EconomyConfiguration.GetInstance().ClientReceiptKey;
		private readonly string savedPrefs = PlayerPrefs.FilePath;
		/// <summary>
		/// A new Guid per instance gives each test its own preferences file.
		/// </summary>
		private readonly string prefs = Path.Combine(Path.GetTempPath(), "parser-tests-" + Guid.NewGuid() + ".json");

		public ParserTests()
		{
			EconomyConfiguration.GetInstance().ClientReceiptKey = KEY;
			EconomyConfiguration.GetInstance().GameConfig = null;
			PlayerPrefs.FilePath = prefs;
		}

		public void Dispose()
		{
			// Runs while PlayerPrefs still points at this test's file, before the path is put
			// back.
			LocalStorageFactory.GetInstance().OnDestroy();
			EconomyConfiguration.GetInstance().ClientReceiptKey = savedKey;
			EconomyConfiguration.GetInstance().GameConfig = null;
			PlayerPrefs.FilePath = savedPrefs;
			File.Delete(prefs);
		}

		/// <summary>
		/// Reads arguments in pairs, key then value, so D("a", 1L, "b", 2L) gives {a: 1, b: 2}; a
		/// repeated key keeps the later value, and an odd count throws at i + 1.
		/// </summary>
		private static Dictionary<string, object> D(params object[] keysAndValues)
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			for (int i = 0; i < keysAndValues.Length; i += 2)
			{
				dictionary[(string)keysAndValues[i]] = keysAndValues[i + 1];
			}
			return dictionary;
		}

		/// <summary>
		/// List&lt;object&gt; is the type MiniJSON uses for arrays, so built lists and received
		/// lists have the same shape.
		/// </summary>
		private static List<object> L(params object[] values)
		{
			return new List<object>(values);
		}

		// What the client receives: the payload after a trip through JSON text.
		private static Dictionary<string, object> Wire(Dictionary<string, object> payload)
		{
			// The cast assumes the top-level value is an object, which every caller here passes.
			return (Dictionary<string, object>)Json.Deserialize(Json.Serialize(payload));
		}

		private static string Sign(string text)
		{
			return CryptoUtils.HmacForKeyAndData(KEY, text);
		}

		/// <summary>
		/// Only interval and coins vary, while the signatures are fixed over an interval of 60000
		/// and a balance of 100. So ServerPayload(1000, 100) keeps the old config signature and
		/// fails its check.
		/// </summary>
		private static Dictionary<string, object> ServerPayload(long interval, long coins)
		{
			// Price and currency-adjustment arrays are positional in currency order: the prices
			// are 50 coins and 0 gems, and the adjustments are 0 coins and 5 gems, where the zero
			// is dropped.
			Dictionary<string, object> item = D(
				JsonFields.SKU, "sku.sword", JsonFields.ITEM_CODE, "sword_item", JsonFields.NAME, "Sword",
				JsonFields.STEREOTYPE, "reward", JsonFields.CATEGORY_CODE, "weapons", JsonFields.CAMPAIGN_CODE, "summer",
				JsonFields.UPDATED_AT, "2024-05-01T00:00:00.000Z", JsonFields.REAL_PURCHASE_AVAILABLE, true,
				JsonFields.VIRTUAL_PURCHASE_AVAILABLE, true, JsonFields.PRICE_CURRENCY, "USD", JsonFields.PRICE_AMOUNT, 0.99,
				JsonFields.VIRTUAL_PRICES, L(50L, 0L), JsonFields.TAG_LIST, L("new", "hot"),
				JsonFields.VIRTUAL_CURRENCY_ADJUSTMENTS, L(0L, 5L),
				JsonFields.GOOD_ADJUSTMENTS, L(D("sword", 1L)),
				JsonFields.GOOD_ADJUSTMENT_EXPIRIES, D("potion", 3600L));
			// The signed config text is each key followed by its value, comma-joined, and the
			// balance text is the amounts in currency order. The signed inventory text lists arrow
			// before sword, although the dictionary inserts sword first.
			return D(
				JsonFields.GAME_CONFIG, D(JsonFields.SUPPRESS_VIRTUAL_TRANSACTIONS, "true", JsonFields.TRANSACTION_SENDER_INTERVAL, interval, JsonFields.ALLOW_NEGATIVE_GOODS, true),
				JsonFields.GAME_CONFIG_SIGNATURE, Sign(JsonFields.ALLOW_NEGATIVE_GOODS + ",true," + JsonFields.SUPPRESS_VIRTUAL_TRANSACTIONS + ",true," + JsonFields.TRANSACTION_SENDER_INTERVAL + ",60000"),
				JsonFields.VIRTUAL_CURRENCY_CONFIG, D(JsonFields.IDENTIFIERS, L("coins", "gems"), JsonFields.SINGULAR_NAMES, L("Coin", "Gem"),
					JsonFields.PLURAL_NAMES, L("Coins", "Gems"), JsonFields.NUMBER_OF_VIRTUAL_CURRENCIES, 2L),
				JsonFields.GOODS, L(D(JsonFields.GOOD_CODE, "sword", JsonFields.NAME, "Sword", JsonFields.DURABLE, true, JsonFields.GOOD_TYPE, "weapon"),
					D(JsonFields.GOOD_CODE, "old", JsonFields.NAME, "Old", JsonFields.DELETED_AT, "2020-01-01T00:00:00.000Z")),
				JsonFields.CATEGORIES, L(D(JsonFields.CATEGORY_CODE, "weapons", JsonFields.NAME, "Weapons", JsonFields.DESC, "Sharp")),
				JsonFields.CAMPAIGNS, L(D(JsonFields.CAMPAIGN_CODE, "summer", JsonFields.NAME, "Summer", JsonFields.RELEASES_AT, "2024-06-01T00:00:00.000Z")),
				JsonFields.EXPERIMENTS, L(D(JsonFields.NAME, "prices", JsonFields.EXPERIMENT_VARIANTS_COUNT, 2L, JsonFields.EXPERIMENT_ACTIVE_VARIANT_NUMBER, 1L,
					JsonFields.EXPERIMENT_VARIANTS, L(D(JsonFields.EXPERIMENT_VARIANT_NAME, "low", JsonFields.EXPERIMENT_VARIANT_NUMBER, 1L)),
					JsonFields.EXPERIMENT_ACTIVE_VARIANT, D(JsonFields.EXPERIMENT_VARIANT_NAME, "low", JsonFields.EXPERIMENT_VARIANT_NUMBER, 1L,
						JsonFields.EXPERIMENT_VARIANT_XDATA, D("discount", 10L)))),
				JsonFields.ORIGINAL_ITEMS, L(item),
				JsonFields.PLAYER, D(
					JsonFields.BALANCE, L(coins, 5L), JsonFields.BALANCE_SIGNATURE, Sign("100,5"),
					JsonFields.INVENTORY, D("sword", 2L, "arrow", 30L), JsonFields.INVENTORY_SIGNATURE, Sign("arrow,30,sword,2"),
					JsonFields.INVENTORY_EXPIRIES, D("potion", EXPIRY), JsonFields.INVENTORY_EXPIRIES_SIGNATURE, Sign("potion," + EXPIRY)));
		}

		[Fact]
		public void ParsesServerPayloadAndChecksItsSignatures()
		{
			// 60000 and 100 match the signed values, so every signature check in this part should
			// pass.
			Dictionary<string, object> data = Wire(ServerPayload(60000L, 100L));

			EconomyGameConfigData config = Parser.ParseGameConfig(data);
			Assert.True(Parser.CheckGameConfigDataSignature(config));
			Assert.True(config.SuppressVirtualTransactions());
			Assert.Equal(60000L, config.TransactionSenderInterval());

			List<Currency> currencies = Parser.ParseCurrencies(data);
			// The identifier list fixes the currency order that positional price, balance and
			// adjustment arrays depend on.
			Assert.Equal(new[] { "coins", "gems" }, currencies.ConvertAll(c => c.Code));
			Assert.Equal("Gems", currencies[1].PluralName);

			List<Good> goods = Parser.ParseGoods(data);
			Assert.True(goods[0].IsDurable);
			Assert.Equal("weapon", goods[0].Type);
			// The second good carries a deletion date, so it is marked deleted.
			Assert.True(goods[1].Deleted);

			// The catalog takes the currency codes to turn positional arrays into coded prices and
			// adjustments.
			Catalog catalog = Parser.ParseCatalog(data, currencies.ConvertAll(c => c.Code));
			Item item = catalog.ItemBySku("sku.sword");
			Assert.Equal(Stereotype.Reward, item.Stereotype);
			// Assert.Same checks that the item links to the catalog's own category and campaign
			// objects.
			Assert.Same(catalog.CategoryByCode("weapons"), item.Category);
			Assert.Same(catalog.CampaignByCode("summer"), item.Campaign);
			// The amount arrives as the double 0.99 and is read as the decimal 0.99m.
			Assert.Equal(0.99m, item.Price.Value);
			Assert.Equal("USD", item.Price.CurrencyCode);
			Assert.Equal(50m, item.VirtualPrices[0].Value);
			Assert.Equal("gems", item.VirtualPrices[1].CurrencyCode);
			Assert.Equal(new[] { "new", "hot" }, item.Tags);
			// Currencies, then goods, then expiring goods.
			Assert.Equal(new[] { "gems", "sword", "potion" }, item.Adjustments.ConvertAll(a => a.Code));
			// 3600 comes from the expiring-goods map, the last group in the order above.
			Assert.Equal(3600L, item.Adjustments[2].Duration);
			// Compared in UTC, so the machine's time zone does not matter.
			Assert.Equal(new DateTime(2024, 6, 1, 0, 0, 0, DateTimeKind.Utc), catalog.CampaignByCode("summer").ReleasesAt.ToUniversalTime());
			Experiment experiment = catalog.ExperimentByName("prices");
			Assert.Equal("low", experiment.ActiveVariant.Name);
			// XData values keep their JSON kind, so the discount reads as the long 10.
			Assert.Equal(10L, experiment.ActiveVariant.XData["discount"]);

			EconomyPlayerData player = Parser.ParsePlayerData(data, currencies);
			Assert.Equal(new[] { 100L, 5L }, player.Balances);
			Assert.Equal(30L, player.Inventory["arrow"]);
			// Formatting the parsed expiry back yields the exact text sent, fractional seconds
			// included.
			Assert.Equal(EXPIRY, DateUtils.DateToISO8601(player.InventoryExpiries["potion"]));
			Assert.True(Parser.CheckPlayerDataSignatures(player));

			// A transaction's signature covers one amount per stored currency, then its goods.
			LocalStorageFactory.GetInstance().Startup("parser-tests");
			// Stored before the check, so the 0 and 5 in the signed text are the coins and gems
			// amounts in that order.
			LocalStorageFactory.GetInstance().SetCurrencies(currencies);
			List<string> codes = currencies.ConvertAll(c => c.Code);
			// The signature is always over "tx1---0,5---sword,-1". With gems = 5 the parsed record
			// rebuilds that text; with gems = 6 it rebuilds "0,6" and the check fails.
			Func<long, Dictionary<string, object>> transaction = gems => Wire(D(JsonFields.TRANSACTION, D(JsonFields.TRANSACTION_IDENTIFIER, "tx1",
				JsonFields.OCCURRED_AT, "2024-05-01T00:00:00.000Z", JsonFields.VIRTUAL_CURRENCY_ADJUSTMENTS, L(0L, gems),
				JsonFields.GOOD_ADJUSTMENTS, L(D("sword", -1L)), JsonFields.TRANSACTION_SIGNATURE, Sign("tx1---0,5---sword,-1"))));
			TransactionRecord record = Parser.ParseTransaction(transaction(5L), codes);
			Assert.True(Parser.CheckTransactionSignature(record.TransactionIdentifier, record.AdjustmentRecords, Parser.ParseTransactionSignature(transaction(5L))));
			record = Parser.ParseTransaction(transaction(6L), codes);
			Assert.False(Parser.CheckTransactionSignature(record.TransactionIdentifier, record.AdjustmentRecords, Parser.ParseTransactionSignature(transaction(6L))));

			// The same payloads with one value changed after signing.
			Dictionary<string, object> changedConfig = Wire(ServerPayload(1000L, 100L));
			// Interval 1000 against the signed 60000 fails the config check.
			Assert.False(Parser.CheckGameConfigDataSignature(Parser.ParseGameConfig(changedConfig)));
			Dictionary<string, object> changedBalance = Wire(ServerPayload(60000L, 1000000L));
			// 1000000 coins against the signed "100,5" fails the player check.
			Assert.False(Parser.CheckPlayerDataSignatures(Parser.ParsePlayerData(changedBalance, currencies)));
		}

		[Fact]
		public void NumbersFromJsonKeepTheirKinds()
		{
			// Integers arrive as long and other numbers as double: a fractional currency amount is
			// skipped, and the adjustment array stays positional.
			Dictionary<string, object> data = Wire(D(JsonFields.VIRTUAL_CURRENCY_ADJUSTMENTS, L(0L, -20L, 1.5)));
			// Position picks the code: 0 at a is skipped, -20 at b becomes ReduceCurrency with
			// amount 20, and 1.5 at c is skipped as non-integer.
			List<AccountAdjustmentRecord> adjustments = Parser.ParseAdjustments(data, new List<string> { "a", "b", "c" });
			Assert.Single(adjustments);
			Assert.Equal("b", adjustments[0].Code);
			Assert.Equal(AccountAdjustmentRecordType.ReduceCurrency, adjustments[0].Type);
			Assert.Equal(20L, adjustments[0].Amount);

			// A whole price comes back as a long, a fractional one as a double; both are prices.
			Dictionary<string, object> prices = Wire(D("c1", "USD", "a1", 10.0, "c2", "EUR", "a2", 4.99));
			Assert.Equal(10m, Parser.ParseIAPPrice(prices, "c1", "a1", true).Value);
			Assert.Equal(4.99m, Parser.ParseIAPPrice(prices, "c2", "a2", true).Value);

			// A balance list with a non-integer entry is not read with shifted positions.
			Dictionary<string, object> badBalance = Wire(D(JsonFields.PLAYER, D(JsonFields.BALANCE, L(100L, 2.5, 7L))));
			// Dropping only the 2.5 would move 7 into the second currency's place, so the whole
			// list reads as empty instead.
			Assert.Empty(Parser.ParseBalances(badBalance));
		}

		[Fact]
		public void MissingAndNullValuesReadAsAbsent()
		{
			// A JSON null deletion date means not deleted; a missing end date means no end.
			Dictionary<string, object> data = Wire(D(
				JsonFields.GOODS, L(D(JsonFields.GOOD_CODE, "g", JsonFields.DELETED_AT, null)),
				JsonFields.CAMPAIGNS, L(D(JsonFields.CAMPAIGN_CODE, "c")),
				JsonFields.GAME_CONFIG, D(JsonFields.SKIP_CHECKSUMS, true, JsonFields.BATCH_VIRTUAL_TRANSACTIONS, "True")));
			// A JSON null is treated like a missing deletion date.
			Assert.False(Parser.ParseGoods(data)[0].Deleted);
			Campaign campaign = Parser.ParseCampaigns(DictionaryUtils.GetList(data, JsonFields.CAMPAIGNS))[0];
			// With no dates given, the campaign's release reads as MinValue and its expiry as
			// MaxValue.
			Assert.Equal(DateTime.MaxValue, campaign.ExpiresAt);
			Assert.Equal(DateTime.MinValue, campaign.ReleasesAt);

			// Switches are on only for the exact string "true", never for a JSON boolean.
			EconomyGameConfigData config = Parser.ParseGameConfig(data);
			// SKIP_CHECKSUMS is the JSON boolean true, and BATCH_VIRTUAL_TRANSACTIONS is "True"
			// with a capital; both read as off.
			Assert.False(config.SkipChecksums());
			Assert.False(config.BatchVirtualTransactions());

			// No player object: empty data and no signatures, which fail the check.
			EconomyPlayerData player = Parser.ParsePlayerData(Wire(D()), new List<Currency>());
			Assert.Empty(player.Balances);
			Assert.Null(player.BalanceSignature);
			// Null signatures fail the check instead of passing as absent.
			Assert.False(Parser.CheckPlayerDataSignatures(player));
		}
	}
}
