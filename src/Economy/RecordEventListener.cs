namespace Economy
{
	/// <summary>
	/// The end of one upload of tracking events.
	/// </summary>
	public interface RecordEventListener
	{
		void OnSuccess();

		void OnError();
	}
}
