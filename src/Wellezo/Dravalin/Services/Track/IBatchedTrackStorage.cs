/*
 * Stores track calls and groups them into batches; EndBatch takes the id that BeginBatch returned.
 */
using System;

namespace Wellezo.Dravalin.Services.Track {

    public interface IBatchedTrackStorage {

        event EventHandler<TrackCallEventArgs> OnTrackCallsLoaded;

        void Init();

        void Store(ITrackCall trackCall);

        int BeginBatch();

        void EndBatch(int batchId);
    }
}
