namespace Economy
{
	/// <summary>
	/// Type of a tracking event. Its string form is the snake_case name, which reads back through
	/// Enum.Parse once the underscores are removed.
	/// </summary>
	public enum EventType
	{
		Unknown = 0,
		PurchaseSucceeded,
		PurchaseRejected,
		FinishPurchaseSucceeded,
		FinishPurchaseFailedTransiently,
		CreatePurchaseFailedTransiently
	}

	public static class EventTypeMethods
	{
		public static string GetString(EventType eventType)
		{
			return SnakeCase(eventType.ToString());
		}

		/// <summary>
		/// "PurchaseSucceeded" becomes "purchase_succeeded".
		/// </summary>
		internal static string SnakeCase(string name)
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			for (int i = 0; i < name.Length; i++)
			{
				if (char.IsUpper(name[i]) && i > 0)
				{
					builder.Append('_');
				}
				builder.Append(char.ToLowerInvariant(name[i]));
			}
			return builder.ToString();
		}
	}
}
