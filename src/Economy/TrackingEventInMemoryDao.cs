using System;
using System.Collections.Generic;
using System.Linq;

namespace Economy {
    /// <summary>
    /// Keyed by EventIdentifier, so adding an event with an existing identifier replaces it rather
    /// than queuing it twice.
    /// </summary>
    public class TrackingEventInMemoryDao : TrackingEventDataAccessObject {
        // Object lock
        private readonly object eventQueueLock = new Object();

        // Constants
        private const string LOG_TAG = "TRACKING_EVENT_IN_MEMORY_DAO";

        // Member variables
        private Dictionary<string, TrackingEvent> eventQueue;

        public TrackingEventInMemoryDao() {
            this.eventQueue = new Dictionary<string, TrackingEvent>();
        }

        // Get all events in memory
        public List<TrackingEvent> allEvents() {
            lock (eventQueueLock) {
                return eventQueue.Values.ToList<TrackingEvent>();
            }
        }

        // Wipe all events in memory
        public void wipeAll() {
            lock (eventQueueLock) {
                eventQueue.Clear();
            }
        }

        /**
         * Adds events to the in-memory queue.
         */
        public void AddEventsToQueue(List<TrackingEvent> events) {
            // Each event takes the lock on its own, so readers can see part of a batch.
            foreach (TrackingEvent evt in events) {
                AddEventToQueue(evt);
            }
        }

        public void AddEventToQueue(TrackingEvent currentEvent) {
            lock (eventQueueLock) {
                eventQueue[currentEvent.EventIdentifier] = currentEvent;
            }
        }

        public void UpdateEventInQueue(TrackingEvent currentEvent) {
            lock (eventQueueLock) {
                eventQueue[currentEvent.EventIdentifier] = currentEvent;
            }
        }

        private void DeleteEventFromQueue(string eventIdentifier) {
            lock (eventQueueLock) {
                eventQueue.Remove(eventIdentifier);
            }
        }

        private void DeleteEventFromQueue(TrackingEvent currentEvent) {
            DeleteEventFromQueue(currentEvent.EventIdentifier);
        }

        /**
         * Deletes events from the queue.
         * When the response is back from server.
         * Event sending processor handles the response logic, to delete
         * bad data and valid data.
         */
        public void DeleteEventsFromQueue(List<TrackingEvent> events) {
            // Identifiers that are not queued are skipped without error.
            foreach (TrackingEvent evt in events) {
                DeleteEventFromQueue(evt);
            }
        }

        /**
         * Retrieves a specific amount of events by FIFO
         */
        public List<TrackingEvent> GetEventsByNumber(int max) {
            // Works on a snapshot; events added after this call are not included.
            List<TrackingEvent> eventsList = allEvents();

            // Capped at the queue size. A max of zero or an empty queue returns no events; a
            // negative max makes GetRange throw.
            max = max > eventsList.Count ? eventsList.Count : max;
            if (max == 0) {
                EconomyLog.i(LOG_TAG, "TRACKING_EVENTS: No events in memory; Skipping");
                return new List<TrackingEvent>(0);
            }

            // Sorting logic is handled at this step, because in the TrackingEventSqliteDao, events will automatically sort
            eventsList = eventsList.OrderBy(e => e.CreationTime).ToList<TrackingEvent>();

            // Oldest first by CreationTime. Example: 5 queued events and max 3 give the 3
            // earliest.
            eventsList = eventsList.GetRange(0, max);
            return eventsList;
        }
    }
}
