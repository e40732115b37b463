/*
 * Holds a product catalog of categories, campaigns, experiments and items, and works out which
 * items are in effect. Items come in two lists, originals and overrides. The constructors link
 * each item to its category and campaign by code and register it there. The Items view lays
 * overrides over originals by item code and drops those flagged deleted, and the lookups by code,
 * SKU and ad provider read that merged view or a category's own merged view. Combine merges two
 * catalogs, and ToDictionary and FromDictionary turn a catalog into nested dictionaries and back,
 * rebuilding the links on load.
 */
using System;
using System.Collections.Generic;

namespace Economy
{
	public class Catalog
	{
		/// <summary>
		/// Code of the category that the incentive queries read from. The upgrade prefix has the
		/// same value, so UpgradeIncentiveItems matches every item in that category whose code
		/// begins with the category code.
		/// </summary>
		public const string INCENTIVE_CATEGORY = "com.wellezo.economy.incentives";
		public const string INCENTIVE_UPGRADE_ITEM_PREFIX = "com.wellezo.economy.incentives";

		/// <summary>
		/// This extends the upgrade prefix, so each item RewardAdItems returns is also returned by
		/// UpgradeIncentiveItems.
		/// </summary>
		public const string REWARD_AD_ITEM_PREFIX = "com.wellezo.economy.incentives.ad";

		/// <summary>
		/// Originals and overrides are kept apart. Items overlays the second list on the first,
		/// while AllItems and ToDictionary keep both lists as stored.
		/// </summary>
		private List<Item> originalItems;
		private List<Item> overrideItems;
		/// <summary>
		/// These are keyed by category code, campaign code and experiment name. A repeated key
		/// keeps the last entry given to a constructor.
		/// </summary>
		private Dictionary<string, Campaign> campaigns;
		private Dictionary<string, Category> categories;
		private Dictionary<string, Experiment> experiments;

		public Catalog ()
		{
			categories = new Dictionary<string, Category> ();
			campaigns = new Dictionary<string, Campaign> ();
			experiments = new Dictionary<string, Experiment> ();
			overrideItems = new List<Item> (0);
			originalItems = new List<Item> (0);
		}

		/// <summary>
		/// Takes one mixed item list. Each item is linked into its category and, if it names one,
		/// its campaign, and is then sorted into the original or override list by its IsOriginal
		/// flag.
		/// </summary>
		public Catalog (List<Category> categories, List<Campaign> campaigns, List<Item> items, List<Experiment> experiments)
			: this ()
		{

			foreach (Category category in categories) {
				this.categories [category.Code] = category;
			}
			foreach (Campaign campaign in campaigns) {
				this.campaigns [campaign.Code] = campaign;
			}
			foreach (Experiment experiment in experiments) {
				this.experiments [experiment.Name] = experiment;
			}

			foreach (Item item in items) {
				// The category lookup indexes a Dictionary, so an item whose CategoryCode is null
				// throws ArgumentNullException here. An unknown code just leaves the item
				// unlinked.
				Category itemCategory = CategoryByCode (item.CategoryCode);
				if (itemCategory != null) {
					itemCategory.AddItem (item);
					item.Category = itemCategory;
				}
				// The campaign code is optional, and this check keeps the lookup from receiving
				// null.
				if (item.CampaignCode != null) {
					Campaign itemCampaign = CampaignByCode (item.CampaignCode);
					if (itemCampaign != null) {
						itemCampaign.AddItem (item);
						item.Campaign = itemCampaign;
					}
				}
			}
			foreach (Item item in items) {
				if (item.IsOriginal) {
					originalItems.Add (item);
				} else {
					overrideItems.Add (item);
				}
			}
		}

		/// <summary>
		/// Takes items already split. Each list is linked the same way as above and then copied, so
		/// later changes to the caller's lists do not reach this catalog. Category.AddItem still
		/// files each item by its own IsOriginal flag, not by the list it came in.
		/// </summary>
		public Catalog (List<Category> categories, List<Campaign> campaigns, List<Item> originalItems,
		                List<Item> overrideItems, List<Experiment> experiments)
			: this ()
		{

			foreach (Category category in categories) {
				this.categories [category.Code] = category;
			}
			foreach (Campaign campaign in campaigns) {
				this.campaigns [campaign.Code] = campaign;
			}
			foreach (Experiment experiment in experiments) {
				this.experiments [experiment.Name] = experiment;
			}

			foreach (Item item in originalItems) {
				Category itemCategory = CategoryByCode (item.CategoryCode);
				if (itemCategory != null) {
					itemCategory.AddItem (item);
					item.Category = itemCategory;
				}
				if (item.CampaignCode != null) {
					Campaign itemCampaign = CampaignByCode (item.CampaignCode);
					if (itemCampaign != null) {
						itemCampaign.AddItem (item);
						item.Campaign = itemCampaign;
					}
				}
			}
			this.originalItems = new List<Item> (originalItems);

			foreach (Item item in overrideItems) {
				Category itemCategory = CategoryByCode (item.CategoryCode);
				if (itemCategory != null) {
					itemCategory.AddItem (item);
					item.Category = itemCategory;
				}
				if (item.CampaignCode != null) {
					Campaign itemCampaign = CampaignByCode (item.CampaignCode);
					if (itemCampaign != null) {
						itemCampaign.AddItem (item);
						item.Campaign = itemCampaign;
					}
				}
			}
			this.overrideItems = new List<Item> (overrideItems);
		}

		/// <summary>
		/// Builds a fresh merged view on each read. Originals not flagged deleted go in by code,
		/// then each override either replaces the entry with its code or, when flagged deleted,
		/// removes it. Example: originals A, B (deleted) and C, with overrides A2 (code A) and a
		/// deleted C, give just A2. Result order follows the dictionary and is not to be relied on.
		/// </summary>
		public List<Item> Items {
			get {
				Dictionary<string, Item> allItems = new Dictionary<string, Item> ();
				foreach (Item item in originalItems) {
					if (!item.IsDeleted) {
						allItems [item.Code] = item;
					}
				}
				foreach (Item item in overrideItems) {
					if (item.IsDeleted) {
						allItems.Remove (item.Code);
					} else {
						allItems [item.Code] = item;
					}
				}
				return new List<Item> (allItems.Values);
			}
		}

		/// <summary>
		/// Returns every stored item, originals first and then overrides, with no merging and with
		/// deleted items kept.
		/// </summary>
		public List<Item> AllItems {
			get {
				List<Item> allItems = new List<Item> (originalItems.Count + overrideItems.Count);
				foreach (Item item in originalItems) {
					allItems.Add (item);
				}
				foreach (Item item in overrideItems) {
					allItems.Add (item);
				}
				return allItems;
			}
		}

		public List<Campaign> Campaigns {
			get {
				return new List<Campaign> (campaigns.Values);
			}
		}

		public List<Category> Categories {
			get {
				return new List<Category> (categories.Values);
			}
		}

		public List<Experiment> Experiments {
			get {
				return new List<Experiment> (experiments.Values);
			}
		}

		/// <summary>
		/// The lists are new but the objects are not: the categories, campaigns, experiments and
		/// items are the instances this catalog holds, and the constructor registers the items with
		/// those categories and campaigns again.
		/// </summary>
		public Catalog Clone ()
		{
			return new Catalog (new List<Category> (categories.Values), new List<Campaign> (campaigns.Values),
				originalItems, overrideItems, new List<Experiment> (experiments.Values));
		}


		/// <summary>
		/// Only this catalog's own collections are emptied; the category and campaign objects
		/// themselves are not touched.
		/// </summary>
		public void Clear ()
		{
			originalItems.Clear ();
			overrideItems.Clear ();
			campaigns.Clear ();
			categories.Clear ();
			experiments.Clear ();
		}

		/// <summary>
		/// Reads the incentive category's own merged item view, so override items apply. Returns an
		/// empty list when that category is absent.
		/// </summary>
		public List<Item> UpgradeIncentiveItems ()
		{
			List<Item> upgradeIncentiveItems = new List<Item> (0);
			Category category = CategoryByCode (INCENTIVE_CATEGORY);
			if (category != null) {
				foreach (Item item in category.Items) {
					if (item.Code.StartsWith (INCENTIVE_UPGRADE_ITEM_PREFIX)) {
						upgradeIncentiveItems.Add (item);
					}
				}
			}
			return upgradeIncentiveItems;
		}

		public List<Item> RewardAdItems ()
		{
			List<Item> rewardAdItems = new List<Item> (0);
			Category category = CategoryByCode (INCENTIVE_CATEGORY);
			if (category != null) {
				foreach (Item item in category.Items) {
					if (item.Code.StartsWith (REWARD_AD_ITEM_PREFIX)) {
						rewardAdItems.Add (item);
					}
				}
			}
			return rewardAdItems;
		}

		/// <summary>
		/// Keeps the reward-ad items whose XData holds string values for ad_provider and ad_slot,
		/// where the provider equals the literal below and the slot equals s, both compared after
		/// ToLower. Items with a missing or non-string value are skipped. A null s throws when
		/// ToLower is called on it.
		/// </summary>
		public List<Item> ZadeRewardAdItemsForSlot (string s)
		{
			List<Item> zadeRewardAdItems = new List<Item> (0);
			List<Item> rewardAdItems = RewardAdItems ();
			foreach (Item item in rewardAdItems) {
				object adProviderValue = item.XData.ContainsKey ("ad_provider") ? item.XData ["ad_provider"] : null;
				object adSlotValue = item.XData.ContainsKey ("ad_slot") ? item.XData ["ad_slot"] : null;
				if (adProviderValue != null && adSlotValue != null && adProviderValue is string && adSlotValue is string) {
					string providerName = (string)adProviderValue;
					string slotName = (string)adSlotValue;
					if (providerName.ToLower ().Equals ("zade") && slotName.ToLower ().Equals (s.ToLower ())) {
						zadeRewardAdItems.Add (item);
					}
				}
			}
			return zadeRewardAdItems;
		}

		/// <summary>
		/// Same filter on ad_provider alone; ad_slot is not read here.
		/// </summary>
		public List<Item> TrialPayAdItems ()
		{
			List<Item> trialPayAdItems = new List<Item> (0);
			List<Item> rewardAdItems = RewardAdItems ();
			foreach (Item item in rewardAdItems) {
				object adProviderValue = item.XData.ContainsKey ("ad_provider") ? item.XData ["ad_provider"] : null;
				if (adProviderValue != null && adProviderValue is string) {
					string adProvider = (string)adProviderValue;
					if (adProvider.ToLower ().Equals ("trial_pay")) {
						trialPayAdItems.Add (item);
					}
				}
			}
			return trialPayAdItems;
		}

		/// <summary>
		/// Returns null for an unknown code. A null code throws ArgumentNullException from the
		/// dictionary.
		/// </summary>
		public Category CategoryByCode (string code)
		{
			if (categories.ContainsKey (code)) {
				return categories [code];
			}
			return null;
		}

		public Experiment ExperimentByName (string name)
		{
			if (experiments.ContainsKey (name)) {
				return experiments [name];
			}
			return null;
		}

		public Campaign CampaignByCode (string code)
		{
			if (campaigns.ContainsKey (code)) {
				return campaigns [code];
			}
			return null;
		}

		/// <summary>
		/// Searches a freshly built Items list in order, so each call pays for the merge. Deleted
		/// and replaced items are never found, and the first match wins.
		/// </summary>
		public Item ItemByCode (string code)
		{
			foreach (Item item in Items) {
				if (item.Code.Equals (code)) {
					return item;
				}
			}
			return null;
		}

		public Item ItemBySku (string sku)
		{
			foreach (Item item in Items) {
				if (item.Sku.Equals (sku)) {
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Both the SKU and the variant code must match; the first such item in Items is returned.
		/// </summary>
		public Item ItemBySkuAndVariantCode (string sku, string variantCode)
		{
			foreach (Item item in Items) {
				if (item.Sku.Equals (sku) && item.VariantCode.Equals (variantCode)) {
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// True only with at least one category and one original item. A catalog that holds only
		/// overrides reports no data.
		/// </summary>
		public bool HasData ()
		{
			return categories != null && categories.Count > 0 && originalItems != null && originalItems.Count > 0;
		}

		/// <summary>
		/// Uses AllItems, so SKUs of deleted and replaced items are included too. The set drops
		/// duplicates.
		/// </summary>
		public HashSet<string> GetAllItemSkus ()
		{
			var allItemSkus = new HashSet<string> ();
			foreach (Item item in AllItems) {
				allItemSkus.Add (item.Sku);

				// Include original sku
				if (item.OriginalSku != null) {
					allItemSkus.Add (item.OriginalSku);
				}
			}
			return allItemSkus;
		}

		/// <summary>
		/// Merges another catalog into a new one without changing either. Originals are merged by
		/// code: this catalog's undeleted ones go in first, then the other's, which replace equal
		/// codes or, when deleted, remove them. Categories, campaigns, experiments and overrides
		/// come only from the other catalog. Example: this catalog has A and B, and the other has
		/// B2 (code B) and a deleted A, so the result's only original is B2. A null argument
		/// returns this catalog itself.
		/// </summary>
		public Catalog Combine (Catalog catalog)
		{
			if (catalog == null) {
				return this;
			}
			List<Experiment> combinedExperiments = new List<Experiment> (catalog.experiments.Values);
			List<Category> combinedCategories = new List<Category> (catalog.categories.Values);
			List<Campaign> combinedCampaigns = new List<Campaign> (catalog.campaigns.Values);
			// The other catalog's override list is passed on as is; the constructor makes the
			// copy.
			List<Item> combinedOverrideItems = catalog.overrideItems;

			Dictionary<string, Item> remainingOriginalItems = new Dictionary<string, Item> ();

			foreach (Item item in originalItems) {
				if (!item.IsDeleted) {
					remainingOriginalItems [item.Code] = item;
				}
			}

			foreach (Item item in catalog.originalItems) {
				if (item.IsDeleted) {
					remainingOriginalItems.Remove (item.Code);
				} else {
					remainingOriginalItems [item.Code] = item;
				}
			}
			List<string> itemCodes = new List<string> (remainingOriginalItems.Keys);
			for (int i = itemCodes.Count - 1; i >= 0; --i) {
				string itemCode = itemCodes [i];
				if (remainingOriginalItems [itemCode].IsDeleted) {
					remainingOriginalItems.Remove (itemCode);
				}
			}
			return new Catalog (combinedCategories, combinedCampaigns, new List<Item> (remainingOriginalItems.Values),
				combinedOverrideItems, combinedExperiments);
		}

		/// <summary>
		/// Flattens each collection through its members' own ToDictionary. Categories carry no
		/// items, so item-to-category links survive only as the codes inside each item.
		/// </summary>
		public Dictionary<string, object> ToDictionary ()
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object> ();

			// Class
			dictionary [SerializingConstants.CLASS] = SerializingConstants.CATALOG;

			// Categories
			List<object> categoryList = new List<object> (categories.Count);
			foreach (Category category in categories.Values) {
				categoryList.Add (category.ToDictionary ());
			}
			dictionary [SerializingConstants.CATEGORIES] = categoryList;

			// Campaigns
			List<object> campaignList = new List<object> (campaigns.Count);
			foreach (Campaign campaign in campaigns.Values) {
				campaignList.Add (campaign.ToDictionary ());
			}
			dictionary [SerializingConstants.CAMPAIGNS] = campaignList;

			// Experiments
			List<object> experimentList = new List<object> (experiments.Count);
			foreach (Experiment experiment in experiments.Values) {
				experimentList.Add (experiment.ToDictionary ());
			}
			dictionary [SerializingConstants.EXPERIMENTS] = experimentList;

			// OriginalItems
			List<object> originalItemList = new List<object> (originalItems.Count);
			foreach (Item item in originalItems) {
				originalItemList.Add (item.ToDictionary ());
			}
			dictionary [SerializingConstants.ORIGINAL_ITEMS] = originalItemList;

			// OverrideItems
			List<object> overrideItemList = new List<object> (overrideItems.Count);
			foreach (Item item in overrideItems) {
				overrideItemList.Add (item.ToDictionary ());
			}
			dictionary [SerializingConstants.OVERRIDE_ITEMS] = overrideItemList;

			return dictionary;
		}

		/// <summary>
		/// Rebuilds each part from its list when the key is present and treats a missing key as
		/// empty, then relies on the five-argument constructor to relink items. Each list entry is
		/// cast to Dictionary&lt;string, object&gt;, so any other entry type throws
		/// InvalidCastException. A null dictionary yields null.
		/// </summary>
		public static Catalog FromDictionary (Dictionary<string, object> dictionary)
		{
			if (dictionary == null) {
				return null;
			}

			// Categories
			List<Category> categories = new List<Category> (0);
			if (dictionary.ContainsKey (SerializingConstants.CATEGORIES)) {
				foreach (object untypedCategory in DictionaryUtils.GetList(dictionary, SerializingConstants.CATEGORIES)) {
					categories.Add (Category.FromDictionary ((Dictionary<string, object>)untypedCategory));
				}
			}

			// Campaigns
			List<Campaign> campaigns = new List<Campaign> (0);
			if (dictionary.ContainsKey (SerializingConstants.CAMPAIGNS)) {
				foreach (object untypedCampaign in DictionaryUtils.GetList(dictionary, SerializingConstants.CAMPAIGNS)) {
					campaigns.Add (Campaign.FromDictionary ((Dictionary<string, object>)untypedCampaign));
				}
			}

			// Experiments
			List<Experiment> experiments = new List<Experiment> (0);
			if (dictionary.ContainsKey (SerializingConstants.EXPERIMENTS)) {
				foreach (object untypedExperiment in DictionaryUtils.GetList(dictionary, SerializingConstants.EXPERIMENTS)) {
					experiments.Add (Experiment.FromDictionary ((Dictionary<string, object>)untypedExperiment));
				}
			}

			// OriginalItems
			List<Item> originalItems = new List<Item> (0);
			if (dictionary.ContainsKey (SerializingConstants.ORIGINAL_ITEMS)) {
				foreach (object untypedOriginalItem in DictionaryUtils.GetList(dictionary, SerializingConstants.ORIGINAL_ITEMS)) {
					originalItems.Add (Item.FromDictionary ((Dictionary<string, object>)untypedOriginalItem));
				}
			}
			// OverrideItems
			List<Item> overrideItems = new List<Item> (0);
			if (dictionary.ContainsKey (SerializingConstants.OVERRIDE_ITEMS)) {
				foreach (object untypedOverrideItem in DictionaryUtils.GetList(dictionary, SerializingConstants.OVERRIDE_ITEMS)) {
					overrideItems.Add (Item.FromDictionary ((Dictionary<string, object>)untypedOverrideItem));
				}
			}

			return new Catalog (categories, campaigns, originalItems, overrideItems, experiments);
		}

		public override string ToString ()
		{
			return DictionaryUtils.Print (ToDictionary ());
		}
	}
}
