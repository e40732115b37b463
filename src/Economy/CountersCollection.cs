using System.Collections.Generic;

namespace Economy
{
    /// <summary>
    /// Class to store a dictionary containing counters. key -> a string representing the date 
    /// to which the counters refer to. The pair Counter Name->val (int values)
    /// 
    /// The collection of counters looks like this:
    /// {2016-08-03: {COUNTER_KEY: 12, COUNTER_KEY2: 32},
    /// {2016-08-01: {COUNTER_KEY: 5, COUNTER_KEY2: 22},
    /// {2016-07-29: {COUNTER_KEY: 13, COUNTER_KEY2: 31}
    /// </summary>
    public class CountersCollection
    {
        /// <summary>
        /// Counters are grouped by calendar day only; the time of day is dropped.
        /// </summary>
        const string LOG_TAG = "COUNTERS_COLLECTION";
        const string DATE_FORMAT = "yyyy-MM-dd";

        private Dictionary<string, Dictionary<string, int>> collection;
        private readonly object collectionLock = new object(); // Used by the lock() method
        
        public CountersCollection ()
        {
            collection = new Dictionary<string, Dictionary<string, int>> ();
        }

        private CountersCollection(Dictionary<string, Dictionary<string, int>> collection)
        {
            this.collection = collection;
        }

        /// <summary>
        /// Collection of counters
        /// </summary>
        public Dictionary<string, Dictionary<string, int>> Collection
        {
            get
            {
                lock (collectionLock)
                {
                    return collection;
                }
            }
            set
            {
                lock (collectionLock)
                {
                    collection = value;
                }
            }
        }

        /// <summary>
        /// Adds a list of counters to the collection.
        /// This events will be synced with the server
        /// </summary>
        /// <param name="readyToSyncCounters">List of counters.</param>/
        public void AddCounters(List<Counter> readyToSyncCounters)
        {
            lock (collectionLock)
            {
                foreach (Counter c in readyToSyncCounters)
                {
                    // Check if the outer Dictionary already contains the date string as key
                    string dateString = c.Date.ToString(DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
                    string counterName = c.Name;
                    int counterVal = c.Val;

                    // We already have the date in the collection
                    if (collection.ContainsKey(dateString))
                    {
                        // Date and Sub-key are already existent
                        if (collection[dateString].ContainsKey(counterName))
                        {
                            int lastCounterVal = collection[dateString][counterName];
                            int newCounterVal = lastCounterVal + counterVal;
                            EconomyLog.i(LOG_TAG, "Date and counter key already exist, replace the value for these keys");

                            collection[dateString][counterName] = newCounterVal;
                        }
                        // Date exists but Sub-key we just have to add/replace the value
                        else
                        {
                            EconomyLog.i(LOG_TAG, "Date key already exists, add val for counter key");
                            collection[dateString][counterName] = counterVal;
                        }
                    }
                    // Eveything is new
                    else
                    {
                        Dictionary<string, int> counters = new Dictionary<string, int>();
                        // Create the inner Dictionary and add it to the out Dictionary
                        counters[counterName] = counterVal;
                        collection[dateString] = counters;
                    }
                }
            }
        }

        /// <summary>
        /// Wipes all the events inside of the collection
        /// </summary>
        public void WipeAll()
        {
            lock (collectionLock)
            {
                collection.Clear();
            }
        }

        public bool IsEmpty()
        {
            lock (collectionLock)
            {
                return collection.Count == 0;
            }
        }

        /// <summary>
        /// The inner dictionaries are shared rather than copied, so later AddCounters calls change
        /// what this returned.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            lock (collectionLock)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();

                foreach (string key in collection.Keys)
                {
                    dictionary[key] = collection[key];
                }

                return dictionary;
            }
        }

        /// <summary>
        /// Takes counters held as Dictionary&lt;string, int&gt; and, as parsed JSON gives them,
        /// Dictionary&lt;string, object&gt;. A null argument throws.
        /// </summary>
        public static CountersCollection FromDictionary(Dictionary<string, object> dictionary)
        {
            Dictionary<string, Dictionary<string, int>> collection = new Dictionary<string, Dictionary<string, int>>();

            foreach (string key in dictionary.Keys)
            {
                if (dictionary[key] is Dictionary<string, int>)
                {
                    collection[key] = (Dictionary<string, int>)dictionary[key];
                }
                else if (dictionary[key] is Dictionary<string, object>)
                {
                    collection[key] = new Dictionary<string, int>();
                    foreach (KeyValuePair<string, object> counter in (Dictionary<string, object>)dictionary[key])
                    {
                        collection[key][counter.Key] = System.Convert.ToInt32(counter.Value);
                    }
                }
            }
            
            return new CountersCollection(collection);
        }
    }
}
