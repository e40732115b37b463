namespace Economy
{
	/// <summary>
	/// The kind of virtual transaction TrackHelper counts.
	/// </summary>
	public enum VirtualTransactionType
	{
		Purchase,
		Reward,
		Spend,
		Exchange,
		Gift,
		General
	}
}
