/*
 * Sends tracking events saved in local storage to a remote service in batches. SendEventQueue
 * reads up to EVENT_MAX_BATCH_SIZE (20) stored events, turns them to JSON and hands them to the
 * service with a listener component on the economy game object. The nested listener then removes
 * that batch from local storage once the request ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Economy {
    public class EconomyEventManager {
        public EconomyEventManager() { }

        /// <summary>
        /// Created when the class loads, so GetInstance normally returns this object without
        /// building one.
        /// </summary>
        private static volatile EconomyEventManager instance = new EconomyEventManager();

        public static EconomyEventManager GetInstance() {
            if (instance == null) {
                instance = new EconomyEventManager();
            }

            return instance;
        }

        private object eventSendingLock = new object();
        
        public void AddEventToQueue(TrackingEvent current) {
            current.AddEventToQueue();
        }

        public void SendEventQueue() {
            //a sender interval of zero disables sending events
            if(EconomyConfiguration.GetInstance().GameConfig.EventSerderInterval() == 0) {
                return;
            }
            
            // Reading a batch and sending its request happen one caller at a time; deleting the
            // batch happens later in the listener callback, outside this lock.
            lock(eventSendingLock) {
                List<TrackingEvent> eventBatch = LocalStorageFactory.GetInstance()
                        .GetEventsByNumber(DefaultRuntimeValues.EVENT_MAX_BATCH_SIZE);

                // An empty queue returns before any listener is fetched or request made.
                if(eventBatch.Count == 0) {
                    return;
                }

                RecordEventRemoteRequestListener listener = GetRecordEventGenericRequestListener();

                // The component is reused across calls, so each send replaces the batch it will
                // delete.
                listener.Listener = new PurchaseRecordEventListener(eventBatch);
                
                RemoteServiceFactory.GetInstance().RecordEvents(Parser.EventsToJson(eventBatch), listener);                
            }
        }
        
        internal RecordEventRemoteRequestListener GetRecordEventGenericRequestListener() {
            GameObject gameObject = EconomyManager.GetInstance().GetGameObject();
            RecordEventRemoteRequestListener listener = gameObject.GetComponent<RecordEventRemoteRequestListener>();
            // Unity's object truth test is false when the component is missing, so at most one
            // listener is added per game object.
            if(!listener) {
                listener = gameObject.AddComponent<RecordEventRemoteRequestListener>();
            }
            return listener;
        }
        
        private class PurchaseRecordEventListener : RecordEventListener {
            private List<TrackingEvent> events;

            public PurchaseRecordEventListener(List<TrackingEvent> events) {
                this.events = events;
            }

            public List<TrackingEvent> Events { get { return events; } }

            public void OnSuccess() {
                LocalStorageFactory.GetInstance().DeleteEventsFromQueue(events);
            }
            
            /// <summary>
            /// Failed batches are deleted too, so they are never resent.
            /// </summary>
            public void OnError() {
                LocalStorageFactory.GetInstance().DeleteEventsFromQueue(events);
            }
        }
    }
}
