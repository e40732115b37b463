/*
 * Abstract base for a purchase record that captures item details, quantity, a timestamp, a
 * transaction identifier and a restore flag, and leaves serialization to subclasses. Its
 * constructors cover three cases: a purchase known only by transaction and variant, a new purchase
 * built from an Item with a freshly generated identifier, and a purchase rebuilt with every field
 * given. FromDictionary reads the class tag to choose between RealMoneyPurchase and
 * VirtualPurchase.
 */
using System;
using System.Collections.Generic;

namespace Economy
{
    public abstract class Purchase
    {
		protected string itemCode;
		protected string itemVariantCode;
		protected string itemName;
		protected string itemDescription;
		protected DateTime timestamp;
		private string transactionIdentifier;
		protected Dictionary<string, object> itemXData;
		protected long quantity = 1;
		private bool restore;

		/// <summary>
		/// Leaves code, name, description and extra data null, quantity at its initializer of 1,
		/// and restore false.
		/// </summary>
		public Purchase(string transactionIdentifier, string itemVariantCode)
		{
			this.timestamp = DateTime.Now;
			this.transactionIdentifier = transactionIdentifier;
			this.itemVariantCode = itemVariantCode;
		}

		public Purchase(Item item, long quantity)
		{
			this.itemDescription = item.Description;
			this.itemCode = item.Code;
			this.itemVariantCode = item.VariantCode;
			this.itemName = item.Name;
			// The item's extra data dictionary is shared by reference, not copied, so later
			// changes through either object show in both.
			this.itemXData = item.XData;
			this.quantity = quantity;
			this.timestamp = DateTime.Now;
			// A purchase built from an item gets its own generated identifier rather than one
			// passed in.
			this.transactionIdentifier = CryptoUtils.GenerateGuid();
		}

		public Purchase(string itemDescription, string itemCode, string itemVariantCode, string itemName, Dictionary<string, object> itemXData, long quantity, DateTime timestamp, string transactionIdentifier, bool restore)
		{
			this.itemDescription = itemDescription;
			this.itemCode = itemCode;
			this.itemVariantCode = itemVariantCode;
			this.itemName = itemName;
			this.itemXData = itemXData;
			this.quantity = quantity;
			this.timestamp = timestamp;
			this.transactionIdentifier = transactionIdentifier;
			this.restore = restore;
		}

		public string ItemCode
		{
			get{ return itemCode; }
			private set{ itemCode = value; }
		}
		public string ItemVariantCode{
			get{ return itemVariantCode; }
			private set{ itemVariantCode = value; }
		}
		public string ItemName
		{
			get{ return itemName; }
			private set{ itemName = value; }
		}

		public string ItemDescription
		{
			get{ return itemDescription; }
			private set{ itemDescription = value; }
		}

		public long Quantity
		{
			get{ return quantity; }
			private set{ quantity = value; }
		}

		public DateTime Timestamp
		{
			get{ return timestamp; }
			private set{ timestamp = value; }
		}

		public string TransactionIdentifier
		{
			get{ return transactionIdentifier; }
			set{ transactionIdentifier = value; }
		}

		public Dictionary<string, object> ItemXData
		{
			get{ return itemXData; }
			private set{ itemXData = value; }
		}

		public bool IsRestore
		{
			get{ return restore; }
			private set{ restore = value; }
		}

		public abstract Dictionary<string, object> ToDictionary();

		public static Purchase FromDictionary(Dictionary<string, object> dictionary)
		{
			if (dictionary == null)
			{
				return null;
			}

			string classString = DictionaryUtils.GetString(dictionary, SerializingConstants.CLASS);
			if(classString == SerializingConstants.REAL_MONEY_PURCHASE)
			{
				return RealMoneyPurchase.FromDictionary(dictionary);
			}

			// Any other class tag, including a missing one, falls through to VirtualPurchase.
			return VirtualPurchase.FromDictionary(dictionary);
		}
	}
}
