using Wellezo.Core.Tasks;

namespace Wellezo.Dravalin.Services.Track
{
    /// <summary>
    /// Batching for each queue and the flood limits shared by both. Flood control is off until
    /// FloodTimeInMilliseconds is above 0; a Max of 0 or less leaves that window uncapped.
    /// </summary>
    public class BatchedTrackSettings
    {
        public BatchedTrackSettings()
        {
            NormalPrioritySettings = new BatcherSettings();
            HighPrioritySettings = new BatcherSettings();
        }

        public BatcherSettings NormalPrioritySettings { get; set; }

        public BatcherSettings HighPrioritySettings { get; set; }

        public int FloodTimeInMilliseconds { get; set; }

        public int MaxCallsQueuedBeforeFlood { get; set; }

        public int MaxBatchesSentBeforeFlood { get; set; }

        public int MaxCallsSentBeforeFlood { get; set; }
    }
}
