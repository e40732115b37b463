using System;
using System.Globalization;

namespace Economy
{
	/// <summary>
	/// Dates travel as ISO 8601 text in UTC with milliseconds ("2015-06-01T12:00:00.000Z") and come
	/// back as local times, like the DateTime.Now values they are compared with. DateTime.MinValue
	/// and MaxValue are kept as they are in both directions.
	/// </summary>
	public static class DateUtils
	{
		private const string ISO8601_FORMAT = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";
		private static readonly DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static string DateToISO8601(DateTime date)
		{
			if (date != DateTime.MinValue && date != DateTime.MaxValue)
			{
				date = date.ToUniversalTime();
			}
			return date.ToString(ISO8601_FORMAT, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Reads ISO 8601 text (any offset or none, which means UTC); null or unreadable text gives
		/// DateTime.MinValue.
		/// </summary>
		public static DateTime DateFromISO8601(string date)
		{
			DateTime result;
			if (string.IsNullOrEmpty(date) || !DateTime.TryParse(date, CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result))
			{
				return DateTime.MinValue;
			}
			if (result == DateTime.MinValue)
			{
				return DateTime.MinValue;
			}
			if (DateToISO8601(result) == DateToISO8601(DateTime.MaxValue))
			{
				return DateTime.MaxValue;
			}
			return result.ToLocalTime();
		}

		public static string CurrentTimestampInISO8601()
		{
			return DateToISO8601(DateTime.Now);
		}

		public static double ConvertToUnixTimestampSeconds(DateTime date)
		{
			return (date.ToUniversalTime() - UNIX_EPOCH).TotalSeconds;
		}

		public static DateTime ConvertFromUnixTimestampSeconds(long seconds)
		{
			return UNIX_EPOCH.AddSeconds(seconds).ToLocalTime();
		}
	}
}
