/*
 * Reasons a track call is dropped: queue size, retries, cancellation and flood-control limits.
 */
namespace Wellezo.Dravalin.Services.Track {
    public enum TrackCallDroppedCause {
        QueueSizeExceeded,
        MaxRetriesReached,
        Canceled,
        CallsSentMaxFloodControl,
        CallsQueuedMaxFloodControl,
        BatchesSentMaxFloodControl
    }
}
