namespace Economy
{
	/// <summary>
	/// How real-money purchases reach the economy: through the app's store front (Native) or
	/// through web payments, whose purchases carry no request id.
	/// </summary>
	public enum PurchaseProcessingMode
	{
		Native = 0,
		WebPayments
	}
}
