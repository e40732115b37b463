namespace Economy
{
	/// <summary>
	/// Life cycle of a transaction record; None (0) is the unset status.
	/// </summary>
	public enum TransactionStatus
	{
		None = 0,
		Incurred,
		Pending,
		Processed,
		Finished,
		Reconciled,
		Failed
	}
}
