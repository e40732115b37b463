// Stand-in for the attribution SDK's AdjustEvent class (that SDK is not available here); no member of it is used.
namespace com.adjust.sdk
{
	public class AdjustEvent
	{
	}
}
