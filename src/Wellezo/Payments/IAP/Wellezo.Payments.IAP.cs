/*
 * Holds the configuration and data types for an in-app purchase flow. InAppPurchaseSettings
 * carries title, store, logging and retry values, and builds a lowercase catalog URL from those
 * values and the static Device properties. PurchasableItem joins a catalog product's game-side
 * data with a store product's name and price. PurchaseRequest gives each purchase attempt a GUID
 * identity and a 15-minute timeout window. The EventArgs classes and the history types are plain
 * carriers for ready status, restore results, transactions and paged history queries.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Wellezo.Payments.IAP.Impl;
using Dictionary = System.Collections.Generic.Dictionary<string, object>;

namespace Wellezo.Payments.IAP
{
    /// <summary>
    /// Public fields are the values Unity serializes and shows, while the internal fields keep
    /// fixed defaults that only this assembly can change.
    /// </summary>
    [Serializable]
    public class InAppPurchaseSettings : ISerializationCallbackReceiver
    {
        private const string CatalogUrlFormat =
            "https://assets.catalog-host.example/{0}/catalog/{1}/{2}-{3}.json";

        public string ClientSharedKey;
        public string CallbackGameObjectName;
        public string GameCode;
        public string GameVersion;
        public string GooglePublicKey;
        public string DeveloperNamespace;
        public string WellezoAppId;
        public string Country;
        public string Region;
        public bool IsPlayTest;
        public bool LogBatchMode;

        /// <summary>
        /// ContentEnvironment is only used to choose the catalog path segment in CatalogUrl,
        /// separate from Environment.
        /// </summary>
        public Environment ContentEnvironment = Environment.Production;
        public Environment Environment = Environment.Production;
        public string Locale = "en_US";
        public string Currency = "USD";
        /// <summary>
        /// Together with LogFlushTimer, this defaults to batches of 5 entries or a 15-second timer
        /// when LogBatchMode is on.
        /// </summary>
        public int LogBatchSize = 5;
        public TimeSpan LogFlushTimer = TimeSpan.FromSeconds(15);

        internal int CatalogTimeout = 30;
        internal string ApiVersion = "3.0.0";
        internal int TransactionRetryInitialDelay = 60;
        internal int TransactionRetryInterval = 60;
        internal int TransactionMaxRetries = 100;

        /// <summary>
        /// The value is rebuilt on each read, so changes to GameCode, ContentEnvironment or the
        /// Device values take effect on the next access.
        /// </summary>
        internal string CatalogUrl
        {
            get
            {
                // The platform segment joins the OS and the store name with a hyphen, as in
                // "<os>-<store>".
                string platform = Device.Os + "-" + Device.StoreName;
                string url = string.Format(CatalogUrlFormat, ContentEnvironment, GameCode, platform,
                                           Device.FormFactor);
                // The whole URL is lowercased after formatting, so enum names such as Production
                // appear as "production" and mixed-case game codes or device values are folded
                // too.
                url = url.ToLower();
                return url;
            }
        }

        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
        }
    }


    /// <summary>
    /// The constructor is private, so instances come only from CreateSuccess or CreateFailure.
    /// </summary>
    public class OnReadyEventArgs : EventArgs
    {
        private OnReadyEventArgs() { }

        public InAppPurchaseStatus Status { get; private set; }
        public string ErrorMessage { get; private set; }
        public string RecoverMessage { get; private set; }

        public static OnReadyEventArgs CreateSuccess()
        {
            // A success result leaves ErrorMessage and RecoverMessage null.
            return new OnReadyEventArgs() {Status = InAppPurchaseStatus.Success};
        }

        public static OnReadyEventArgs CreateFailure(InAppPurchaseStatus status, string errorMessage = null,
                                                     string recoverMessage = null)
        {
            return new OnReadyEventArgs()
            {
                Status = status,
                ErrorMessage = errorMessage,
                RecoverMessage = recoverMessage
            };
        }
    }

    public class PurchasableItem
    {
        /// <summary>
        /// Catalog fields come from cp and display and price fields from sp, so both must describe
        /// the same product. Tags, Metadata and Adjustments reference the same collection objects
        /// as cp rather than copies.
        /// </summary>
        public PurchasableItem (CatalogProduct cp, StoreProduct sp)
        {
            Id = cp.Id;
            GameSkuId = cp.GameSkuId;
            Category = cp.Category;
            Priority = cp.Priority;
            Tags = cp.Tags;
            Metadata = cp.Metadata;
            Adjustments = cp.Adjustments;

            Name = sp.Name;
            Description = sp.Description;
            DisplayPrice = sp.DisplayPrice;
            PriceAmount = sp.PriceAmount;
            Currency = sp.Currency;
            ProductId = sp.ProductId;
        }

        public string Id {get; private set;}
        public int GameSkuId {get; private set;}
        public string Name {get; private set;}
        public string Description {get; private set;}
        public string DisplayPrice {get; private set;}
        public decimal PriceAmount {get; private set;}
        public string Currency {get; private set;}
        public string ProductId {get; private set;}
        public string Category {get; private set;}
        public int Priority {get; private set;}
        public System.Collections.Generic.List<string> Tags {get; private set;}
        public System.Collections.Generic.Dictionary<string,object> Metadata {get; private set;}
        public System.Collections.Generic.Dictionary<string, long> Adjustments {get; private set;}
    }

    /// <summary>
    /// Object to hold request information. Cannot be instantiated using
    /// constructor. Event handler receivers may use the values as needed.
    /// </summary>
    public class PurchaseRequest : IEquatable<PurchaseRequest>
    {
        /// <summary>
        /// HasTimeout compares against this value in minutes.
        /// </summary>
        private const int Timeout = 15; //minutes

        internal PurchaseRequest()
        {
        }

        /// <summary>
        /// Unique request ID.
        /// </summary>
        public string RequestId { get; internal set; }

        /// <summary>
        /// Object containing purchase information resolved from in-game
        /// sku identifier.
        /// </summary>
        public PurchasableItem PurchasableItem { get; internal set; }

        /// <summary>
        /// Additional metadata supplied by the title.
        /// </summary>
        public Dictionary Metadata { get; internal set; }

        /// <summary>
        /// Start time of this request. Useful for detecting purchase timeout.
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Generates a request object.
        /// </summary>
        /// <param name="purchasableItem">Purchasable item to be purchased</param>
        /// <returns>Request data for a purchase</returns>
        public static PurchaseRequest CreateRequest(PurchasableItem purchasableItem)
        {
            // An empty dictionary is supplied so that Metadata is never null when this overload is
            // used.
            return CreateRequest(purchasableItem, new Dictionary());
        }

        /// <summary>
        /// Generates a request object.
        /// </summary>
        /// <param name="purchasableItem">Purchasable item to be purchased</param>
        /// <param name="metadata">Additional metadata supplied by the title</param>
        /// <returns>Request data for a purchase</returns>
        public static PurchaseRequest CreateRequest(PurchasableItem purchasableItem, Dictionary metadata)
        {
            // Each call gets a fresh GUID, so two requests for the same item are never equal,
            // because equality depends only on RequestId.
            var guid = Guid.NewGuid();
            return new PurchaseRequest()
            {
                RequestId = guid.ToString(),
                PurchasableItem = purchasableItem,
                Metadata = metadata,
                StartTime = DateTime.Now
            };
        }

        /// <summary>
        /// Returns true only when strictly more than 15 minutes have passed. For example, a request
        /// started at 10:00 is still valid at 10:15:00 and times out at 10:15:01.
        /// </summary>
        public bool HasTimeout()
        {
            var now = DateTime.Now;
            return now.Subtract(StartTime).TotalMinutes > Timeout;
        }


        /// <summary>
        /// Objects that are not PurchaseRequest instances, and null, compare unequal. Everything
        /// else is passed to the typed Equals.
        /// </summary>
        public override bool Equals(System.Object obj)
        {
            PurchaseRequest request = obj as PurchaseRequest;
            if(request == null)
            {
                return false;
            }
            return Equals(request);
        }

        /// <summary>
        /// The hash is taken from RequestId alone, which keeps it consistent with Equals when
        /// requests are used as dictionary or set keys.
        /// </summary>
        public override int GetHashCode()
        {
            return RequestId.GetHashCode();
        }

        public bool Equals(PurchaseRequest other)
        {
            if(other == null)
            {
                return false;
            }

            // Only the request IDs are compared. The item, metadata and start time do not affect
            // equality.
            return RequestId.Equals(other.RequestId);
        }
    }

    public class PurchaseRestoredEventArgs : EventArgs
    {
        /// <summary>
        /// Restored records the outcome that the restore call reported.
        /// </summary>
        public PurchaseRestoredEventArgs(bool restored)
        {
            this.Restored = restored;
        }

        public bool Restored { get; private set; }
    }

    public class TransactionEventArgs : EventArgs
    {
        public TransactionEventArgs(Transaction transaction)
        {
            this.Transaction = transaction;
        }

        public Transaction Transaction { get; private set; }
    }

    public class TransactionHistory
    {
        public TransactionHistory()
        {
        }

        /// <summary>
        /// Setters are internal, so callers outside the assembly can only read these history
        /// fields.
        /// </summary>
        public string TransactionId { get; internal set; }
        public string ProductId { get; internal set; }
        public string os { get; internal set; }
        public DateTime TransactionDate { get; internal set; }
    }
}

public class TransactionHistoryRequest
{
    /// <summary>
    /// The defaults request the first page with 100 entries per page, and both values stay publicly
    /// settable.
    /// </summary>
    public TransactionHistoryRequest()
    {
        Page = 1;
        PerPage = 100;
    }
    public int Page {get; set;}
    public int PerPage{get; set;}
}
