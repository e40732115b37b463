/*
 * Forwards Unity's pause callbacks to the economy manager: its background handler runs when the
 * app is paused, and its foreground handler runs when it resumes.
 */
using UnityEngine;

namespace Economy
{
	public class AppPauseListener : MonoBehaviour {

		private static string LOG_TAG = "AppPauseListener";

		public AppPauseListener() {
			EconomyLog.i (LOG_TAG, "starting app pause listener");
		}

		public void OnApplicationPause(bool paused) {
			if (paused) {
				// Application going to background
				EconomyLog.i (LOG_TAG, "On App Paused");
				EconomyManager.GetInstance ().OnAppBackground ();
			} else {
				EconomyLog.i (LOG_TAG, "On App Unpaused");
				EconomyManager.GetInstance ().OnAppForeground ();
			}
		}

	}
}
