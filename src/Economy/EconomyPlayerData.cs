/*
 * Holds a player's economy state. Currency balances are kept in two forms: a list in the same
 * order as the currency list, and a dictionary keyed by currency code. The state also holds
 * counted goods, expiry times for timed goods, cohorts, and three signatures. Each constructor
 * derives one balance form from the other by walking the currency list. AdjustCurrency,
 * SetCurrency and ClearAll change only the keyed form, so the Balances list no longer matches
 * after a change. That is why Clone builds its copy from the keyed form. Goods changes go straight
 * into inventory or inventoryExpiries depending on whether the adjustment has a duration.
 */
using System;
using System.Collections.Generic;

namespace Economy
{
	public class EconomyPlayerData
	{
		/// <summary>
		/// Both constructors overwrite this initial empty dictionary.
		/// </summary>
		private Dictionary<string, long> keyedBalances = new Dictionary<string, long>();
		
		/// <summary>
		/// Position i holds the balance for currencies[i]. It is set only at construction.
		/// </summary>
		private List<long> balances;
        
        private Dictionary<string, long> inventory;
		
		private List<Cohort> cohorts;
		
		private Dictionary<string, DateTime> inventoryExpiries;
		
		private List<Currency> currencies;
        
        private string balanceSignature;
        
        private string inventorySignature;
        
        private string inventoryExpiriesSignature;
        
        public EconomyPlayerData(List<long> balances, Dictionary<string, long> inventory, 
        	List<Cohort> cohorts, Dictionary<string, DateTime> inventoryExpiries, 
            List<Currency> currencies, string balanceSignature, string inventorySignature, string inventoryExpiriesSignature)
        {
        	this.balances = balances;
			// The keyed form is built by matching list positions to the currency list; see
			// GetKeyedBalances.
			this.keyedBalances = GetKeyedBalances(balances, currencies);
            this.inventory = inventory;
            this.cohorts = cohorts;
            this.inventoryExpiries = inventoryExpiries;
            this.currencies = currencies;
            this.balanceSignature = balanceSignature;
            this.inventorySignature = inventorySignature;
            this.inventoryExpiriesSignature = inventoryExpiriesSignature;
        }
        
        public EconomyPlayerData(Dictionary<string,long> balances, Dictionary<string, long> inventory, 
        	List<Cohort> cohorts, Dictionary<string, DateTime> inventoryExpiries, 
            List<Currency> currencies, string balanceSignature, string inventorySignature, string inventoryExpiriesSignature)
        {
        	// keyedBalances keeps the caller's dictionary instance itself, so later changes the
        	// caller makes to that dictionary show up here.
        	this.balances = GetNonKeyedBalances(balances, currencies);
        	this.keyedBalances = balances;
            this.inventory = inventory;
            this.cohorts = cohorts;
            this.inventoryExpiries = inventoryExpiries;
            this.currencies = currencies;
            this.balanceSignature = balanceSignature;
            this.inventorySignature = inventorySignature;
            this.inventoryExpiriesSignature = inventoryExpiriesSignature;
        }

        public List<long> Balances
        {
            get { return balances; }
            private set { this.balances = value; }
        }

		public Dictionary<string, long> KeyedBalances
        {
            get { return keyedBalances; }
            private set { this.keyedBalances = value; }
        }
        
        public Dictionary<string, long> Inventory
        {
            get { return inventory; }
            private set { this.inventory = value; }
        }
        
        public List<Cohort> Cohorts
        {
            get { return cohorts; }
            private set { this.cohorts = value; }
        }
        
        public Dictionary<string, DateTime> InventoryExpiries
        {
            get { return inventoryExpiries; }
            private set { this.inventoryExpiries = value; }
        }
        
        public List<Currency> Currencies
        {
            get { return currencies; }
            private set { this.currencies = value; }
        }
        
        public string BalanceSignature
        {
            get { return balanceSignature; }
            private set { this.balanceSignature = value; }
        }
        
        public string InventorySignature
        {
            get { return inventorySignature; }
            private set { this.inventorySignature = value; }
        }
        
        public string InventoryExpiriesSignature
        {
            get { return inventoryExpiriesSignature; }
            private set { this.inventoryExpiriesSignature = value; }
        }
        
        /// <summary>
        /// The clone gets new collections holding the same entries, so adjusting the copy leaves
        /// this object unchanged. Cohort and Currency objects are shared between the two. Null
        /// collections become empty ones, and the list form of the balances is rebuilt from the
        /// keyed form in currency order.
        /// </summary>
        public EconomyPlayerData Clone()
        {
            // The copy is made from the keyed balances, which AdjustCurrency and SetCurrency change.
            return new EconomyPlayerData(keyedBalances == null ? new Dictionary<string, long>(0) : new Dictionary<string, long>(keyedBalances),
                                         inventory == null ? new Dictionary<string, long>(0) : new Dictionary<string, long>(inventory),
                                         cohorts == null ? new List<Cohort>(0) : new List<Cohort>(cohorts),
                                         inventoryExpiries == null ? new Dictionary<string, DateTime>() : new Dictionary<string, DateTime>(inventoryExpiries),
                                         currencies == null ? new List<Currency>(0): new List<Currency>(currencies),
                                         balanceSignature, inventorySignature, inventoryExpiriesSignature);
        }
        
        private Dictionary<string, long> GetKeyedBalances(List<long> balances, List<Currency> currencies)
        {
        	Dictionary<string, long> result = new Dictionary<string, long>();
            int i = 0;
            // Currency i is paired with balances[i]. Balances beyond the currency count are
            // dropped, and currencies past the end of the list get no key. Example: currencies
            // [A,B,C] and balances [10,20] give {A:10, B:20}, with no C. A repeated code keeps its
            // later value. A null list makes the loop throw.
            foreach (Currency c in currencies)
            {
              if (i < balances.Count)
              {
                result[c.Code] = balances[i];
                i++;
              }
            }
            return result;
        }
        
        private List<long> GetNonKeyedBalances(Dictionary<string, long> balances, List<Currency> currencies)
        {
        	List<long> result = new List<long>(0);
            int i = 0;
            // Each currency gets one slot, in currency order, with 0 for a missing code; codes
            // that are not currencies are dropped. Example: currencies [A,B] and balances {B:5,
            // X:9} give [0,5].
            foreach (Currency c in currencies)
            {
              if (balances.ContainsKey(c.Code))
              {
                result.Add(balances[c.Code]);
              }
              else
              {
                result.Add(0);
              }
              i++;
            }
            return result;
        }
        
        public void AdjustCurrency(AccountAdjustmentRecord adjustment)
        {
            // The += goes through the indexer getter first, so the code must already be a key; an
            // unknown code throws KeyNotFoundException. The amount added is whatever
            // GetAmountPlusOrMinus returns.
            keyedBalances[adjustment.Code] += adjustment.GetAmountPlusOrMinus();    
        }        
        
        public void AdjustGood(AccountAdjustmentRecord adjustment, DateTime now)
        {
            // A zero Duration changes the counted inventory, and a new code starts at the amount
            // itself. A non-zero Duration changes only the expiry time and ignores the amount.
            if (adjustment.Duration == (long)0)
            {
                if (inventory.ContainsKey(adjustment.Code))
                {
                    inventory[adjustment.Code] += adjustment.GetAmountPlusOrMinus();
                 }
                 else
                 {
                     inventory[adjustment.Code] = adjustment.GetAmountPlusOrMinus();
                 }
            }
            else 
            {
                if (inventoryExpiries.ContainsKey(adjustment.Code))
                {
                    // An existing expiry is pushed out from its stored value, even if that time
                    // has already passed. Example: an expiry of 10:00 plus a Duration of 3,600,000
                    // ms gives 11:00. A code with no expiry yet starts from now instead.
                    DateTime e = inventoryExpiries[adjustment.Code];
                    e = e.AddMilliseconds(adjustment.Duration);
                    inventoryExpiries[adjustment.Code] = e;
                }
                else
                {
                    DateTime e = now;
                    e = e.AddMilliseconds(adjustment.Duration);
                    inventoryExpiries[adjustment.Code] = e;
                }
            }                    
        }
        
        public void ClearAll(List<Currency> currencies)
        {
            foreach (Currency c in currencies) 
            {
                // Only the listed currencies are zeroed, and codes not yet present are added with
                // 0. Other keyed entries and the Balances list are left as they were.
                keyedBalances[c.Code] = 0;
            }
            inventory.Clear();
            inventoryExpiries.Clear();
        }
        
        public void SetCurrency(AccountAdjustmentRecord adjustment)
        {
            // Assigning through the indexer adds a missing code, whereas AdjustCurrency would
            // throw for that code.
            keyedBalances[adjustment.Code] = adjustment.GetAmountPlusOrMinus();
        }
        
        public void SetGood(AccountAdjustmentRecord adjustment, DateTime now) 
        {
            if (adjustment.Duration == (long)0)
            {
                // The count is overwritten rather than added to. For a timed good, the expiry is
                // set to now plus Duration, and any time still left on the old expiry is lost.
                inventory[adjustment.Code] = adjustment.GetAmountPlusOrMinus();
            }
            else 
            {
                DateTime e = now;
                e = e.AddMilliseconds(adjustment.Duration);
                inventoryExpiries[adjustment.Code] = e;
            }
        }
	}
}
