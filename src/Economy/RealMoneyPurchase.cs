/*
 * Holds one purchase paid with real money: the catalog SKU and prices, the store receipt and its
 * signature, and request and tracking identifiers. These sit on top of the item fields kept by the
 * Purchase base. Each constructor fills a different subset of these fields, and any field a
 * constructor does not take stays null or false. PopulatePurchaseFromItem can later overwrite the
 * item fields from a catalog Item. ToDictionary flattens the purchase into a string-keyed map,
 * FromDictionary rebuilds one through the all-fields constructor, and ToString prints that same
 * map.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

//****************************************************************
//
// RealMoneyPurchase
//
//****************************************************************

namespace Economy
{
	/// <summary>
	/// Use the real money items from the catalog to map them to in-game items and give them to the
	/// player
	/// </summary>
	public class RealMoneyPurchase : Purchase
	{
		private string itemSku;
		
		private Price itemPrice;
		
		private Price itemLocalizedPrice;
		
		private string receiptData;
		
		private string receiptSignature;
		
		private string developerPayload;
		
		private string notificationId;
		
		private string receiptUser;
		
		private string requestId;

		private string trackingId;
		
		private Dictionary<string, object> xData;
		
		/// <summary>
		/// Set by the all-fields constructor and the copy constructor, or later through the public
		/// PurchaseFinished setter; the other constructors leave it false.
		/// </summary>
		private bool purchaseFinished;

		/// <summary>
		/// Takes a signature and a receipt user but no receipt data, payload, notification id or
		/// tracking id, so those stay null. requestId goes both to the base constructor and to the
		/// requestId field.
		/// </summary>
		public RealMoneyPurchase(string itemSku, string variantCode, string signature, string receiptUser, string requestId, Dictionary<string, object> xData) : base(requestId, variantCode)
		{
			this.itemSku = itemSku;
			this.receiptSignature = signature;
			this.receiptUser = receiptUser;
			this.requestId = requestId;
			this.xData = xData;
		}
		
		/// <summary>
		/// Stores signedData as the receipt data and hands transactionIdentifier, not requestId, to
		/// the base constructor; the receipt user is not taken and stays null.
		/// </summary>
		public RealMoneyPurchase(string itemSku, string variantCode, DateTime timestamp, string developerPayload, string signedData, string signature, string transactionIdentifier, string notificationId, string requestId, Dictionary<string, object> xData, string trackingId) : base(transactionIdentifier, variantCode)
		{
			this.itemSku = itemSku;
			this.timestamp = timestamp;
			this.developerPayload = developerPayload;
			this.receiptData = signedData;
			this.receiptSignature = signature;
			this.notificationId = notificationId;
			this.requestId = requestId;
			this.xData = xData;
			this.trackingId = trackingId;
		}
		
		/// <summary>
		/// Takes receipt data without a signature, payload, notification id or receipt user, which
		/// all stay null.
		/// </summary>
		public RealMoneyPurchase(string itemSku, string variantCode, DateTime timestamp, string receiptData, string transactionIdentifier, string requestId, Dictionary<string, object> xData, string trackingId) : base(transactionIdentifier, variantCode)
		{
			this.itemSku = itemSku;
			this.timestamp = timestamp;
			this.receiptData = receiptData;
			this.requestId = requestId;
			this.xData = xData;
			this.trackingId = trackingId;
		}
		
		/// <summary>
		/// Sets every field; FromDictionary and the copy constructor both go through it, so a new
		/// field must be added here and in both callers to survive serialization and copying.
		/// </summary>
		public RealMoneyPurchase(string itemCode, string itemVariantCode, string itemName, string itemDescription, long quantity, DateTime timestamp, string transactionIdentifier, Dictionary<string, object> itemXData, bool restore, string itemSku, Price itemRealPrice, Price itemLocalizedRealPrice, string receiptData, string receiptSignature, string developerPayload, string notificationId, string receiptUser, string requestId, Dictionary<string, object> xData, string trackingId, bool purchaseFinished) : base(itemDescription, itemCode, itemVariantCode, itemName, itemXData, quantity, timestamp, transactionIdentifier, restore)
		{
			this.itemSku = itemSku;
			this.itemPrice = itemRealPrice;
			this.itemLocalizedPrice = itemLocalizedRealPrice;
			this.receiptData = receiptData;
			this.receiptSignature = receiptSignature;
			this.receiptUser = receiptUser;
			this.developerPayload = developerPayload;
			this.notificationId = notificationId;
			this.requestId = requestId;
			this.xData = xData;
			this.trackingId = trackingId;
			this.purchaseFinished = purchaseFinished;
		}
		
		/// <summary>
		/// Passes null for the item extra data, both prices and the extra data, then fills each one
		/// from the source with a fresh Dictionary or Price, so later edits to those maps on one
		/// purchase do not show in the other; values inside the maps are still shared. Rebuilding
		/// the timestamp from its ticks keeps the instant but gives it an Unspecified Kind.
		/// </summary>
		public RealMoneyPurchase(RealMoneyPurchase purchase) : this(purchase.ItemCode, purchase.ItemVariantCode, purchase.ItemName, purchase.ItemDescription, purchase.Quantity, new DateTime(purchase.Timestamp.Ticks), purchase.TransactionIdentifier, null, purchase.IsRestore, purchase.ItemSku, null, null, purchase.ReceiptData, purchase.ReceiptSignature, purchase.DeveloperPayload, purchase.NotificationId, purchase.ReceiptUser, purchase.RequestId, null, purchase.TrackingId, purchase.purchaseFinished)
		{
			if (purchase.ItemXData != null)
			{
				itemXData = new Dictionary<string, object>(purchase.ItemXData);
			}
			if (purchase.ItemPrice != null)
			{
				itemPrice = new Price(purchase.ItemPrice);
			}
			if (purchase.ItemLocalizedPrice != null)
			{
				itemLocalizedPrice = new Price(purchase.ItemLocalizedPrice);
			}
			if (purchase.xData != null)
			{
				xData = new Dictionary<string, object>(purchase.xData);
			}
		}
		
		public string ItemSku
		{
			get
			{
				return itemSku;
			}
			private set
			{
				itemSku = value;
			}
		}
		
		public Price ItemPrice
		{
			get
			{
				return itemPrice;
			}
			private set
			{
				itemPrice = value;
			}
		}
		
		public Price ItemLocalizedPrice
		{
			get
			{
				return itemLocalizedPrice;
			}
			private set
			{
				itemLocalizedPrice = value;
			}
		}
		
		public string ReceiptData
		{
			get
			{
				return receiptData;
			}
			private set
			{
				receiptData = value;
			}
		}
		
		public string ReceiptSignature
		{
			get
			{
				return receiptSignature;
			}
			private set
			{
				receiptSignature = value;
			}
		}
		
		public string DeveloperPayload
		{
			get
			{
				return developerPayload;
			}
			private set
			{
				developerPayload = value;
			}
		}
		
		public string NotificationId
		{
			get
			{
				return notificationId;
			}
			private set
			{
				notificationId = value;
			}
		}
		
		public string ReceiptUser
		{
			get
			{
				return receiptUser;
			}
			private set
			{
				receiptUser = value;
			}
		}
		
		public string RequestId
		{
			get
			{
				return requestId;
			}
			private set
			{
				requestId = value;
			}
		}
		
		public string TrackingId
		{
			get
			{
				return trackingId;
			}
			private set
			{
				trackingId = value;
			}
		}
		
		public Dictionary<string, object> XData
		{
			get
			{
				return xData;
			}
			private set
			{
				xData = value;
			}
		}
		
		public bool PurchaseFinished
		{
			get
			{
				return purchaseFinished;
			}
			set
			{
				purchaseFinished = value;
			}
		}
		
		/// <summary>
		/// Copies SKU, variant code, prices, code, name, description and extra data from the
		/// catalog item; quantity, timestamp, transaction identifier and all receipt fields keep
		/// their values. A null item leaves the purchase unchanged. The item's XData dictionary is
		/// stored itself, not copied.
		/// </summary>
		public void PopulatePurchaseFromItem(Item item)
		{
			if (item == null)
			{
				return;
			}
			this.itemSku = item.Sku;
			this.itemVariantCode = item.VariantCode;
			this.itemPrice = item.Price;
			this.itemLocalizedPrice = item.LocalizedPrice;
			this.itemCode = item.Code;
			this.itemName = item.Name;
			this.itemDescription = item.Description;
			this.itemXData = item.XData;
		}
		
		public override Dictionary<string, object> ToDictionary()
		{
			Dictionary<string, object> result = new Dictionary<string, object>();
			// The CLASS entry tags the map with the REAL_MONEY_PURCHASE constant to mark which
			// purchase type it holds.
			result[SerializingConstants.CLASS] = SerializingConstants.REAL_MONEY_PURCHASE;
			result[SerializingConstants.ITEM_CODE] = itemCode;
			result[SerializingConstants.ITEM_VARIANT_CODE] = itemVariantCode;
			result[SerializingConstants.ITEM_NAME] = itemName;
			result[SerializingConstants.ITEM_DESCRIPTION] = itemDescription;
			// Quantity is narrowed from long to int: 3L is written as 3, while a value above
			// Int32.MaxValue makes Convert.ToInt32 throw OverflowException.
			result[SerializingConstants.QUANTITY] = Convert.ToInt32(quantity);
			result[SerializingConstants.TIMESTAMP] = DateUtils.DateToISO8601(timestamp);
			result[SerializingConstants.TRANSACTION_IDENTIFIER] = TransactionIdentifier;
			// Both extra-data dictionaries go into the map as the same objects, so editing them
			// through the map changes this purchase too.
			result[SerializingConstants.ITEM_XDATA] = itemXData;
			result[SerializingConstants.RESTORE] = IsRestore;
			result[SerializingConstants.ITEM_SKU] = itemSku;
			// Prices are nested as their own maps, or null when absent; FromDictionary turns them
			// back with Price.FromDictionary.
			result[SerializingConstants.ITEM_PRICE] = (ItemPrice != null) ? (ItemPrice.ToDictionary()) : null;
			result[SerializingConstants.ITEM_LOCALIZED_PRICE] = (itemLocalizedPrice != null) ? (itemLocalizedPrice.ToDictionary()) : null;
			result[SerializingConstants.RECEIPT_DATA] = receiptData;
			result[SerializingConstants.RECEIPT_SIGNATURE] = receiptSignature;
			result[SerializingConstants.DEVELOPER_PAY_LOAD] = developerPayload;
			result[SerializingConstants.NOTIFICATION_ID] = notificationId;
			result[SerializingConstants.RECEIPT_USER] = receiptUser;
			result[SerializingConstants.REQUEST_ID] = requestId;
			result[SerializingConstants.XDATA] = xData;
			result[SerializingConstants.TRACKING_ID] = trackingId;
			return result;
		}
		
		/// <summary>
		/// Returns null for a null map. Every value is read by key through DictionaryUtils and
		/// passed by position to the all-fields constructor, so the argument order must match that
		/// constructor. The finished flag comes from the CLIENT_FINISHED key.
		/// </summary>
		public static RealMoneyPurchase FromDictionary(Dictionary<string, object> dictionary)
		{
			if (dictionary == null)
			{
				return null;
			}
			return new RealMoneyPurchase(DictionaryUtils.GetString(dictionary, SerializingConstants.ITEM_CODE), DictionaryUtils.GetString(dictionary, SerializingConstants.ITEM_VARIANT_CODE), DictionaryUtils.GetString(dictionary, SerializingConstants.ITEM_NAME), DictionaryUtils.GetString(dictionary, SerializingConstants.ITEM_DESCRIPTION), DictionaryUtils.GetInt(dictionary, SerializingConstants.QUANTITY), DateUtils.DateFromISO8601(DictionaryUtils.GetString(dictionary, SerializingConstants.TIMESTAMP)), DictionaryUtils.GetString(dictionary, SerializingConstants.TRANSACTION_IDENTIFIER), DictionaryUtils.GetDictionary(dictionary, SerializingConstants.ITEM_XDATA), DictionaryUtils.GetBool(dictionary, SerializingConstants.RESTORE), DictionaryUtils.GetString(dictionary, SerializingConstants.ITEM_SKU), Price.FromDictionary(DictionaryUtils.GetDictionary(dictionary, SerializingConstants.ITEM_PRICE)), Price.FromDictionary(DictionaryUtils.GetDictionary(dictionary, SerializingConstants.ITEM_LOCALIZED_PRICE)), DictionaryUtils.GetString(dictionary, SerializingConstants.RECEIPT_DATA), DictionaryUtils.GetString(dictionary, SerializingConstants.RECEIPT_SIGNATURE), DictionaryUtils.GetString(dictionary, SerializingConstants.DEVELOPER_PAY_LOAD), DictionaryUtils.GetString(dictionary, SerializingConstants.NOTIFICATION_ID), DictionaryUtils.GetString(dictionary, SerializingConstants.RECEIPT_USER), DictionaryUtils.GetString(dictionary, SerializingConstants.REQUEST_ID), DictionaryUtils.GetDictionary(dictionary, SerializingConstants.XDATA), DictionaryUtils.GetString(dictionary, SerializingConstants.TRACKING_ID), DictionaryUtils.GetBool(dictionary, SerializingConstants.CLIENT_FINISHED));
		}
		
		/// <summary>
		/// Prints the ToDictionary map, so the text shows the same keys and values as the
		/// serialized form.
		/// </summary>
		public override string ToString()
		{
			return DictionaryUtils.Print(this.ToDictionary());
		}
	}
}
