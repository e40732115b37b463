// Stand-in for the economy server: no server, protocol or endpoint is part of the project. It does the
// server's work in process: it holds each player's account (balances, inventory, expiries, track, messages,
// received events and counters), applies virtual transactions, gifts, transfers and IAP grants, refuses with
// 428 what would take a balance below zero, drops acknowledged messages, and signs what it sends with the
// game's client receipt key exactly as Parser's checks rebuild it. Its catalog, currencies, goods, game
// config and a new player's account come from the plain JSON file economy-server.json next to this file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MiniJSON;

namespace Economy
{
	public class EconomyServer
	{
		public const int OK = 200;

		/// <summary>
		/// One player's account on the server.
		/// </summary>
		public class Account
		{
			public Dictionary<string, long> Balances = new Dictionary<string, long>();
			public Dictionary<string, long> Inventory = new Dictionary<string, long>();
			public Dictionary<string, DateTime> Expiries = new Dictionary<string, DateTime>();
			public Dictionary<string, object> Cohorts = new Dictionary<string, object>();
			public Dictionary<string, Dictionary<string, object>> Messages = new Dictionary<string, Dictionary<string, object>>();
			public int Track;
			public List<object> Events = new List<object>();
			public Dictionary<string, long> Counters = new Dictionary<string, long>();
			public Dictionary<string, Dictionary<string, object>> IapTransactions = new Dictionary<string, Dictionary<string, object>>();
			// "iap_finish" or "iap_fail" by transaction identifier
			public Dictionary<string, string> IapOutcomes = new Dictionary<string, string>();
		}

		public class Response
		{
			public int Code;
			public string Message;
			public Dictionary<string, object> Body;

			public Response(int code, string message, Dictionary<string, object> body)
			{
				Code = code;
				Message = message;
				Body = body;
			}
		}

		private Dictionary<string, object> data;
		private List<string> currencyCodes;
		private Dictionary<string, Account> accounts;
		private int messageSequence;

		public EconomyServer()
		{
			Reset();
		}

		/// <summary>
		/// Forgets every account and reads the data file again.
		/// </summary>
		public void Reset()
		{
			data = (Dictionary<string, object>)Json.Deserialize(File.ReadAllText(FindDataFile()));
			currencyCodes = DictionaryUtils.GetStringList(DictionaryUtils.GetDictionary(data, JsonFields.VIRTUAL_CURRENCY_CONFIG), JsonFields.IDENTIFIERS);
			accounts = new Dictionary<string, Account>();
			messageSequence = 0;
		}

		/// <summary>
		/// The data file: EconomyServer/economy-server.json under the first stubs folder found from the
		/// running program upwards.
		/// </summary>
		private static string FindDataFile()
		{
			for (DirectoryInfo directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent) {
				string path = Path.Combine(directory.FullName, "stubs", "EconomyServer", "economy-server.json");
				if (File.Exists(path)) {
					return path;
				}
			}
			throw new FileNotFoundException("economy-server.json not found above " + AppContext.BaseDirectory);
		}

		/// <summary>
		/// The game config the server hands out; a change reaches the clients with the next startup data.
		/// </summary>
		public Dictionary<string, object> GameConfig
		{
			get { return DictionaryUtils.GetDictionary(data, JsonFields.GAME_CONFIG); }
		}

		/// <summary>
		/// The account of the player with this login identification, opened as the data file's new
		/// player on first use. Players known by network and zid are "SNID-&lt;network&gt;-ZID-&lt;zid&gt;".
		/// </summary>
		public Account GetAccount(string loginIdentification)
		{
			Account account;
			if (!accounts.TryGetValue(loginIdentification, out account)) {
				Dictionary<string, object> newPlayer = DictionaryUtils.GetDictionary(data, "new_player");
				account = new Account();
				Dictionary<string, object> balance = DictionaryUtils.GetDictionary(newPlayer, JsonFields.BALANCE);
				foreach (string code in currencyCodes) {
					account.Balances[code] = DictionaryUtils.GetLong(balance, code);
				}
				foreach (KeyValuePair<string, object> good in DictionaryUtils.GetDictionary(newPlayer, JsonFields.INVENTORY)) {
					account.Inventory[good.Key] = (long)good.Value;
				}
				account.Cohorts = new Dictionary<string, object>(DictionaryUtils.GetDictionary(newPlayer, JsonFields.COHORTS));
				account.Track = DictionaryUtils.GetInt(newPlayer, JsonFields.TRACK);
				foreach (Dictionary<string, object> message in DictionaryUtils.GetList(newPlayer, JsonFields.PLAYER_MESSAGES)) {
					AddMessage(account, DictionaryUtils.GetString(message, "code"), DictionaryUtils.GetString(message, JsonFields.TYPE),
						DictionaryUtils.GetString(message, JsonFields.TITLE), DictionaryUtils.GetString(message, JsonFields.MESSAGE), Snid.None, null,
						ToLongs(DictionaryUtils.GetList(message, JsonFields.VIRTUAL_CURRENCY_ADJUSTMENTS)), new List<object>());
				}
				accounts[loginIdentification] = account;
			}
			return account;
		}

		public Account GetAccount(Snid snid, string zid)
		{
			return GetAccount("SNID-" + snid + "-ZID-" + zid);
		}

		/// <summary>
		/// Support's change to a player's balance, told to the player in a manual adjustment message.
		/// </summary>
		public void ManualAdjustment(string loginIdentification, string currencyCode, long amount, string title)
		{
			Account account = GetAccount(loginIdentification);
			long[] deltas = new long[currencyCodes.Count];
			deltas[currencyCodes.IndexOf(currencyCode)] = amount;
			account.Balances[currencyCode] += amount;
			AddMessage(account, null, "manual_adjustment", title, title, Snid.None, null, deltas, new List<object>());
		}

		/// <summary>
		/// Answers one request of the player with this login identification; the codes of messages the
		/// player acknowledged come with every request and are dropped first.
		/// </summary>
		public Response Handle(string call, string loginIdentification, string acknowledgedCodes, object request)
		{
			Account account = GetAccount(loginIdentification);
			foreach (string code in acknowledgedCodes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
				account.Messages.Remove(code);
			}
			switch (call) {
			case "startup":
				return new Response(OK, null, StartupData(account));
			case "player":
				return new Response(OK, null, PlayerBody(account));
			case "virtual_transaction":
				return VirtualTransaction(account, (Dictionary<string, object>)request);
			case "virtual_transactions":
				return VirtualTransactions(account, (List<object>)request);
			case "iap_create":
				return CreateIAPPurchase(account, (Dictionary<string, object>)request);
			case "iap_finish":
			case "iap_fail":
				account.IapOutcomes[DictionaryUtils.GetString((Dictionary<string, object>)request, JsonFields.TRANSACTION_IDENTIFIER)] = call;
				return new Response(OK, null, new Dictionary<string, object>());
			case "events":
				account.Events.AddRange((List<object>)request);
				return new Response(OK, null, new Dictionary<string, object>());
			case "counters":
				foreach (KeyValuePair<string, object> day in (Dictionary<string, object>)request) {
					foreach (KeyValuePair<string, object> counter in (Dictionary<string, object>)day.Value) {
						long count;
						account.Counters.TryGetValue(counter.Key, out count);
						account.Counters[counter.Key] = count + (long)counter.Value;
					}
				}
				return new Response(OK, null, new Dictionary<string, object>());
			}
			return new Response(404, "Unknown call " + call, null);
		}

		#region answers
		private Dictionary<string, object> StartupData(Account account)
		{
			Dictionary<string, object> body = PlayerBody(account);
			foreach (string key in new string[] { JsonFields.VIRTUAL_CURRENCY_CONFIG, JsonFields.GOODS, JsonFields.LAST_GOODS_TIMESTAMP,
				JsonFields.CATEGORIES, JsonFields.CAMPAIGNS, JsonFields.EXPERIMENTS, JsonFields.ORIGINAL_ITEMS, JsonFields.OVERRIDE_ITEMS,
				JsonFields.LAST_ITEMS_TIMESTAMP, JsonFields.BUILD_VERSION }) {
				body[key] = data[key];
			}
			// The whole catalog and all goods go every time, so they replace what the client holds
			body[JsonFields.FORCE_UPDATE_GOODS] = true;
			body[JsonFields.FORCE_UPDATE_CATALOG] = true;
			body[JsonFields.GAME_CONFIG] = GameConfig;
			body[JsonFields.GAME_CONFIG_SIGNATURE] = SignGameConfig(GameConfig);
			body[JsonFields.SERVER_TIME] = DateUtils.DateToISO8601(DateTime.Now);
			return body;
		}

		/// <summary>
		/// The signed player, the cohorts and the catalog version, which every answer carries.
		/// </summary>
		private Dictionary<string, object> PlayerBody(Account account)
		{
			List<object> balance = new List<object>();
			foreach (string code in currencyCodes) {
				balance.Add(account.Balances[code]);
			}
			Dictionary<string, object> inventory = new Dictionary<string, object>();
			foreach (KeyValuePair<string, long> good in account.Inventory) {
				inventory[good.Key] = good.Value;
			}
			Dictionary<string, object> expiries = new Dictionary<string, object>();
			foreach (KeyValuePair<string, DateTime> expiry in account.Expiries) {
				expiries[expiry.Key] = DateUtils.DateToISO8601(expiry.Value);
			}
			Dictionary<string, object> messages = new Dictionary<string, object>();
			foreach (KeyValuePair<string, Dictionary<string, object>> message in account.Messages) {
				messages[message.Key] = message.Value;
			}

			Dictionary<string, object> player = new Dictionary<string, object>();
			player[JsonFields.BALANCE] = balance;
			player[JsonFields.BALANCE_SIGNATURE] = Sign(string.Join(",", balance));
			player[JsonFields.INVENTORY] = inventory;
			player[JsonFields.INVENTORY_SIGNATURE] = Sign(SortedPairs(inventory));
			player[JsonFields.INVENTORY_EXPIRIES] = expiries;
			player[JsonFields.INVENTORY_EXPIRIES_SIGNATURE] = Sign(SortedPairs(expiries));
			player[JsonFields.TRACK] = account.Track;
			player[JsonFields.PLAYER_MESSAGES] = messages;

			Dictionary<string, object> body = new Dictionary<string, object>();
			body[JsonFields.PLAYER] = player;
			body[JsonFields.COHORTS] = account.Cohorts;
			body[JsonFields.CATALOG_VERSION] = data[JsonFields.CATALOG_VERSION];
			return body;
		}

		private Response VirtualTransaction(Account account, Dictionary<string, object> request)
		{
			string error;
			Dictionary<string, object> transaction = ApplyVirtualTransaction(account, request, out error);
			Dictionary<string, object> body = PlayerBody(account);
			if (transaction == null) {
				body[JsonFields.ERROR_MESSAGE] = error;
				return new Response(AbstractRemoteService.SERVER_REJECTED_REQUEST_CODE, error, body);
			}
			body[JsonFields.VIRTUAL_TRANSACTION] = transaction;
			return new Response(OK, null, body);
		}

		/// <summary>
		/// Applies the transactions in order; the first one refused ends the batch, marked as a
		/// permanent failure, and the answer is a 428.
		/// </summary>
		private Response VirtualTransactions(Account account, List<object> requests)
		{
			List<object> transactions = new List<object>();
			string refusal = null;
			foreach (Dictionary<string, object> request in requests) {
				Dictionary<string, object> transaction = ApplyVirtualTransaction(account, request, out refusal);
				if (transaction == null) {
					transaction = new Dictionary<string, object>();
					transaction[JsonFields.TRANSACTION_IDENTIFIER] = request[JsonFields.TRANSACTION_IDENTIFIER];
					transaction[JsonFields.PERMANENT_FAILURE] = true;
					transaction[JsonFields.ERROR_MESSAGE] = refusal;
				}
				transaction[JsonFields.OK] = refusal == null;
				transactions.Add(transaction);
				if (refusal != null) {
					break;
				}
			}
			Dictionary<string, object> body = PlayerBody(account);
			body[JsonFields.VIRTUAL_TRANSACTIONS] = transactions;
			return refusal == null ? new Response(OK, null, body) : new Response(AbstractRemoteService.SERVER_REJECTED_REQUEST_CODE, refusal, body);
		}

		/// <summary>
		/// A purchase (sku) grants the item's contents and costs its price in the currency whose
		/// ordinal is sent (nothing when free); other transactions carry their adjustments. With a
		/// receiver (gift, transfer) the contents go to the receiver. "__sync"/"__migration" set the
		/// values instead of adding them. Returns the signed transaction as applied to this player, or
		/// null (and why) when a balance or count would go below zero.
		/// </summary>
		private Dictionary<string, object> ApplyVirtualTransaction(Account account, Dictionary<string, object> request, out string refusal)
		{
			string reason = DictionaryUtils.OptString(request, JsonFields.REASON, string.Empty);
			string sku = DictionaryUtils.GetString(request, JsonFields.SKU);
			Dictionary<string, object> item = null;
			long quantity = DictionaryUtils.GetLong(request, JsonFields.QUANTITY);
			long[] contents;
			List<object> contentGoods;
			if (sku != null) {
				item = FindItem(sku, DictionaryUtils.GetString(request, JsonFields.VARIANT_CODE));
				if (item == null) {
					refusal = "Unknown item " + sku;
					return null;
				}
				contents = Multiply(ToLongs(DictionaryUtils.GetList(item, JsonFields.VIRTUAL_CURRENCY_ADJUSTMENTS)), quantity);
				contentGoods = MultiplyGoods(DictionaryUtils.GetList(item, JsonFields.GOOD_ADJUSTMENTS), quantity);
			} else {
				contents = ToLongs(DictionaryUtils.GetList(request, JsonFields.VIRTUAL_CURRENCY_ADJUSTMENTS));
				contentGoods = DictionaryUtils.GetList(request, JsonFields.GOOD_ADJUSTMENTS) ?? new List<object>();
			}
			Account receiver = null;
			if (request.ContainsKey(JsonFields.RECEIVER_ZID)) {
				receiver = GetAccount((Snid)DictionaryUtils.GetInt(request, JsonFields.RECEIVER_SNID), DictionaryUtils.GetString(request, JsonFields.RECEIVER_ZID));
			}
			long[] deltas = receiver == null ? (long[])contents.Clone() : new long[currencyCodes.Count];
			List<object> goods = receiver == null ? contentGoods : new List<object>();
			if (item != null && request.ContainsKey(JsonFields.VIRTUAL_CURRENCY_PRICE_ORDINAL)) {
				int ordinal = DictionaryUtils.GetInt(request, JsonFields.VIRTUAL_CURRENCY_PRICE_ORDINAL);
				deltas[ordinal] -= ToLongs(DictionaryUtils.GetList(item, JsonFields.VIRTUAL_PRICES))[ordinal] * quantity;
			}

			bool isSet = reason == "__sync" || reason == "__migration";
			refusal = isSet ? null : CheckBalances(account, deltas, goods);
			if (refusal != null) {
				return null;
			}
			Apply(account, deltas, goods, isSet);
			if (receiver != null) {
				Apply(receiver, contents, contentGoods, false);
				AddMessage(receiver, null, sku != null ? "player_gift" : "player_transfer", sku != null ? "A gift" : "A transfer", reason,
					EconomyConfiguration.GetInstance().EconomyPlayer.Snid, EconomyConfiguration.GetInstance().EconomyPlayer.Zid, contents, contentGoods);
			}

			Dictionary<string, object> transaction = SignedTransaction(DictionaryUtils.GetString(request, JsonFields.TRANSACTION_IDENTIFIER), deltas, goods);
			transaction[JsonFields.OCCURRED_AT] = request[JsonFields.OCCURRED_AT];
			transaction[JsonFields.REASON] = reason;
			transaction[JsonFields.CHECKPOINT] = DictionaryUtils.OptInt(request, JsonFields.CHECKPOINT, -1);
			transaction[JsonFields.TRACK] = account.Track;
			return transaction;
		}

		/// <summary>
		/// Grants the item's contents for a purchase paid in the app store; a purchase without a
		/// receipt is refused. A transaction already granted is answered again, not granted twice.
		/// </summary>
		private Response CreateIAPPurchase(Account account, Dictionary<string, object> request)
		{
			string transactionIdentifier = DictionaryUtils.GetString(request, JsonFields.TRANSACTION_IDENTIFIER);
			Dictionary<string, object> item = FindItem(DictionaryUtils.GetString(request, JsonFields.SKU), DictionaryUtils.GetString(request, JsonFields.VARIANT_CODE));
			string refusal = DictionaryUtils.GetString(request, JsonFields.RECEIPT_DATA) == null ? "Purchase has no receipt"
				: item == null ? "Unknown item " + DictionaryUtils.GetString(request, JsonFields.SKU) : null;
			Dictionary<string, object> transaction;
			if (refusal == null && !account.IapTransactions.TryGetValue(transactionIdentifier, out transaction)) {
				long quantity = DictionaryUtils.OptLong(request, JsonFields.QUANTITY, 1);
				long[] deltas = Multiply(ToLongs(DictionaryUtils.GetList(item, JsonFields.VIRTUAL_CURRENCY_ADJUSTMENTS)), quantity);
				List<object> goods = MultiplyGoods(DictionaryUtils.GetList(item, JsonFields.GOOD_ADJUSTMENTS), quantity);
				Apply(account, deltas, goods, false);
				transaction = SignedTransaction(transactionIdentifier, deltas, goods);
				transaction[JsonFields.OCCURRED_AT] = DictionaryUtils.OptString(request, JsonFields.OCCURRED_AT, DateUtils.CurrentTimestampInISO8601());
				transaction[JsonFields.CHECKPOINT] = -1;
				transaction[JsonFields.ECONOMY_DIGEST] = Sign(transactionIdentifier + "---" + transaction[JsonFields.OCCURRED_AT] + "---" + DictionaryUtils.GetString(request, JsonFields.SKU));
				transaction[JsonFields.TRACK] = account.Track;
				account.IapTransactions[transactionIdentifier] = transaction;
			}
			Dictionary<string, object> body = PlayerBody(account);
			if (refusal != null) {
				body[JsonFields.ERROR_MESSAGE] = refusal;
				return new Response(AbstractRemoteService.SERVER_REJECTED_REQUEST_CODE, refusal, body);
			}
			body[JsonFields.TRANSACTION] = account.IapTransactions[transactionIdentifier];
			return new Response(OK, null, body);
		}
		#endregion

		#region accounts
		private string CheckBalances(Account account, long[] deltas, List<object> goods)
		{
			for (int i = 0; i < deltas.Length; i++) {
				if (account.Balances[currencyCodes[i]] + deltas[i] < 0) {
					return "Insufficient " + currencyCodes[i];
				}
			}
			foreach (Dictionary<string, object> good in goods) {
				foreach (KeyValuePair<string, object> adjustment in good) {
					long count;
					account.Inventory.TryGetValue(adjustment.Key, out count);
					if (GoodDuration(adjustment.Value) == 0 && count + GoodQuantity(adjustment.Value) < 0) {
						return "Insufficient " + adjustment.Key;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Adds the amounts, or with isSet replaces the whole account by them; a good with a duration
		/// (ms) moves its expiry instead of its count, starting from now when it has none.
		/// </summary>
		private void Apply(Account account, long[] deltas, List<object> goods, bool isSet)
		{
			if (isSet) {
				account.Inventory.Clear();
				account.Expiries.Clear();
			}
			for (int i = 0; i < deltas.Length; i++) {
				account.Balances[currencyCodes[i]] = (isSet ? 0 : account.Balances[currencyCodes[i]]) + deltas[i];
			}
			foreach (Dictionary<string, object> good in goods) {
				foreach (KeyValuePair<string, object> adjustment in good) {
					long duration = GoodDuration(adjustment.Value);
					DateTime expiry;
					long count;
					if (duration > 0) {
						account.Expiries[adjustment.Key] = (account.Expiries.TryGetValue(adjustment.Key, out expiry) ? expiry : DateTime.Now).AddMilliseconds(duration);
					} else {
						account.Inventory.TryGetValue(adjustment.Key, out count);
						account.Inventory[adjustment.Key] = count + GoodQuantity(adjustment.Value);
					}
				}
			}
		}

		private void AddMessage(Account account, string code, string type, string title, string text, Snid senderSnid, string senderZid, long[] deltas, List<object> goods)
		{
			code = code ?? ("m" + (++messageSequence));
			Dictionary<string, object> message = SignedTransaction(code, deltas, goods);
			message.Remove(JsonFields.TRANSACTION_IDENTIFIER);
			message[JsonFields.DATE] = DateUtils.CurrentTimestampInISO8601();
			message[JsonFields.TYPE] = type;
			message[JsonFields.TITLE] = title;
			message[JsonFields.MESSAGE] = text;
			message[JsonFields.SENDER_SNID] = (int)senderSnid;
			message[JsonFields.SENDER_ZID] = senderZid;
			account.Messages[code] = message;
		}
		#endregion

		#region catalog and signatures
		private Dictionary<string, object> FindItem(string sku, string variantCode)
		{
			foreach (Dictionary<string, object> item in DictionaryUtils.GetList(data, JsonFields.ORIGINAL_ITEMS)) {
				if (sku == DictionaryUtils.GetString(item, JsonFields.SKU) && variantCode == DictionaryUtils.GetString(item, JsonFields.VARIANT_CODE)) {
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// The id, the adjustments (one amount per currency, goods as {code: quantity} or
		/// {code: {quantity, duration}}) and their signature "id---c0,c1---good,quantityOrDuration".
		/// </summary>
		private Dictionary<string, object> SignedTransaction(string id, long[] deltas, List<object> goods)
		{
			List<string> signedGoods = new List<string>();
			foreach (Dictionary<string, object> good in goods) {
				foreach (KeyValuePair<string, object> adjustment in good) {
					long duration = GoodDuration(adjustment.Value);
					signedGoods.Add(adjustment.Key + "," + (duration != 0 ? duration : GoodQuantity(adjustment.Value)));
				}
			}
			Dictionary<string, object> transaction = new Dictionary<string, object>();
			transaction[JsonFields.TRANSACTION_IDENTIFIER] = id;
			transaction[JsonFields.VIRTUAL_CURRENCY_ADJUSTMENTS] = new List<long>(deltas);
			transaction[JsonFields.GOOD_ADJUSTMENTS] = goods;
			transaction[JsonFields.TRANSACTION_SIGNATURE] = Sign(id + "---" + string.Join(",", deltas) + "---" + string.Join(",", signedGoods));
			return transaction;
		}

		private static string SignGameConfig(Dictionary<string, object> gameConfig)
		{
			List<string> keys = new List<string>(gameConfig.Keys);
			keys.Sort(StringComparer.Ordinal);
			List<string> pairs = new List<string>();
			foreach (string key in keys) {
				object value = gameConfig[key];
				pairs.Add(key + "," + (value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value)));
			}
			return Sign(string.Join(",", pairs));
		}

		private static string SortedPairs(Dictionary<string, object> values)
		{
			List<string> keys = new List<string>(values.Keys);
			keys.Sort(StringComparer.Ordinal);
			StringBuilder sb = new StringBuilder();
			foreach (string key in keys) {
				sb.Append(sb.Length > 0 ? "," : "").Append(key).Append(",").Append(values[key]);
			}
			return sb.ToString();
		}

		private static string Sign(string text)
		{
			return CryptoUtils.HmacForKeyAndData(EconomyConfiguration.GetInstance().ClientReceiptKey, text);
		}

		/// <summary>
		/// A good's adjustment is its signed quantity, or {quantity, duration}.
		/// </summary>
		private static long GoodQuantity(object adjustment)
		{
			Dictionary<string, object> timed = adjustment as Dictionary<string, object>;
			return timed != null ? DictionaryUtils.GetLong(timed, JsonFields.GOOD_ADJUSTMENTS_QUANTITY) : (long)adjustment;
		}

		private static long GoodDuration(object adjustment)
		{
			return DictionaryUtils.GetLong(adjustment as Dictionary<string, object>, JsonFields.GOOD_ADJUSTMENTS_DURATION);
		}

		private long[] ToLongs(List<object> values)
		{
			long[] longs = new long[currencyCodes.Count];
			for (int i = 0; values != null && i < values.Count && i < longs.Length; i++) {
				longs[i] = (long)values[i];
			}
			return longs;
		}

		private static long[] Multiply(long[] values, long factor)
		{
			long[] result = new long[values.Length];
			for (int i = 0; i < values.Length; i++) {
				result[i] = values[i] * factor;
			}
			return result;
		}

		private static List<object> MultiplyGoods(List<object> goods, long factor)
		{
			List<object> result = new List<object>();
			foreach (Dictionary<string, object> good in goods ?? new List<object>()) {
				foreach (KeyValuePair<string, object> adjustment in good) {
					Dictionary<string, object> multiplied = new Dictionary<string, object>();
					multiplied[adjustment.Key] = (long)adjustment.Value * factor;
					result.Add(multiplied);
				}
			}
			return result;
		}
		#endregion
	}
}
