namespace Economy
{
	/// <summary>
	/// Hands out the active store front. The platform's billing is not part of the project, so the
	/// active store is the app-store stand-in.
	/// </summary>
	public class StoreFrontFactory
	{
		private static StoreFront instance;

		public static StoreFront GetInstance()
		{
			if (instance == null) {
				instance = new AppStoreFront();
			}
			return instance;
		}
	}
}
