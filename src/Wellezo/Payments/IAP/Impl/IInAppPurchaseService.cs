/*
 * Declares a service interface with no members, so any class can implement it.
 */
namespace Wellezo.Payments.IAP.Impl
{
	public interface IInAppPurchaseService
	{
	}
}
