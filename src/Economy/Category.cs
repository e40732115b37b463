/*
 * Groups items under a code with a name, a description and extra data, keeping original and
 * override items in separate lists. AddItem files each item by its IsOriginal flag, and Items
 * overlays overrides on originals by item code. Only the descriptive fields are serialized, so the
 * item lists stay empty after loading until items are registered again.
 */
using System.Collections.Generic;

namespace Economy
{
	public class Category
	{

		private string code;
		private string name;
		private string description;
		private Dictionary<string, object> xData;
		private List<Item> originalItems;
		private List<Item> overrideItems;

		public Category (string code, Dictionary<string, object> xData, string name, string description)
		{
			this.code = code;
			this.xData = xData;
			this.name = name;
			this.description = description;
			originalItems = new List<Item> (0);
			overrideItems = new List<Item> (0);
		}

		public string Code {
			get {
				return this.code;
			}
			private set {
				this.code = value;
			}
		}

		public string Name {
			get {
				return this.name;
			}
			private set {
				this.name = value;
			}
		}

		public string Description {
			get {
				return this.description;
			}
			private set {
				this.description = value;
			}
		}

		public Dictionary<string, object> XData {
			get {
				return this.xData;
			}
			private set {
				this.xData = value;
			}
		}

		public List<Item> OriginalItems {
			get {
				return this.originalItems;
			}
			private set {
				this.originalItems = value;
			}
		}

		public List<Item> OverrideItems {
			get {
				return this.overrideItems;
			}
			private set {
				this.overrideItems = value;
			}
		}

		/// <summary>
		/// Relies on the item's IsOriginal flag. The same item added twice is stored twice, though
		/// Items collapses it by code.
		/// </summary>
		public void AddItem (Item item)
		{
			if (item.IsOriginal) {
				originalItems.Add (item);
			} else {
				overrideItems.Add (item);
			}
		}

		/// <summary>
		/// Refills both lists in place from one mixed list. It does not set each item's Category
		/// back-reference.
		/// </summary>
		public void SetItems (List<Item> items)
		{
			originalItems.Clear ();
			overrideItems.Clear ();
			foreach (Item item in items) {
				AddItem (item);
			}
		}

		/// <summary>
		/// Unlike the catalog's view, originals go in even when flagged deleted; only a deleted
		/// override removes a code. A later entry with the same code replaces an earlier one.
		/// </summary>
		public List<Item> Items {
			get {
				Dictionary<string, Item> allItems = new Dictionary<string, Item> ();
				foreach (Item item in originalItems) {
					allItems [item.Code] = item;
				}
				foreach (Item item in overrideItems) {
					if (item.IsDeleted) {
						allItems.Remove (item.Code);
					} else {
						allItems [item.Code] = item;
					}
				}
				return new List<Item> (allItems.Values);
			}
		}

		public Dictionary<string, object> ToDictionary ()
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object> ();

			// Class
			dictionary [SerializingConstants.CLASS] = SerializingConstants.CATEGORY;

			// Code
			dictionary [SerializingConstants.CODE] = code;

			// Name
			dictionary [SerializingConstants.NAME] = name;
			// XData
			dictionary [SerializingConstants.XDATA] = xData;

			// Description
			dictionary [SerializingConstants.DESCRIPTION] = description;

			return dictionary;
		}

		/// <summary>
		/// Items are not read, so the returned category has empty item lists.
		/// </summary>
		public static Category FromDictionary (Dictionary<string, object> dictionary)
		{
			if (dictionary == null) {
				return null;
			}

			return new Category (DictionaryUtils.GetString (dictionary, SerializingConstants.CODE),
				DictionaryUtils.GetDictionary (dictionary, SerializingConstants.XDATA),
				DictionaryUtils.GetString (dictionary, SerializingConstants.NAME),
				DictionaryUtils.GetString (dictionary, SerializingConstants.DESCRIPTION));
		}

		public override string ToString ()
		{
			return DictionaryUtils.Print (ToDictionary ());
		}
	}
}
