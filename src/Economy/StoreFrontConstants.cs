namespace Economy
{
    /// <summary>
    /// Key and callback-name strings shared with the native store plugin and the remote service.
    /// The native side sends messages whose keys must match these values exactly, so renaming a
    /// value breaks parsing without any compile error. The fields are public static and not
    /// readonly or const, so any code can reassign them at runtime, and every reader then sees the
    /// new value. The ON_ names are used as method names for SendMessage calls from native code. A
    /// receiving MonoBehaviour must declare methods with exactly these names, case included,
    /// because Unity resolves them by string. The message keys are camelCase, while EVENT_TYPE,
    /// TRACKING_ID, STOREFRONT_ID and XDATA use snake_case. That split has to stay as it is to
    /// match the payloads they describe. ERROR is plural, "errors", because that is the key read
    /// from the server response. It is separate from ERROR_CODE and ERROR_MESSAGE, which come from
    /// the native callback.
    /// </summary>
    public static class StoreFrontConstants
    {
        //<summary>
        //Constant for the ProductId string in the native callback Message Object
        //</summary>		
        public static string ITEM_SKU = "itemSku";

        //<summary>
        //Constant for the RequestId string in the native callback Message Object
        //</summary>
        public static string REQUEST_ID = "requestId";

        //<summary>
        //Constant for the variant code in the native callback Message Object
        //</summary>
        public static string VARIANT_CODE = "variantCode";

        //<summary>
        //Constant for the AdditionalProperties string in the native callback Message Object
        //</summary>
        public static string ADDITIONAL_PROPERTIES = "additionalProperties";

        //<summary>
        //Constant for the StoreFrontType string in the native callback Message Object
        //</summary>
        public static string STORE_FRONT_TYPE = "storeFrontType";

        //<summary>
        //Constant for the StoreFrontLibVersion string in the native callback Message Object
        //</summary>
        public static string STORE_FRONT_LIB_VERSION = "storeFrontLibVersion";

        //<summary>
        //Constant for the PurchaseToken string in the native callback Message Object
        //</summary>
        public static string PURCHASE_TOKEN = "purchaseToken";

        //<summary>
        //Constant for the UserId string in the native callback Message Object
        //</summary>
        public static string USER_ID = "userId";
        
        //<summary>	
        //Constant for the Date string / key used in the Calls to SendMessage from native code
        //</summary>	
        public static string DATE = "date";

        //<summary>
        //Constant for the SignedData string / key used in the Calls to SendMessage from native code
        //</summary>
        public static string SIGNED_DATA = "signedData";

        //<summary>
        //Constant for the Signature string / key used in the Calls to SendMessage from native code
        //</summary>
        public static string SIGNATURE = "signature";
        
        //<summary>
        //Constant for the NotificationId string / key used in the Calls to SendMessage from native code
        //</summary>
        public static string NOTIFICATION_ID = "notificationId";
 
        //<summary>
        //Constant for the TransactionId string / key used in the Calls to SendMessage from native code
        //</summary>	
        public static string TRANSACTION_ID = "transactionId";

        //<summary>
        //Constant for the string used in the Calls to SendMessage from native code
        //</summary>
        public static string ITEM_SKUS = "itemSkus";

        //<summary>
        //	Constant for the LocalizedName string in the native callback Message Object
        //</summary>
        public static string ITEM_LOCALIZED_NAME = "localizedName";

        //<summary>
        //Constant for the LocalizedDescription string in the native callback Message Object
        //</summary>
        public static string ITEM_LOCALIZED_DESCRIPTION = "localizedDescription";

        //<summary>
        //Constant for the LocalizedPrice string in the native callback Message Object
        //</summary>
        public static string ITEM_LOCALIZED_PRICE = "localizedPrice";
        
        //<summary>
        //Constant for the LocalizedPrice in float representation  in the native callback Message Object
        //</summary>
        public static string ITEM_LOCALIZED_PRICE_AMOUNT = "localizedPriceAmount";

        //<summary>
        //Constant for the currency code name  in the native callback Message Object
        //</summary>
        public static string ITEM_LOCALIZED_PRICE_CURRENCY_CODE = "localizedPriceCurrencyCode";

        //<summary>
        //Constant for the ReceiptData string in the native callback Message Object
        //</summary>
        public static string RECEIPT_DATA = "receiptData";

        //<summary>
        //Constant for the basic error code in the native callback
        //</summary>
        public static string ERROR_CODE = "errorCode";

        //<summary>
        //Constant for the basic error message in the native callback
        //</summary>	
        public static string ERROR_MESSAGE = "errorMessage";
        
        //<summary>
        //Constant for the storefront Time Elapsed key used for metrics
        //</summary>
        public static string TIME_ELAPSED = "timeElapsed";
        
        //<summary>	
        //Constant for purchase phase value in storefront metric data
        //</summary>	
        public static string PURCHASE_PHASE = "purchasePhase";

        //<summary>	
        //Constant for player can make payment value in storefront metric data
        //</summary>	
        public static string PLAYER_CAN_MAKE_PAYMENTS = "playerCanMakePayments";

        //<summary>	
        //Constant for purchase pending approval value in storefront metric data
        //</summary>	
        public static string PURCHASE_PENDING_APPROVAL = "purchasePendingApproval";
        
        //<summary>
        //Constant for the gameObject/class callback method for OnPurchaseInitiated event
        //</summary>
        public static string ON_PURCHASE_INITIATED = "OnPurchaseInitiated";

        //<summary>
        //Constant for the gameObject/class callback method for OnPurchaseCancelled event
        //</summary>
        public static string ON_PURCHASE_CANCELLED = "OnPurchaseCancelled";

        //<summary>
        //Constant for the gameObject/class callback method for OnPurchaseError event
        //</summary>
        public static string ON_PURCHASE_ERROR = "OnPurchaseError";

        //<summary>
        //Constant for the gameObject/class callback method for OnPurchaseSuccess event
        //</summary>
        public static string ON_PURCHASE_SUCCESS = "OnPurchaseSuccess";

        //<summary>
        //Constant for the gameObject/class callback method for OnPurchaseRestoreInitiated event
        //</summary>
        public static string ON_PURCHASE_RESTORE_INITIATED = "OnPurchaseRestoreInitiated";

        //<summary>
        //Constant for the gameObject/class callback method for OnPurchaseRestoreCompleted event
        //</summary>
        public static string ON_PURCHASE_RESTORE_COMPLETED = "OnPurchaseRestoreCompleted";

        //<summary>
        //Constant for the gameObject/class callback method for OnPurchaseRestoreError event
        //</summary>
        public static string ON_PURCHASE_RESTORE_ERROR = "OnPurchaseRestoreError";

        //<summary>
        //Constant for the gameObject/class callback method for OnItemInfoFetchCompleted event
        //</summary>
        public static string ON_ITEM_INFO_FETCH_COMPLETED = "OnItemInfoFetchCompleted";

        //<summary>
        //Constant for error string in the server response
        //</summary>
        public static string ERROR = "errors";

        //<summary>
        //Constant for storefront event type
        //</summary>
        public static string EVENT_TYPE = "event_type";
        
        //<summary>
        //Constant for storefront tracking id
        //</summary>
        public static string TRACKING_ID = "tracking_id";
        
        //<summary>
        //Constant for storefront id
        //</summary>
        public static string STOREFRONT_ID = "storefront_id";
        
        //<summary>
        //Constant for storefront xdata
        //</summary>
        public static string XDATA = "xdata";
    }
}
