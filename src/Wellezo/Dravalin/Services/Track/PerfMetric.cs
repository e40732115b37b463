/*
 * Metric kind for LogPerf and CreatePerfTrack performance tracking calls.
 */
namespace Wellezo.Dravalin.Services.Track {
    public enum PerfMetric {
        Api,
        Fps,
        Bandwidth,
        MemUsage,
        Transition,
        Request,
        Load,
        Error,
        Timing
}
}
