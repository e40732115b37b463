using System;
using System.Collections.Generic;
namespace Economy {
	/// <summary>
	/// Account adjustment record.
	/// </summary>
	public class AccountAdjustmentRecord {
		/// <summary>
		/// A type, code and amount describing one change to a currency balance or goods count.
		/// </summary>
		private AccountAdjustmentRecordType type;
		private string code;
		private long amount;
		private long duration;

		private AccountAdjustmentRecord() {}
					
		/// <summary>
		/// Initializes a new instance of the <see cref="Economy.AccountAdjustmentRecord"/> class.
		/// </summary>
		/// <param name='type'>
		/// Type.
		/// </param>
		/// <param name='code'>
		/// Code.
		/// </param>
		/// <param name='amount'>
		/// Amount.
		/// </param>
		public AccountAdjustmentRecord(AccountAdjustmentRecordType type, string code, long amount) {
			this.type = type;
			this.code = code;
			this.amount = amount;
			// Zero duration for adjustments that carry none, such as currency changes.
			this.duration = 0;
		}
        
        /// <summary>
		/// Initializes a new instance of the <see cref="Economy.AccountAdjustmentRecord"/> class.
		/// </summary>
		/// <param name='type'>
		/// Type.
		/// </param>
		/// <param name='code'>
		/// Code.
		/// </param>
		/// <param name='amount'>
		/// Amount.
		/// </param>
		/// <param name='duration'>
		/// Duration.
		/// </param>
		public AccountAdjustmentRecord(AccountAdjustmentRecordType type, string code, long amount, long duration) {
			this.type = type;
			this.code = code;
			this.amount = amount;
			this.duration = duration;
		}
		/// <summary>
		/// Gets the type.
		/// </summary>
		/// <value>
		/// The type.
		/// </value>
		public AccountAdjustmentRecordType Type {
			get { return type; }
			private set { type = value; }
		}
		
		/// <summary>
		/// Gets the code.
		/// </summary>
		/// <value>
		/// The code.
		/// </value>
		public string Code {
			get { return code; }
			private set { code = value; }
		}
		
		/// <summary>
		/// Gets the amount.
		/// </summary>
		/// <value>
		/// The amount.
		/// </value>
		public long Amount {
			get { return amount; }
			private set { amount = value; }
		}
        
        /// <summary>
		/// Gets the duration
		/// </summary>
		/// <value>
		/// The duration.
		/// </value>
		public long Duration {
			get { return duration; }
			private set { duration = value; }
		}

        /// <summary>
        /// Gets the amount plus or minus.
        /// </summary>
        /// <returns>
        /// The amount plus or minus.
        /// </returns>
        public long GetAmountPlusOrMinus() {
            // Signed form used for summing: grants are positive, reduces and removals negative,
            // e.g. ReduceCurrency 30 gives -30.
            return IsGrant() ? amount : -1 * amount;
        }

        /// <summary>
        /// Determines whether this instance is grant.
        /// </summary>
        /// <returns>
        /// <c>true</c> if this instance is grant; otherwise, <c>false</c>.
        /// </returns>
        public bool IsGrant() {
            return type == AccountAdjustmentRecordType.GrantCurrency ||
                type == AccountAdjustmentRecordType.GrantGood;
        }

        /// <summary>
        /// Determines whether this instance is currency adjustment.
        /// </summary>
        /// <returns>
        /// <c>true</c> if this instance is currency adjustment; otherwise, <c>false</c>.
        /// </returns>
        public bool IsCurrencyAdjustment() {
            return type == AccountAdjustmentRecordType.GrantCurrency ||
                type == AccountAdjustmentRecordType.ReduceCurrency;
        }

        /// <summary>
        /// Determines whether this instance is good adjustment.
        /// </summary>
        /// <returns>
        /// <c>true</c> if this instance is good adjustment; otherwise, <c>false</c>.
        /// </returns>
        public bool IsGoodAdjustment() {
            return type == AccountAdjustmentRecordType.GrantGood ||
                type == AccountAdjustmentRecordType.RemoveGood;
        }
		
		/// <summary>
		/// Returns the Inverse of the record, i.e. create a Grant from a Reduce and vice versa.
        /// If the record was grant, the correcting adjustment will be reduce with the same amount. 
        /// If the record was reduce, the correcting adjustment will be grant with the same amount.
		/// </summary>
		/// <returns>
		/// The inverse, or null for an unknown type.
		/// </returns>
        public AccountAdjustmentRecord GetInverse()
        {
            switch (type)
            {
                case AccountAdjustmentRecordType.GrantCurrency:
                    return new AccountAdjustmentRecord(AccountAdjustmentRecordType.ReduceCurrency, code, amount);
                case AccountAdjustmentRecordType.GrantGood:
                    // The good inverses keep the duration; currency records carry none.
                    return new AccountAdjustmentRecord(AccountAdjustmentRecordType.RemoveGood, code, amount, duration);
                case AccountAdjustmentRecordType.ReduceCurrency:
                    return new AccountAdjustmentRecord(AccountAdjustmentRecordType.GrantCurrency, code, amount);
                case AccountAdjustmentRecordType.RemoveGood:
                    return new AccountAdjustmentRecord(AccountAdjustmentRecordType.GrantGood, code, amount, duration);
                default:
                    return null;
            }
        }
        
        /// <summary>
        /// Combines the given adjustment into this record, switching this record to a grant if the
        /// total amount is positive or to a reduce/remove if the total amount is negative.
        /// </summary>
        /// <param name='adjustment'>
        /// Adjustment.
        /// </param>
        public void CombineWithAdjustment(AccountAdjustmentRecord adjustment) {
            // Records of different kinds or codes are left unchanged, with only a warning logged.
            if (adjustment.IsCurrencyAdjustment() != IsCurrencyAdjustment() ||
                adjustment.IsGoodAdjustment() != IsGoodAdjustment() ||
                !adjustment.Code.Equals(Code)) {
                EconomyLog.w("AccountAdjustmentRecord", "Invalid attempt to combine adjustments for records that do not match");
                return;
            }
            
            long amount = GetAmountPlusOrMinus();
            long adjAmount = adjustment.GetAmountPlusOrMinus();
            
            // For example, a grant of 50 combined with a reduce of 80 gives -30, making this a
            // reduce of 30.
            long totalAmount = amount + adjAmount;
            
            //determine if the total amount is positive or negative
            if (totalAmount < 0) {
                //if negative amount, change the type
                type = IsCurrencyAdjustment() ? 
                    AccountAdjustmentRecordType.ReduceCurrency : AccountAdjustmentRecordType.RemoveGood;
            } else {
                //if positive amount, change the type
                type = IsCurrencyAdjustment() ? 
                    AccountAdjustmentRecordType.GrantCurrency : AccountAdjustmentRecordType.GrantGood;
            }
            
            //set the amount
            this.amount = totalAmount >= 0 ? totalAmount : -1 * totalAmount;
        }

		public Dictionary<string, object> ToDictionary() {
			Dictionary<string, object> jsonable = new Dictionary<string, object>();
			jsonable[SerializingConstants.CLASS] = SerializingConstants.ACCOUNT_ADJUSTMENT_RECORD;
			jsonable[SerializingConstants.ACCOUNT_ADJUSTMENT_RECORD_TYPE] = type.ToString();
			jsonable[SerializingConstants.CODE] = code;
			jsonable[SerializingConstants.AMOUNT] = amount;
			jsonable[SerializingConstants.DURATION] = duration;
			return jsonable;
		}

		public static AccountAdjustmentRecord FromDictionary(Dictionary<string, object> dictionary) {
			if (dictionary == null) {
				return null;
			}
			
			// The type string must match an enum member name exactly, or Enum.Parse throws.
			AccountAdjustmentRecord accountAdjustmentRecord = new AccountAdjustmentRecord();
			accountAdjustmentRecord.type = (AccountAdjustmentRecordType) 
					Enum.Parse(typeof(AccountAdjustmentRecordType), DictionaryUtils.GetString(dictionary, SerializingConstants.ACCOUNT_ADJUSTMENT_RECORD_TYPE));
			
			accountAdjustmentRecord.code = DictionaryUtils.GetString(dictionary, SerializingConstants.CODE);
			accountAdjustmentRecord.amount = DictionaryUtils.GetLong(dictionary, SerializingConstants.AMOUNT);
            accountAdjustmentRecord.duration = DictionaryUtils.GetLong(dictionary, SerializingConstants.DURATION);
            
			return accountAdjustmentRecord;
		}

		public override string ToString() {
			return DictionaryUtils.Print(ToDictionary());
		}
	}
}
