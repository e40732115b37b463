/*
 * Holds one store item, with a current and an "original" copy of its SKU, real and localized
 * prices, virtual prices and account adjustments. It also carries purchase flags, category,
 * campaign and variant codes, tags and extra data. Data comes in through the full constructor or
 * through FromDictionary. After that, only the payment-source setters change prices, name and
 * description, and only the public Category and Campaign setters change those links. ToDictionary
 * and FromDictionary use matching SerializingConstants keys, so a dictionary written by one can be
 * read back by the other. ToString prints that dictionary form.
 */
using System.Collections.Generic;
using System;

namespace Economy
{
    public class Item
    {
        // Vars

        // Items from the server
        private Stereotype stereotype;

        /// <summary>
        /// Each current value here has an "original" counterpart (SKU, prices, virtual prices,
        /// adjustments). The two are stored and serialized side by side, and no code here derives
        /// one from the other.
        /// </summary>
        private string sku;
        private string originalSku;

        /// <summary>
        /// Any of the four prices may be null. ToDictionary writes null for a missing price, and
        /// Price.FromDictionary rebuilds each one from its sub-dictionary.
        /// </summary>
        private Price price;
        private Price localizedPrice;

        private Price originalPrice;
        private Price originalLocalizedPrice;

        private string code;
        private string name;
        private string description;

        /// <summary>
        /// Copied as given; nothing in this class computes or checks it.
        /// </summary>
        private bool original;

        private bool realPurchaseRequired;
        private bool realPurchaseAvailable;

        private bool virtualPurchaseRequired;
        private bool virtualPurchaseAvailable;

        /// <summary>
        /// The Category and Campaign objects have public setters and are never serialized; only
        /// their codes are. After FromDictionary they stay null until other code assigns them.
        /// </summary>
        private Category category;
        private string categoryCode;

        private Campaign campaign;
        private string campaignCode;

        private string variantCode;
        private string variantName;
        private string variantDescription;

        /// <summary>
        /// ToDictionary reads tags.Count and iterates it without a null check, so this list must be
        /// non-null before serializing.
        /// </summary>
        private List<string> tags;
        private Dictionary<string, object> xData;

        /// <summary>
        /// ToDictionary, the adjustment-amount lookups and the good/currency filters iterate these
        /// lists without null checks, so they must be non-null. FromDictionary always assigns a
        /// list to both.
        /// </summary>
        private List<AccountAdjustmentRecord> adjustments;
        private List<AccountAdjustmentRecord> originalAdjustments;
        /// <summary>
        /// Null means the data had no virtual prices, which is kept distinct from an empty list.
        /// ToDictionary omits the key when this is null, and FromDictionary only builds a list when
        /// the key is present.
        /// </summary>
        private List<Price> virtualPrices;
        private List<Price> originalVirtualPrices;

        private bool free;
        private bool deleted;
        private DateTime updatedAt;
        private int priority;

        /// <summary>
        /// True only after a payment-source setter has replaced or edited the matching localized
        /// price. The constructor has no parameter for these flags, so they start false.
        /// </summary>
        private bool priceFromPaymentSource;
        private bool originalPriceFromPaymentSource;

        // Constructors
        public Item() { }

        /// <summary>
        /// Parameter names differ from fields: realPrice becomes price, the default* prices become
        /// the original* ones, and userMetaData becomes xData. Every list and dictionary is stored
        /// by reference, not copied.
        /// </summary>
        public Item(List<AccountAdjustmentRecord> adjustments, string sku,
                    string originalSku, Stereotype stereotype, Price realPrice,
                    Price defaultRealPrice, Price localizedRealPrice,
                    Price defaultLocalizedRealPrice, string code, string name, string description,
                    List<Price> virtualPrices, List<Price> defaultVirtualPrices, bool realPurchaseRequired,
                    bool realPurchaseAvailable, bool virtualPurchaseRequired, bool virtualPurchaseAvailable,
                    string categoryCode, string campaignCode, string variantCode, string variantName,
                    string variantDescription, List<string> tags, Dictionary<string, object> userMetaData,
                    bool free, DateTime updatedAt, int priority, bool deleted,
                    bool original, List<AccountAdjustmentRecord> originalAdjustments)
        {
            this.adjustments = adjustments;
            this.sku = sku;
            this.originalSku = originalSku;
            this.stereotype = stereotype;

            this.price = realPrice;
            this.originalPrice = defaultRealPrice;
            this.localizedPrice = localizedRealPrice;
            this.originalLocalizedPrice = defaultLocalizedRealPrice;

            this.code = code;
            this.name = name;
            this.description = description;

            this.virtualPrices = virtualPrices;
            this.originalVirtualPrices = defaultVirtualPrices;

            this.realPurchaseRequired = realPurchaseRequired;
            this.realPurchaseAvailable = realPurchaseAvailable;
            this.virtualPurchaseRequired = virtualPurchaseRequired;
            this.virtualPurchaseAvailable = virtualPurchaseAvailable;
            this.categoryCode = categoryCode;
            this.campaignCode = campaignCode;
            this.variantCode = variantCode;
            this.variantName = variantName;
            this.variantDescription = variantDescription;
            this.tags = tags;
            this.xData = userMetaData;
            this.free = free;
            this.updatedAt = updatedAt;
            this.priority = priority;
            this.deleted = deleted;
            this.original = original;
            this.originalAdjustments = originalAdjustments;
        }

        
        // Getters

        public Stereotype Stereotype { get { return this.stereotype; } private set { stereotype = value;} }

        public string Sku { get { return this.sku; } private set { sku = value; } }

        public string OriginalSku { get { return this.originalSku; } private set { originalSku = value; } }

        public Price Price { get { return this.price; } private set { price = value; } }

        public Price LocalizedPrice { get { return this.localizedPrice; } private set { localizedPrice = value; } }

        public Price OriginalPrice { get { return this.originalPrice; } private set { originalPrice = value; } }

        public Price OriginalLocalizedPrice { get { return this.originalLocalizedPrice; } private set { originalLocalizedPrice = value; } }

        public string Code { get { return this.code; } private set { code = value; } }

        public string Name { get { return this.name; } private set { name = value; } }

        public string Description { get { return this.description; } private set { description = value; } }

        public bool IsOriginal { get { return this.original;} private set { original = value; } }

        public bool RealPurchaseRequired { get { return this.realPurchaseRequired; } private set { realPurchaseRequired = value; } }

        public bool RealPurchaseAvailable { get { return this.realPurchaseAvailable; } private set { realPurchaseAvailable = value; } }

        public bool VirtualPurchaseRequired { get { return this.virtualPurchaseRequired; } private set { virtualPurchaseRequired = value; } }

        public bool VirtualPurchaseAvailable { get { return this.virtualPurchaseAvailable; } private set { virtualPurchaseAvailable = value; } }

        public Category Category { get { return this.category; } set { category = value; } }

        public string CategoryCode { get { return this.categoryCode; } private set { categoryCode = value; } }

        public Campaign Campaign { get { return this.campaign; } set { campaign = value; } }

        public string CampaignCode { get { return this.campaignCode; } private set { campaignCode = value; } }

        public string VariantCode { get { return this.variantCode; } private set { variantCode = value; } }

        public string VariantName { get { return this.variantName; } private set { variantName = value; } }

        public string VariantDescription { get { return this.variantDescription; } private set { variantDescription = value; } }

        public List<string> Tags { get { return this.tags; } private set { tags = value; } }

        public Dictionary<string, object> XData { get { return this.xData; } private set { xData = value; } }

        public List<AccountAdjustmentRecord> Adjustments { get { return this.adjustments; } private set { adjustments = value; } }

        public List<AccountAdjustmentRecord> OriginalAdjustments { get { return this.originalAdjustments; } private set { originalAdjustments = value; } }

        public List<Price> VirtualPrices { get { return this.virtualPrices; } private set { virtualPrices = value; } }

        public List<Price> OriginalVirtualPrices { get { return this.originalVirtualPrices; } private set { originalVirtualPrices = value; } }

        public bool IsFree { get { return this.free; } private set { free = value; } }

        public bool IsDeleted { get { return this.deleted; } private set { deleted = value; } }

        public DateTime UpdatedAt { get { return this.updatedAt; } private set { updatedAt = value; } }

        public int Priority { get { return this.priority; } private set { priority = value; } }

        public bool IsPriceFromPaymentSource { get { return this.priceFromPaymentSource; } private set { priceFromPaymentSource = value; } }

        public bool IsOriginalPriceFromPaymentSource { get { return this.originalPriceFromPaymentSource; } private set { originalPriceFromPaymentSource = value; } }

        // Other public methods
        public Price GetVirtualPrice(string currencyCode)
        {
            // Linear search that returns the first price whose CurrencyCode equals the argument,
            // using string.Equals, which is ordinal and case-sensitive. It returns null when the
            // list is null or has no match. Example: with prices for "gold" and "gems", asking for
            // "Gold" returns null.
            if (virtualPrices == null) { return null; }
            foreach (Price aPrice in virtualPrices)
            {
                if (aPrice.CurrencyCode.Equals(currencyCode))
                {
                    return aPrice;
                }
            }
            return null;
        }

        public Price GetOriginalVirtualPrice(string currencyCode)
        {
            // Same search over the original virtual prices. The two lists are independent, so the
            // current and original price for one currency can differ or exist in only one list.
            if (originalVirtualPrices == null) { return null; }
            foreach (Price aPrice in originalVirtualPrices)
            {
                if (aPrice.CurrencyCode.Equals(currencyCode))
                {
                    return aPrice;
                }
            }
            return null;
        } 

        public long GetAdjustmentAmount(string code)
        {
            // Returns the signed amount of the first record whose Code matches, as given by
            // GetAmountPlusOrMinus. It returns 0 when nothing matches, so a missing code and a
            // zero-amount record look the same. Example: records [gold:+100, gems:-5] asked for
            // "gems" give -5, and for "coins" give 0.
            foreach (AccountAdjustmentRecord record in adjustments)
            {
                if (record.Code.Equals(code))
                {
                    return record.GetAmountPlusOrMinus();
                }
            }
            return 0;
        }

        public long GetOriginalAdjustmentAmount(string code)
        {
            // Same lookup over originalAdjustments. Later records with a duplicate code are never
            // reached, because the first match returns.
            foreach (AccountAdjustmentRecord record in originalAdjustments)
            {

                if (record.Code.Equals(code))
                {
                    return record.GetAmountPlusOrMinus();
                }
            }
            return 0;
        }

        // Gets the good adjustments for the item
        public List<AccountAdjustmentRecord> GetGoodAdjustments()
        {
            // Builds a new list of the records whose IsGoodAdjustment is true, in their original
            // order. The list is fresh, but the records in it are the same objects held by this
            // item.
            List<AccountAdjustmentRecord> goodAdjustments = new List<AccountAdjustmentRecord>(0);

            foreach (AccountAdjustmentRecord adjustment in adjustments)
            {
                if (adjustment.IsGoodAdjustment())
                {
                    goodAdjustments.Add(adjustment);
                }
            }

            return goodAdjustments;
        }

        // Gets the currency adjustments for the item
        public List<AccountAdjustmentRecord> GetCurrencyAdjustments()
        {
            // Same filter using IsCurrencyAdjustment. A record that answers true to both tests
            // would appear in both result lists, and one that answers false to both appears in
            // neither.
            List<AccountAdjustmentRecord> currencyAdjustments = new List<AccountAdjustmentRecord>(0);

            foreach (AccountAdjustmentRecord adjustment in adjustments)
            {
                if (adjustment.IsCurrencyAdjustment())
                {
                    currencyAdjustments.Add(adjustment);
                }
            }

            return currencyAdjustments;
        }


        // Updates the LocalizedPrice with a new one retrieved from IAP.
        public void SetLocalizedPriceFromPaymentSource(Price price) {
            // Replaces the whole Price object and marks it as coming from the payment source.
            // Passing null clears the localized price but still sets the flag.
            localizedPrice = price;
            priceFromPaymentSource = true;
        }

        public void SetLocalizedPriceFromPaymentSource(string price)
        {
            // Edits DisplayPrice on the existing Price object in place, so every holder of that
            // reference sees the new text. When no localized price exists, this does nothing and
            // leaves the flag unchanged.
            if (localizedPrice != null)
            {
                localizedPrice.DisplayPrice = price;
                priceFromPaymentSource = true;
            }
        }

        // Updates the Original LocalizedPrice with a new one retrieved from IAP.
        public void SetOriginalLocalizedPriceFromPaymentSource(Price price)
        {
            // Original-price counterpart of the Price overload: replaces the object and sets
            // originalPriceFromPaymentSource.
            originalLocalizedPrice = price;
            originalPriceFromPaymentSource = true;
        }

        public void SetOriginalLocalizedPriceFromPaymentSource(string price)
        {
            // Original-price counterpart of the string overload. It is likewise a no-op when
            // originalLocalizedPrice is null.
            if (originalLocalizedPrice != null)
            {
                originalLocalizedPrice.DisplayPrice = price;
                originalPriceFromPaymentSource = true;
            }
        }

        public void SetLocalizedNameFromPaymentSource(string localizedName)
        {
            // Overwrites the name with no flag recording the change. ToDictionary then writes the
            // localized name, and the earlier value is no longer held anywhere in this item.
            name = localizedName;
        }

        public void SetLocalizedDescriptionFromPaymentSource(string localizedDescription)
        {
            // Overwrites the description the same way; there is no flag, and the earlier text is
            // lost.
            description = localizedDescription;
        }

        // Public Utility Functions

        public Dictionary<string, object> ToDictionary()
        {
            // The CLASS key carries a fixed ITEM marker that FromDictionary never reads. The
            // stereotype is written as its enum member name so that Enum.Parse can turn it back
            // into the enum.
            Dictionary<string, object> dict = new Dictionary<string, object>();

            // Meta
            dict[SerializingConstants.CLASS] = SerializingConstants.ITEM;

            // Item-Specific
            dict[SerializingConstants.STEREOTYPE] = stereotype.ToString();

            dict[SerializingConstants.SKU] = sku;
            dict[SerializingConstants.ORIGINAL_SKU] = originalSku;

            // Convert inner dictionaries if they aren't null
            dict[SerializingConstants.PRICE] = price != null ? price.ToDictionary() : null;
            dict[SerializingConstants.LOCALIZED_PRICE] = localizedPrice != null ? localizedPrice.ToDictionary() : null;
            dict[SerializingConstants.ORIGINAL_PRICE] = originalPrice != null ? originalPrice.ToDictionary() : null;
            dict[SerializingConstants.ORIGINAL_LOCALIZED_PRICE] = originalLocalizedPrice != null ? originalLocalizedPrice.ToDictionary() : null;

            dict[SerializingConstants.CODE] = code;
            dict[SerializingConstants.NAME] = name;
            dict[SerializingConstants.DESCRIPTION] = description;

            // Flags
            dict[SerializingConstants.ORIGINAL] = original;

            dict[SerializingConstants.REAL_PURCHASE_REQUIRED] = realPurchaseRequired;
            dict[SerializingConstants.REAL_PURCHASE_AVAILABLE] = realPurchaseAvailable;

            dict[SerializingConstants.VIRTUAL_PURCHASE_REQUIRED] = virtualPurchaseRequired;
            dict[SerializingConstants.VIRTUAL_PURCHASE_AVAILABLE] = virtualPurchaseAvailable;

            // Categories
            dict[SerializingConstants.CATEGORY_CODE] = categoryCode;
            // Only the codes are written; the Category and Campaign objects are not part of the
            // dictionary.
            dict[SerializingConstants.CAMPAIGN_CODE] = campaignCode;

            // Variant
            dict[SerializingConstants.VARIANT_CODE] = variantCode;
            dict[SerializingConstants.VARIANT_NAME] = variantName;
            dict[SerializingConstants.VARIANT_DESCRIPTION] = variantDescription;

            // Tags and metadata
            dict[SerializingConstants.XDATA] = xData;

            // The strings are copied into a List<object>, the element type that FromDictionary
            // reads back through DictionaryUtils.GetList.
            List<object> tagsList = new List<object>(tags.Count);
            foreach (string tag in tags) {
                tagsList.Add(tag);
            }
            dict[SerializingConstants.TAGS] = tagsList;

            // Each record becomes its own dictionary, in list order, so
            // AccountAdjustmentRecord.FromDictionary can rebuild it on the way back in.
            List<object> adjustmentsList = new List<object>(adjustments.Count);
            foreach (AccountAdjustmentRecord a in adjustments) {
                adjustmentsList.Add(a.ToDictionary());
            }
            dict[SerializingConstants.ADJUSTMENTS] = adjustmentsList;

            List<object> originalAdjustmentsList = new List<object>(originalAdjustments.Count);
            foreach (AccountAdjustmentRecord a in originalAdjustments) {
                originalAdjustmentsList.Add(a.ToDictionary());
            }
            dict[SerializingConstants.ORIGINAL_ADJUSTMENTS] = originalAdjustmentsList;

            // Only add the prices (Virtual, Original Virtual) if it exists in the server response
            if (virtualPrices != null) {
                // Reached only for a non-null list, so the key is absent, not null, when there are
                // no virtual prices. This is what lets FromDictionary keep the null.
                List<object> virtualPricesList = new List<object>();
                foreach (Price p in virtualPrices) {
                    virtualPricesList.Add(p.ToDictionary());
                }
                dict[SerializingConstants.VIRTUAL_PRICES] = virtualPricesList;
            }

            if (originalVirtualPrices != null) {
                List<object> originalVirtualPricesList = new List<object>(originalVirtualPrices.Count);
                foreach (Price p in originalVirtualPrices) {
                    originalVirtualPricesList.Add(p.ToDictionary());
                }
                dict[SerializingConstants.ORIGINAL_VIRTUAL_PRICES] = originalVirtualPricesList;
            }

            dict[SerializingConstants.FREE] = free;
            dict[SerializingConstants.DELETED] = deleted;
            // Stored as an ISO 8601 string, which FromDictionary parses back with
            // DateUtils.DateFromISO8601.
            dict[SerializingConstants.UPDATED_AT] = DateUtils.DateToISO8601 (updatedAt);
            dict[SerializingConstants.PRIORITY] = priority;
            // These flags are serialized so that an item read back from a dictionary still knows
            // its localized prices came from the payment source.
            dict[SerializingConstants.PRICE_FROM_PAYMENT_SOURCE] = priceFromPaymentSource;
            dict[SerializingConstants.ORIGINAL_PRICE_FROM_PAYMENT_SOURCE] = originalPriceFromPaymentSource;

            return dict;
        }

        public static Item FromDictionary(Dictionary<string, object> dictionary) {
            if (dictionary == null) { return null; }

            // Starts from the public empty constructor and assigns private fields directly. The
            // stereotype goes through Enum.Parse, which throws when the stored name is missing or
            // is not a member of Stereotype, so a bad value stops the whole read.
            Item item = new Item();

            // Item Specific
            item.stereotype = (Stereotype) Enum.Parse(typeof(Stereotype), DictionaryUtils.GetString(dictionary, SerializingConstants.STEREOTYPE));

            item.sku = DictionaryUtils.GetString(dictionary, SerializingConstants.SKU);
            item.originalSku = DictionaryUtils.GetString(dictionary, SerializingConstants.ORIGINAL_SKU);

            item.price = Price.FromDictionary(DictionaryUtils.GetDictionary(dictionary, SerializingConstants.PRICE));
            // Assigned through the property's private setter, which has the same effect as setting
            // the field directly.
            item.LocalizedPrice = Price.FromDictionary(DictionaryUtils.GetDictionary(dictionary, SerializingConstants.LOCALIZED_PRICE));
            item.originalPrice = Price.FromDictionary(DictionaryUtils.GetDictionary(dictionary, SerializingConstants.ORIGINAL_PRICE));
            item.originalLocalizedPrice = Price.FromDictionary(DictionaryUtils.GetDictionary(dictionary, SerializingConstants.ORIGINAL_LOCALIZED_PRICE));

            item.code = DictionaryUtils.GetString(dictionary, SerializingConstants.CODE);
            item.name = DictionaryUtils.GetString(dictionary, SerializingConstants.NAME);
            item.description = DictionaryUtils.GetString(dictionary, SerializingConstants.DESCRIPTION);

            // Flags
            item.original = DictionaryUtils.GetBool(dictionary, SerializingConstants.ORIGINAL);

            item.realPurchaseRequired = DictionaryUtils.GetBool(dictionary, SerializingConstants.REAL_PURCHASE_REQUIRED);
            item.realPurchaseAvailable = DictionaryUtils.GetBool(dictionary, SerializingConstants.REAL_PURCHASE_AVAILABLE);

            item.virtualPurchaseRequired = DictionaryUtils.GetBool(dictionary, SerializingConstants.VIRTUAL_PURCHASE_REQUIRED);
            item.virtualPurchaseAvailable = DictionaryUtils.GetBool(dictionary, SerializingConstants.VIRTUAL_PURCHASE_AVAILABLE);

            // Categories
            item.categoryCode = DictionaryUtils.GetString(dictionary, SerializingConstants.CATEGORY_CODE);
            item.campaignCode = DictionaryUtils.GetString(dictionary, SerializingConstants.CAMPAIGN_CODE);

            // Variant
            item.variantCode = DictionaryUtils.GetString(dictionary, SerializingConstants.VARIANT_CODE);
            item.variantName = DictionaryUtils.GetString(dictionary, SerializingConstants.VARIANT_NAME);
            item.variantDescription = DictionaryUtils.GetString(dictionary, SerializingConstants.VARIANT_DESCRIPTION);

            // Tags and metadata
            item.xData = DictionaryUtils.GetDictionary(dictionary, SerializingConstants.XDATA);

            // Entries that are not strings are dropped without error. Example: a stored list
            // ["sale", 5, "new"] becomes the tags ["sale", "new"].
            List<object> tagsListObject = DictionaryUtils.GetList(dictionary, SerializingConstants.TAGS);
            List<string> tagsList = new List<string>(tagsListObject.Count);
            foreach (object o in tagsListObject) {
                if (o is string) {
                    tagsList.Add((string) o);
                }
            }
            item.tags = tagsList;

            // Entries that are not string-keyed dictionaries are skipped, so the rebuilt list can
            // be shorter than the stored one. Order is kept for the entries that remain.
            List<object> adjustmentsListObject = DictionaryUtils.GetList(dictionary, SerializingConstants.ADJUSTMENTS);
            List<AccountAdjustmentRecord> adjustmentsList = new List<AccountAdjustmentRecord>(adjustmentsListObject.Count);
            foreach (object o in adjustmentsListObject) {
                if (o is Dictionary<string, object>) {
                    adjustmentsList.Add (AccountAdjustmentRecord.FromDictionary((Dictionary<string, object>) o));
                }
            }

            List<object> originalAdjustmentsListObject = DictionaryUtils.GetList(dictionary, SerializingConstants.ORIGINAL_ADJUSTMENTS);
            List<AccountAdjustmentRecord> originalAdjustmentsList = new List<AccountAdjustmentRecord>(originalAdjustmentsListObject.Count);
            foreach (object o in originalAdjustmentsListObject) {
                if (o is Dictionary<string, object>) {
                    originalAdjustmentsList.Add (AccountAdjustmentRecord.FromDictionary((Dictionary<string, object>) o));
                }
            }

            item.adjustments = adjustmentsList;
            item.originalAdjustments = originalAdjustmentsList;

            // The list is built only when the key exists. Otherwise virtualPrices stays null,
            // matching the way ToDictionary omits the key for a null list.
            if (dictionary.ContainsKey(SerializingConstants.VIRTUAL_PRICES)) {
                List<object> virtualPricesListObject = DictionaryUtils.GetList(dictionary, SerializingConstants.VIRTUAL_PRICES);
                List<Price> virtualPricesList = new List<Price>(virtualPricesListObject.Count);
                foreach (object o in virtualPricesListObject) {
                    if (o is Dictionary<string, object>) {
                        virtualPricesList.Add (Price.FromDictionary((Dictionary<string, object>) o));
                    }
                }
                item.virtualPrices = virtualPricesList;
            }

            if (dictionary.ContainsKey(SerializingConstants.ORIGINAL_VIRTUAL_PRICES)) {
                List<object> originalPricesListObject = DictionaryUtils.GetList(dictionary, SerializingConstants.ORIGINAL_VIRTUAL_PRICES);
                List<Price> originalPricesList = new List<Price>(originalPricesListObject.Count);
                foreach (object o in originalPricesListObject) {
                    if (o is Dictionary<string, object>) {
                        originalPricesList.Add (Price.FromDictionary((Dictionary<string, object>) o));
                    }
                }
                item.originalVirtualPrices = originalPricesList;
            }
        
            item.free = DictionaryUtils.GetBool(dictionary, SerializingConstants.FREE);
            item.deleted = DictionaryUtils.GetBool(dictionary, SerializingConstants.DELETED);
            // The stored string is parsed back into a DateTime; the ISO 8601 format written by
            // ToDictionary is what this call receives.
            item.updatedAt = DateUtils.DateFromISO8601(DictionaryUtils.GetString(dictionary, SerializingConstants.UPDATED_AT));
            item.priority = DictionaryUtils.GetInt(dictionary, SerializingConstants.PRIORITY);
            // Restores whether the localized prices were set from the payment source. Without
            // this, a reloaded item would report server prices.
            item.priceFromPaymentSource = DictionaryUtils.GetBool(dictionary, SerializingConstants.PRICE_FROM_PAYMENT_SOURCE);
            item.originalPriceFromPaymentSource = DictionaryUtils.GetBool(dictionary, SerializingConstants.ORIGINAL_PRICE_FROM_PAYMENT_SOURCE);

            return item;
        }

        /// <summary>
        /// Serializes the whole item on each call, so the cost grows with the number of tags,
        /// adjustments and prices.
        /// </summary>
        public override string ToString() {
            return DictionaryUtils.Print(ToDictionary());
        }
    }
}
