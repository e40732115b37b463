using System.Collections.Generic;
using Wellezo.Core.Tasks;

namespace Wellezo.Dravalin.Services.Track
{
    /// <summary>
    /// The jobs of a batch about to be sent. A handler cancels a call by setting its job's IsCanceled, with an
    /// optional CancelReason that OnCallDropped reports as the custom cause.
    /// </summary>
    public class CancelableTrackBatchEventArgs : System.EventArgs
    {
        public CancelableTrackBatchEventArgs(IList<BatchJob<ITrackCall>> jobs, bool isHighPriority)
        {
            Jobs = jobs;
            IsHighPriority = isHighPriority;
        }

        public IList<BatchJob<ITrackCall>> Jobs { get; private set; }

        public bool IsHighPriority { get; private set; }
    }
}
