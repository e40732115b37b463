/*
 * Kinds of player message; None, the zero value, is the default.
 */
namespace Economy
{
	public enum PlayerMessageType
	{
		None = 0,
		GlobalGrant,
		ManualAdustment,
		PlayerGift,
		PlayerTransfer,
		SendMessage
	}
}
