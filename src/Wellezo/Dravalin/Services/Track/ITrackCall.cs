/*
 * One tracked call, exposing its type string and its data serialized to a string.
 */
using System;

namespace Wellezo.Dravalin.Services.Track {

    public interface ITrackCall {

        string TrackType { get; }

        String SerializeData();
    }
}
