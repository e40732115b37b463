/*
 * Converts between the economy's in-memory records and the loosely typed dictionaries and lists
 * used for JSON, and checks server signatures on the parsed data. Going out, transaction records
 * are flattened into dictionaries. Their currency adjustments become a positional list over every
 * configured currency, and their good adjustments become one-entry maps. Coming in, the Parse
 * methods read keys named in JsonFields through DictionaryUtils, log and skip entries of the wrong
 * type, and mostly return empty collections when a section is missing. Currency amounts are
 * matched to currency codes purely by position, so any currencyCodes list passed in must follow
 * the same order as the amounts it describes. The Check methods rebuild a canonical
 * comma-separated string from parsed values, hash it through CheckSum and compare it with the
 * server's signature, unless the current game config says to skip checksums.
 */
using UnityEngine;
using System.Collections.Generic;
using MiniJSON;
using System.Linq;
using System.Text;
using System;

namespace Economy
{
    public class Parser
    {
        /// <summary>
        /// Tag passed with every log line this class writes, so all of its warnings and info
        /// messages share one label.
        /// </summary>
        private const string LOG_TAG = "PARSER";


        /// <summary>
        /// Every member of the class is static and the constructor sets nothing, so an instance
        /// carries no state of its own.
        /// </summary>
        public Parser()
        {
        }

        #region Methods to transform to JSON

        /// <summary>
        /// Reads the three adjustment sections under their standard keys. ParseItems calls the
        /// five-argument overload directly, because it also has to read the ORIGINAL_-prefixed
        /// variants of the same sections.
        /// </summary>
        public static List<AccountAdjustmentRecord> ParseAdjustments(Dictionary<string, object> dictionary, List<string> currencyCodes)
        {
            return ParseAdjustments(dictionary,
                                    JsonFields.VIRTUAL_CURRENCY_ADJUSTMENTS,
                                    JsonFields.GOOD_ADJUSTMENTS,
                                    JsonFields.GOOD_ADJUSTMENT_EXPIRIES,
                                    currencyCodes);
        }

        /// <summary>
        /// Pulls each section out of the dictionary by the given key and hands all three to the
        /// list-based overload. When a lookup yields null, the matching per-kind parser returns an
        /// empty list, so that section simply contributes no records.
        /// </summary>
        public static List<AccountAdjustmentRecord> ParseAdjustments(Dictionary<string, object> dictionary,
            string virtualCurrencyAdjustmentsKey,
            string goodAdjustmentsKey,
            string goodAdjustmentExpiriesKey,
            List<string> currencyCodes)
        {
            List<object> currencyAdjustments = DictionaryUtils.GetList(dictionary, virtualCurrencyAdjustmentsKey);
            List<object> goodAdjustments = DictionaryUtils.GetList(dictionary, goodAdjustmentsKey);
            Dictionary<string, object> goodAdjustmentExpiries = DictionaryUtils.GetDictionary(dictionary, goodAdjustmentExpiriesKey);
            return ParseAdjustments(currencyAdjustments, goodAdjustments, goodAdjustmentExpiries, currencyCodes);
        }

        /// <summary>
        /// Turns a positional list of signed currency amounts into records, pairing index i with
        /// currencyCodes[i]. Only long values count. Zero amounts are dropped, positive ones become
        /// CurrencyGain and negative ones become CurrencyLoss holding the magnitude. Example: [5,
        /// 0, -3] with codes [A, B, C] yields gain A 5 and loss C 3. An index past the end of the
        /// code list is logged and skipped, while null entries are skipped without a log.
        /// </summary>
        public static List<AccountAdjustmentRecord> ParseCurrencyAdjustments(List<object> currencyAdjustments, List<string> currencyCodes) 
        {
            List<AccountAdjustmentRecord> returnList = new List<AccountAdjustmentRecord>(0);
            if (currencyAdjustments != null)
            {
                for (int i = 0; i < currencyAdjustments.Count; i++)
                {
                    object value = currencyAdjustments[i];
                    if (value is long)
                    {
                        long amount = (long)currencyAdjustments[i];
                        // Zero is filtered before the code lookup, so a zero amount at an index
                        // with no currency code produces no warning.
                        if (amount != 0)
                        {
                            if (i < currencyCodes.Count)
                            {
                                String code = currencyCodes[i];
                                // The record type carries the sign, so the stored amount is always
                                // the absolute value. For example, -3 is stored as 3 with type
                                // CurrencyLoss.
                                AccountAdjustmentRecord record = new AccountAdjustmentRecord(amount > 0 ? AccountAdjustmentRecordType.CurrencyGain : AccountAdjustmentRecordType.CurrencyLoss, code, amount < 0 ? amount * -1 : amount);
                                returnList.Add(record);
                            }
                            else
                            {
                                EconomyLog.w(LOG_TAG, "PARSE ADJUSTMENTS: skipping currency based on invalid ordinal " + i);
                            }
                        }
                    }
                    else
                    {
                        if (value != null)
                        {
                            EconomyLog.w(LOG_TAG, "PARSE ADJUSTMENTS:  Skipping currency based on amount type of " + value.GetType());
                        }
                    }
                }
            }
            return returnList;
        }

        /// <summary>
        /// Each list element must be a map with exactly one entry, mapping a good code to either a
        /// plain long or a nested map with optional quantity and duration fields. Maps with any
        /// other number of entries are ignored without a log, and elements that are not maps are
        /// logged by type.
        /// </summary>
        public static List<AccountAdjustmentRecord> ParseGoodAdjustments(List<object> goodAdjustmentsList)
        {
            List<AccountAdjustmentRecord> returnList = new List<AccountAdjustmentRecord>(0);
            if (goodAdjustmentsList != null)
            {
                foreach (object value in goodAdjustmentsList)
                {
                    if (value is Dictionary<string, object>)
                    {
                        Dictionary<string, object> dict = (Dictionary<string, object>)value;
                        // The single-entry rule means a map such as {a: 1, b: 2} is dropped whole
                        // rather than producing two records.
                        if (dict.Count == 1)
                        {
                            foreach (KeyValuePair<string, object> entry in dict)
                            {
                                // Can be a long or a dictionary <quantity:x, duration:y>
                                if (entry.Value is Dictionary<string, object>)
                                {
                                    // In the nested form, missing quantity or duration fields stay
                                    // 0. The record is GrantGood when either value is positive and
                                    // RevokeGood otherwise, and the stored quantity is made
                                    // non-negative while the duration is passed as read. Example:
                                    // {gem: {quantity: 2, duration: 60}} gives GrantGood gem,
                                    // quantity 2, duration 60.
                                    Dictionary<string, object> goodDict = (Dictionary<string, object>)entry.Value;
                                    long quantity = 0;
                                    long duration = 0;

                                    if (goodDict.ContainsKey(JsonFields.GOOD_ADJUSTMENTS_QUANTITY))
                                    {
                                        quantity = DictionaryUtils.GetLong(goodDict, JsonFields.GOOD_ADJUSTMENTS_QUANTITY);
                                    }

                                    if (goodDict.ContainsKey(JsonFields.GOOD_ADJUSTMENTS_DURATION))
                                    {
                                        duration = DictionaryUtils.GetLong(goodDict, JsonFields.GOOD_ADJUSTMENTS_DURATION);
                                    }

                                    AccountAdjustmentRecord record = new AccountAdjustmentRecord(duration > 0 || quantity > 0 ? AccountAdjustmentRecordType.GrantGood : AccountAdjustmentRecordType.RevokeGood, entry.Key, quantity < 0 ? quantity * -1 : quantity, duration);
                                    returnList.Add(record);
                                }
                                else if (entry.Value is long)
                                {
                                    // A plain long above zero becomes GrantGood, and anything else
                                    // becomes RevokeGood with the absolute amount, so 0 gives
                                    // RevokeGood with quantity 0. Example: {gem: -2} gives
                                    // RevokeGood gem 2.
                                    long amount = (long)entry.Value;
                                    AccountAdjustmentRecord record = new AccountAdjustmentRecord(amount > 0 ? AccountAdjustmentRecordType.GrantGood : AccountAdjustmentRecordType.RevokeGood, entry.Key, amount < 0 ? amount * -1 : amount);
                                    returnList.Add(record);
                                }
                                else
                                {
                                    EconomyLog.w(LOG_TAG, "PARSE ADJUSTMENTS:  Skipping good based on secondary type of " + entry.Value.GetType());
                                }
                            }
                        }
                    }
                    else
                    {
                        EconomyLog.w(LOG_TAG, "PARSE ADJUSTMENTS:  Skipping good based on primary type of " + value.GetType());
                    }
                }
            }
            return returnList;
        }

        /// <summary>
        /// Each key is a good code and each value a long duration. Every accepted entry becomes a
        /// GrantGood of quantity 1 that carries that duration. Negative durations are logged and
        /// skipped while zero is kept, and values that are not long are logged by type and skipped.
        /// </summary>
        public static List<AccountAdjustmentRecord> ParseGoodAdjustmentExpiries(Dictionary<string, object> goodAdjustmentExpiries)
        {
            List<AccountAdjustmentRecord> returnList = new List<AccountAdjustmentRecord>(0);
            if (goodAdjustmentExpiries != null)
            {
                foreach (string key in goodAdjustmentExpiries.Keys)
                {
                    object value = goodAdjustmentExpiries[key];
                    if (value is long)
                    {
                        long duration = (long)value;

                        if (duration < 0)
                        {
                            EconomyLog.w(LOG_TAG, "PARSE ADJUSTMENTS:  Skipping expiring good based on duration being < 0 for " + key);
                        }
                        else
                        {
                            AccountAdjustmentRecord record = new AccountAdjustmentRecord(AccountAdjustmentRecordType.GrantGood, key, 1, duration);
                            returnList.Add(record);
                        }
                    }
                    else
                    {
                        EconomyLog.w(LOG_TAG, "PARSE ADJUSTMENTS:  Skipping expiring good based on duration type of " + value.GetType());
                    }
                }
            }
            return returnList;
        }

        /// <summary>
        /// Concatenates the three parsed lists in a fixed order: currency records first, then good
        /// adjustments, then expiring goods. The one-list CheckTransactionSignature overload
        /// re-splits the result by IsCurrencyAdjustment, so signing on that path depends on record
        /// kind, and on order only within each kind.
        /// </summary>
        public static List<AccountAdjustmentRecord> ParseAdjustments(List<object> currencyAdjustments, List<object> goodAdjustments, Dictionary<string, object> goodAdjustmentExpiries, List<string> currencyCodes)
        {

            List<AccountAdjustmentRecord> currencyAdjustmentsList = ParseCurrencyAdjustments(currencyAdjustments, currencyCodes);
            List<AccountAdjustmentRecord> goodAdjustmentsList = ParseGoodAdjustments(goodAdjustments);
            List<AccountAdjustmentRecord> goodAdjustmentExpiriesList = ParseGoodAdjustmentExpiries(goodAdjustmentExpiries);

            List<AccountAdjustmentRecord> fullList = new List<AccountAdjustmentRecord>(currencyAdjustmentsList);
            fullList.AddRange(goodAdjustmentsList);
            fullList.AddRange(goodAdjustmentExpiriesList);
            return fullList;

        }

        /// <summary>
        /// Serializes a transaction record that will be acknowledged (received) to the server
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static Dictionary<string, object> TransactionRecordToJson(TransactionRecord t)
        {
            // The identifier and the ISO 8601 occurrence time are written for every record,
            // whichever branch follows.
            Dictionary<string, object> returnDictionary = new Dictionary<string, object>();
            String transactionId = t.TransactionIdentifier;
            returnDictionary[JsonFields.TRANSACTION_IDENTIFIER] = transactionId;

            String occurredAt = DateUtils.DateToISO8601(t.Date);
            returnDictionary[JsonFields.OCCURRED_AT] = occurredAt;

            // Gifts and purchases serialize their purchase details instead of adjustments and
            // carry no reason field. Every other record sends its adjustment lists and its reason.
            if (t.IsGift() || t.IsPurchase())
            {
                AddPurchaseToJson(t.Purchase, returnDictionary);
            }
            else
            {
                AddAdjustmentsToJson(t, returnDictionary); 
                returnDictionary[JsonFields.REASON] = t.Reason;
            }
            // The economy digest is written in both branches, under the virtual transaction
            // receipt key.
            returnDictionary[JsonFields.VIRTUAL_TRANSACTION_RECEIPT] = t.EconomyDigest;

            // Receiver fields are sent only as a pair. A None snid or a null zid leaves both out,
            // and the snid is written as its integer value.
            if (t.ReceiverSnid != Snid.None && t.ReceiverZid != null) {
                returnDictionary[JsonFields.RECEIVER_SNID] = (int)t.ReceiverSnid;
                returnDictionary[JsonFields.RECEIVER_ZID] = t.ReceiverZid;
            }

            // Values below zero mean unset and are left out, while zero itself is sent. ParseTrack
            // returns -1 when the player section is missing, which falls under this rule.
            if (t.Checkpoint >= 0) {
                returnDictionary[JsonFields.CHECKPOINT] = t.Checkpoint;
            }

            if (t.Track >= 0) {
                returnDictionary[JsonFields.TRACK] = t.Track;
            }

            return returnDictionary;
        }

        /// <summary>
        /// Each event builds its own dictionary; this wrapper only gives EventsToJson a single
        /// conversion point.
        /// </summary>
        private static Dictionary<string, object> EventToJson(TrackingEvent trackingEvent)
        {
            return trackingEvent.ToDictionary();
        }

        /// <summary>
        /// Keeps the input order and sizes the result to the input. A null list throws when Count
        /// is read.
        /// </summary>
        public static List<object> EventsToJson(List<TrackingEvent> events)
        {
            List<object> returnList = new List<object>(events.Count);
            foreach (TrackingEvent current in events)
            {
                returnList.Add(EventToJson(current));
            }
            return returnList;
        }

        /// <summary>
        /// Serializes the records in order. AddPurchaseToJson throws for purchases that are not
        /// virtual, so one such gift or purchase aborts the whole batch and no partial list is
        /// returned.
        /// </summary>
        public static List<object> TransactionRecordsToJson(List<TransactionRecord> transactionRecords)
        {
            List<object> returnList = new List<object>(transactionRecords.Count);
            foreach (TransactionRecord curr in transactionRecords)
            {
                returnList.Add(TransactionRecordToJson(curr));
            }
            return returnList;

        }

        /// <summary>
        /// Only VirtualPurchase is supported; any other Purchase type throws
        /// InvalidOperationException. With a price, the price's currency is sent as its ordinal
        /// from local storage rather than as its code. Without a price, the catalog item is looked
        /// up by sku and variant code, and FREE is set to the string "true" only when that item
        /// exists and is Purchasable. Otherwise no price field at all is written.
        /// </summary>
        private static void AddPurchaseToJson(Purchase purch, Dictionary<string, object> dictionary)
        {
            if (purch is VirtualPurchase)
            {
                VirtualPurchase virtPurch = (VirtualPurchase)purch;
                dictionary[JsonFields.SKU] = virtPurch.ItemSku;
                dictionary[JsonFields.VARIANT_CODE] = virtPurch.ItemVariantCode;
                dictionary[JsonFields.QUANTITY] = virtPurch.Quantity;
                if (virtPurch.ItemPrice != null)
                {
                    dictionary[JsonFields.VIRTUAL_CURRENCY_PRICE_ORDINAL] = LocalStorageFactory.GetInstance().GetCurrencyOrdinal(virtPurch.ItemPrice.CurrencyCode);
                }
                else
                {
                    // This lookup reaches into the catalog held by local storage, so serializing a
                    // price-less purchase depends on that catalog being loaded.
                    Item item = LocalStorageFactory.GetInstance().GetCatalog().ItemBySkuAndVariantCode(virtPurch.ItemSku, virtPurch.ItemVariantCode);
                    if (item != null && item.Stereotype == Stereotype.Purchasable)
                    {
                        dictionary[JsonFields.FREE] = "true";
                    }
                }
            }
            else
            {
                throw new InvalidOperationException("Cannot process purchase of type " + purch.GetType());
            }
        }

        /// <summary>
        /// Builds the two adjustment lists of the outgoing dictionary. The currency list has one
        /// slot per currency, in the order GetCurrencies returns them. Each slot holds the signed
        /// amount from GetAmountPlusOrMinus of the first matching currency record, or 0. Example:
        /// currencies [A, B, C] with one record for B give [0, b, 0]. Goods become a list of
        /// one-entry maps from code to {quantity, duration}, the nested form that
        /// ParseGoodAdjustments reads.
        /// </summary>
        private static void AddAdjustmentsToJson(TransactionRecord transactionRecord, Dictionary<string, object> dictionary)
        {
            //Default all currencies to zero since we don't know which currency gains are being sent
            //and adjustment record list only contains non-zero changes
            List<object> currencyAdjs = new List<object>(0);
            List<object> goodAdjs = new List<object>(0);
            List<Currency> currencies = LocalStorageFactory.GetInstance().GetCurrencies();
            foreach (Currency currency in currencies)
            {
                bool wasCurrencyAdded = false;
                // Only the first record for a currency is used; a later record with the same code
                // is not added to that slot.
                foreach (AccountAdjustmentRecord record in transactionRecord.AdjustmentRecords)
                {
                    if (record.IsCurrencyAdjustment() && record.Code.Equals(currency.Code))
                    {
                        long plusOrMinus = record.GetAmountPlusOrMinus();
                        currencyAdjs.Add(plusOrMinus);
                        wasCurrencyAdded = true;
                        break;
                    }
                }
                if (!wasCurrencyAdded)
                {
                    currencyAdjs.Add(0);
                }
            }

            // Every good record is emitted in list order, including several records for the same
            // code, each as its own one-entry map.
            foreach (AccountAdjustmentRecord currentRecord in transactionRecord.AdjustmentRecords)
            {
                if (currentRecord.IsGoodAdjustment())
                {
                    //Create a nested Dict for quantity/duration and add to goodAdjs later
                    Dictionary<string, object> internalAdj = new Dictionary<string, object>();
                    // Quantity is written signed, unlike the absolute value stored by the parsers,
                    // so the sign is what distinguishes a grant from a revoke here.
                    internalAdj[JsonFields.GOOD_ADJUSTMENTS_QUANTITY] = currentRecord.GetAmountPlusOrMinus();
                    // Duration is written only when positive, so a plain grant or revoke carries
                    // quantity alone.
                    if (currentRecord.Duration > 0)
                    {
                        internalAdj[JsonFields.GOOD_ADJUSTMENTS_DURATION] = currentRecord.Duration;
                    }


                    Dictionary<string, object> nestedAdj = new Dictionary<string, object>();

                    nestedAdj[currentRecord.Code] = internalAdj;
                    goodAdjs.Add(nestedAdj);
                }
            }
            // Both keys are always written, even when empty, and overwrite any value already in
            // the dictionary under those keys.
            dictionary[JsonFields.VIRTUAL_CURRENCY_ADJUSTMENTS] = currencyAdjs;
            dictionary[JsonFields.GOOD_ADJUSTMENTS] = goodAdjs;

        }

        #endregion

        #region Methods to transform from JSON

        /// <summary>
        /// Parses the transaction signature from JSON.
        /// </summary>
        /// <returns>The transaction signature.</returns>
        /// <param name="data">Data.</param>
        public static String ParseTransactionSignature(Dictionary<string, object> data)
        {
            // Unlike ParseVirtualTransactionSignature, this signature sits inside the TRANSACTION
            // sub-dictionary. When that sub-dictionary is absent, null is returned without looking
            // at the top level.
            Dictionary<string, object> transactionData = DictionaryUtils.GetDictionary(data, JsonFields.TRANSACTION);
            if (transactionData == null)
            {
                return null;
            }

            String signature = DictionaryUtils.GetString(transactionData, JsonFields.TRANSACTION_SIGNATURE);
            return signature;
        }

        /// <summary>
        /// Parses the virtual transaction signature from JSON.
        /// </summary>
        /// <returns>The transaction signature.</returns>
        /// <param name="data">Data.</param>
        public static String ParseVirtualTransactionSignature(Dictionary<string, object> data)
        {
            // Reads the signature from the top level of the data directly, with no wrapping
            // section.
            String signature = DictionaryUtils.GetString(data, JsonFields.TRANSACTION_SIGNATURE);
            return signature;
        }

		/// <summary>
		/// This and ParseTransaction each unwrap one sub-dictionary and delegate, differing only in
		/// the key they read. A missing section reaches ParseTransactionData as null and yields a
		/// null record.
		/// </summary>
		public static TransactionRecord ParseVirtualTransaction(Dictionary<string, object> data, List<string> currencyCodes) {
			Dictionary<string,object> transactionData = DictionaryUtils.GetDictionary(data, JsonFields.VIRTUAL_TRANSACTION);
			return ParseTransactionData(transactionData, currencyCodes);
		}

        /// <summary>
        /// Returns the sub-dictionary unparsed, so no record or adjustment list is built from it
        /// here.
        /// </summary>
        public static Dictionary<string, object> ParseVirtualTransactionData(Dictionary<string, object> data)
        {
            return DictionaryUtils.GetDictionary(data, JsonFields.VIRTUAL_TRANSACTION);
        }

        /// <summary>
        /// Returns the list of transactions as raw objects; each element still has to go through
        /// ParseTransactionData.
        /// </summary>
        public static List<object> ParseVirtualTransactionsData(Dictionary<string, object> data)
        {
            return DictionaryUtils.GetList(data, JsonFields.VIRTUAL_TRANSACTIONS);
        }

        /// <summary>
        /// Same flow as ParseVirtualTransaction, but it reads the TRANSACTION key instead.
        /// </summary>
        public static TransactionRecord ParseTransaction(Dictionary<string, object> data, List<string> currencyCodes) {
            Dictionary<string,object> transactionData = DictionaryUtils.GetDictionary(data, JsonFields.TRANSACTION);
            return ParseTransactionData(transactionData, currencyCodes);
        }

        /// <summary>
        /// Parses an individual virtual transaction from Json data
        /// </summary>
        /// <returns>The virtual transaction data.</returns>
        /// <param name="transactionData">Transaction data.</param>
        public static TransactionRecord ParseTransactionData(Dictionary<string,object> transactionData, List<string> currencyCodes) {
			if (transactionData == null) {
				return null;
			}

            String id = DictionaryUtils.GetString( transactionData, JsonFields.TRANSACTION_IDENTIFIER);
            DateTime occurredAt = DictionaryUtils.GetDateTime (transactionData, JsonFields.OCCURRED_AT);
            // A missing reason becomes an empty string, not null.
            string reason = DictionaryUtils.OptString(transactionData, JsonFields.REASON, string.Empty);
            // Adjustments are read from the standard three keys on the transaction map itself.
            List<AccountAdjustmentRecord> adjustments = ParseAdjustments (transactionData, currencyCodes);

            int checkpoint = DictionaryUtils.GetInt(transactionData, JsonFields.CHECKPOINT);
            int track = DictionaryUtils.GetInt(transactionData, JsonFields.TRACK);
            // Parsed records are built with status Finished, Snid.None and null or false for the
            // remaining optional constructor arguments. Adjustments are attached after
            // construction instead of being passed in.
            TransactionRecord record = new TransactionRecord(id, occurredAt, TransactionStatus.Finished, null, reason, checkpoint, track, Snid.None, null, false, null);
            record.AdjustmentRecords = adjustments;

            return record;
        }

        /// <summary>
        /// Parses the currencies from Json. Returns an empty list if no currencies are configured.
        /// </summary>
        /// <returns>A list of currencies parsed from Json</returns>
        /// <param name="data">Json data</param>
        public static List<Currency> ParseCurrencies(Dictionary<string, object> data) {
			// A missing config section, missing name lists or a count of zero or less each log a
			// warning and return an empty list rather than null.
			Dictionary<string, object> virtualCurrencyConfigs = DictionaryUtils.GetDictionary(data, JsonFields.VIRTUAL_CURRENCY_CONFIG);
			if( virtualCurrencyConfigs == null ) {
				EconomyLog.w( LOG_TAG, "Could not parse Currencies. Missing virtualCurrencyConfig");
				return new List<Currency>(0);
			}
			
			// The three string lists are parallel: entry i of each describes the same currency.
			List<string> identifiers = DictionaryUtils.GetStringList( virtualCurrencyConfigs, JsonFields.IDENTIFIERS );
			List<string> singulars = DictionaryUtils.GetStringList(virtualCurrencyConfigs,  JsonFields.SINGULAR_NAMES);
			List<string> plurals = DictionaryUtils.GetStringList(virtualCurrencyConfigs,  JsonFields.PLURAL_NAMES);
			int count = DictionaryUtils.GetInt( virtualCurrencyConfigs, JsonFields.NUMBER_OF_VIRTUAL_CURRENCIES );

			// If the server doesn't send the currency lists, bail
			if( identifiers == null || singulars == null || plurals == null ) {
				EconomyLog.w( LOG_TAG, "Could not parse Currencies. Missing identifiers, singularNames or pluralNames");
				return new List<Currency>(0);
			}

			// The count field, not the list lengths, decides how many currencies are built, so
			// every list must hold at least count entries or the indexing below throws.
			if(count <= 0 ) {
				EconomyLog.w( LOG_TAG, "Could not parse Currencies. Number of virtual currencies is 0.");
				return new List<Currency>(0);
			}
			
			List<Currency> currencies = new List<Currency>(count);
			for(int i = 0; i < count; i++ ) {
				// Currencies keep the server's index order, and that order is the position an
				// amount list is matched against elsewhere.
				currencies.Add(new Currency( identifiers[i], singulars[i], plurals[i]));
			}
			return currencies;
		}

        /// <summary>
        /// Parses the goods from Json. Returns an empty list if no goods are configured or if goods
        /// are disabled in EconomyConfiguration
        /// </summary>
        /// <returns>A list of goods parsed from Json</returns>
        /// <param name="data">Json data</param>
        public static List<Good> ParseGoods(Dictionary<string, object> data) {
			// Check configuration for Goods
			if( EconomyConfiguration.GetInstance().DisableGoods ) {
				// When goods are disabled in EconomyConfiguration the payload is not read at all,
				// so the goods list is always empty.
				EconomyLog.w( LOG_TAG, "Goods parsing is disabled.");
				return new List<Good>(0);
			}

			// Check for Goods in the passed in json
			List<object> goodList = DictionaryUtils.GetList(data, JsonFields.GOODS);
			if( goodList == null ) {
				EconomyLog.w( LOG_TAG, "Could not parse Currencies. Missing goods");
				return new List<Good>(0);
			}

			List<Good> goods = new List<Good>(0);
			// Non-map entries are logged by type and skipped; map entries are always added,
			// whatever fields they lack.
			foreach( object value in goodList ) {
				if( value is Dictionary<string, object>) {
					Dictionary<string, object>dict = (Dictionary<string, object>) value;
					String code = DictionaryUtils.GetString( dict, JsonFields.GOOD_CODE);
					String name = DictionaryUtils.GetString( dict, JsonFields.NAME);
					Dictionary<string, object> xData = DictionaryUtils.GetDictionary(dict, JsonFields.XDATA);
				    // durable defaults to false and goodType to "custom" when absent.
				    bool durable = DictionaryUtils.OptBool(dict, JsonFields.DURABLE, false);
                    string goodType = DictionaryUtils.OptString(dict, JsonFields.GOOD_TYPE, "custom");


                    // A good is marked deleted when DELETED_AT yields any date other than
                    // DateTime.MinValue, so an absent field means not deleted.
                    bool deleted = DictionaryUtils.OptDateTime(dict, JsonFields.DELETED_AT, DateTime.MinValue) != DateTime.MinValue;

                    goods.Add (new Good(code, name, xData, durable, goodType, deleted));
				}
				else {
					EconomyLog.w( LOG_TAG, "Could not parse Good.  Invalid type: " + value.GetType() );
				}
			}
			return goods;
		}

        /// <summary>
        /// Shared function to parse player data from Json
        /// </summary>
        /// <returns>EconomyPlayerData with balances, inventory and cohorts</returns>
        /// <param name="data">Json Data</param>
        /// <param name="currencies">Currencies used by the game</param>
        public static EconomyPlayerData ParsePlayerData(Dictionary<string, object> data, List<Currency> currencies) 
        {
            // Each sub-parser looks up the PLAYER section on its own and returns an empty
            // collection when it is missing.
            List<long> balances = ParseBalances(data);
            Dictionary<string, long> inventory = ParseInventory(data);
            Dictionary<string, DateTime> inventoryExpiries = ParseInventoryExpiries(data);

            List<Cohort> cohorts = ParseCohorts(data);

            // The three signatures are only read here, not verified. CheckPlayerDataSignatures
            // performs the verification on the returned object.
            Dictionary<string, object> player = DictionaryUtils.GetDictionary(data, JsonFields.PLAYER);
            string balanceSignature = DictionaryUtils.GetString(player, JsonFields.BALANCE_SIGNATURE);
            string inventorySignature = DictionaryUtils.GetString(player, JsonFields.INVENTORY_SIGNATURE);
            string inventoryExpiriesSignature = DictionaryUtils.GetString(player, JsonFields.INVENTORY_EXPIRIES_SIGNATURE);

            EconomyPlayerData playerData = new EconomyPlayerData(balances,
                inventory,
                cohorts,
                inventoryExpiries,
                currencies,
                balanceSignature,
                inventorySignature,
                inventoryExpiriesSignature);
            return playerData;
        }

        /// <summary>
        /// Null data is logged and returns null before DictionaryUtils is called.
        /// </summary>
        public static String ParseBuildVersion(Dictionary<string, object> data)
        {
            if (data == null)
            {
                EconomyLog.w(LOG_TAG, "Data while searching for " + JsonFields.BUILD_VERSION + " was null");
                return null;
            }
            return DictionaryUtils.GetString(data, JsonFields.BUILD_VERSION);
        }

        /// <summary>
        /// Shared function that parses Game Data from Json
        /// </summary>
        /// <returns>EconomyGameData objecty with name value pairs parsed from server</returns>
        /// <param name="data">Json Data</param>
        public static EconomyGameConfigData ParseGameConfig(Dictionary<string, object> data) 
        {
            // The fallback object has null raw data and a null signature. It is returned both for
            // null data and for a missing GAME_CONFIG section, so callers cannot tell those two
            // cases apart from the result.
            EconomyGameConfigData returnValue = new EconomyGameConfigData(null,  null);
            if (data == null) 
            {
                return returnValue;
            }

            Dictionary<string, object> gameConfigData = DictionaryUtils.GetDictionary(data, JsonFields.GAME_CONFIG);
            if (gameConfigData == null) 
            {
                EconomyLog.w(LOG_TAG, "Could not parse game config.  Missing key " + JsonFields.GAME_CONFIG);
                return returnValue;
            }
            // The signature is read from the outer data beside GAME_CONFIG, not from inside the
            // config section.
            string gameConfigSignature = DictionaryUtils.GetString(data, JsonFields.GAME_CONFIG_SIGNATURE);

            EconomyLog.i(LOG_TAG, "Game Config Parsed Correctly");

            return new EconomyGameConfigData(gameConfigData, gameConfigSignature);
        }

        /// <summary>
        /// Delegates to CheckGameConfigSignature with the raw config map. A null RawData, as in the
        /// fallback object from ParseGameConfig, throws when its Count is read.
        /// </summary>
        public static bool CheckGameConfigDataSignature(EconomyGameConfigData gameConfigData)
        {
            if (!CheckGameConfigSignature(gameConfigData.RawData, gameConfigData.GameConfigSignature))
            {
                EconomyLog.w(LOG_TAG, "FAILED GAME CONFIG DATA SIGNATURE CHECK: " + gameConfigData);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks balances, inventory and inventory expiries in that order and stops at the first
        /// failure, because || short-circuits. The expiries go through the DateTime overload of
        /// CheckInventorySignature, which signs re-formatted date strings.
        /// </summary>
        public static bool CheckPlayerDataSignatures(EconomyPlayerData playerData)
        {
            if (!CheckBalanceSignature(playerData.Balances, playerData.BalanceSignature) ||
                !CheckInventorySignature(playerData.Inventory, playerData.InventorySignature) ||
                !CheckInventorySignature(playerData.InventoryExpiries, playerData.InventoryExpiriesSignature))
            {
                EconomyLog.w(LOG_TAG, "FAILED PLAYER DATA SIGNATURE CHECK: " + playerData);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses the player's inventory from Json
        /// </summary>
        /// <returns>Dictionary of good codes and quantities, empty if goods are not configured</returns>
        /// <param name="data">Json data</param>
        public static Dictionary<string, long> ParseInventory(Dictionary<string, object> data) {
			// Missing PLAYER or INVENTORY sections are logged and give an empty map; a present but
			// empty inventory gives the same result without a log.
			Dictionary<string, object> player = DictionaryUtils.GetDictionary(data, JsonFields.PLAYER);
			if( player == null ) {
				EconomyLog.w( LOG_TAG, "Could not parse Inventory.  Missing key " + JsonFields.PLAYER);
				return new Dictionary<string, long>();
			}
			
			Dictionary<string, object> inventory = DictionaryUtils.GetDictionary(player, JsonFields.INVENTORY);
			if( inventory == null ) {
				EconomyLog.w( LOG_TAG, "Could not parse Inventory.  Missing key " + JsonFields.INVENTORY);
				return new Dictionary<string, long>();
			}		
						
			Dictionary<string, long> goodsInInventory = new Dictionary<string, long>();
			foreach( string key in inventory.Keys ) {
				object value = inventory[key];
				// Both long and int values are accepted and widened to long. Any other type is
				// logged and that good is left out of the map, and so also out of the signed
				// string.
				if( value is long ) {
					long amount = (long) value;
					goodsInInventory[key] = amount;
				}
				else if( value is int ) {
					long amount = (int) value;
                    goodsInInventory[key] = amount;
				}
                else
                {
                    EconomyLog.w(LOG_TAG, "Could not parse Inventory.  Invalid type: " + value.GetType());
                }
			}
			
			return goodsInInventory;
		}

        /// <summary>
        /// Parses the player's inventory expirires from Json
        /// </summary>
        /// <returns>Dictionary of guids and expiry date, empty if nothing expires</returns>
        /// <param name="data">Json data</param>
        public static Dictionary<string, DateTime> ParseInventoryExpiries(Dictionary<string, object> data)
        {
            // Follows the same two-level lookup as ParseInventory. Both missing-key warnings use
            // the inventory wording, so the logged key is what tells them apart.
            Dictionary<string, object> player = DictionaryUtils.GetDictionary(data, JsonFields.PLAYER);
            if (player == null)
            {
                EconomyLog.w(LOG_TAG, "Could not parse Inventory.  Missing key " + JsonFields.PLAYER);
                return new Dictionary<string, DateTime>();
            }

            Dictionary<string, object> inventoryExpiries = DictionaryUtils.GetDictionary(player, JsonFields.INVENTORY_EXPIRIES);
            if (inventoryExpiries == null)
            {
                EconomyLog.w(LOG_TAG, "Could not parse Inventory.  Missing key " + JsonFields.INVENTORY_EXPIRIES);
                return new Dictionary<string, DateTime>();
            }

            Dictionary<string, DateTime> goodsInInventory = new Dictionary<string, DateTime>();
            foreach (string key in inventoryExpiries.Keys)
            {
                object value = inventoryExpiries[key];
                // Only string values are parsed, through DateUtils.DateFromISO8601. The signature
                // check later hashes dates re-formatted with DateToISO8601, not the original text.
                if (value is string)
                {
                    string expiryDate = (string)value;
                    DateTime expiryDateTime = DateUtils.DateFromISO8601(expiryDate);
                    goodsInInventory[key] = expiryDateTime;
                }
                else
                {
                    EconomyLog.w(LOG_TAG, "Could not parse Inventory.  Invalid type: " + value.GetType());
                }
            }

            return goodsInInventory;
        }

        /// <summary>
        /// Parses the player's balance from Json
        /// </summary>
        /// <returns>List of balances, empty if not set</returns>
        /// <param name="data">Json data</param>
        public static List<long> ParseBalances(Dictionary<string, object> data) {
			// Returns the list exactly as GetLongList produced it. No length check against the
			// number of currencies happens here.
			Dictionary<string,object> player = DictionaryUtils.GetDictionary(data, JsonFields.PLAYER);
			if( player == null ) {
				EconomyLog.w( LOG_TAG, "Could not parse Balances.  Missing key " + JsonFields.PLAYER);
				return new List<long>(0);
			}
			
			List<long> balances = DictionaryUtils.GetLongList(player, JsonFields.BALANCE);
			if( balances == null ) {
				EconomyLog.w( LOG_TAG, "Could not parse Balances.  Missing key " + JsonFields.BALANCE);
				return new List<long>(0);
			}
			
			return balances;
		}

        /// <summary>
        /// Parses the Cohorts from Json
        /// </summary>
        /// <returns>List of Cohorts, empty if no Cohorts were found</returns>
        /// <param name="data">Json data</param>
        public static List<Cohort> ParseCohorts(Dictionary<string, object> data) {
			// Returns an empty list without logging when a section is missing, unlike most parsers
			// in this class.
			Dictionary<string,object> player = DictionaryUtils.GetDictionary(data, JsonFields.PLAYER);
			if( player == null ) {
				return new List<Cohort>(0);
			}
			
			Dictionary<string,object> cohortDict = DictionaryUtils.GetDictionary(data, JsonFields.COHORTS);
			if( cohortDict == null ) {
				return new List<Cohort>(0);
			}
			List<Cohort> cohorts = new List<Cohort>(cohortDict.Count);
			// Each key becomes the first Cohort argument and its string value the second.
			// Non-string values are dropped without a log.
			foreach( string key in cohortDict.Keys ) {
				object value = cohortDict[key];
				if( value is string ) {
					cohorts.Add (new Cohort(key, (string) value));
				}
			}
			return cohorts;
		}

        /// <summary>
        /// Parses real money purchase history from Json.  Any invalid purchases are skipped over.
        /// </summary>
        /// <returns>List of RealMoneyPurchase objects with valid data, empty if none exist</returns>
        /// <param name="data">Player Data</param>
        public static List<RealMoneyPurchase> ParseRealMoneyPurchases(Dictionary<string, object> data, List<string> currencyCodes)
        {
			// Walks the player's transaction list and keeps only real-money entries whose
			// signature verifies. Every other entry is skipped rather than failing the whole
			// parse.
			Dictionary<string, object> player = DictionaryUtils.GetDictionary(data, JsonFields.PLAYER);
			if (player == null) {
				EconomyLog.w(LOG_TAG, "Could not parse RealMoneyPurchases. Missing key " + JsonFields.PLAYER);
				return new List<RealMoneyPurchase>(0);
			}
			
			// A missing TRANSACTIONS list is not logged and yields an empty list.
			List<object> dictionaries = DictionaryUtils.GetList(player, JsonFields.TRANSACTIONS);
			
			if (dictionaries == null) {
				return new List<RealMoneyPurchase>(0);
			}
			List<RealMoneyPurchase> realMoneyPurchases = new List<RealMoneyPurchase>(dictionaries.Count);
			for (int i = 0; i < dictionaries.Count; i++) {
				object value = dictionaries[i];
				if (value is Dictionary<string, object>) {
					Dictionary<string, object> purchase = (Dictionary<string, object>)value;

					// Entries whose REAL flag is false are skipped first, before any price
					// parsing, so they produce no price warnings.
					bool real = DictionaryUtils.GetBool(purchase, JsonFields.REAL);
					if (!real) {
						continue;
					}

					// Both prices are parsed as expected, so a missing currency logs a warning as
					// well as returning null. A null total skips the entry, while a null localized
					// price falls back to the total price.
					Price totalPrice = ParseIAPPrice(purchase, JsonFields.TOTAL_PRICE_CURRENCY_CODE, JsonFields.TOTAL_PRICE_AMOUNT, true);
                    Price totalLocalizedPrice = ParseIAPPrice(purchase, JsonFields.TOTAL_LOCALIZED_PRICE_CURRENCY_CODE, JsonFields.TOTAL_LOCALIZED_PRICE_AMOUNT, true);

					if (totalPrice == null) {
						EconomyLog.i(LOG_TAG, "Skipping transaction that is not real money");
					} else {
						if (totalLocalizedPrice == null) {
							totalLocalizedPrice = totalPrice;
						}
						String transactionID = DictionaryUtils.GetString(purchase, JsonFields.TRANSACTION_IDENTIFIER);
						// Variant code, item name and description are not taken from this payload
						// and are stored as empty strings. Quantity defaults to 1 when absent.
						String variantCode = string.Empty;
						String itemCode = DictionaryUtils.GetString(purchase, JsonFields.ITEM_CODE);
						String itemName = string.Empty;
						String itemDescription = string.Empty;
						int quantity = DictionaryUtils.OptInt(purchase, JsonFields.QUANTITY, 1);
						DateTime occuredAt = DictionaryUtils.GetDateTime(purchase, JsonFields.OCCURRED_AT);
						String sku = DictionaryUtils.GetString(purchase, JsonFields.PROCESSOR_SKU);
						
						String sig = DictionaryUtils.GetString(purchase, JsonFields.TRANSACTION_SIGNATURE);
						
						// The signature covers the transaction id and all parsed adjustments,
						// expiring goods included. Entries that fail it are dropped with only an
						// info-level log.
						List<AccountAdjustmentRecord> adjustments = ParseAdjustments(purchase, currencyCodes);
						EconomyLog.i(LOG_TAG, "Transaction has " + adjustments.Count + " adjustments");

						if (!CheckTransactionSignature(transactionID, adjustments, sig)) {
							EconomyLog.i(LOG_TAG, "Skipping transaction that has " + "invalid signature");
							continue;
						} else {
							// Records without CLIENT_FINISHED are treated as not yet finished by
							// the client.
							bool isClientFinished = DictionaryUtils.OptBool(purchase, JsonFields.CLIENT_FINISHED, false);
							RealMoneyPurchase record = new RealMoneyPurchase(itemCode, variantCode, itemName, itemDescription, quantity,
								occuredAt, transactionID, null, false, sku, totalPrice, totalLocalizedPrice, null, null, null, null, null, null, null, null, isClientFinished);
							realMoneyPurchases.Add(record);
						}
					}
				}
				else {
					EconomyLog.w(LOG_TAG, "PARSE TRANSACTION:  Skipping transaction based on type of " + value.GetType());
				}
			}
			return realMoneyPurchases;
		}


        /// <summary>
        /// Unlike the other player parsers, a missing PLAYER or PLAYER_MESSAGES section returns
        /// null, so callers must handle null as well as an empty list. Messages are keyed by id,
        /// and that key serves both as the PlayerMessage id and as the transaction id inside the
        /// signature.
        /// </summary>
        public static List<PlayerMessage> ParsePlayerMessages(Dictionary<string, object> data, List<string> currencyCodes)
        {
			Dictionary<string, object> player = DictionaryUtils.GetDictionary(data, JsonFields.PLAYER);
			if (player == null) 
            {
				EconomyLog.w(LOG_TAG, "Could not parse PlayerMessages. Missing key " + JsonFields.PLAYER);
				return null;
			}
			
			Dictionary<string, object> messages = DictionaryUtils.GetDictionary(player, JsonFields.PLAYER_MESSAGES);
			if (messages == null) {
				return null;
			}
			
			List<PlayerMessage> playerMessageList = new List<PlayerMessage>(messages.Count);

			foreach (string key in messages.Keys) {
				object value = messages[key];
				if (value is Dictionary<string, object>) {
					Dictionary<string, object> cur = (Dictionary<string, object>)value;
					DateTime date = DictionaryUtils.GetDateTime(cur, JsonFields.DATE);
					// An unknown or missing type string becomes PlayerMessageType.None rather than
					// skipping the message.
					PlayerMessageType type = GetPlayerMessageType(DictionaryUtils.GetString(cur, JsonFields.TYPE));

					string title = DictionaryUtils.GetString(cur, JsonFields.TITLE);
					string message = DictionaryUtils.GetString(cur, JsonFields.MESSAGE);
					// An absent sender snid defaults to 0 before GetSnid checks it against the
					// defined Snid values; the sender zid stays null.
					Snid senderSnid = GetSnid(DictionaryUtils.OptInt(cur, JsonFields.SENDER_SNID, 0));
					String senderZid = DictionaryUtils.OptString(cur, JsonFields.SENDER_ZID, null);

                    String economyDigest = DictionaryUtils.OptString(cur, JsonFields.ECONOMY_DIGEST, null);

                    // Expiring good adjustments are not read for messages, so only these two lists
                    // feed both the message and its signature.
                    List<object> currencyAdjustments = DictionaryUtils.GetList(cur, JsonFields.VIRTUAL_CURRENCY_ADJUSTMENTS);
                    List<object> goodsAdjustments = DictionaryUtils.GetList(cur, JsonFields.GOOD_ADJUSTMENTS);

                    List<AccountAdjustmentRecord> currencyAdjustmentsList = ParseCurrencyAdjustments(currencyAdjustments, currencyCodes);
                    List<AccountAdjustmentRecord> goodAdjustementList = ParseGoodAdjustments(goodsAdjustments);

                    // Check the signature if adjustments exist otherwise this defaults to a legacy player message
                    if (currencyAdjustmentsList.Any() || goodAdjustementList.Any())
                    {
                        // A message with adjustments but no signature gets null here, which fails
                        // the check unless checksums are being skipped.
                        String transactionSig = DictionaryUtils.OptString(cur, JsonFields.TRANSACTION_SIGNATURE, null);
                        if (!CheckTransactionSignature(key, currencyAdjustmentsList, goodAdjustementList, transactionSig))
                        {
                            EconomyLog.i(LOG_TAG, "PlayerMessage with invalid transaction signature. Ignoring ");
                            continue;
                        } 
                    }

                    // The two adjustment lists are stored separately on the message rather than
                    // merged into one list.
                    PlayerMessage playerMessage = new PlayerMessage(key, type, date, title, message, senderSnid, senderZid,
                        currencyAdjustmentsList, goodAdjustementList, false, economyDigest);

                    playerMessageList.Add(playerMessage);

				} else {
					EconomyLog.w(LOG_TAG, "Could not parse Player Message.  Invalid type: " + value.GetType() );
				}
			}			
			
			return playerMessageList;
		}

        /// <summary>
        /// Parses server time from Json
        /// </summary>
        /// <returns>DateTime object with parsed time</returns>
        /// <param name="data">Json data</param>
        public static DateTime ParseServerTime(Dictionary<string, object> data) {
            // No fallback is applied: the raw string goes straight to DateFromISO8601, whatever
            // GetString returned.
            String serverTime = DictionaryUtils.GetString(data, JsonFields.SERVER_TIME);
            return DateUtils.DateFromISO8601(serverTime);
        }

        /// <summary>
        /// Shared function to parse catalog data from Json
        /// </summary>
        /// <returns>Catalog data with categories, campaings and items, empty catalog if nothing configured</returns>
        /// <param name="data">Catalog data</param>
        /// <param name="virtualCurrencyCodes">Virtual currency codes.</param>
        public static Catalog ParseCatalog(Dictionary<string, object> data, List<string> virtualCurrencyCodes) {
			// Each section is looked up independently, and a missing list becomes an empty result
			// in its own parser, so a partial payload still builds a Catalog.
			List<object> categoryList = DictionaryUtils.GetList(data, JsonFields.CATEGORIES);
            List<object> campaignsList = DictionaryUtils.GetList(data, JsonFields.CAMPAIGNS);
            List<object> experimentsList = DictionaryUtils.GetList(data, JsonFields.EXPERIMENTS);

            List<Category> categories = ParseCategories(categoryList);
			List<Campaign> campaigns = ParseCampaigns(campaignsList);
            List<Experiment> experiments = ParseExperiments(experimentsList);

            List<object> originalItemList = DictionaryUtils.GetList(data, JsonFields.ORIGINAL_ITEMS);
            List<object> overrideItemsList = DictionaryUtils.GetList(data, JsonFields.OVERRIDE_ITEMS);

            // Override items are parsed with original set to false and original items with true.
            // Both use the same currency codes, so their virtual prices line up by the same
            // positions.
            List<Item> overrideItems = ParseItems(overrideItemsList, false, virtualCurrencyCodes);
            List<Item> items = ParseItems(originalItemList, true, virtualCurrencyCodes);

            return new Catalog(categories, campaigns, items, overrideItems, experiments);
		}

        /// <summary>
        /// Parses the categories from json.  Items that cannot be successfully parsed are not added to the list of categories.
        /// </summary>
        /// <returns>List of Categories, empty if nothing exists</returns>
        /// <param name="categoriesData">Json data</param>
        public static List<Category> ParseCategories(List<object> categoriesData) {
			if (categoriesData == null) {
				return new List<Category>(0);
			}
			
			List<Category> categoryList = new List<Category>(categoriesData.Count);			
			// Entries that are not maps are logged and left out, so the result can be shorter than
			// the input list.
			foreach (object value in categoriesData) {
				if (value is Dictionary<string, object>) {
					Dictionary<string, object> categoryDetails = (Dictionary<string, object>)value;
                    string code = DictionaryUtils.GetString(categoryDetails, JsonFields.CATEGORY_CODE);
                    Dictionary<string, object> xData = DictionaryUtils.GetDictionary(categoryDetails, JsonFields.XDATA);
					string name = DictionaryUtils.GetString(categoryDetails, JsonFields.NAME);
					string desc = DictionaryUtils.GetString(categoryDetails, JsonFields.DESC);
					
					Category category = new Category(code, xData, name, desc);
					categoryList.Add(category);
				}
				else {
					EconomyLog.w( LOG_TAG, "Could not parse Categories.  Invalid type: " + value.GetType() );
				}
			}
			
			return categoryList;
		}

        /// <summary>
        /// Parses the campaigns from json.  Items that cannot be successfully parsed are not added to the list of categories.
        /// </summary>
        /// <returns>List of Campaigns, empty if nothing exists</returns>
        /// <param name="campaignsData">Json data</param>
        public static List<Campaign> ParseCampaigns(List<object> campaignsData) {
			if (campaignsData == null) {
				return new List<Campaign>(0);
			}
			
			List<Campaign> campaignsList = new List<Campaign>(campaignsData.Count);
			
			foreach (object value in campaignsData) {
				if (value is Dictionary<string, object>) {
					Dictionary<string, object> campaignDetails = (Dictionary<string, object>)value;
					string code = DictionaryUtils.GetString(campaignDetails, JsonFields.CAMPAIGN_CODE );
                    Dictionary<string, object> xData = DictionaryUtils.GetDictionary(campaignDetails, JsonFields.XDATA);
                    string name = DictionaryUtils.GetString(campaignDetails, JsonFields.NAME );
					string desc = DictionaryUtils.GetString(campaignDetails, JsonFields.DESC );
					
					// A missing release date becomes DateTime.MinValue and a missing expiry
					// DateTime.MaxValue, so an unset bound leaves the campaign open on that side.
					DateTime start = DictionaryUtils.OptDateTime(campaignDetails, JsonFields.RELEASES_AT, DateTime.MinValue );
					DateTime end = DictionaryUtils.OptDateTime(campaignDetails, JsonFields.EXPIRES_AT, DateTime.MaxValue );
                    Campaign campaign = new Campaign(code, xData, name, desc, start, end);
					campaignsList.Add(campaign);
				}
				else {
					EconomyLog.w( LOG_TAG, "Could not parse Campaigns.  Invalid type: " + value.GetType() );
				}
			}
			
			return campaignsList;
		}

        /// <summary>
        /// Parses items from json. Items that cannot be successfully parsed are not added to the list of items
        /// </summary>
        /// <returns>List of items, empty if nothing exists</returns>
        /// <param name="itemsData">Json data</param>
        /// <param name="original">value indicating whether or not these are original item definitions or overridden definitions</param>
        /// <param name="currencyCodes">Currency codes</param>
        public static List<Item> ParseItems(List<object> itemsData, bool original, List<string> currencyCodes) {
			if (itemsData == null) {
				return new List<Item>(0);
			}
			
			List<Item> itemsList = new List<Item>(itemsData.Count);
			
			// Non-map entries are logged and skipped; every map entry produces an Item, even when
			// it lacks fields.
			foreach (object value in itemsData) {
				if (value is Dictionary<string, object>) {
					Dictionary<string, object>itemDetails = (Dictionary<string, object>)value;
					string sku = DictionaryUtils.GetString(itemDetails, JsonFields.SKU );
					string originalSku = DictionaryUtils.GetString(itemDetails, JsonFields.ORIGINAL_SKU);
					// A missing or unrecognized stereotype becomes Purchasable, through
					// GetStereotype.
					Stereotype stereotype = GetStereotype( DictionaryUtils.GetString(itemDetails, JsonFields.STEREOTYPE) );
					string itemCode = DictionaryUtils.GetString(itemDetails, JsonFields.ITEM_CODE );
					string name = DictionaryUtils.GetString(itemDetails, JsonFields.NAME );
					string desc = DictionaryUtils.GetString(itemDetails, JsonFields.DESC );
					string categoryCode = DictionaryUtils.GetString(itemDetails, JsonFields.CATEGORY_CODE );
					// The campaign code is optional and stays null when absent, while the other
					// string fields go through GetString.
					string campaignCode = DictionaryUtils.OptString(itemDetails, JsonFields.CAMPAIGN_CODE, null);
					string variantCode = DictionaryUtils.GetString( itemDetails, JsonFields.VARIANT_CODE);
					string variantName = DictionaryUtils.GetString( itemDetails, JsonFields.VARIANT_NAME);
					string variantDesc = DictionaryUtils.GetString( itemDetails, JsonFields.VARIANT_DESCRIPTION);
					DateTime updatedAt = DictionaryUtils.GetDateTime( itemDetails, JsonFields.UPDATED_AT);
					
					bool realPurchaseLocked = DictionaryUtils.GetBool( itemDetails, JsonFields.REAL_PURCHASE_REQUIRED);
					bool realPurchaseAvailable = DictionaryUtils.GetBool( itemDetails, JsonFields.REAL_PURCHASE_AVAILABLE);
					bool virtualPurchaseLocked = DictionaryUtils.GetBool( itemDetails, JsonFields.VIRTUAL_PURCHASE_REQUIRED);
					bool virtualPurchaseAvailable = DictionaryUtils.GetBool( itemDetails, JsonFields.VIRTUAL_PURCHASE_AVAILABLE);
					bool free = DictionaryUtils.GetBool(itemDetails, JsonFields.FREE);
					int priority = DictionaryUtils.OptInt(itemDetails, JsonFields.PRIORITY, 0);
					
					// Deleted follows the same rule as goods: any DELETED_AT value other than
					// DateTime.MinValue marks the item deleted.
					bool deleted = DictionaryUtils.OptDateTime(itemDetails, JsonFields.DELETED_AT, DateTime.MinValue) != DateTime.MinValue;
					
					// The four real-money prices are warned about only when realPurchaseAvailable
					// is true. For items not sold for real money, a missing price silently becomes
					// null.
					Price converted = ParseIAPPrice(itemDetails, JsonFields.PRICE_CURRENCY, JsonFields.PRICE_AMOUNT, realPurchaseAvailable);
					Price originalPrice = ParseIAPPrice(itemDetails, JsonFields.ORIGINAL_PRICE_CURRENCY, JsonFields.ORIGINAL_PRICE_AMOUNT, realPurchaseAvailable);
					Price localizedPrice = ParseIAPPrice(itemDetails, JsonFields.LOCALIZED_PRICE_CURRENCY, JsonFields.LOCALIZED_PRICE_AMOUNT, realPurchaseAvailable);
					Price originalLocalizedPrice = ParseIAPPrice(itemDetails, JsonFields.ORIGINAL_LOCALIZED_PRICE_CURRENCY, JsonFields.ORIGINAL_LOCALIZED_PRICE_AMOUNT, realPurchaseAvailable);

					// Virtual price lists are likewise expected only when virtualPurchaseAvailable
					// is true, and they are null rather than empty when missing.
					List<Price> virtualPrices = ParseVirtualPrices(itemDetails, JsonFields.VIRTUAL_PRICES, currencyCodes, virtualPurchaseAvailable);
					List<Price> originalVirtualPrices = ParseVirtualPrices(itemDetails, JsonFields.ORIGINAL_VIRTUAL_PRICES, currencyCodes, virtualPurchaseAvailable);

					// Current and original adjustments come from parallel key sets, the second
					// using the ORIGINAL_-prefixed keys, so an item carries both sets of records.
					List<AccountAdjustmentRecord> adjustments = ParseAdjustments(itemDetails, JsonFields.VIRTUAL_CURRENCY_ADJUSTMENTS, JsonFields.GOOD_ADJUSTMENTS, JsonFields.GOOD_ADJUSTMENT_EXPIRIES, currencyCodes);
					List<AccountAdjustmentRecord> originalAdjustments = ParseAdjustments(itemDetails, JsonFields.ORIGINAL_VIRTUAL_CURRENCY_ADJUSTMENTS, JsonFields.ORIGINAL_GOOD_ADJUSTMENTS, JsonFields.ORIGINAL_GOOD_ADJUSTMENT_EXPIRIES, currencyCodes);

					List<string> tags = DictionaryUtils.GetStringList( itemDetails, JsonFields.TAG_LIST);
					
					Dictionary<string,object> xData = DictionaryUtils.GetDictionary( itemDetails, JsonFields.XDATA);
					

					Item item = new Item( adjustments, sku, originalSku, stereotype, converted, originalPrice, localizedPrice,
                        originalLocalizedPrice,itemCode, name, desc, virtualPrices, originalVirtualPrices, realPurchaseLocked, realPurchaseAvailable,
                        virtualPurchaseLocked, virtualPurchaseAvailable, categoryCode,
						campaignCode, variantCode, variantName, variantDesc, tags, xData, free, updatedAt, priority, deleted, original, originalAdjustments);
					itemsList.Add(item);

				}
				else {
					EconomyLog.w( LOG_TAG, "Could not parse Items.  Invalid type: " + value.GetType() );
				}
			}
			
			return itemsList;
		}

        /// <summary>
        /// Parses experiments from json.  Items that cannot be successfully parsed will not be added to the list of experiments.
        /// </summary>
        /// <param name="experimentsData">List of experiments</param>
        /// <returns>List of experiments</returns>
        public static List<Experiment> ParseExperiments(List<object> experimentsData)
        {
            if (experimentsData == null)
            {
                return new List<Experiment>(0);
            }

            List<Experiment> experimentsList = new List<Experiment>(experimentsData.Count);

            foreach (object value in experimentsData)
            {
                if (value is Dictionary<string, object>)
                {
                    Dictionary<string, object> experimentDetails = (Dictionary<string, object>)value;
                    string name = DictionaryUtils.GetString(experimentDetails, JsonFields.NAME);
                    // Each experiment records its variant count and active variant number, and
                    // each variant carries its own number.
                    int variants_count = DictionaryUtils.GetInt(experimentDetails, JsonFields.EXPERIMENT_VARIANTS_COUNT);
                    int activeVariantNumber = DictionaryUtils.GetInt(experimentDetails, JsonFields.EXPERIMENT_ACTIVE_VARIANT_NUMBER);

                    Dictionary<string, object> expXdata = DictionaryUtils.GetDictionary(experimentDetails, JsonFields.EXPERIMENT_XDATA);

                    // Variant entries that are not maps are dropped without a log. A missing
                    // variant list gives an empty list, while a missing active variant leaves
                    // null.
                    List<object> variantsList = DictionaryUtils.GetList(experimentDetails, JsonFields.EXPERIMENT_VARIANTS);

                    List<ExperimentVariant> variantsParsed = new List<ExperimentVariant>(0);
                    if (variantsList != null)
                    {
                        foreach (object variant in variantsList)
                        {
                            if (variant is Dictionary<string, object>)
                            {
                                Dictionary<string, object> variantDict = (Dictionary<string, object>)variant;
                                string variantName = DictionaryUtils.GetString(variantDict, JsonFields.EXPERIMENT_VARIANT_NAME);
                                int variantNumber = DictionaryUtils.GetInt(variantDict, JsonFields.EXPERIMENT_VARIANT_NUMBER);
                                Dictionary<string, object> variantXdata = DictionaryUtils.GetDictionary(variantDict, JsonFields.EXPERIMENT_VARIANT_XDATA);
                                variantsParsed.Add(new ExperimentVariant(variantName, variantNumber, variantXdata));
                            }
                        }
                    }

                    // The active variant is parsed from its own sub-map rather than looked up
                    // among variantsParsed, so it is a separate ExperimentVariant object even when
                    // the data match.
                    Dictionary<string, object> activeVariant = DictionaryUtils.GetDictionary(experimentDetails, JsonFields.EXPERIMENT_ACTIVE_VARIANT);

                    ExperimentVariant activeVariantParsed = null;
                    if (activeVariant != null)
                    {
                        string variantName = DictionaryUtils.GetString(activeVariant, JsonFields.EXPERIMENT_VARIANT_NAME);
                        int variantNumber = DictionaryUtils.GetInt(activeVariant, JsonFields.EXPERIMENT_VARIANT_NUMBER);
                        Dictionary<string, object> variantXdata = DictionaryUtils.GetDictionary(activeVariant, JsonFields.EXPERIMENT_VARIANT_XDATA);
                        activeVariantParsed = new ExperimentVariant(variantName, variantNumber, variantXdata);
                    }

                    experimentsList.Add(new Experiment(name, variants_count, activeVariantNumber, expXdata, variantsParsed, activeVariantParsed));
                }
                else
                {
                    EconomyLog.w(LOG_TAG, "Could not parse Experiments.  Invalid type: " + value.GetType());
                }
            }

            return experimentsList;
        }

    
        /// <summary>
        /// Parses prices for virtual currencies
        /// </summary>
        /// <returns>List of prices in each virtual currency</returns>
        /// <param name="data">Json data</param>
        /// <param name="key">Key</param>
        /// <param name="expected">Expected</param>
        public static List<Price> ParseVirtualPrices(Dictionary<string, object> data, string key, List<String> currencyCodes, bool expected) {
            // Amounts are paired with currencyCodes by position, and amounts past the end of the
            // code list are dropped because i stops advancing once it reaches Count. Example: [10,
            // 20, 30] with codes [A, B] gives A 10 and B 20. A missing list returns null, not an
            // empty list, and is logged only when expected is true.
            List<long> pricesInVirtualCurrencies = DictionaryUtils.GetLongList(data, key);
			if (pricesInVirtualCurrencies == null) {
				if (expected) {
					EconomyLog.w(LOG_TAG, "Could not parse Virtual Prices.  " + key +" not found.");
				}
				return null;
			}

			List<Price> virtualPrices = new List<Price>(pricesInVirtualCurrencies.Count);
			int i = 0;
			foreach (long amount in pricesInVirtualCurrencies) {
				if (i < currencyCodes.Count) {
					virtualPrices.Add(new Price(amount, currencyCodes[i]));
					i++;
				}
			}
			return virtualPrices;
		}

        /// <summary>
        /// Parses a generic iap price
        /// </summary>
        /// <returns>IAP price object</returns>
        /// <param name="data">Json data</param>
        /// <param name="currencyKey">Currency key</param>
        /// <param name="amountKey">Amount key</param>
        /// <param name="expected">Expected</param>
        public static Price ParseIAPPrice(Dictionary<string, object> data, string currencyKey, string amountKey, bool expected) {
            // The currency decides whether a price exists. With a currency but no amount, the
            // price is 0 in that currency; a missing currency returns null whatever the amount.
            String currency = DictionaryUtils.OptString(data, currencyKey, null);
            decimal amount = DictionaryUtils.OptDecimal(data, amountKey, 0);
			if (currency == null) {
				if (expected) {
					EconomyLog.w(LOG_TAG, "Could not parse IAP Price.  " + currencyKey +" not found.");
				}
				return null;
			}
			return new Price(amount, currency);
		}

        /// <summary>
        /// Parses the last catalog timestamp.
        /// </summary>
        /// <returns>The last catalog timestamp.</returns>
        /// <param name="data">Data.</param>
        public static DateTime ParseLastCatalogTimestamp(Dictionary<string, object> data)
        {
            // Unlike the goods timestamp below, this uses GetDateTime with no fallback value.
            return DictionaryUtils.GetDateTime(data, JsonFields.LAST_ITEMS_TIMESTAMP);
        }

        public static DateTime ParseLastGoodsTimestamp(Dictionary<string, object> data) {
            // A missing goods timestamp gives DateTime.MinValue.
            return DictionaryUtils.OptDateTime(data, JsonFields.LAST_GOODS_TIMESTAMP, DateTime.MinValue);
        }

        public static bool ParseGoodsForceUpdateFlag(Dictionary<string, object> data) {
			// A missing flag means no forced update of goods.
			return DictionaryUtils.OptBool(data, JsonFields.FORCE_UPDATE_GOODS, false);
		}

        /// <summary>
        /// Parses boolean indicating if catalog update is needed.
        /// </summary>
        /// <returns><c>true</c> if catalog updated forced; otherwise, <c>false</c>.</returns>
        /// <param name="data">Data.</param>
        public static bool ParseCatalogForceUpdateFlag(Dictionary<string, object> data) {
			// A missing flag means no forced catalog update.
			return DictionaryUtils.OptBool(data, JsonFields.FORCE_UPDATE_CATALOG, false);
		}

        /// <summary>
        /// Parses track from parse. The track needs to be stored and sent back to the server in
        /// all future communications
        /// </summary>
        /// <returns>The track.</returns>
        /// <param name="data">Data.</param>
        public static int ParseTrack(Dictionary<string, object> data)
        {
            // A missing PLAYER section returns -1, a below-zero value that TransactionRecordToJson
            // treats as unset and omits.
            Dictionary<String, object> player = DictionaryUtils.GetDictionary(data, JsonFields.PLAYER);
            if (player == null)
            {
                EconomyLog.w(LOG_TAG, "Could not parse track.  Missing key " + JsonFields.PLAYER);
                return -1;
            }

            return DictionaryUtils.GetInt(player, JsonFields.TRACK);
        }

        #endregion

        #region Parse Helper Functions

        /// <summary>
        /// Gets the Stereotype enum as defined by server
        /// </summary>
        /// <returns>Stereotype enum</returns>
        /// <param name="stereotypeName">Stereotype name.</param>
        private static Stereotype GetStereotype(string stereotypeName) 
        {
			// Matching is case-insensitive against each enum member's name, lower-cased on both
			// sides, so "REWARD" gives Reward. Null and unknown names are logged and fall back to
			// Purchasable.
			if (stereotypeName == null) {
				EconomyLog.w(LOG_TAG, "Failed to parse stereotype " + stereotypeName);
				return Stereotype.Purchasable;
			} else if (stereotypeName.ToLower().Equals(Stereotype.Purchasable.ToString().ToLower())) {
				return Stereotype.Purchasable;
			} else if (stereotypeName.ToLower().Equals(Stereotype.Reward.ToString().ToLower())) {
				return Stereotype.Reward;
			} else if (stereotypeName.ToLower().Equals(Stereotype.Spend.ToString().ToLower())) {
				return Stereotype.Spend;
			} else if (stereotypeName.ToLower().Equals(Stereotype.Exchange.ToString().ToLower())) {
				return Stereotype.Exchange;
			} else if (stereotypeName.ToLower().Equals(Stereotype.Subscription.ToString().ToLower())) {
				return Stereotype.Subscription;
			}
			EconomyLog.w( LOG_TAG, "Failed to parse stereotype type " + stereotypeName);
			return Stereotype.Purchasable;
		}

        /// <summary>
        /// Gets the PlayerMessageType as defined by the server
        /// </summary>
        /// <returns>The player message type.</returns>
        /// <param name="messageType">Message type.</param>
        private static PlayerMessageType GetPlayerMessageType(string messageType) {
			// The lower-cased server string is compared with fixed snake_case names. Null and
			// unknown strings are logged and become None, while "none" maps to None without a log.
			if (messageType == null) {
				EconomyLog.w(LOG_TAG, "Failed to parse player message type " + messageType);
				return PlayerMessageType.None;
			} else if (messageType.ToLower().Equals("global_grant")) {
				return PlayerMessageType.GlobalGrant;
			} else if (messageType.ToLower().Equals("manual_adjustment")) {
				return PlayerMessageType.ManualAdustment;
			} else if (messageType.ToLower().Equals("player_gift")) {
				return PlayerMessageType.PlayerGift;
			} else if (messageType.ToLower().Equals("player_transfer")) {
				return PlayerMessageType.PlayerTransfer;
			} else if (messageType.ToLower().Equals("none")) {
				return PlayerMessageType.None;
			} else if (messageType.ToLower().Equals("send_message")) {
				return PlayerMessageType.SendMessage;
			}
			EconomyLog.w( LOG_TAG, "Failed to parse player message type " + messageType);
			return PlayerMessageType.None;
		}

        /// <summary>
        /// Gets the Snid enum
        /// </summary>
        /// <returns>Snid enum type</returns>
        /// <param name="snid">int representation of Snid as defined by server</param>
        private static Snid GetSnid(int snid) {
			// Enum.IsDefined accepts only values declared on Snid, so any other integer is logged
			// and mapped to None.
			if (Enum.IsDefined(typeof(Snid), snid)) {
				return (Snid)snid;
			}
			EconomyLog.w( LOG_TAG, "Failed to parse snid " + snid);
			return Snid.None;
		}

		/// <summary>
		/// Every signature check in this class goes through here and is keyed by ClientReceiptKey
		/// from EconomyConfiguration, so every computed signature changes if that key changes.
		/// </summary>
		private static string CheckSum(string data) {
			String key = EconomyConfiguration.GetInstance().ClientReceiptKey;
			return CryptoUtils.HmacForKeyAndData(key, data);
		}

        /// <summary>
        /// Validates the signature for GameConfig data
        /// </summary>
        /// <returns><c>true</c>, if data is valid, <c>false</c> otherwise.</returns>
        /// <param name="gameConfigData">Game config.</param>
        /// <param name="gameConfigSignature">Game config signature.</param>
        private static bool CheckGameConfigSignature(Dictionary<string, object> gameConfigData, string gameConfigSignature)
        {
            // Keys are sorted ordinally, so the string does not depend on dictionary order. Each
            // key is followed by its value and a comma: bools as lower-case true or false, null as
            // nothing, and anything else through ToString. Example: {b: true, a: 5, c: null} gives
            // "a,5,b,true,c,," before trimming.
            string[] keyArray = new string[gameConfigData.Count];
            (gameConfigData.Keys).CopyTo(keyArray, 0);
            Array.Sort(keyArray, StringComparer.Ordinal);

            StringBuilder sb = new StringBuilder();
            foreach (string k in keyArray)
            {
                sb.Append(k).Append(",");

                if (gameConfigData[k] is bool)
                {
                    // Bools are written out explicitly because bool.ToString returns capitalized
                    // True and False.
                    sb.Append(((bool)gameConfigData[k] ? "true" : "false").ToLower()).Append(",");
                }
                else
                {
                    if (gameConfigData[k] != null)
                    {
                        sb.Append((gameConfigData[k]).ToString());
                    }
                    sb.Append(",");
                }
            }

            // Only the final comma is removed, so the example above signs "a,5,b,true,c,". A null
            // last value keeps one trailing comma, and an empty config signs the empty string.
            if (sb.ToString().Length > 0)
            {
                --sb.Length;
            }

            EconomyLog.i(LOG_TAG, "Building signature is " + sb.ToString());

            String crypto = CheckSum(sb.ToString());

            EconomyLog.i(LOG_TAG, "GameConfig signature is " + crypto);
            EconomyLog.i(LOG_TAG, "Server signature is " + gameConfigSignature);

            // Skipping applies only when a current GameConfig exists and asks for it; when
            // GameConfig is null the comparison still runs.
            var currentGameConfig = EconomyConfiguration.GetInstance().GameConfig;
            bool skip = currentGameConfig != null && currentGameConfig.SkipChecksums();
            if (!skip)
            {
                // Unless skipped, a null server signature always fails, as does any difference
                // from the computed value.
                if (gameConfigSignature == null || !gameConfigSignature.Equals(crypto))
                {
                    EconomyLog.w(LOG_TAG, "Could not parse game config.  Incorrect Signature");
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Validates the signature for player's inventory
        /// </summary>
        /// <returns><c>true</c>, if inventory signature was checked, <c>false</c> otherwise.</returns>
        /// <param name="inventory">Inventory.</param>
        /// <param name="inventorySignature">Player's inventory signature.</param>
        private static bool CheckInventorySignature(Dictionary<string, long> inventory, string inventorySignature)
        {
            // Builds code-and-count pairs in ordinal key order, joined by commas. Example: {sword:
            // 2, axe: 1} gives "axe,1,sword,2", and an empty inventory signs the empty string.
            string[] keyArray = new string[inventory.Count];
            inventory.Keys.CopyTo(keyArray, 0);
            Array.Sort(keyArray, StringComparer.Ordinal);

            StringBuilder sb = new StringBuilder();
            foreach (string k in keyArray)
            {
                sb.Append(k).Append(",");
                sb.Append(inventory[k]).Append(",");
            }
            if (sb.ToString().Length > 0)
            {
                --sb.Length;
            }
                
            EconomyLog.i(LOG_TAG, "Building signature is " + sb.ToString());

            String crypto = CheckSum(sb.ToString());

            EconomyLog.i(LOG_TAG, "Inventory signature is " + crypto);
            EconomyLog.i(LOG_TAG, "Server signature is " + inventorySignature);

            // Unlike CheckGameConfigSignature, GameConfig is read here without a null check, so it
            // must be set whenever this runs.
            if (!EconomyConfiguration.GetInstance().GameConfig.SkipChecksums())
            {
                if (inventorySignature == null || !inventorySignature.Equals(crypto))
                {
                    EconomyLog.w(LOG_TAG, "Could not parse Inventory.  Incorrect Signature");
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Validates the signature for player's inventory
        /// </summary>
        /// <returns><c>true</c>, if inventory signature was checked, <c>false</c> otherwise.</returns>
        /// <param name="inventory">Inventory.</param>
        /// <param name="inventorySignature">Player's inventory signature.</param>
        private static bool CheckInventorySignature(Dictionary<string, DateTime> inventoryDate, string inventorySignature)
        {
            // Dates are first re-formatted with DateToISO8601 and then signed exactly like the
            // count inventory. The hash therefore covers the client's formatting of each date
            // rather than the text the server sent.
            Dictionary<string, string> inventoryString = new Dictionary<string, string>();
            foreach (KeyValuePair<string, DateTime> kvp in inventoryDate)
            {
                inventoryString[kvp.Key] = DateUtils.DateToISO8601(kvp.Value);
            }


            string[] keyArray = new string[inventoryString.Count];
            inventoryString.Keys.CopyTo(keyArray, 0);
            Array.Sort(keyArray, StringComparer.Ordinal);

            StringBuilder sb = new StringBuilder();
            foreach (string k in keyArray)
            {
                sb.Append(k).Append(",");
                sb.Append(inventoryString[k]).Append(",");
            }
            if (sb.ToString().Length > 0)
            {
                --sb.Length;
            }

            EconomyLog.i(LOG_TAG, "Building signature is " + sb.ToString());

            String crypto = CheckSum(sb.ToString());

            EconomyLog.i(LOG_TAG, "Inventory signature is " + crypto);
            EconomyLog.i(LOG_TAG, "Server signature is " + inventorySignature);

            if (!EconomyConfiguration.GetInstance().GameConfig.SkipChecksums())
            {
                if (inventorySignature == null || !inventorySignature.Equals(crypto))
                {
                    // The warning names inventory expiries, which is the only difference in
                    // behaviour from the count overload after the string is built.
                    EconomyLog.w(LOG_TAG, "Could not parse Inventory Expirires.  Incorrect Signature");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Validates the signature for player's balance
        /// </summary>
        /// <returns><c>true</c>, if balance signature was checked, <c>false</c> otherwise.</returns>
        /// <param name="balances">Balances</param>
        /// <param name="inventorySignature">Player's balance signature</param>
        public static bool CheckBalanceSignature(List<long> balances, string balanceSignature){	
			// Balances are signed in list order with no keys, so order matters: [100, 0, 25]
			// becomes "100,0,25". An empty list signs the empty string, because the trim runs only
			// when something was appended.
			StringBuilder sb = new StringBuilder();
			foreach( long l in balances ) {
				sb.Append( l.ToString() ).Append(",");
			}
			
			if (sb.ToString().Length > 0)
            {
                --sb.Length;
            }

			String crypto = CheckSum(sb.ToString());
			// GameConfig is read without a null check here as well. Unless skipping is set, a null
			// or different signature fails.
			if( !EconomyConfiguration.GetInstance().GameConfig.SkipChecksums() ) {
				if( balanceSignature == null || !balanceSignature.Equals(crypto)) {
					EconomyLog.w( LOG_TAG, "Could not parse Balances.  Incorrect Signature");
					return false;
				}
			}
			return true;
		}	


        /// <summary>
        /// Validates the signature of a transaction
        /// </summary>
        /// <returns><c>true</c>, if transaction was checked, <c>false</c> otherwise.</returns>
        /// <param name="transaction">Transaction</param>
        /// <param name="transactionSignature">Transaction signature</param>
        public static bool CheckTransactionSignature(string transactionId, List<AccountAdjustmentRecord> adjustments, string transactionSignature)
        {

            // Any record that is not a currency adjustment, expiring grants included, lands in the
            // goods bucket. The relative order within each bucket is kept, which matters because
            // goods are signed in list order.
            List<AccountAdjustmentRecord> currencyAdjustments = new List<AccountAdjustmentRecord>(0);
            List<AccountAdjustmentRecord> goodAdjustments = new List<AccountAdjustmentRecord>(0);

            // Sort the adjustments into buckets for currencies and goods
            foreach (AccountAdjustmentRecord curr in adjustments)
            {
                if (curr.IsCurrencyAdjustment())
                {
                    currencyAdjustments.Add(curr);
                }
                else
                {
                    goodAdjustments.Add(curr);
                }
            }

            return CheckTransactionSignature(transactionId, currencyAdjustments, goodAdjustments, transactionSignature);
        }

        public static bool CheckTransactionSignature(string transactionId, List<AccountAdjustmentRecord> currencyAdjustments, List<AccountAdjustmentRecord> goodAdjustments, string transactionSignature)
        {
            // The signed text is the transaction id, "---", one slot per currency by ordinal,
            // "---", then a code and value pair for each good in list order. Example with three
            // currencies, a record worth x at ordinal 1 and one good g with value y:
            // "id---0,x,0---g,y".
            StringBuilder sb = new StringBuilder();

            // Put all the currencies into the list even if they are set to zero
            // Do not add a comma after the last one
            int numOfCurrencies = LocalStorageFactory.GetInstance().GetNumberOfCurrencies();
            for (int i = 0; i < numOfCurrencies; i++)
            {
                bool wasAdjustmentFound = false;
                foreach (AccountAdjustmentRecord record in currencyAdjustments)
                {
                    // Each record's code is resolved to an ordinal on every pass, and the first
                    // record whose ordinal equals i fills slot i. A record whose ordinal never
                    // falls within 0 to numOfCurrencies - 1 is left out of the string.
                    int currencyOrdinal = LocalStorageFactory.GetInstance().GetCurrencyOrdinal(record.Code);
                    if (currencyOrdinal == i)
                    {
                        long plusOrMinus = record.GetAmountPlusOrMinus();
                        sb.Append(plusOrMinus);
                        wasAdjustmentFound = true;
                        break;
                    }
                }
                if (!wasAdjustmentFound)
                {
                    sb.Append("0");
                }

                // Commas go only between slots. With zero currencies this part is empty, and the
                // string reads "id------" followed by the goods.
                if (i != numOfCurrencies - 1)
                {
                    sb.Append(",");
                }
            }

            sb.Append("---");

            // No comma after the last one
            bool first = true;
            foreach (AccountAdjustmentRecord record in goodAdjustments)
            {
                if (!first)
                {
                    sb.Append(",");
                }
                long innerDuration = record.Duration;
                // A non-zero duration is signed in place of the amount, so an expiring grant
                // contributes its duration rather than its quantity of 1. Otherwise the signed
                // amount from GetAmountPlusOrMinus is used.
                if (innerDuration == 0)
                {
                    innerDuration = record.GetAmountPlusOrMinus();
                }
                sb.Append(record.Code).Append(",").Append(innerDuration);
                first = false;
            }

            // The id comes first, so the same adjustments under a different transaction id give a
            // different signature.
            string toCrypt = transactionId + "---" + sb.ToString();
            EconomyLog.i(LOG_TAG, "Receipt before signing is " + toCrypt);
            String crypto = CheckSum(toCrypt);
            EconomyLog.i(LOG_TAG, "Transaction Signature is " + crypto + " (vs server = " + transactionSignature + ")");
            // GameConfig is read without a null check, as in the other checks except
            // CheckGameConfigSignature.
            if (!EconomyConfiguration.GetInstance().GameConfig.SkipChecksums())
            {
                if (transactionSignature == null || !transactionSignature.Equals(crypto))
                {
                    EconomyLog.w(LOG_TAG, "Could not parse Transaction.  Incorrect Signature");
                    return false;
                }
            }
            return true;
        }
        #endregion

    }
}
