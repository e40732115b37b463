/*
 * Holds an amount with its currency code, a flag for real versus virtual money, and an optional
 * preformatted display string, and converts it to and from a string-keyed dictionary. ToDictionary
 * writes every field under SerializingConstants keys plus a class tag, FromDictionary rebuilds a
 * Price from those same keys, and ToString prints the serialized form.
 */
using System;
using System.Collections.Generic;

namespace Economy
{
    public class Price
    {
		private decimal val;
		private string currencyCode;
		private bool realMoney;
		private string displayPrice;

		public Price(decimal val, string currencyCode) : this(val, currencyCode, false)
		{
		}

		public Price(decimal val, string currencyCode, bool realMoney)
		{
			this.val = val;
			this.currencyCode = currencyCode;
			this.realMoney = realMoney;
			this.displayPrice = null;
		}

		/// <summary>
		/// The chained constructor resets displayPrice to null, so the display string is copied
		/// afterwards to keep the source's value.
		/// </summary>
		public Price(Price price) : this(price.Value, price.CurrencyCode, price.IsRealMoney)
		{
			this.displayPrice = price.displayPrice;
		}

		public decimal Value
		{
			get{ return val; }
			private set{ val = value; }
		}

		public string CurrencyCode
		{
			get{ return currencyCode; }
			private set{ currencyCode = value; }
		}

		public bool IsRealMoney
		{
			get{ return realMoney; }
			private set{ realMoney = value; }
		}

		public string DisplayPrice
		{
			get{ return displayPrice; }
			set{ displayPrice = value; }
		}

			public static Price getDefaultPriceObject()
		{
			return new Price(0, "USD", true);
		}

		public Dictionary<string, object> ToDictionary()
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();

			dictionary[SerializingConstants.CLASS] = SerializingConstants.PRICE;
			// The decimal is stored as a double, so a value with more significant digits than a
			// double can hold comes back rounded when read through FromDictionary.
			dictionary[SerializingConstants.VALUE] = Convert.ToDouble(val);
			dictionary[SerializingConstants.REAL_MONEY] = realMoney;
			dictionary[SerializingConstants.CURRENCY_CODE] = currencyCode;
			dictionary[SerializingConstants.DISPLAY_PRICE] = displayPrice;
			return dictionary;
		}

		public static Price FromDictionary(Dictionary<string, object> dictionary)
		{
			if (dictionary == null) { return null; }

			Price price = new Price (
				DictionaryUtils.GetDecimal(dictionary, SerializingConstants.VALUE),
				DictionaryUtils.GetString (dictionary, SerializingConstants.CURRENCY_CODE),
				DictionaryUtils.GetBool (dictionary, SerializingConstants.REAL_MONEY));
			// Without the key, DisplayPrice keeps the null the constructor gave it.
			if (dictionary.ContainsKey(SerializingConstants.DISPLAY_PRICE))
			{
				price.DisplayPrice = DictionaryUtils.GetString (dictionary, SerializingConstants.DISPLAY_PRICE);
			}
			return price;
		}

		public override string ToString()
		{
			return DictionaryUtils.Print(ToDictionary());
		}
	}
}
