using System.Collections.Generic;
using System.IO;

namespace Wellezo.Dravalin.Services.Track
{
    /// <summary>
    /// Keeps stored calls in a file, one "type TAB data" line each, so calls not yet sent survive a restart.
    /// A batch takes every call stored before it began: EndBatch forgets those, whatever the outcome, since
    /// the batcher keeps retried calls in memory. Calls that never reached a send, such as calls queued while
    /// offline, are handed back by the next Init and stay stored until a batch takes them.
    /// </summary>
    public class BatchedTrackFileStorage : IBatchedTrackStorage
    {
        public event System.EventHandler<TrackCallEventArgs> OnTrackCallsLoaded;

        private readonly string path;
        private readonly ITrackCallFactory trackCallFactory;
        private readonly object sync = new object();
        private readonly List<KeyValuePair<int, string>> storedCalls = new List<KeyValuePair<int, string>>();
        private int lastSequence;

        public BatchedTrackFileStorage(string path, ITrackCallFactory trackCallFactory)
        {
            this.path = path;
            this.trackCallFactory = trackCallFactory;
        }

        public void Init()
        {
            var loaded = new List<ITrackCall>();
            lock (sync)
            {
                storedCalls.Clear();
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        int tab = line.IndexOf('\t');
                        loaded.Add(trackCallFactory.FromString(line.Substring(tab + 1), line.Substring(0, tab)));
                        storedCalls.Add(new KeyValuePair<int, string>(++lastSequence, line));
                    }
                }
            }

            foreach (ITrackCall call in loaded)
            {
                if (OnTrackCallsLoaded != null)
                {
                    OnTrackCallsLoaded(this, new TrackCallEventArgs(call));
                }
            }
        }

        public void Store(ITrackCall trackCall)
        {
            lock (sync)
            {
                storedCalls.Add(new KeyValuePair<int, string>(++lastSequence, trackCall.TrackType + "\t" + trackCall.SerializeData()));
                Save();
            }
        }

        /// <summary>
        /// The id is the sequence number of the last call stored so far.
        /// </summary>
        public int BeginBatch()
        {
            lock (sync)
            {
                return lastSequence;
            }
        }

        public void EndBatch(int batchId)
        {
            lock (sync)
            {
                storedCalls.RemoveAll(call => call.Key <= batchId);
                Save();
            }
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (var call in storedCalls)
            {
                lines.Add(call.Value);
            }
            File.WriteAllLines(path, lines);
        }
    }
}
