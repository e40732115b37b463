namespace com.adjust.sdk
{
    /// <summary>
    /// Attribution SDK; start must come before trackEvent.
    /// </summary>
    public interface IAdjust
    {
        bool isEnabled();

        /// <summary>
        /// onPause and onResume are meant to follow the app's pause and resume.
        /// </summary>
        void onPause();

        void onResume();

        /// <summary>
        /// Turns the SDK on or off; isEnabled reports the current state.
        /// </summary>
        void setEnabled(bool enabled);

        /// <summary>
        /// Enable or disable offline mode.
        /// </summary>
        /// <param name="enabled"> Setting to true puts SDK in offline mode. Setting to false
        ///            makes run in online mode again. </param>
        void setOfflineMode(bool enabled);

        /// <summary>
        /// Call this method in order tu start adjust, this method will initialize everything
        /// </summary>
        /// <param name="adjustConfig"> the settings for the current ADN configuration </param>
        void start(AdjustConfig adjustConfig);

        /// <summary>
        /// Call this methodo if you want to track events in adjust.io, this method will not works if the start() method
        /// was not called
        /// </summary>
        /// <param name="adjustEvent"> this object contains the event information </param>
        void trackEvent(AdjustEvent adjustEvent);

        /// <summary>
        /// This method set the device token which will be used for push notifications
        /// </summary>
        /// <param name="deviceToken"> the device token</param>
		void setDeviceToken (string deviceToken);

		/// <summary>
		/// Sets the install referrer
		/// </summary>
		/// <param name="referrer"> the referrer information </param>
		void setReferrer (string referrer);
    }
}
