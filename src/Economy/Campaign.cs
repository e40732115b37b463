/*
 * Holds a campaign's descriptive fields, its release and expiry dates, and two item lists: items
 * whose IsOriginal flag is true and items that override them. AddItem sends each item to one list
 * by that flag, and SetItems clears both lists and refills them through AddItem. Items merges the
 * two lists by item code. Overrides replace originals, and an override marked IsDeleted removes
 * the item. ToDictionary and FromDictionary round-trip only the scalar fields, with the dates as
 * ISO 8601 strings, so a campaign rebuilt from a dictionary starts with both item lists empty.
 */
using System.Collections.Generic;
using System;
namespace Economy {
    /// <summary>
    /// Campaign.
    /// </summary>
    public class Campaign {
        private string code;
        private string name;
        private string description;
        private Dictionary<string, object> xData;
        /// <summary>
        /// Items whose IsOriginal flag is true. The constructor creates this list and nothing
        /// reassigns it, so it is never null.
        /// </summary>
        private List<Item> originalItems;
        private List<Item> overrideItems;
        private DateTime releasesAt;
        private DateTime expiresAt;

        /// <summary>
        /// Both item lists start empty. Items are filled in later through AddItem or SetItems.
        /// </summary>
        public Campaign(string code, Dictionary<string, object> xData,
                        string name, string description, 
                        DateTime releasesAt, DateTime expiresAt) {
            this.code = code;
            this.xData = xData;
            this.name = name;
            this.description = description;
            this.releasesAt = releasesAt;
            this.expiresAt = expiresAt;
            this.originalItems = new List<Item>(0);
            this.overrideItems = new List<Item>(0);
        }
        
        /// <summary>
        /// Gets the code.
        /// </summary>
        /// <value>
        /// The code.
        /// </value>
        public string Code {
            get { return code; }
            private set { code = value; }
        }
        
        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name {
            get { return name; }
            private set { name = value; }
        }
        
        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description {
            get { return description; }
            private set { description = value; }
        }
        
        /// <summary>
        /// Gets the X data.
        /// </summary>
        /// <value>
        /// The X data.
        /// </value>
        public Dictionary<string, object> XData {
            get { return xData; }
            private set { xData = value; }
        }
        
        /// <summary>
        /// Gets the items.
        /// </summary>
        /// <value>
        /// The items.
        /// </value>
        public List<Item> OriginalItems {
            get { return originalItems; }
            private set { originalItems = value; }
        }
        
        /// <summary>
        /// Gets the items.
        /// </summary>
        /// <value>
        /// The items.
        /// </value>
        public List<Item> OverrideItems {
            get { return overrideItems; }
            private set { overrideItems = value; }
        }
        
        /// <summary>
        /// Gets the releases at.
        /// </summary>
        /// <value>
        /// The releases at.
        /// </value>
        public DateTime ReleasesAt {
            get { return releasesAt; }
            private set { releasesAt = value; }
        }
        
        /// <summary>
        /// Gets the expires at.
        /// </summary>
        /// <value>
        /// The expires at.
        /// </value>
        public DateTime ExpiresAt {
            get { return expiresAt; }
            private set { expiresAt = value; }
        }
        
        /// <summary>
        /// Adds the item.
        /// </summary>
        /// <param name='item'>
        /// Item.
        /// </param>
        public void AddItem(Item item) {
            // Any item with IsOriginal false goes to the override list, whether it replaces an
            // original or deletes one.
            if (item.IsOriginal) {
                originalItems.Add(item);
            } else {
                overrideItems.Add(item);
            }
        }
        
        /// <summary>
        /// Sets the items.
        /// </summary>
        /// <param name='items'>
        /// Items.
        /// </param>
        public void SetItems(List<Item> items) {
            // Clearing before refilling makes SetItems a full replacement rather than an append.
            // The same list objects are reused, so lists already returned by OriginalItems or
            // OverrideItems show the new contents.
            this.originalItems.Clear();
            this.overrideItems.Clear();
            foreach (Item item in items) {
                AddItem(item);
            }
        }
        
        /// <summary>
        /// Gets the items.
        /// </summary>
        /// <value>
        /// The items.
        /// </value>
        public List<Item> Items {
            get {
                // Keyed by Code, so a later item with the same code wins. Example: originals A and
                // B, overrides B2 (same code as B), A marked deleted, and C give B2 and C. A
                // deleted override whose code has no original is ignored, because Remove on a
                // missing key does nothing.
                Dictionary<string, Item> itemsDict = new Dictionary<string, Item>();
                foreach (Item item in originalItems) {
                    itemsDict[item.Code] = item;
                }
                foreach (Item item in overrideItems) {
                    if (item.IsDeleted) {
                        itemsDict.Remove(item.Code);
                    } else {
                        itemsDict[item.Code] = item;
                    }
                }
                // A new list is built on every read, so changing it does not change the campaign.
                // Dictionary value order is not guaranteed to follow insertion order.
                return new List<Item>(itemsDict.Values);
            }
        }

		public Dictionary<string, object> ToDictionary() {
			Dictionary<string, object> jsonable = new Dictionary<string, object>();
			// Neither item list is written, so serialized campaigns carry no items.
			jsonable[SerializingConstants.CLASS] = SerializingConstants.CAMPAIGN;
			jsonable[SerializingConstants.CODE] = code;
			jsonable[SerializingConstants.NAME] = name;
			jsonable[SerializingConstants.XDATA] = xData;
			jsonable[SerializingConstants.DESCRIPTION] = description;
			// Dates go out through DateUtils as ISO 8601 strings, and FromDictionary parses them
			// back with the matching helper.
			jsonable[SerializingConstants.RELEASES_AT] = DateUtils.DateToISO8601(releasesAt);
			jsonable[SerializingConstants.EXPIRES_AT] = DateUtils.DateToISO8601(expiresAt);
			return jsonable;
		}
		
		
		public static Campaign FromDictionary(Dictionary<string, object> dictionary) {
			if (dictionary == null) {
				return null;
			}
			// The arguments follow the constructor's order: code, xData, name, description, then
			// the two dates. A null dictionary returns null instead of an empty campaign.
			return new Campaign(DictionaryUtils.GetString(dictionary, SerializingConstants.CODE),
								DictionaryUtils.GetDictionary(dictionary, SerializingConstants.XDATA),
								DictionaryUtils.GetString(dictionary, SerializingConstants.NAME),
								DictionaryUtils.GetString(dictionary, SerializingConstants.DESCRIPTION),
								DateUtils.DateFromISO8601(DictionaryUtils.GetString(dictionary, SerializingConstants.RELEASES_AT)),
								DateUtils.DateFromISO8601(DictionaryUtils.GetString(dictionary, SerializingConstants.EXPIRES_AT)));
		}
		
		public override string ToString() {
			return DictionaryUtils.Print(ToDictionary());
		}
    }
}
