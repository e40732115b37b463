/*
 * Adds to ITrackService four events, for before sending, dropped calls, after sending and loaded
 * calls, and a SendImmediately method for sending the batch.
 */
using System;

namespace Wellezo.Dravalin.Services.Track {

    public interface IBatchedTrackService : ITrackService {

        event EventHandler<CancelableTrackBatchEventArgs> OnBeforeSend;

        event EventHandler<TrackCallDroppedEventArgs> OnCallDropped;

        event EventHandler<TrackBatchEventArgs> OnAfterSent;

        event EventHandler<TrackCallEventArgs> OnTrackCallLoaded;

        void SendImmediately();
    }
}
