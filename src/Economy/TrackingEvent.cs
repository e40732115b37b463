/*
 * Base for tracking events: a subclass supplies the serialized form and the queueing step. The
 * constructor normalizes the shared fields so each event gets an identifier, a declared type and
 * classification, an extra-data map and a creation time. The string forms of type and
 * classification come from the EventTypeMethods and EventClassificationMethods helpers.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Economy
{
	public abstract class TrackingEvent
	{
		private DateTime creationTime;
		
		private EventType eventType;
		
		private string eventIdentifier;
		
		private Dictionary<string, object> xData;
		
		private EventClassification classification;

		public abstract Dictionary<string, object> ToDictionary();
		
		public abstract void AddEventToQueue();
		
		/// <summary>
		/// A null or empty identifier is replaced by a new GUID, and enum values outside the
		/// declared members, such as a cast integer, fall back to Unknown. A null extra-data map
		/// becomes an empty one. A creation time equal to DateTime.MinValue, the default DateTime,
		/// is replaced by the local DateTime.Now.
		/// </summary>
		public TrackingEvent(EventType eventType, string eventIdentifier, Dictionary<string, object> xData, EventClassification eventClassification, DateTime creationTime)
		{
			EventIdentifier = eventIdentifier;
			if (eventIdentifier == null || string.IsNullOrEmpty(eventIdentifier))
			{
				EventIdentifier = GenerateUuid();
			}
			Classification = eventClassification;
			if (!Enum.IsDefined(typeof(EventClassification), classification))
			{
				classification = EventClassification.Unknown;
			}
			this.EventType = eventType;
			if (!Enum.IsDefined(typeof(EventType), this.eventType))
			{
				this.eventType = Economy.EventType.Unknown;
			}
			XData = xData;
			if (XData == null)
			{
				XData = new Dictionary<string, object>();
			}
			if (creationTime != DateTime.MinValue)
			{
				this.creationTime = creationTime;
			}
			else
			{
				this.creationTime = DateTime.Now;
			}
		}
		
		public DateTime CreationTime
		{
			get
			{
				return this.creationTime;
			}
		}
		
		public EventType EventType
		{
			get
			{
				return this.eventType;
			}
			set
			{
				this.eventType = value;
			}
		}
		
		public string EventIdentifier
		{
			get
			{
				return this.eventIdentifier;
			}
			set
			{
				this.eventIdentifier = value;
			}
		}
		
		public Dictionary<string, object> XData
		{
			get
			{
				return this.xData;
			}
			set
			{
				this.xData = value;
			}
		}
		
		public EventClassification Classification
		{
			get
			{
				return this.classification;
			}
			set
			{
				this.classification = value;
			}
		}

		public string ClassificationString()
		{
			return EventClassificationMethods.GetString(Classification);
		}
		
		public string EventTypeString()
		{
			return EventTypeMethods.GetString(this.EventType);
		}
		
		/// <summary>
		/// Returns a new GUID in its default hyphenated 8-4-4-4-12 form with the hex letters
		/// upper-cased.
		/// </summary>
		protected static string GenerateUuid()
		{
			return System.Guid.NewGuid().ToString().ToUpper();
		}
		
		/// <summary>
		/// Strips each run of characters outside ASCII letters and digits, so "ab-12 c" becomes
		/// "ab12c"; null stays null.
		/// </summary>
		private static string RemoveNonAlphaNumeric(string s)
		{
			if (s == null)
			{
				return null;
			}
			return Regex.Replace(s, "[^A-Za-z0-9]+", string.Empty);
		}
	}
}
