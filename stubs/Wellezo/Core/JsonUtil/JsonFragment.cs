// Stand-in for the maker's core JSON writer (JsonFragment): writes the members of one JSON object, on one line,
// without the enclosing braces; ToString gives the text.
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Wellezo.Core.JsonUtil
{
	public class JsonFragment
	{
		/// <summary>
		/// Off keeps an array on one line, which is how this writer writes everything.
		/// </summary>
		public enum BatchMode
		{
			Off
		}

		private readonly StringBuilder text = new StringBuilder();
		private bool needsComma;

		public void Put(string key, string value)
		{
			ObjectKey(key);
			Write(value);
		}

		public void Put(string key, long value)
		{
			ObjectKey(key);
			WriteValue(value.ToString(CultureInfo.InvariantCulture));
		}

		public void Put(string key, bool value)
		{
			ObjectKey(key);
			WriteValue(value ? "true" : "false");
		}

		public void Put(string key, double value)
		{
			ObjectKey(key);
			WriteValue(value.ToString("R", CultureInfo.InvariantCulture));
		}

		public void ObjectKey(string key)
		{
			WriteValue(JsonSerializer.Serialize(key) + ":");
			needsComma = false;
		}

		public void ArrayBegin(BatchMode mode)
		{
			WriteValue("[");
			needsComma = false;
		}

		public void ArrayEnd()
		{
			text.Append(']');
			needsComma = true;
		}

		/// <summary>
		/// Writes a string value: an array element, or the value of the key just written.
		/// </summary>
		public void Write(string value)
		{
			WriteValue(JsonSerializer.Serialize(value));
		}

		private void WriteValue(string value)
		{
			if (needsComma)
			{
				text.Append(',');
			}
			text.Append(value);
			needsComma = true;
		}

		public override string ToString()
		{
			return text.ToString();
		}
	}
}
