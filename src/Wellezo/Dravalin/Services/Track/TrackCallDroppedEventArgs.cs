namespace Wellezo.Dravalin.Services.Track
{
    /// <summary>
    /// A call that will not be sent, the queue it was in and why. CustomCause holds the cancel reason a handler
    /// gave, or "unknown".
    /// </summary>
    public class TrackCallDroppedEventArgs : System.EventArgs
    {
        public TrackCallDroppedEventArgs(ITrackCall call, bool isHighPriority, TrackCallDroppedCause cause, string customCause = null)
        {
            TrackCall = call;
            IsHighPriority = isHighPriority;
            Cause = cause;
            CustomCause = customCause;
        }

        public ITrackCall TrackCall { get; private set; }

        public bool IsHighPriority { get; private set; }

        public TrackCallDroppedCause Cause { get; private set; }

        public string CustomCause { get; private set; }
    }
}
