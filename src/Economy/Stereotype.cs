namespace Economy
{
	/// <summary>
	/// What buying an item does. Purchasable, None and Default name the same value.
	/// </summary>
	public enum Stereotype
	{
		Purchasable = 0,
		None = Purchasable,
		Default = Purchasable,
		Reward,
		Spend,
		Exchange,
		Subscription
	}
}
