using System;
using System.Collections;
using System.Collections.Generic;

namespace Economy
{
	/// <summary>
	/// Typed reads from parsed JSON (or in-memory) dictionaries. None of them throws: a null
	/// dictionary, a missing key, a JSON null or a value of another type gives null (lists,
	/// dictionaries, strings), 0, false or DateTime.MinValue from the Get* forms and the caller's
	/// default from the Opt* forms. Numbers may be boxed as long (parsed JSON) or int (in memory).
	/// </summary>
	public static class DictionaryUtils
	{
		public static object Get(Dictionary<string, object> dictionary, string key, object defaultValue)
		{
			object value;
			if (dictionary == null || key == null || !dictionary.TryGetValue(key, out value) || value == null)
			{
				return defaultValue;
			}
			return value;
		}

		public static string GetString(Dictionary<string, object> dictionary, string key)
		{
			return OptString(dictionary, key, null);
		}

		/// <summary>
		/// Only a string value counts, so a boolean true never reads as "true".
		/// </summary>
		public static string OptString(Dictionary<string, object> dictionary, string key, string defaultValue)
		{
			string value = Get(dictionary, key, null) as string;
			return value ?? defaultValue;
		}

		public static Dictionary<string, object> GetDictionary(Dictionary<string, object> dictionary, string key)
		{
			return Get(dictionary, key, null) as Dictionary<string, object>;
		}

		/// <summary>
		/// Any list value is handed back as a List&lt;object&gt; (a copy unless it already is one).
		/// </summary>
		public static List<object> GetList(Dictionary<string, object> dictionary, string key)
		{
			object value = Get(dictionary, key, null);
			if (value is List<object>)
			{
				return (List<object>)value;
			}
			IList list = value as IList;
			if (list == null)
			{
				return null;
			}
			List<object> result = new List<object>(list.Count);
			foreach (object item in list)
			{
				result.Add(item);
			}
			return result;
		}

		/// <summary>
		/// The list's strings; an entry that is not a string makes the whole list unreadable (null).
		/// </summary>
		public static List<string> GetStringList(Dictionary<string, object> dictionary, string key)
		{
			List<object> list = GetList(dictionary, key);
			if (list == null)
			{
				return null;
			}
			List<string> result = new List<string>(list.Count);
			foreach (object item in list)
			{
				if (!(item is string))
				{
					return null;
				}
				result.Add((string)item);
			}
			return result;
		}

		/// <summary>
		/// The list's whole numbers; an entry that is not one makes the whole list unreadable (null).
		/// </summary>
		public static List<long> GetLongList(Dictionary<string, object> dictionary, string key)
		{
			List<object> list = GetList(dictionary, key);
			if (list == null)
			{
				return null;
			}
			List<long> result = new List<long>(list.Count);
			foreach (object item in list)
			{
				if (!IsWholeNumber(item))
				{
					return null;
				}
				result.Add(Convert.ToInt64(item));
			}
			return result;
		}

		public static int GetInt(Dictionary<string, object> dictionary, string key)
		{
			return OptInt(dictionary, key, 0);
		}

		/// <summary>
		/// A whole number outside the int range gives the default rather than a wrapped value.
		/// </summary>
		public static int OptInt(Dictionary<string, object> dictionary, string key, int defaultValue)
		{
			object value = Get(dictionary, key, null);
			if (!IsWholeNumber(value))
			{
				return defaultValue;
			}
			long number = Convert.ToInt64(value);
			return number < int.MinValue || number > int.MaxValue ? defaultValue : (int)number;
		}

		public static long GetLong(Dictionary<string, object> dictionary, string key)
		{
			return OptLong(dictionary, key, 0);
		}

		public static long OptLong(Dictionary<string, object> dictionary, string key, long defaultValue)
		{
			object value = Get(dictionary, key, null);
			return IsWholeNumber(value) ? Convert.ToInt64(value) : defaultValue;
		}

		public static bool GetBool(Dictionary<string, object> dictionary, string key)
		{
			return OptBool(dictionary, key, false);
		}

		public static bool OptBool(Dictionary<string, object> dictionary, string key, bool defaultValue)
		{
			object value = Get(dictionary, key, null);
			return value is bool ? (bool)value : defaultValue;
		}

		public static decimal GetDecimal(Dictionary<string, object> dictionary, string key)
		{
			return OptDecimal(dictionary, key, 0);
		}

		/// <summary>
		/// Accepts any number (a whole price such as 10.0 comes back from JSON as a long).
		/// </summary>
		public static decimal OptDecimal(Dictionary<string, object> dictionary, string key, decimal defaultValue)
		{
			object value = Get(dictionary, key, null);
			return IsWholeNumber(value) || value is decimal || value is double || value is float ? Convert.ToDecimal(value) : defaultValue;
		}

		public static DateTime GetDateTime(Dictionary<string, object> dictionary, string key)
		{
			return OptDateTime(dictionary, key, DateTime.MinValue);
		}

		/// <summary>
		/// Reads ISO 8601 text; text that is not a date gives the default.
		/// </summary>
		public static DateTime OptDateTime(Dictionary<string, object> dictionary, string key, DateTime defaultValue)
		{
			string value = GetString(dictionary, key);
			if (value == null)
			{
				return defaultValue;
			}
			DateTime date = DateUtils.DateFromISO8601(value);
			return date == DateTime.MinValue ? defaultValue : date;
		}

		/// <summary>
		/// The dictionary as one line of JSON.
		/// </summary>
		public static string Print(Dictionary<string, object> dictionary)
		{
			return MiniJSON.Json.Serialize(dictionary);
		}

		private static bool IsWholeNumber(object value)
		{
			return value is long || value is int || value is short || value is byte || value is sbyte || value is ushort || value is uint;
		}
	}
}
