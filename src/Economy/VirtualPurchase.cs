/*
 * Holds one purchase paid with virtual currency: the item fields in the Purchase base plus the
 * item SKU and the price paid. ToDictionary writes the same item keys as the real-money purchase,
 * tagged with VIRTUAL_PURCHASE and without receipt fields. FromDictionary rebuilds a purchase from
 * such a map through the long constructor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Economy
{
	
	/// <summary>
	/// Item obtained with virtual currency
	/// </summary>
	public class VirtualPurchase : Purchase
	{
		private string itemSku;
		
		private Price itemPrice;
		
		/// <summary>
		/// The item must not be null, since its SKU is read here. The stored price is the one
		/// passed in, not the item's own price.
		/// </summary>
		public VirtualPurchase(Item item, Price price, long quantity) : base(item, quantity)
		{
			itemSku = item.Sku;
			this.itemPrice = price;
		}
		
		public VirtualPurchase(string itemSku, string itemCode, string itemVariantCode, string itemName, string itemDescription, long quantity, DateTime timestamp, string transactionIdentifier, Dictionary<string, object> itemUserMetaData, bool restore, Price virtualPrice) : base(itemDescription, itemCode, itemVariantCode, itemName, itemUserMetaData, quantity, timestamp, transactionIdentifier, restore)
		{
			this.itemSku = itemSku;
			this.itemPrice = virtualPrice;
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
		
		/// <summary>
		/// Each call builds a new map, but the item extra-data dictionary goes in as the same
		/// object, so editing it through the map changes this purchase.
		/// </summary>
		public override Dictionary<string, object> ToDictionary()
		{
			Dictionary<string, object> result = new Dictionary<string, object>();
			result[SerializingConstants.CLASS] = SerializingConstants.VIRTUAL_PURCHASE;
			result[SerializingConstants.ITEM_CODE] = itemCode;
			result[SerializingConstants.ITEM_VARIANT_CODE] = itemVariantCode;
			result[SerializingConstants.ITEM_NAME] = itemName;
			result[SerializingConstants.ITEM_DESCRIPTION] = itemDescription;
			// Quantity is narrowed from long to int, so 2L is written as 2, while a value above
			// Int32.MaxValue makes Convert.ToInt32 throw OverflowException.
			result[SerializingConstants.QUANTITY] = Convert.ToInt32(quantity);
			result[SerializingConstants.TIMESTAMP] = DateUtils.DateToISO8601(timestamp);
			result[SerializingConstants.TRANSACTION_IDENTIFIER] = TransactionIdentifier;
			result[SerializingConstants.ITEM_XDATA] = itemXData;
			result[SerializingConstants.RESTORE] = IsRestore;
			result[SerializingConstants.ITEM_SKU] = itemSku;
			// The price is nested as its own map, or null when there is none.
			result[SerializingConstants.ITEM_PRICE] = (itemPrice != null) ? (itemPrice.ToDictionary()) : null;
			return result;
		}
		
		/// <summary>
		/// Returns null for a null map. Values are passed by position, SKU first, so the order must
		/// follow the long constructor's parameters.
		/// </summary>
		public static VirtualPurchase FromDictionary(Dictionary<string, object> dictionary)
		{
			if (dictionary == null)
			{
				return null;
			}
			return new VirtualPurchase(DictionaryUtils.GetString(dictionary, SerializingConstants.ITEM_SKU), DictionaryUtils.GetString(dictionary, SerializingConstants.ITEM_CODE), DictionaryUtils.GetString(dictionary, SerializingConstants.ITEM_VARIANT_CODE), DictionaryUtils.GetString(dictionary, SerializingConstants.ITEM_NAME), DictionaryUtils.GetString(dictionary, SerializingConstants.ITEM_DESCRIPTION), DictionaryUtils.GetInt(dictionary, SerializingConstants.QUANTITY), DateUtils.DateFromISO8601(DictionaryUtils.GetString(dictionary, SerializingConstants.TIMESTAMP)), DictionaryUtils.GetString(dictionary, SerializingConstants.TRANSACTION_IDENTIFIER), DictionaryUtils.GetDictionary(dictionary, SerializingConstants.ITEM_XDATA), DictionaryUtils.GetBool(dictionary, SerializingConstants.RESTORE), Price.FromDictionary(DictionaryUtils.GetDictionary(dictionary, SerializingConstants.ITEM_PRICE)));
		}
	}
}
