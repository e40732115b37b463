/*
 * Builds one virtual-economy transaction. BeginTransaction opens a TransactionRecord, and the
 * grant, reduce, transfer and remove methods append adjustment records to it. IncurTransaction
 * then checks, signs and stores the record. Incurring rejects empty records, records with more
 * than 20 adjustments, and records that would leave a balance or an inventory count negative, and
 * it reports each rejection to the transaction manager as discarded. A record that passes gets an
 * HMAC digest over either its item SKU or a string of per-currency and per-good amounts, goes to
 * local storage and is reported as incurred. CommitTransaction also asks the manager to commit it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Economy
{
	public class EconomyTransaction
	{
		
		private static string LOG_TAG = "ECONOMY_TRANSACTION";
		
		/// <summary>
		/// Set by BeginTransaction and cleared when incurring stores or discards the record.
		/// Adjustments and incurring require it, and a second BeginTransaction while it is set
		/// throws.
		/// </summary>
		private bool inTransaction;
		private string transactionIdentifier;
		private TransactionRecord transactionRecord = null;
		/// <summary>
		/// Static, so the one status given to SetInitialStatus is shared by every instance and
		/// stamped into each new record.
		/// </summary>
		private static TransactionStatus Status;
		// whether transaction is set in progress
		private bool isSet;

		
		public EconomyTransaction () {
			Reset (null);
		}
		public EconomyTransaction (String transactionId) {
			Reset (transactionId);
		}
		
		// internal use only, used to reuse the same object instance
		public void Reset (String transactionId) {
			// Clears all state so the instance can start again. A null id gets a new GUID;
			// otherwise the caller's id is kept.
			this.isSet = false;
			this.inTransaction = false;
			this.transactionRecord = null;
			this.transactionIdentifier = (transactionId == null) ? CryptoUtils.GenerateGuid () : transactionId;
		}
		
		public String TransactionIdentifier {
			get {
				return this.transactionIdentifier;
			}
		}
		
		public TransactionRecord TransactionRecord {
			get {
				return this.transactionRecord;
			}
		}
		
		
		/// <summary>
		/// The currency must exist in local storage. The grant goes into the open record, so
		/// BeginTransaction must already have run.
		/// </summary>
		public void GrantVirtualCurrency (String currencyCode, long amount) {
			if (amount < 0) {
				throw new ArgumentException ("amount must be greater than zero");
			}
			
			ValidateCurrencyCode (currencyCode);
			
			AccountAdjustmentRecord adjustment = new AccountAdjustmentRecord (AccountAdjustmentRecordType.GrantCurrency, currencyCode, amount);
			this.ApplyAdjustment (adjustment);
		}
		
		/// <summary>
		/// This method needs an open record, because it reads the record's receiver fields before
		/// it adds the reduction.
		/// </summary>
		public void ReduceVirtualCurrency (String currencyCode, long amount) {
			if (amount <= 0) {
				throw new ArgumentException ("amount must be greater than zero");
			}
			
			// can't reduce virtual currency on a transfer transaction (should use a pre-item for that)
			if (!transactionRecord.ReceiverSnid.Equals(Snid.None) || transactionRecord.ReceiverZid != null) {
				throw new ArgumentException ("attempting to reduce virtual currency on a transfer transaction");
			}
			
			ValidateCurrencyCode (currencyCode);
			
			AccountAdjustmentRecord adjustment = new AccountAdjustmentRecord (AccountAdjustmentRecordType.ReduceCurrency, currencyCode, amount);
			this.ApplyAdjustment (adjustment);
		}
		
		public void GrantGood (String goodCode, long quantity) {
			if (quantity < 0) {
				throw new ArgumentException ("quantity must be greater than zero");
			}
			
			AccountAdjustmentRecord adjustment = new AccountAdjustmentRecord (AccountAdjustmentRecordType.GrantGood, goodCode, quantity);
			this.ApplyAdjustment (adjustment);
		}
		
		/// <summary>
		/// A transfer reuses the grant adjustment type. Only the transfer flag given to
		/// BeginTransaction sets it apart.
		/// </summary>
		public void TransferCurrency (String currencyCode, long amount) {
			if (!transactionRecord.IsTransfer) {
				throw new InvalidOperationException ("Cannot call transfer method on non-transfer transaction");
			}
			
			AccountAdjustmentRecord adjustment = new AccountAdjustmentRecord (AccountAdjustmentRecordType.GrantCurrency, currencyCode, amount);
			this.ApplyAdjustment (adjustment);
		}
		
		public void TransferGood (String goodCode, long quantity) {
			if (!transactionRecord.IsTransfer) {
				throw new InvalidOperationException ("Cannot call transfer method on non-transfer transaction");
			}
			
			AccountAdjustmentRecord adjustment = new AccountAdjustmentRecord (AccountAdjustmentRecordType.GrantGood, goodCode, quantity);
			this.ApplyAdjustment (adjustment);
		}

		// A duration can only be set for goods that are durable (or not yet known locally)
		public void GrantGoodForDuration (String goodCode, long duration) {
			// Throws only when the duration is nonzero and the good is known locally and not
			// durable. An unknown good or a zero duration passes. The grant is always for quantity
			// 1, with the duration stored beside it.
			if (!duration.Equals(0L) && LocalStorageFactory.GetInstance().GetGood(goodCode) != null && !LocalStorageFactory.GetInstance ().GetGood (goodCode).IsDurable) {
				throw new ArgumentException ("duration can only be set for durable goods");
			}
			
			AccountAdjustmentRecord adjustment = new AccountAdjustmentRecord (AccountAdjustmentRecordType.GrantGood, goodCode, 1, duration);
			this.ApplyAdjustment (adjustment);
		}

		/// <summary>
		/// Inventory is not checked here; CheckBalanceForError catches a shortfall at incur time
		/// unless negative goods are allowed.
		/// </summary>
		public void RemoveGood (String goodCode, long quantity) {
			if (quantity <= 0) {
				throw new ArgumentException ("quantity must be greater than zero");
			}
			
			if (!transactionRecord.ReceiverSnid.Equals(Snid.None) || transactionRecord.ReceiverZid != null) {
				throw new ArgumentException ("attempting to remove good on a transfer transaction");
			}
			
			AccountAdjustmentRecord adjustment = new AccountAdjustmentRecord (AccountAdjustmentRecordType.RemoveGood, goodCode, quantity);
			this.ApplyAdjustment (adjustment);
		}

		/// <summary>
		/// Appends each record as given, in list order, checking only that a transaction is open.
		/// </summary>
		public void ApplyAdjustmentRecords (List<AccountAdjustmentRecord> adjustments) {
			foreach (AccountAdjustmentRecord ar in adjustments) {
				this.ApplyAdjustment (ar);
			}
		}

		/// <summary>
		///  Checks the account balance for insufficient virtual currency or goods.
		///  Negative balances can be allowed by a config setting
		/// </summary>
		/// <returns><c>true</c>, if the balance is sufficient, <c>false</c> otherwise.</returns>
		public bool CheckBalance () {
			// Runs the same check that IncurTransaction uses, against the record built so far.
			return this.CheckBalanceForError (transactionRecord) == EconomyErrorCode.None;
		}

		
		/// <summary>
		/// Incurs the record, and only if that succeeds asks the manager to commit it with logging
		/// on.
		/// </summary>
		public void CommitTransaction () {
			this.CommitTransaction (true);
		}
		
		public string CreateVirtualTransaction (Item item, Price price, long quantity, int checkpoint, int track) {
			// The logged initiation type follows the item's stereotype. A stereotype outside these
			// four logs nothing.
			if (item.Stereotype == Stereotype.Default) {
				TrackHelper.LogVirtualTransactionInitiated (VirtualTransactionType.Purchase);
			} else if (item.Stereotype == Stereotype.Reward) {
				TrackHelper.LogVirtualTransactionInitiated (VirtualTransactionType.Reward);
			} else if (item.Stereotype == Stereotype.Spend) {
				TrackHelper.LogVirtualTransactionInitiated (VirtualTransactionType.Spend);
			} else if (item.Stereotype == Stereotype.Exchange) {
				TrackHelper.LogVirtualTransactionInitiated (VirtualTransactionType.Exchange);
			}

			PrepareVirtualTransaction (item, price, quantity, checkpoint, track);

			// A non-negative checkpoint only incurs the record locally; a negative one commits it
			// without logging. The id is returned even when the record was discarded.
			if (checkpoint >= 0) {
				this.IncurTransaction ();
			} else {
				this.CommitTransaction (false);
			}

			return this.transactionIdentifier;
		}
		
		
		/// <summary>
		/// Prepares a virtual transaction, without committing or incurring.
		/// </summary>
		/// <param name="item">Item.</param>
		/// <param name="price">Price.</param>
		/// <param name="quantity">Quantity.</param>
		/// <param name="track">Track.</param>
		public void PrepareVirtualTransaction (Item item, Price price, long quantity, int checkpoint, int track) {
			VirtualPurchase purchase = new VirtualPurchase (item, price, quantity);
			// The lowercased stereotype name becomes the reason, so Reward gives "reward". The
			// record has no receiver and is neither a transfer nor a set.
			this.BeginTransaction (purchase, Enum.GetName(typeof(Stereotype), item.Stereotype).ToLower(), checkpoint, track, Snid.None, null, false, false);
			
			// Each item adjustment is scaled by quantity: an item that grants 5 of a good, bought
			// with quantity 3, adds a grant of 15.
			foreach (AccountAdjustmentRecord ar in item.Adjustments) {
				AccountAdjustmentRecord adjustmentRecord = new AccountAdjustmentRecord (ar.Type, ar.Code, ar.Amount * quantity);
				this.ApplyAdjustment (adjustmentRecord);
			}
			
			// A paid item also reduces the chosen currency by its price in that currency,
			// converted to long and multiplied by quantity. A price of 40 with quantity 3 reduces
			// the balance by 120.
			if (!item.IsFree) {
				var reducBalance = new AccountAdjustmentRecord (
					AccountAdjustmentRecordType.ReduceCurrency, 
					price.CurrencyCode, 
					((long)((item.GetVirtualPrice (price.CurrencyCode)).Value)) * quantity);
				
				this.ApplyAdjustment (reducBalance);
			}
		}
		
		public string PurchaseVirtualGift(Item item, Price price, long quantity, int checkpoint, int track, Snid receiverSnid, String receiverZid) {
			TrackHelper.LogVirtualTransactionInitiated (VirtualTransactionType.Gift);
			
			// The checkpoint argument only decides below whether to incur or commit; the record
			// always gets checkpoint -1.
			PrepareVirtualPurchaseGift (item, price, quantity, checkpoint, track, receiverSnid, receiverZid);

			if (checkpoint >= 0) {
				this.IncurTransaction ();
			} else {
				this.CommitTransaction (false);
			}

			return this.TransactionIdentifier;
		}
		
		/// <summary>
		/// Prepares a gift, without committing or incurring.
		/// </summary>
		/// <param name="item">Item.</param>
		/// <param name="price">Price.</param>
		/// <param name="quantity">Quantity.</param>
		/// <param name="track">Track.</param>
		/// <param name="receiverSnid">Receiver SNID.</param>
		/// <param name="receiverZid">Receiver ZID</param>
		public void PrepareVirtualPurchaseGift (Item item, Price price, long quantity, int checkpoint, int track, Snid receiverSnid, String receiverZid) {
			VirtualPurchase purchase = new VirtualPurchase (item, price, quantity);
			// Records a gift to the receiver. Unlike PrepareVirtualTransaction, it adds none of
			// the item's own adjustments, so the only change here is the deduction of the sender's
			// price.
			this.BeginTransaction (purchase, "gift", -1, track, receiverSnid, receiverZid, false, false);
			
			if (!item.IsFree) {
				var reducBalance = new AccountAdjustmentRecord (
					AccountAdjustmentRecordType.ReduceCurrency, 
					price.CurrencyCode, 
					((long)((item.GetVirtualPrice (price.CurrencyCode)).Value)) * quantity);
				
				this.ApplyAdjustment (reducBalance);
			}
		}


		public void BeginTransaction(Purchase purchase, String reason, int checkpoint, int track, Snid receiverSnid, String receiverZid, bool transfer, bool isSet) {
			if (inTransaction) {
				throw new InvalidOperationException("beginTransaction() called twice");
			}
			
			this.inTransaction = true;
			
			if (purchase != null && purchase as RealMoneyPurchase != null) {
				throw new ArgumentException ("purchase cannot be real money purchase");
			}
			
			if (purchase != null) {
				// Stamps the purchase with this transaction's id so that the two stay linked.
				purchase.TransactionIdentifier = this.transactionIdentifier;
			}
			
			// The record takes the current local time, which later goes into the receipt digest.
			this.transactionRecord = new TransactionRecord (this.transactionIdentifier, DateTime.Now, EconomyTransaction.Status, purchase, reason, checkpoint, track, receiverSnid, receiverZid, transfer, null);
			// A set record skips the size and balance checks when incurred, and the flag is passed
			// on to local storage.
			this.isSet = isSet;
		}
		
		private void CommitTransaction(bool log) {
			string transactionIdentifier = this.transactionIdentifier;
			
			//"finish" this transaction
			if (this.IncurTransaction ()) {
				// manage sync persistence outside of local storage which is "pure" persistence
				EconomyTransactionManager.GetInstance ().CommitIncurredTransaction(transactionIdentifier, log);
			}
		}

		/// <summary>
		/// Returns true only when the record is stored and false when it is discarded. Each
		/// rejection clears inTransaction and reports the discard, so a new BeginTransaction is
		/// needed afterward.
		/// </summary>
		public bool IncurTransaction () {
			if (!inTransaction) {
				throw new InvalidOperationException("commitTransaction() called more than once");
			}
			
			// check for an empty transaction.  There's nothing we need to do, so don't waste time storing/uploading it.
			if (this.transactionRecord.IsEmpty ()) {

				this.inTransaction = false;
				TrackHelper.LogVirtualTransactionEmpty ();

				EconomyLog.w (LOG_TAG, "Transaction is empty.  Skipping commit/incur and discarding instead.");
				EconomyTransactionManager.GetInstance().TransactionDiscarded (this.transactionIdentifier);
				return false;
			}
			
			// The number of adjustments per transaction is limited to 20.
			if (!this.isSet && this.transactionRecord.AdjustmentRecords.Count > 20) {
				
				// Set records skip this cap; a normal record with 21 adjustments is discarded
				// here.
				this.inTransaction = false;
				TrackHelper.LogVirtualTransactionTooLarge ();

				EconomyLog.w(LOG_TAG, "Transaction is too large (max 20 adjustments per transaction).  Skipping commit/incur and discarding instead.");
				EconomyTransactionManager.GetInstance().TransactionDiscarded (this.transactionIdentifier);
				return false;
			}
			
			EconomyErrorCode errorCode = this.isSet ? EconomyErrorCode.None : this.CheckBalanceForError(this.transactionRecord);
			if (errorCode != EconomyErrorCode.None) {
				
				this.inTransaction = false;
				TrackHelper.LogVirtualTransactionInsufficientFunds ();

				// A registered primary listener is told of the failure, with both the error code
				// and its enum name.
				if(EconomyManager.GetInstance().GetPrimaryListener() != null)
				{
					string enumName = Enum.GetName(typeof(EconomyErrorCode), errorCode);
					EconomyManager.GetInstance().GetPrimaryListener().OnTransactionFailed(this.transactionRecord, errorCode, enumName);
				}
				
				EconomyTransactionManager.GetInstance().TransactionDiscarded (this.transactionIdentifier);
				return false;
			}
			
			// The digest is computed before storage so that the stored record carries it.
			string digest = this.GetEconomyDigestForVirtualTransaction ();
			
			this.transactionRecord.EconomyDigest = digest;
			
			// apply the adjustments to the persisted local storage balances and inventory
			LocalStorageFactory.GetInstance ().AddVirtualTransactionRecord (this.transactionRecord, this.isSet);
			// Cleared only after storage returns, so an exception from storage leaves the
			// transaction open.
			this.inTransaction = false;
			EconomyTransactionManager.GetInstance().TransactionIncurred (this.transactionIdentifier);
			return true;
		}

		// ensure valid ApplyAdjustmentRecord() call
		private void ApplyAdjustment (AccountAdjustmentRecord adjustment) {
			// Every adjustment method goes through here, so all of them require BeginTransaction
			// first.
			if (!this.inTransaction) {
				throw new InvalidOperationException ("Tried to apply an account adjustment without calling beginTransaction() first");
			}
			
			this.transactionRecord.AddAdjustment(adjustment);
		}

		private void ValidateCurrencyCode (String currencyCode) {
			if (currencyCode == null || LocalStorageFactory.GetInstance().GetCurrency(currencyCode) == null) {
				throw new ArgumentException ("Invalid currency code: " + currencyCode);
			}
		}

		private string GetEconomyDigestForVirtualTransactionWithItem () {
			// The receipt text is the id, the ISO 8601 date and the SKU, joined by "---".
			if (!this.transactionRecord.IsVirtualPurchase()) {
				throw new InvalidOperationException ("Purchase must be of type virtual");
			}

			string transactionIdentifier = this.transactionRecord.TransactionIdentifier;
			string date = DateUtils.DateToISO8601 (this.transactionRecord.Date);
			String sku = ((VirtualPurchase)this.transactionRecord.Purchase).ItemSku;

			var receipt = transactionIdentifier + "---" + date + "---" + sku;
            EconomyLog.i(LOG_TAG, "Transaction " + transactionIdentifier + " for " + sku);

            return EncodeReceipt (receipt);
		}

		/// <summary>
		/// Used for records without an item: the same format, with the adjustments string where the
		/// SKU would be.
		/// </summary>
		private string GetEconomyDigestForVirtualTransactionWithoutItem (String adjustments) {
			string transactionIdentifier = this.transactionRecord.TransactionIdentifier;
			string date = DateUtils.DateToISO8601 (this.transactionRecord.Date);
			
			var receipt = transactionIdentifier + "---" + date + "---" + adjustments;
			EconomyLog.i (LOG_TAG, "Transaction " + transactionIdentifier + " for " + adjustments);
		
			return EncodeReceipt (receipt);
		}

		private string EncodeReceipt (string receipt) {
			// Signs the receipt with an HMAC keyed by the configured client receipt key.
			string key = EconomyConfiguration.GetInstance().ClientReceiptKey;

			return CryptoUtils.HmacForKeyAndData (key, receipt);
		}

		// Example adjustments string "0,0,0,0,0,0,0,0,-1000,0,0,0,0,0---bc_pack_boots,1"
		// A comma delimited list representing the adjustments to each currency (in the order specified by the initial sync)
		//   followed by the same comma delimited list for each good
		private string GetAdjustmentsStringForReceipt () {
			
			// Writes one entry per configured currency, in ordinal order. Each entry is the signed
			// amount of the first currency adjustment with that ordinal. With three currencies and
			// a single adjustment of -100 for ordinal 1, the list is "0,-100,0".
			StringBuilder stringBuilder = new StringBuilder ();
				// For each currency.  Default 0 is zero
			for (int numberOfCurrencies = LocalStorageFactory.GetInstance().GetNumberOfCurrencies(), i = 0; i < numberOfCurrencies; i++) {
				
				bool foundAdjustment = false;
				foreach (AccountAdjustmentRecord aRecord in transactionRecord.AdjustmentRecords) {
					if (aRecord.IsCurrencyAdjustment()) {
						int ordinal = LocalStorageFactory.GetInstance().GetCurrencyOrdinal(aRecord.Code);
						// the ordinals should match, so append them at the correct indices
						if (ordinal == i) {
							long amount = aRecord.GetAmountPlusOrMinus();
							stringBuilder.Append(amount);
							foundAdjustment = true;
							break;
						}
					}
				}
				// nothing to add for this item
				if (!foundAdjustment) {
					stringBuilder.Append("0");
				}
				
				//add a comma as long as this isn't the last iteration
				if (i != (numberOfCurrencies - 1)) {
					stringBuilder.Append(",");
				}
			}
			
			// use a triple dash to separate the currency adjustment list from the good adjustment list
			stringBuilder.Append("---");
			
			// Goods follow in record order as code,quantity pairs joined by commas, so two good
			// grants give "boots,1,hat,2".
			bool isFirstGood = true;

			foreach (AccountAdjustmentRecord rec in transactionRecord.AdjustmentRecords) {
				if (rec.IsGoodAdjustment ()) {
					// for each good adjustment, output the code and the amount

					if (!isFirstGood) {
						stringBuilder.Append (",");
					}

					// a good with a duration reports its duration instead of its amount
					long quantity = rec.Duration;
					// A nonzero duration is written instead of the amount, so a good granted for
					// 3600 appears as code,3600.
					if (quantity == 0) {
						quantity = rec.GetAmountPlusOrMinus ();
					}
					stringBuilder.Append (rec.Code).Append (",").Append (quantity);

					isFirstGood = false;
				}
			}


			return stringBuilder.ToString ();
		}

		public static void SetInitialStatus(TransactionStatus status) {
			// Affects only records begun after this call.
			Status = status;
		}

		/// <summary>
		/// Checks a transaction to be incurred to ensure conditions are met to avoid negative balance.
		/// </summary>
		/// <returns>The error code.</returns>
		/// <param name="transactionRecord">Transaction record.</param>
		private EconomyErrorCode CheckBalanceForError (TransactionRecord transactionRecord) {
			
			// Check to ensure if we have sufficient amount of money to carry out this transaction.
			// Grants are let through without a check.
			List<AccountAdjustmentRecord> adjustments = transactionRecord.AdjustmentRecords;
			// Grants are skipped. Every other adjustment is compared on its own with the current
			// stored amount, and the first shortfall returns its error. With a balance of 50, a
			// reduction of 80 gives -30 and returns InsufficientCurrency unless negative balances
			// are allowed.
			foreach (AccountAdjustmentRecord ar in adjustments) {
				if (!ar.IsGrant ()) {
					
					if (ar.IsCurrencyAdjustment ()) {
						if (!EconomyConfiguration.GetInstance().GameConfig.AllowNegativeBalances() &&
							(EconomyManager.GetInstance ().GetVirtualBalance (ar.Code) - ar.Amount) < 0) {
							
							EconomyLog.w (LOG_TAG, "Insufficient Balance for " + ar.Code + " => " + EconomyManager.GetInstance ().GetVirtualBalance (ar.Code) + " doesnt support reducing " + ar.Amount);
							return EconomyErrorCode.InsufficientCurrency;
						}
						
					} else {
						
						// Any adjustment that is not for a currency is checked against inventory
						// under the separate negative-goods setting.
						if (!EconomyConfiguration.GetInstance().GameConfig.AllowNegativeGoods() &&
						   (EconomyManager.GetInstance ().GetQuantityInInventory (ar.Code) - ar.Amount) < 0) {

							EconomyLog.w (LOG_TAG, "Insufficient Inventory for " + ar.Code + " => " + EconomyManager.GetInstance ().GetQuantityInInventory (ar.Code) + " doesnt support removing " + ar.Amount);
							return EconomyErrorCode.InsufficientGoods;
						}

					}
				}
			}
			return EconomyErrorCode.None;
		}

		private string GetEconomyDigestForVirtualTransaction() {
			
			// Gifts and purchases are signed over the item SKU; all other records are signed over
			// the adjustments string.
			if (this.transactionRecord.IsGift() || this.transactionRecord.IsPurchase()) {
				
				return this.GetEconomyDigestForVirtualTransactionWithItem();
				
			} else {
				var listStr = this.GetAdjustmentsStringForReceipt();
				
				return this.GetEconomyDigestForVirtualTransactionWithoutItem(listStr);
			}
			
		}
	}
	
	
	
	
}
