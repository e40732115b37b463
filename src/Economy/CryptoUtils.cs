using System;
using System.Security.Cryptography;
using System.Text;

namespace Economy
{
	public static class CryptoUtils
	{
		/// <summary>
		/// HMAC-SHA256 of the data's UTF-8 bytes under the key's UTF-8 bytes, as lower-case hex. A null
		/// key or data counts as empty.
		/// </summary>
		public static string HmacForKeyAndData(string key, string data)
		{
			using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? string.Empty)))
			{
				byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data ?? string.Empty));
				return Convert.ToHexString(hash).ToLowerInvariant();
			}
		}

		/// <summary>
		/// A fresh identifier, in the same upper-case form as TrackingEvent's identifiers.
		/// </summary>
		public static string GenerateGuid()
		{
			return Guid.NewGuid().ToString().ToUpper();
		}
	}
}
