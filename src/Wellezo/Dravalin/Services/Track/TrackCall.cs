namespace Wellezo.Dravalin.Services.Track
{
    /// <summary>
    /// A built track call: its type and the JSON object its TrackUtils writer produced.
    /// </summary>
    public class TrackCall : ITrackCall
    {
        private readonly string data;

        public TrackCall(string trackType, string data)
        {
            TrackType = trackType;
            this.data = data;
        }

        public string TrackType { get; private set; }

        public string SerializeData()
        {
            return data;
        }
    }
}
