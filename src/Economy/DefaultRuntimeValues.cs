namespace Economy
{
    /// <summary>
    /// Interval values are in milliseconds, built as seconds times 1000. For example, 6 * 60 * 60 *
    /// 1000L gives 21600000 ms, which is 6 hours. The L suffix makes the multiplication run in
    /// long. The fields are mutable statics, so code that reads them at runtime sees any
    /// reassignment. The batch sizes cap how many items go into one request. EVENT_MAX_BATCH_SIZE
    /// is the cap that SendEventQueue uses below.
    /// </summary>
    public static class DefaultRuntimeValues
    {
        //<summary>
        //Constant to send accumulated performance events periodically
        //</summary>
        public static long PERIODIC_EVENT_SENDER_INTERVAL = 60 * 1000L; // 1 minutes

        //<summary>
        //Constant to send accumulated counter events periodically
        //</summary>
        public static long PERIODIC_COUNTER_SENDER_INTERVAL = 3 * 60 * 1000L; // 3 minutes

        //<summary>
        //Constant to sync player data periodically
        //</summary>
        public static long PERIODIC_PLAYER_SYNC_INTERVAL = 30 * 60 * 1000L; // 30 minutes

        //<summary>
        //Constant to sync local and server data periodically
        //</summary>
        public static long PERIODIC_FULL_SYNC_INTERVAL = 6 * 60 * 60 * 1000L; // 6 hours

        //<summary>
        //Constant to save transactions periodically
        //</summary>
        public static long PERIODIC_TRANSACTION_SAVE_INTERVAL = 30 * 1000L; // 30 seconds

        //<summary>
        //Constant to send transactions once every X minutes
        //</summary>
        public static long PERIODIC_TRANSACTION_SENDER_INTERVAL = 60 * 1000L; // 1 minute

        /*
         * Max transactions in one request/batch
         */
        public static int TRANSACTION_MAX_BATCH_SIZE = 20;

        /*
         * Max tracking events in one request/batch
         */
        public static int TRACK_MAX_BATCH_SIZE = 3;

        //<summary>
        //Constant to send local tracking queue once every period
        //Currently set to 5 seconds.
        //</summary>
        public static long TRACK_SENDER_INTERVAL = 5 * 1000L;

        /*
         * Send transaction once there are X transaction in queue
         */
        public static int TRANSACTION_QUEUE_SEND_TRIGGER = 5;

        /*
         * Max events to be sent at a time
         */
        public static int EVENT_MAX_BATCH_SIZE = 20;
    }
}
