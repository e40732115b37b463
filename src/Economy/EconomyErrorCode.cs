/*
 * Error codes passed to listener callbacks; None, zero, means no error.
 */
namespace Economy
{
	public enum EconomyErrorCode
	{
		None = 0,
		InsufficientCurrency,
		InsufficientGoods,
		ServerCommunicationError,
		ServerRejectedRequest
	}
}
