/*
 * Wraps one game-config dictionary together with its signature string and answers typed questions
 * about it. Each bool setting is true only when DictionaryUtils.OptString returns exactly "true",
 * with "false" passed as the fallback. Each numeric setting is read through OptInt or OptLong,
 * falling back to a DefaultRuntimeValues constant. Nothing is cached, so every call reads rawData
 * again. ToDictionary packs the dictionary and signature back under the GAME_CONFIG and
 * GAME_CONFIG_SIGNATURE keys.
 */
using System.Collections.Generic;

namespace Economy
{
	public class EconomyGameConfigData
	{
        private string gameConfigSignature;
        private Dictionary<string, object> rawData;

        public EconomyGameConfigData(Dictionary<string, object> rawData, string gameConfigSignature)
        {
            // A null dictionary is replaced with an empty one so the getters never read a null
            // map; every setting then takes its fallback. The signature gets no such treatment and
            // may stay null.
            if (rawData == null)
            {
                rawData = new Dictionary<string, object>();
            }
            this.rawData = rawData;
            this.gameConfigSignature = gameConfigSignature;
        }

        public string GameConfigSignature
        {
            get { return gameConfigSignature; }
            private set { this.gameConfigSignature = value; }
        }

        public Dictionary<string, object> RawData
        {
            get { return rawData; }
            private set { this.rawData = value; }
        }

        public bool SuppressVirtualTransactions()
        {
            // C# string == is ordinal and case-sensitive, so "True", "TRUE" or "1" all give false.
            // Every bool getter below follows the same rule.
            return ("true") == (DictionaryUtils.OptString(rawData, JsonFields.SUPPRESS_VIRTUAL_TRANSACTIONS, "false"));
        }

        public bool SkipChecksums()
        {
            return ("true") == (DictionaryUtils.OptString(rawData, JsonFields.SKIP_CHECKSUMS, "false"));
        }

        public bool AllowNegativeBalances()
        {
            return ("true") == (DictionaryUtils.OptString(rawData, JsonFields.ALLOW_NEGATIVE_BALANCES, "false"));
        }

        public bool AllowNegativeGoods()
        {
            return ("true") == (DictionaryUtils.OptString(rawData, JsonFields.ALLOW_NEGATIVE_GOODS, "false"));
        }

        public bool BatchVirtualTransactions()
        {
            return ("true") == (DictionaryUtils.OptString(rawData, JsonFields.BATCH_VIRTUAL_TRANSACTIONS, "false"));
        }

        public int VirtualTransactionsMaxBatchSize()
        {
            // Example: with no VIRTUAL_TRANSACTIONS_MAX_BATCH_SIZE key, the result is
            // DefaultRuntimeValues.TRANSACTION_MAX_BATCH_SIZE.
            return DictionaryUtils.OptInt(rawData, JsonFields.VIRTUAL_TRANSACTIONS_MAX_BATCH_SIZE, DefaultRuntimeValues.TRANSACTION_MAX_BATCH_SIZE);
        }

        public long TransactionSenderInterval()
        {
            return DictionaryUtils.OptLong(rawData, JsonFields.TRANSACTION_SENDER_INTERVAL, DefaultRuntimeValues.PERIODIC_TRANSACTION_SENDER_INTERVAL);
        }

        public long EventSerderInterval()
        {
            return DictionaryUtils.OptLong(rawData, JsonFields.EVENT_SEND_INTERVAL, DefaultRuntimeValues.PERIODIC_EVENT_SENDER_INTERVAL);
        }

        public int VirtualTransactionsQueueSendTrigger()
        {
            return DictionaryUtils.OptInt(rawData, JsonFields.VIRTUAL_TRANSACTIONS_QUEUE_SEND_TRIGGER, DefaultRuntimeValues.TRANSACTION_QUEUE_SEND_TRIGGER);
        }

        public bool DuplicateCreateIap()
        {
            return ("true") == (DictionaryUtils.OptString(rawData, JsonFields.DUPLICATE_CREATE_IAP, "false"));
        }

        public bool DuplicateHandleIap()
        {
            return ("true") == (DictionaryUtils.OptString(rawData, JsonFields.DUPLICATE_HANDLE_IAP, "false"));
        }

        public bool SkipLocalStorageChecksums()
        {
            return ("true") == (DictionaryUtils.OptString(rawData, JsonFields.SKIP_LOCAL_STORAGE_CHECKSUMS, "false"));
        }

        public bool RetryRealMoneyPurchases()
        {
            // This reads the RETRY_HANDLE_IAP key, not a key spelled like the method name.
            return ("true") == (DictionaryUtils.OptString(rawData, JsonFields.RETRY_HANDLE_IAP, "false"));
        }

        public int TrackLogCountMaxBatchSize()
        {
            return DictionaryUtils.OptInt(this.rawData, JsonFields.TRACK_LOG_COUNT_MAX_BATCH_SIZE, DefaultRuntimeValues.TRACK_MAX_BATCH_SIZE);
        }

        public long TrackLogCountSenderInterval()
        {
            return DictionaryUtils.OptLong(this.rawData, JsonFields.TRACK_LOG_COUNT_SENDER_INTERVAL, DefaultRuntimeValues.TRACK_SENDER_INTERVAL);
        }

        public Dictionary<string, object> ToDictionary()
        {
            Dictionary<string, object> rslt = new Dictionary<string, object>();
            // The same rawData instance is stored here, not a copy, so changing the returned
            // GAME_CONFIG entry also changes this object's data.
            rslt[JsonFields.GAME_CONFIG] = this.rawData;
            rslt[JsonFields.GAME_CONFIG_SIGNATURE] = this.gameConfigSignature;
            return rslt;
        }
    }
}
