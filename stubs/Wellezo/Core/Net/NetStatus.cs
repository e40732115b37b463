// Stand-in for the maker's core network status (INetStatus and a plain settable implementation).
namespace Wellezo.Core.Net
{
	public interface INetStatus
	{
		bool IsOnline { get; }
	}

	public class NetStatus : INetStatus
	{
		public NetStatus()
		{
			IsOnline = true;
		}

		public bool IsOnline { get; set; }
	}
}
