// Stand-in for the device/platform layer the IAP code asks which platform, store and form factor it runs on
// (the engine's device information is not available outside Unity). Values are plain and settable.
namespace Wellezo.Payments.IAP
{
	public static class Device
	{
		public static string Os = "android";

		public static string StoreName = "google";

		public static string FormFactor = "phone";

		public static bool IsAmazon()
		{
			return StoreName == "amazon";
		}
	}
}
