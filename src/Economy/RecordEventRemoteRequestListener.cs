using System.Collections.Generic;
using UnityEngine;

namespace Economy
{
	/// <summary>
	/// The component on the manager's GameObject that receives the server's answer to an event
	/// upload and hands it to the Listener set for that upload.
	/// </summary>
	public class RecordEventRemoteRequestListener : MonoBehaviour, RemoteRequestListener
	{
		private static string LOG_TAG = "RecordEventRemoteRequestListener";

		public RecordEventListener Listener { get; set; }

		public void OnSuccess(Dictionary<string, object> responseData)
		{
			if (Listener != null) {
				Listener.OnSuccess();
			}
		}

		public void OnError(int errorCode, string errorMessage, Dictionary<string, object> responseData)
		{
			EconomyLog.w(LOG_TAG, "Failed to record events: " + errorCode + " - " + errorMessage);
			if (Listener != null) {
				Listener.OnError();
			}
		}
	}
}
