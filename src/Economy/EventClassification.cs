namespace Economy
{
	/// <summary>
	/// Classification of a tracking event; its string form is the snake_case name.
	/// </summary>
	public enum EventClassification
	{
		Unknown = 0,
		PurchaseTracking
	}

	public static class EventClassificationMethods
	{
		public static string GetString(EventClassification classification)
		{
			return EventTypeMethods.SnakeCase(classification.ToString());
		}
	}
}
