namespace Economy
{
	/// <summary>
	/// The end of a request the manager makes for a caller; exactly one of the two is called.
	/// </summary>
	public interface GenericRequestListener
	{
		void OnSuccess();

		void OnError(EconomyErrorCode errorCode, string message);
	}
}
