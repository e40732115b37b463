/*
 * Adjust environment: Sandbox has value zero and Production has value one.
 */
namespace com.adjust.sdk
{
	public enum AdjustEnvironment
	{
		Sandbox,
		Production
	}
}
