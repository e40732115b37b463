namespace Economy
{
	/// <summary>
	/// Hands out the remote service that talks to the economy server. No server transport is part
	/// of the project, so the service is the economy-server stand-in.
	/// </summary>
	public class RemoteServiceFactory
	{
		private static AbstractRemoteService instance;

		public static AbstractRemoteService GetInstance()
		{
			if (instance == null) {
				instance = new EconomyServerRemoteService();
			}
			return instance;
		}
	}
}
