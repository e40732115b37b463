namespace Wellezo.Payments.IAP
{
	/// <summary>
	/// Backend environment; its name, lowercased, is a path segment of the catalog URL.
	/// </summary>
	public enum Environment
	{
		Production
	}
}
