namespace Economy
{
	public static class EqualsUtils
	{
		/// <summary>
		/// Null-safe string equality: two nulls are equal, a null and a string are not.
		/// </summary>
		public static bool areEqual(string a, string b)
		{
			return string.Equals(a, b);
		}
	}
}
