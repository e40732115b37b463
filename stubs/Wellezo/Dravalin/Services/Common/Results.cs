// Stand-in for the maker's common service results (Result and the track results): not served anywhere, so these
// are working replacements with the members the track code and the analytics-server stand-in use.
using System.Collections.Generic;

namespace Wellezo.Dravalin.Services.Common
{
	/// <summary>
	/// A service answer. Errors stay listed until the caller confirms them with DiscardErrors.
	/// </summary>
	public class Result
	{
		private readonly List<string> errors = new List<string>();

		public static Result Success()
		{
			return new Result();
		}

		public IList<string> Errors
		{
			get { return errors; }
		}

		public void DiscardErrors()
		{
			errors.Clear();
		}
	}

	/// <summary>
	/// One success flag per call of a multi call; it is successful when every call is.
	/// </summary>
	public class TrackMultiResult : Result
	{
		private readonly List<bool> results;

		public TrackMultiResult(List<bool> results, bool isRetryable = false)
		{
			this.results = results;
			IsRetryable = isRetryable;
			for (int i = 0; i < results.Count; i++)
			{
				if (!results[i])
				{
					Errors.Add("call " + i + " failed");
				}
			}
		}

		public bool IsSuccessful
		{
			get { return !results.Contains(false); }
		}

		public bool IsRetryable { get; private set; }
	}

	public class SendKeyResult : Result
	{
		public SendKeyResult(string sendKey)
		{
			SendKey = sendKey;
		}

		public string SendKey { get; private set; }
	}

	public class DeferredTrackResult : Result
	{
		public DeferredTrackResult(string batchKey)
		{
			BatchKey = batchKey;
		}

		public string BatchKey { get; private set; }
	}

	public class AnalyticsFlowResult : Result
	{
		public AnalyticsFlowResult(string appId, bool isSandbox)
		{
			AppId = appId;
			IsSandbox = isSandbox;
		}

		public string AppId { get; private set; }
		public bool IsSandbox { get; private set; }
	}
}
