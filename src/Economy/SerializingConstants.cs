/*
 * Holds the string keys under which economy objects, purchases, receipts, adjustments, catalog
 * data and events are written to and read from dictionaries. Code stores or looks up a value by
 * passing one of these names instead of repeating the text, so any change to a string changes the
 * key for every user of that constant. Data keyed with the old text would then not be found
 * through the constant. Each value differs from every other value in the class, so no two
 * constants share a key. Most values are camelCase, but several are snake_case, and each text must
 * stay exactly as it is.
 */
namespace Economy
{
	public static class SerializingConstants
	{
		/// <summary>
		/// These are public static fields, not const or readonly. A reassignment anywhere at run
		/// time changes the key seen by every later reader.
		/// </summary>
		public static string CLASS = "class";
        public static string PRICE = "price";
        public static string CAMPAIGN = "campaign";
        public static string CATEGORY = "category";
        public static string ITEM = "item";
        public static string EXPERIMENT = "experiment";
        public static string TRANSACTION_RECORD = "transactionRecord";
        public static string ACCOUNT_ADJUSTMENT_RECORD = "accountAdjustmentRecord";
        public static string PURCHASE = "purchase";
        public static string REAL_MONEY_PURCHASE = "realMoneyPurchase";
        public static string VIRTUAL_PURCHASE = "virtualPurchase";
        public static string COHORT = "cohort";
        /// <summary>
        /// The plural forms are separate keys from their singular ones just above, for example
        /// "campaigns" versus "campaign".
        /// </summary>
        public static string CAMPAIGNS = "campaigns";
        public static string CATEGORIES = "categories";
        public static string EXPERIMENTS = "experiments";
        public static string CODE = "code";
        public static string NAME = "name";
        /// <summary>
        /// These two are snake_case, unlike the camelCase keys around them.
        /// </summary>
        public static string SINGULAR_NAME = "singular_name";
        public static string PLURAL_NAME = "plural_name";
        /// <summary>
        /// Three different extra-data keys exist: XDATA "xData", ITEM_XDATA "itemXData" and
        /// EVENT_XDATA "x_data". Writer and reader must use the same one.
        /// </summary>
        public static string XDATA = "xData";
        public static string DESCRIPTION = "description";
        public static string EXPIRES_AT = "expiresAt";
        public static string RELEASES_AT = "releasesAt";
        public static string ORIGINAL_ITEMS = "originalItems";
        public static string OVERRIDE_ITEMS = "overrideItems";
        public static string STEREOTYPE = "stereotype";
        public static string SKU = "sku";
        public static string ORIGINAL_SKU = "originalSku";
        public static string LOCALIZED_PRICE = "localizedPrice";
        public static string ORIGINAL_PRICE = "originalPrice";
        public static string ORIGINAL_LOCALIZED_PRICE = "originalLocalizedPrice";
        /// <summary>
        /// ORIGINAL is the bare key "original". The ORIGINAL_* constants nearby are separate
        /// compound keys.
        /// </summary>
        public static string ORIGINAL = "original";
        public static string REAL_PURCHASE_REQUIRED = "realPurchaseRequired";
        public static string VIRTUAL_PURCHASE_REQUIRED = "virtualPurchaseRequired";
        public static string REAL_PURCHASE_AVAILABLE = "realPurchaseAvailable";
        public static string VIRTUAL_PURCHASE_AVAILABLE = "virtualPurchaseAvailable";
        public static string CATEGORY_CODE = "categoryCode";
        public static string CAMPAIGN_CODE = "campaignCode";
        public static string VARIANT_CODE = "variantCode";
        public static string VARIANT_NAME = "variantName";
        public static string VARIANT_DESCRIPTION = "variantDescription";
        public static string TAGS = "tags";
        /// <summary>
        /// ADJUSTMENTS, ORIGINAL_ADJUSTMENTS, VIRTUAL_ADJUSTMENTS, ADJUSTMENT_RECORDS,
        /// CURRENCY_ADJUSTMENTS and GOOD_ADJUSTMENTS are all distinct keys, and the last two are
        /// snake_case.
        /// </summary>
        public static string ADJUSTMENTS = "adjustments";
        public static string ORIGINAL_ADJUSTMENTS = "originalAdjustments";
        public static string VIRTUAL_ADJUSTMENTS = "virtualAdjustments";
        public static string VIRTUAL_PRICES = "virtualPrices";
        public static string ORIGINAL_VIRTUAL_PRICES = "originalVirtualPrices";
        public static string FREE = "free";
        public static string DELETED = "deleted";
        public static string UPDATED_AT = "updatedAt";
        public static string PRIORITY = "priority";
        public static string PRICE_FROM_PAYMENT_SOURCE = "priceFromPaymentSource";
        public static string ORIGINAL_PRICE_FROM_PAYMENT_SOURCE = "originalPriceFromPaymentSource";
        public static string VARIANTS_COUNT = "variantsCount";
        /// <summary>
        /// ACTIVE_VARIANT_NUMBER, ACTIVE_VARIANT and NUMBER are three separate keys:
        /// "activeVariantNumber", "activeVariant" and "number".
        /// </summary>
        public static string ACTIVE_VARIANT_NUMBER = "activeVariantNumber";
        public static string VARIANTS = "variants";
        public static string CATALOG = "catalog";
        /// <summary>
        /// TIMESTAMP_VALUE, TIMESTAMP, SERVER_TIME, CATALOG_TIMESTAMP and GOODS_TIMESTAMP each map
        /// to a different text.
        /// </summary>
        public static string TIMESTAMP_VALUE = "timestampValue";
        /// <summary>
        /// This key, "loginIdentificationValue", is separate from LOGIN_IDENTIFICATION,
        /// "loginIdentification", further down.
        /// </summary>
        public static string LOGIN_IDENTIFICATION_VALUE = "loginIdentificationValue";
        public static string TRANSACTION_IDENTIFIER = "transactionIdentifier";
        public static string LANGUAGE_INFO = "languageInfo";
        public static string DATE = "date";
        public static string STATUS = "status";
        public static string ADJUSTMENT_RECORDS = "adjustmentRecords";
        public static string REASON = "reason";
        public static string CHECKPOINT = "checkpoint";
        public static string RECEIVER_SNID = "receiverSnid";
        public static string RECEIVER_ZID = "receiverZid";
        public static string TRANSFER = "transfer";
        public static string ECONOMY_DIGEST = "economyDigest";
        public static string ACCOUNT_ADJUSTMENT_RECORD_TYPE = "accountAdjustmentRecordType";
        public static string AMOUNT = "amount";
        public static string DURATION = "duration";
        public static string ITEM_CODE = "itemCode";
        public static string ITEM_VARIANT_CODE = "itemVariantCode";
        public static string ITEM_NAME = "itemName";
        public static string ITEM_DESCRIPTION = "itemDescription";
        public static string QUANTITY = "quantity";
        public static string TIMESTAMP = "timestamp";
        public static string ITEM_XDATA = "itemXData";
        public static string RESTORE = "restore";
        public static string ITEM_SKU = "itemSku";
        public static string ITEM_PRICE = "itemPrice";
        public static string ITEM_LOCALIZED_PRICE = "itemLocalizedPrice";
        public static string RECEIPT_DATA = "receiptData";
        public static string RECEIPT_SIGNATURE = "receiptSignature";
        /// <summary>
        /// The constant name splits the word, but its value is the single word "developerPayload".
        /// </summary>
        public static string DEVELOPER_PAY_LOAD = "developerPayload";
        public static string NOTIFICATION_ID = "notificationId";
        public static string RECEIPT_USER = "receiptUser";
        public static string CATALOG_TIMESTAMP = "catalogTimestamp";
        public static string GOODS_TIMESTAMP = "goodsTimestamp";
        public static string LOGIN_IDENTIFICATION = "loginIdentification";
        public static string TRACK = "track";
        public static string VALUE = "value";
        /// <summary>
        /// CURRENCY_CODE, "currencyCode", is a different key from the plain CODE, "code".
        /// </summary>
        public static string CURRENCY_CODE = "currencyCode";
        public static string REAL_MONEY = "realMoney";
        public static string REQUEST_ID = "requestId";
        public static string JSON_DATA = "jsonData";
        public static string CHECKSUM = "checksum";
        public static string NUMBER = "number";
        public static string ACTIVE_VARIANT = "activeVariant";
        public static string TYPE = "type";
        public static string DURABLE = "durable";
        public static string TITLE = "title";
        public static string MESSAGE = "message";
        /// <summary>
        /// Keys from here to the end are snake_case, apart from ACKNOWLEDGED, SERVER_TIME,
        /// DISPLAY_PRICE and TRACKING_ID, and EVENT_CLASSIFICATION, whose value is the bare
        /// "classification".
        /// </summary>
        public static string SENDER_SNID = "sender_snid";
        public static string SENDER_ZID = "sender_zid";
        public static string ACKNOWLEDGED = "acknowledged";
        public static string CURRENCY_ADJUSTMENTS = "currency_adjustments";
        public static string GOOD_ADJUSTMENTS = "good_adjustments";
        public static string SERVER_TIME = "serverTime";
        public static string DISPLAY_PRICE = "displayPrice";
        public static string TRACKING_ID = "trackingId";
        public static string CLIENT_FINISHED = "client_finished";
        public static string EVENT_TYPE = "event_type";
        /// <summary>
        /// The EVENT_ prefix is not kept in every value: EVENT_CLASSIFICATION is "classification"
        /// and EVENT_IDENTIFIER is "event_id".
        /// </summary>
        public static string EVENT_CLASSIFICATION = "classification";
        public static string EVENT_IDENTIFIER = "event_id";
        public static string EVENT_XDATA = "x_data";
        public static string EVENT_CREATION_TIME = "creation_time";
	}
}
