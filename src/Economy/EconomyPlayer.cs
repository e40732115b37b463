/*
 * Holds login identity for one player in two groups. The primary group holds the network Snid,
 * zid, snuid, player id and token. The second group holds the other network's Snid, zid, player id
 * and token. Two tracking ids and two checkpoint counters sit alongside them. SetPlayerIdentity
 * and SetOtherPlayerIdentity each fill one group in a single call. OnDestroy resets the primary,
 * tracking and checkpoint fields but leaves the second group as it was. GetLoginIdentification
 * picks the most specific non-empty identifier and falls back to "UNKNOWN".
 */
namespace Economy
{
	public class EconomyPlayer
	{
        // First snid
        private Snid snid;
        private string zid;
        private string snuid;
        private string playerId;

        // Client accumulated track
        private Snid trackSnid;
        private int trackClientId;

        private string token;

        // Second snid
        private Snid otherSnid;
        private string otherZid;
        private string otherPlayerId;
        private string otherToken;

        // Track Checkpoint
        private int lastSyncedCheckpoint;
        private int currentCheckpoint;

        public EconomyPlayer() 
        {
            // -1 means the checkpoint is not set, and IncrementCurrentCheckpoint leaves
            // currentCheckpoint alone until something sets it to 0 or more.
            lastSyncedCheckpoint = -1;
            currentCheckpoint = -1;
        }

        public Snid Snid { 
            get { return snid; }
            set { snid = value; }
        }

        public string Zid
        {
            get { return zid; }
            set { zid = value; }
        }

        public string Snuid
        {
            get { return snuid; }
            set { snuid = value; }
        }

        public string PlayerId
        {
            get { return playerId; }
            set { playerId = value; }
        }

        public Snid TrackSnid
        {
            get { return trackSnid; }
            set { trackSnid = value; }
        }

        public int TrackClientId
        {
            get { return trackClientId; }
            set { trackClientId = value; }
        }

        public string Token
        {
            get { return token; }
            set { token = value; }
        }

        public Snid OtherSnid
        {
            get { return otherSnid; }
            set { otherSnid = value; }
        }

        public string OtherZid
        {
            get { return otherZid; }
            set { otherZid = value; }
        }

        public string OtherPlayerId
        {
            get { return otherPlayerId; }
            set { otherPlayerId = value; }
        }

        public string OtherToken
        {
            get { return otherToken; }
            set { otherToken = value; }
        }

        public int LastSyncedCheckpoint
        {
            get { return lastSyncedCheckpoint; }
            set { lastSyncedCheckpoint = value; }
        }

        public int CurrentCheckpoint
        {
            get { return currentCheckpoint; }
            set { currentCheckpoint = value; }
        }

        public void SetPlayerIdentity(Snid snid, string snuid, string token, string zid, 
            string playerId, int lastSyncedCheckpoint) 
        {
            this.snid = snid;
            this.snuid =snuid;
            this.token= token;
            this.zid = zid;
            this.playerId = playerId;
            // currentCheckpoint is not touched here, so it keeps whatever value it had, -1 on a
            // fresh object.
            this.lastSyncedCheckpoint = lastSyncedCheckpoint;
        }

        public void SetOtherPlayerIdentity(Snid snid, string zid, string playerId, string token) 
        {
            this.otherSnid = snid;
            this.otherZid = zid;
            this.otherPlayerId = playerId;
            this.otherToken = token;
        }

        public void OnDestroy()
        {
            // This puts the fields back to their constructor state. otherSnid, otherZid,
            // otherPlayerId and otherToken are not cleared.
            snid = Economy.Snid.None; zid = null; snuid = null; playerId = null;
            trackSnid = Economy.Snid.None; trackClientId = 0; 
            token = null; lastSyncedCheckpoint = -1; currentCheckpoint = -1;
        }

        /// <summary>
        /// True for any network other than Facebook, Anonymous and WellezoLive, including None.
        /// </summary>
        public bool IsNonDapiUser() 
        { 
            return (!(snid == Economy.Snid.Facebook || snid == Economy.Snid.Anonymous || snid == Economy.Snid.WellezoLive)); 
        }

        public int IncrementCurrentCheckpoint()
        {
            // Examples: -1 stays -1 and -1 is returned; 0 becomes 1; 5 becomes 6. The value
            // returned is the one after the increment.
            if (currentCheckpoint >= 0)
            {
                currentCheckpoint++;
            }
            return currentCheckpoint;
        }
        
        public string GetLoginIdentification()
        {
            string rslt = null;
            // Order of preference: a non-empty playerId, then snuid, then zid, else "UNKNOWN".
            // Example: playerId "" and snuid "123" give "SNID-" + snid's string form +
            // "-SNUID-123". A non-empty zid is ignored whenever snuid is non-empty.
            if (playerId != null && playerId.Length > 0) 
            { 
                rslt = playerId; 
            }
            else if (snuid != null && snuid.Length > 0)
            {
                rslt = "SNID-" + snid + "-SNUID-" + snuid;
            } 
            else if (zid != null && zid.Length > 0) 
            {
                rslt = "SNID-" + snid + "-ZID-" + zid;
            }
            else 
            {
                rslt = "UNKNOWN";
            }
            return rslt;
        }
    }
}
