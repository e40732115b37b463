namespace Economy {
	/// <summary>
	/// Always hands out the default storage; the web variant has to be obtained directly.
	/// </summary>
	public class LocalStorageFactory {
		public LocalStorageFactory() {
		}
		/// <summary>
		/// Gets the local storage instance.
		/// </summary>
		/// <returns>
		/// The instance.
		/// </returns>
		public static LocalStorage GetInstance() {
			return DefaultLocalStorage.GetInstance();
		}			
	}
}
