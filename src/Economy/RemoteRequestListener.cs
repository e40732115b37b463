using System.Collections.Generic;

namespace Economy
{
	/// <summary>
	/// The answer to one request to the economy server. errorCode is the server's status; 428 is a
	/// refusal, anything else a failure to retry. responseData is the answer's body, when it has one.
	/// </summary>
	public interface RemoteRequestListener
	{
		void OnSuccess(Dictionary<string, object> responseData);

		void OnError(int errorCode, string errorMessage, Dictionary<string, object> responseData);
	}
}
