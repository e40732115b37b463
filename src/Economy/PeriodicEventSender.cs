/**
 * Periodic process to send events back to the server
 */
namespace Economy {
	internal sealed class PeriodicEventSender : PeriodicTask {       
        internal PeriodicEventSender() : base (DefaultRuntimeValues.PERIODIC_EVENT_SENDER_INTERVAL) {
        }

        internal override void ResetInterval(long interval)
        {
            if (!EconomyConfiguration.GetInstance().IsDeveloperMode)
            {
                // Outside developer mode every value under 60000 ms, negatives included, is raised
                // to 60000, so this call cannot switch the sender off; 30000 becomes 60 seconds.
                if (interval < 60000)
                {
                    EconomyLog.w(LOG_TAG, "Event Sender Interval can't be less than 1 minute. Adjusting to 1 minute.");
                    interval = 60000;
                }
            }
            base.ResetInterval(interval);
        }

        /// <summary>
        /// Each tick only hands off to the event manager's SendEventQueue.
        /// </summary>
        protected override void TaskToRun()
        {
            EconomyEventManager.GetInstance().SendEventQueue();
        }
    }
}
