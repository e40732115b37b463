// Stand-in for the maker's core heartbeat (IHeartBeat and a plain implementation): a System.Threading.Timer that
// beats at a fixed period until disposed.
using System;
using System.Threading;

namespace Wellezo.Core.Tasks
{
	public interface IHeartBeat
	{
		event EventHandler OnBeat;
	}

	public class HeartBeat : IHeartBeat, IDisposable
	{
		public event EventHandler OnBeat;

		private readonly Timer timer;

		public HeartBeat(int periodMilliseconds)
		{
			timer = new Timer(state =>
			{
				if (OnBeat != null)
				{
					OnBeat(this, EventArgs.Empty);
				}
			}, null, periodMilliseconds, periodMilliseconds);
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
