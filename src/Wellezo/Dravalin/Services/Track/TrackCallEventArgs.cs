namespace Wellezo.Dravalin.Services.Track
{
    /// <summary>
    /// Carries one track call, such as a call loaded back from storage.
    /// </summary>
    public class TrackCallEventArgs : System.EventArgs
    {
        public TrackCallEventArgs(ITrackCall trackCall)
        {
            TrackCall = trackCall;
        }

        public ITrackCall TrackCall { get; private set; }
    }
}
