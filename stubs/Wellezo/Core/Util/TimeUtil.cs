// Stand-in for the maker's core time helpers: timestamps are Unix seconds.
using System;

namespace Wellezo.Core.Util
{
	public static class TimeUtil
	{
		public static long CurrentTimestamp()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}

		/// <summary>
		/// Local and unspecified times are taken as local time, UTC ones as they are.
		/// </summary>
		public static long DateTimeToTimestamp(DateTime dateTime)
		{
			return new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeSeconds();
		}
	}
}
