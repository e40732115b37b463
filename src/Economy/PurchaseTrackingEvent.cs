/*
 * Records a purchase-related tracking event with item identifiers, error tallies, price and locale
 * strings, receipt data and account adjustments, and serializes it to a nested dictionary whose
 * purchase fields sit under the event's extra-data key. The main constructor fills defaults for a
 * missing purchase ID, timestamp and extra data and for a non-positive count, and the shorter
 * constructors chain into it. FromDictionary reverses ToDictionary. AddEventToQueue looks through
 * the locally stored events for one with the same classification, event type and purchase ID and,
 * if found, folds it into this event with mergeEvents and updates the stored copy; otherwise it
 * queues this event as new.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Economy;

namespace Economy
{
   public class PurchaseTrackingEvent : TrackingEvent
   {

		private string purchaseId;
	    private string itemCode;
		private string itemVariant;
	    private string itemSku;
	    private string timestamp;
		private string occurredFirst;
		private string occurredLast;
	    private Dictionary<string, int> errors;
	    private string storefrontId;
		private string locale;
		private int count;
		private int quantity;
		private string totalPriceAmount;
		private string localizedTotalPriceAmount;
		private string localizedUnitPriceCurrencyCode;
		private string receiptData;
		private string screenResponse;
		private List<AccountAdjustmentRecord> adjustments;
		/// <summary>
		/// Tag passed to EconomyLog for messages from this class.
		/// </summary>
		private string LOG_TAG = "PurchaseTrackingEvent";

		public PurchaseTrackingEvent(
       string purchaseId, EventType eventType, string eventIdentifier, Dictionary<string, object> xData,
			string itemCode, string itemVariant, string itemSku, string timestamp, Dictionary<string, int> errors,
		    string storefrontId, int count, int quantity, string occurredFirst = null, string occurredLast = null,
			string totalPriceAmount = null, string locale = null, string localizedTotalPriceAmount = null,
			string localizedUnitPriceCurrencyCode = null, string receiptData = null, List<AccountAdjustmentRecord> adjustments = null,
			DateTime? creationTime = null, string screenResponse = null)
           : base(eventType, eventIdentifier, xData, EventClassification.PurchaseTracking, creationTime.HasValue ? creationTime.Value : DateTime.Now)
        {
            this.itemCode = itemCode;
            this.itemVariant = itemVariant;
            this.itemSku = itemSku;
            this.timestamp = timestamp;
            // XData is set here as well as in the base call; when it is null the check further
            // down replaces it with an empty dictionary.
            this.XData = xData;
            this.errors = errors;
            this.storefrontId = storefrontId;
            this.count = count;
            this.quantity = quantity;
			this.purchaseId = purchaseId;
			this.occurredFirst = occurredFirst;
			this.occurredLast = occurredLast;
			this.totalPriceAmount = totalPriceAmount;
			this.locale = locale;
			this.localizedTotalPriceAmount = localizedTotalPriceAmount;
			this.localizedUnitPriceCurrencyCode = localizedUnitPriceCurrencyCode;
			this.receiptData = receiptData;
			this.adjustments = adjustments;
			this.screenResponse = screenResponse;

			// These defaults run after all fields are assigned and go through the properties, so
			// every constructed event has a purchase ID, a positive count, an ISO 8601 timestamp
			// and non-null extra data.
			if (this.PurchaseId == null) {
				this.PurchaseId = Guid.NewGuid().ToString();
			}
			// A count of zero or less becomes 1; the single-error constructors pass -1, so they
			// always end with a count of 1.
			if (this.Count <= 0) {
				this.Count = 1;
			}
			if (this.Timestamp == null) {
				this.Timestamp = DateUtils.CurrentTimestampInISO8601();
			}
			if (this.XData == null) {
				this.XData = new Dictionary<string, object> ();
			}
			EconomyLog.i (LOG_TAG, "New PurchaseTrackingEvent: " + this.PurchaseId);
		}

		/// <summary>
		/// Multi-error form with a count of 1 and no event identifier, timestamp, occurrence bounds
		/// or locale. Its parameters list itemSku before itemVariant, the reverse of the main
		/// constructor, and the chained call puts them back in the main constructor's order.
		/// </summary>
		public PurchaseTrackingEvent(string purchaseId, EventType eventType, Dictionary<string, object> xData,
		                             string itemCode, string itemSku, string itemVariant, int quantity,
		                             Dictionary<string, int> errors, string storefrontId = null, string totalPriceAmount = null, string localizedTotalPriceAmount = null,
		                             string localizedUnitPriceCurrencyCode = null, string receiptData = null, List<AccountAdjustmentRecord> adjustments = null)
			: this(purchaseId, eventType, null, xData, itemCode, itemVariant, itemSku, null, errors, storefrontId, 1, quantity, null, null, totalPriceAmount, null, localizedTotalPriceAmount, localizedUnitPriceCurrencyCode, receiptData, adjustments)
		{
		}

		/// <summary>
		/// Same as the previous constructor but takes one error string, turned into a one-entry
		/// tally by errorDictionary.
		/// </summary>
		public PurchaseTrackingEvent(string purchaseId, EventType eventType, Dictionary<string, object> xData,
		                             string itemCode, string itemSku, string itemVariant, int quantity,
		                             string error, string storefrontId = null, string totalPriceAmount = null, string localizedTotalPriceAmount = null,
		                             string localizedUnitPriceCurrencyCode = null, string receiptData = null, List<AccountAdjustmentRecord> adjustments = null)
			: this(purchaseId, eventType, null, xData, itemCode, itemVariant, itemSku, null, errorDictionary(error), storefrontId, -1, quantity, null, null, totalPriceAmount, null, localizedTotalPriceAmount, localizedUnitPriceCurrencyCode, receiptData, adjustments)
		{
		}

		/// <summary>
		/// Form without extra data, storefront or price fields that carries a locale and screen
		/// response instead.
		/// </summary>
		public PurchaseTrackingEvent(string purchaseId, EventType eventType,
		                             string itemCode, string itemSku, string itemVariant, int quantity,
		                             string error, string locale = null, string screenResponse = null)
			: this(purchaseId, eventType, null, null, itemCode, itemVariant, itemSku, null, errorDictionary(error), null, -1, quantity, null, null, null, locale, null, null, null, null, null, screenResponse)
		{
		}

		/// <summary>
		/// Private; within this class only ToDictionary reads it.
		/// </summary>
		private List<AccountAdjustmentRecord> Adjustments {
			get {
				return this.adjustments;
			}
			set {
				this.adjustments = value;
			}
		}

		public string Locale {
			get {
				return this.locale;
			}
			set {
				this.locale = value;
			}
		}

		public string TotalPriceAmount {
			get {
				return this.totalPriceAmount;
			}
			set {
				this.totalPriceAmount = value;
			}
		}

		public string LocalizedTotalPriceAmount {
			get {
				return this.localizedTotalPriceAmount;
			}
			set {
				this.localizedTotalPriceAmount = value;
			}
		}

		public string LocalizedUnitPriceCurrencyCode {
			get {
				return this.localizedUnitPriceCurrencyCode;
			}
			set {
				this.localizedUnitPriceCurrencyCode = value;
			}
		}

		public string ReceiptData {
			get {
				return this.receiptData;
			}
			set {
				this.receiptData = value;
			}
		}

		public string PurchaseId {
			get {
				return this.purchaseId;
			}
			set {
				this.purchaseId = value;
			}
		}

		public string ItemCode {
			get {
				return this.itemCode;
			}
			set {
				this.itemCode = value;
			}
		}

		public string ItemVariant {
			get {
				return this.itemVariant;
			}
			set {
				this.itemVariant = value;
			}
		}

		public string ItemSku {
			get {
				return this.itemSku;
			}
			set {
				this.itemSku = value;
			}
		}

		public string Timestamp {
			get {
				return this.timestamp;
			}
			set {
				this.timestamp = value;
			}
		}

		public string OccurredFirst {
			get {
				return this.occurredFirst;
			}
			set {
				this.occurredFirst = value;
			}
		}

		public string OccurredLast {
			get {
				return this.occurredLast;
			}
			set {
				this.occurredLast = value;
			}
		}

		public Dictionary<string, int> Errors {
			get {
				return this.errors;
			}
			set {
				this.errors = value;
			}
		}

		public string StorefrontId {
			get {
				return this.storefrontId;
			}
			set {
				this.storefrontId = value;
			}
		}

		public int Count {
			get {
				return this.count;
			}
			set {
				this.count = value;
			}
		}

		public int Quantity {
			get {
				return this.quantity;
			}
			set {
				this.quantity = value;
			}
		}

		public string ScreenResponse {
			get {
				return this.screenResponse;
			}
			set {
				this.screenResponse = value;
			}
		}

		/// <summary>
		/// Turns one error name into a tally of 1, e.g. "timeout" becomes {timeout: 1}; null or
		/// empty gives null, so the event carries no errors.
		/// </summary>
		private static Dictionary<string, int> errorDictionary(string error) {
			if (string.IsNullOrEmpty(error)) {
				return null;
			} else {
				return new Dictionary<string, int > { { error, 1 }};
			}
		}

        /// <summary>
        /// Builds the purchase fields into a separate extra-data dictionary, adding each optional
        /// field only when it is non-null, then wraps it with the event identifier, classification,
        /// type and creation time.
        /// </summary>
        public override Dictionary<string, object> ToDictionary()
	    {
		    Dictionary<string, object> eventXData = new Dictionary<string, object>();
		    if (this.PurchaseId != null) {
			    eventXData [JsonFields.PURCHASE_ID] = this.PurchaseId;
		    }
		    if (this.ItemCode != null) {
			    eventXData [JsonFields.ITEM_CODE] = this.ItemCode;
		    }
		    if (this.ItemVariant != null) {
			    eventXData [JsonFields.ITEM_VARIANT] = this.ItemVariant;
		    }
		    if (this.ItemSku != null) {
			    eventXData [JsonFields.ITEM_SKU] = this.ItemSku;
		    }
		    if (this.Timestamp != null) {
			    eventXData [JsonFields.OCCURRED_AT] = this.Timestamp;
		    }
		    if (this.OccurredFirst != null) {
			    eventXData [JsonFields.OCCURRED_FIRST] = this.OccurredFirst;
		    }
		    if (this.OccurredLast != null) {
			    eventXData [JsonFields.OCCURRED_LAST] = this.OccurredLast;
		    }
		    // An empty error tally is left out the same way as a null one.
		    if (this.Errors != null && this.Errors.Count > 0) {
			    eventXData [JsonFields.ERRORS] = this.Errors;
		    }
		    if (this.StorefrontId != null) {
			    eventXData [JsonFields.STOREFRONT_ID] = this.StorefrontId;
		    }
		    if (this.TotalPriceAmount != null) {
				eventXData [JsonFields.TOTAL_PRICE_AMOUNT] = this.TotalPriceAmount;
		    }
		    if (this.Locale != null) {
			    eventXData[JsonFields.LOCALE] = this.Locale;
		    }
		    if (this.LocalizedTotalPriceAmount != null) {
			    eventXData[JsonFields.TOTAL_LOCALIZED_PRICE_AMOUNT] = this.LocalizedTotalPriceAmount;
		    }
		    if (this.LocalizedUnitPriceCurrencyCode != null) {
			    eventXData[JsonFields.LOCALIZED_UNIT_PRICE_CURRENCY] = this.LocalizedUnitPriceCurrencyCode;
		    }
		    if (this.ReceiptData != null) {
			    eventXData[JsonFields.RECEIPT_DATA] = this.ReceiptData;
		    }
		    if (this.ScreenResponse != null) {
			    eventXData[JsonFields.SCREEN_RESPONSE] = this.ScreenResponse;
		    }
		    // Each adjustment record is serialized to its own dictionary so the list holds only
		    // plain dictionaries.
		    if (this.Adjustments != null) {
			    List<Dictionary<string, object>> adjustmentsList = new List<Dictionary<string, object>> ();
			    foreach (AccountAdjustmentRecord adjustment in this.Adjustments) {
				    adjustmentsList.Add (adjustment.ToDictionary ());
			    }
			    eventXData[JsonFields.ADJUSTMENTS] = adjustmentsList;
		    }

		    // Count and quantity are always written; FromDictionary falls back to 1 for either
		    // when absent.
		    eventXData[JsonFields.COUNT] = this.Count;
		    eventXData[JsonFields.QUANTITY] = this.Quantity;

		    Dictionary<string, object> dictionary = new Dictionary<string, object>();
		    dictionary[SerializingConstants.EVENT_IDENTIFIER] = this.EventIdentifier;
		    dictionary[SerializingConstants.EVENT_CLASSIFICATION] = EventClassificationMethods.GetString(this.Classification);
		    dictionary[SerializingConstants.EVENT_TYPE] = EventTypeMethods.GetString(this.EventType);
		    // Creation time is stored as an ISO 8601 string and parsed back with DateFromISO8601.
		    dictionary[SerializingConstants.EVENT_CREATION_TIME] = DateUtils.DateToISO8601(CreationTime);
		    dictionary[SerializingConstants.EVENT_XDATA] = eventXData;
		    return dictionary;
	    }

		/// <summary>
		/// Rebuilds an event from a ToDictionary-shaped dictionary, reading purchase fields from
		/// its extra-data entry with null or 1 as defaults.
		/// </summary>
		public static TrackingEvent FromDictionary(Dictionary<string, object> dictionary) {
			// This whole extra-data dictionary, purchase fields included, is also passed on as the
			// rebuilt event's XData.
			Dictionary<string, object> eventXData = (Dictionary<string, object>)DictionaryUtils.Get(dictionary, SerializingConstants.EVENT_XDATA, null);

			string purchaseId = DictionaryUtils.OptString (eventXData, JsonFields.PURCHASE_ID, null);
			string timestamp = DictionaryUtils.OptString (eventXData, JsonFields.OCCURRED_AT, null);
			string itemCode = DictionaryUtils.OptString (eventXData, JsonFields.ITEM_CODE, null);
			string itemVariant = DictionaryUtils.OptString(eventXData, JsonFields.ITEM_VARIANT, null);
			string itemSku = DictionaryUtils.OptString (eventXData, JsonFields.ITEM_SKU, null);
			string occurredFirst = DictionaryUtils.OptString (eventXData, JsonFields.OCCURRED_FIRST, null);
			string occurredLast = DictionaryUtils.OptString (eventXData, JsonFields.OCCURRED_LAST, null);
			string totalPriceAmount = DictionaryUtils.OptString (eventXData, JsonFields.TOTAL_PRICE_AMOUNT, null);
			string locale = DictionaryUtils.OptString (eventXData, JsonFields.LOCALE, null);
			string localizedTotalPriceAmount = DictionaryUtils.OptString (eventXData, JsonFields.TOTAL_LOCALIZED_PRICE_AMOUNT, null);
			string localizedUnitPriceCurrencyCode = DictionaryUtils.OptString (eventXData, JsonFields.LOCALIZED_UNIT_PRICE_CURRENCY, null);
			string receiptData = DictionaryUtils.OptString (eventXData, JsonFields.RECEIPT_DATA, null);
			DateTime creationTime = DateUtils.DateFromISO8601( DictionaryUtils.GetString(dictionary, SerializingConstants.EVENT_CREATION_TIME) );

			// Entries that are not dictionaries are skipped, so the rebuilt list can be shorter
			// than the stored one.
			List<object> adjustmentsObject = DictionaryUtils.GetList(eventXData, JsonFields.ADJUSTMENTS);
			List<AccountAdjustmentRecord> adjustments = null;
			if (adjustmentsObject != null) {
				adjustments = new List<AccountAdjustmentRecord> (adjustmentsObject.Count);
				foreach (object obj in adjustmentsObject) {
					if (obj is Dictionary<string, object>) {
						adjustments.Add (AccountAdjustmentRecord.FromDictionary (obj as Dictionary<string, object>));
					}
				}
			}

			Dictionary<string, object> errorsObject = DictionaryUtils.GetDictionary (eventXData, JsonFields.ERRORS);
			Dictionary<string, int> errors = new Dictionary<string, int> ();
			if (errorsObject != null) {
				foreach (KeyValuePair<string, object> kvp in errorsObject) {
					// Tallies are kept whether held as int or read back from JSON as long; a
					// tally stored as double is dropped.
					if (kvp.Value is int || kvp.Value is long) {
						errors [kvp.Key] = Convert.ToInt32(kvp.Value);
					}
				}
			}
			// An empty tally is turned into null so it is treated the same as no errors, both by
			// ToDictionary and by mergeEvents.
			if (errors.Count == 0) {
				errors = null;
			}

			string storefrontId = DictionaryUtils.OptString (eventXData, JsonFields.STOREFRONT_ID, null);
			int count = DictionaryUtils.OptInt (eventXData, JsonFields.COUNT, 1);
			int quantity = DictionaryUtils.OptInt (eventXData, JsonFields.QUANTITY, 1);
			// Every character outside A-Z, a-z and 0-9 is removed from the stored type string,
			// which is then matched to an EventType name ignoring case; for example "a_b" becomes
			// "ab". Enum.Parse throws if no name matches.
			EventType eventType = (EventType)Enum.Parse(typeof(EventType), PurchaseTrackingEvent.RemoveNonAlphaNumeric(DictionaryUtils.GetString(dictionary, SerializingConstants.EVENT_TYPE)), true);
			// Direct indexing, so a dictionary without an event identifier throws
			// KeyNotFoundException rather than giving null.
			string eventIdentifier = (string)dictionary[SerializingConstants.EVENT_IDENTIFIER];

			// Passing the rebuilt values through the main constructor reapplies its defaults, such
			// as a new purchase ID when none was stored. Screen response is passed as null.
			return new PurchaseTrackingEvent(purchaseId, eventType, eventIdentifier, eventXData, itemCode, itemVariant, itemSku, timestamp, errors,
				                         storefrontId, count, quantity, occurredFirst, occurredLast, totalPriceAmount, locale,
				localizedTotalPriceAmount, localizedUnitPriceCurrencyCode, receiptData, adjustments, creationTime, null);
		}

		private static string RemoveNonAlphaNumeric(string s) {
			if (s == null) {
				return null;
			} else {
				Regex rgx = new Regex("[^A-Za-z0-9]+");
				return rgx.Replace(s, "");
			}
		}

		/// <summary>
		/// Only one stored event is merged: the scan stops at the first with matching
		/// classification, event type and purchase ID, and the merged event is then written back
		/// with UpdateEventInQueue. Purchase IDs are compared as string values.
		/// </summary>
		public override void AddEventToQueue() {
			List<TrackingEvent> events = LocalStorageFactory.GetInstance().GetAllEvents();

			foreach (TrackingEvent evt in events) {
				if (evt.Classification == this.Classification && evt.EventType == this.EventType && evt is PurchaseTrackingEvent) {
					PurchaseTrackingEvent purchaseEvent = (PurchaseTrackingEvent)evt;
					if (purchaseEvent.PurchaseId == this.PurchaseId) {
						this.mergeEvents(purchaseEvent);
						LocalStorageFactory.GetInstance().UpdateEventInQueue(this);
						return;
					}
				}
			}
			LocalStorageFactory.GetInstance().AddEventToQueue(this);
		}

		/// <summary>
		/// Adds another event's error tallies and count into this one and adopts its event
		/// identifier, so after the merge this event carries the stored event's identity. For
		/// example, own errors {a:1} and other {a:2, b:1} give {a:3, b:1}, and counts 1 and 2 give
		/// 3. It always returns true.
		/// </summary>
		public bool mergeEvents(PurchaseTrackingEvent other)
		{
			Dictionary<string, int> ownErrors = this.Errors;
			Dictionary<string, int> otherErrors = other.Errors;
			// Null tallies are treated as empty so the loops below need no null checks.
			if (ownErrors == null) { ownErrors = new Dictionary<string, int>(); }
			if (otherErrors == null) { otherErrors = new Dictionary<string, int>(); }
			Dictionary<string, int> combinedErrors = new Dictionary<string, int>();


			foreach (KeyValuePair<string, int> pair in ownErrors) {
				int errorCount = ownErrors[pair.Key];
				if(otherErrors.ContainsKey(pair.Key)) {
					errorCount += otherErrors[pair.Key];
					// Keys already summed are removed from the other tally, which is other.Errors
					// itself when that is not null, so the second loop adds only keys this event
					// lacks.
					otherErrors.Remove(pair.Key);
				}
				combinedErrors[pair.Key] = errorCount;

			}
			foreach (KeyValuePair<string, int> pair in otherErrors) {
				combinedErrors[pair.Key] = pair.Value;	
			}

			this.Count += other.Count;
			this.Errors = combinedErrors;
			
			// we take the first/earlier occured_first, which is possibly the string in the other event
			this.OccurredFirst = other.OccurredFirst == null ? other.Timestamp : other.OccurredFirst;
			// we take last/later occurred_last
			this.OccurredLast = this.Timestamp;
			this.EventIdentifier = other.EventIdentifier;
			return true;
		}
    }
}
