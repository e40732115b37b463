namespace Economy
{
	/// <summary>
	/// The kind of one balance or inventory adjustment. The server's names CurrencyGain,
	/// CurrencyLoss and RevokeGood are the same values as GrantCurrency, ReduceCurrency and RemoveGood.
	/// </summary>
	public enum AccountAdjustmentRecordType
	{
		GrantCurrency = 0,
		ReduceCurrency = 1,
		GrantGood = 2,
		RemoveGood = 3,
		CurrencyGain = GrantCurrency,
		CurrencyLoss = ReduceCurrency,
		RevokeGood = RemoveGood
	}
}
