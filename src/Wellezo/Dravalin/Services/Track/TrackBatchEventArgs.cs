using System.Collections.Generic;

namespace Wellezo.Dravalin.Services.Track
{
    /// <summary>
    /// The calls of one batch that was sent, and the queue it came from.
    /// </summary>
    public class TrackBatchEventArgs : System.EventArgs
    {
        public TrackBatchEventArgs(IEnumerable<ITrackCall> trackCalls, bool isHighPriority)
        {
            TrackCalls = trackCalls;
            IsHighPriority = isHighPriority;
        }

        public IEnumerable<ITrackCall> TrackCalls { get; private set; }

        public bool IsHighPriority { get; private set; }
    }
}
