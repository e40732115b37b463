// Stand-in for MiniJSON (the small public-domain JSON reader/writer Unity projects vendor as one file):
// the same Json.Serialize / Json.Deserialize calls and object shapes, handing the text work to
// System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace MiniJSON
{
	public static class Json
	{
		/// <summary>
		/// Parses JSON into MiniJSON's shapes: objects are Dictionary&lt;string,object&gt;, arrays
		/// List&lt;object&gt;, integers long, other numbers double, plus string, bool and null.
		/// Returns null for null or malformed input.
		/// </summary>
		public static object Deserialize(string json)
		{
			if (json == null)
			{
				return null;
			}
			try
			{
				using (JsonDocument document = JsonDocument.Parse(json))
				{
					return ToObject(document.RootElement);
				}
			}
			catch (JsonException)
			{
				return null;
			}
		}

		/// <summary>
		/// Writes dictionaries, lists, strings, numbers, bools and null as one line of ASCII JSON
		/// (other characters escaped as \uXXXX); any other value is written as the string of its
		/// ToString(), so enums become their names.
		/// </summary>
		public static string Serialize(object obj)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
				{
					Write(writer, obj);
				}
				return Encoding.UTF8.GetString(stream.ToArray());
			}
		}

		private static object ToObject(JsonElement element)
		{
			switch (element.ValueKind)
			{
				case JsonValueKind.Object:
					Dictionary<string, object> dictionary = new Dictionary<string, object>();
					foreach (JsonProperty property in element.EnumerateObject())
					{
						dictionary[property.Name] = ToObject(property.Value);
					}
					return dictionary;
				case JsonValueKind.Array:
					List<object> list = new List<object>();
					foreach (JsonElement item in element.EnumerateArray())
					{
						list.Add(ToObject(item));
					}
					return list;
				case JsonValueKind.String:
					return element.GetString();
				case JsonValueKind.Number:
					long longValue;
					if (element.TryGetInt64(out longValue))
					{
						return longValue;
					}
					return element.GetDouble();
				case JsonValueKind.True:
					return true;
				case JsonValueKind.False:
					return false;
				default:
					return null;
			}
		}

		private static void Write(Utf8JsonWriter writer, object value)
		{
			if (value == null)
			{
				writer.WriteNullValue();
			}
			else if (value is string)
			{
				writer.WriteStringValue((string)value);
			}
			else if (value is bool)
			{
				writer.WriteBooleanValue((bool)value);
			}
			else if (value is IDictionary)
			{
				writer.WriteStartObject();
				foreach (DictionaryEntry entry in (IDictionary)value)
				{
					writer.WritePropertyName(entry.Key.ToString());
					Write(writer, entry.Value);
				}
				writer.WriteEndObject();
			}
			else if (value is IList)
			{
				writer.WriteStartArray();
				foreach (object item in (IList)value)
				{
					Write(writer, item);
				}
				writer.WriteEndArray();
			}
			else if (value is char)
			{
				writer.WriteStringValue(value.ToString());
			}
			else if (value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint || value is long)
			{
				writer.WriteNumberValue(Convert.ToInt64(value));
			}
			else if (value is ulong)
			{
				writer.WriteNumberValue((ulong)value);
			}
			else if (value is float && IsFinite((float)value))
			{
				writer.WriteNumberValue((float)value);
			}
			else if ((value is double || value is decimal) && IsFinite(Convert.ToDouble(value)))
			{
				// Shortest round-trip form, as MiniJSON's "R"; a whole value (10.0) reads back as long.
				writer.WriteNumberValue(Convert.ToDouble(value));
			}
			else
			{
				writer.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
			}
		}

		private static bool IsFinite(double d)
		{
			return !double.IsNaN(d) && !double.IsInfinity(d);
		}
	}
}
