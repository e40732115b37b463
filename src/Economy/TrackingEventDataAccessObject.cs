using System.Collections.Generic;

namespace Economy {
	/// <summary>
	/// Queue of tracking events waiting to be sent.
	/// </summary>
	public interface TrackingEventDataAccessObject {
		List<TrackingEvent> allEvents();
		void wipeAll();
		void AddEventsToQueue(List<TrackingEvent> events);
		void AddEventToQueue(TrackingEvent currentEvent);
		void UpdateEventInQueue(TrackingEvent currentEvent);
		void DeleteEventsFromQueue(List<TrackingEvent> events);
		List<TrackingEvent> GetEventsByNumber(int max);
	}
}
