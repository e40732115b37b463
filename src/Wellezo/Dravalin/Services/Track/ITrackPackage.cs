/*
 * Groups a plain ITrackService and an IBatchedTrackService in one package.
 */
namespace Wellezo.Dravalin.Services.Track {
    public interface ITrackPackage {
        ITrackService Service { get; }
        IBatchedTrackService BatchedService { get; }    
    }
}
