/*
 * Records one economy transaction: its identifier, date, status, optional purchase and reason,
 * receiver fields for gifts, and a list of account adjustment records. AddAdjustment either merges
 * a new adjustment into an existing record of the same kind and code or appends it. The query
 * methods classify the transaction by purchase type, gift fields, status, reason and adjustments.
 * ToDictionary and FromDictionary convert the whole record, including its nested purchase and
 * adjustments, to and from a string-keyed map.
 */
using System;
using System.Collections.Generic;

namespace Economy
{
	/// <summary>
	/// Represents a purchase event offered by the publisher in the form of a transaction.
	/// </summary>
	public class TransactionRecord
	{
		/// <summary>
		/// Transaction identifier
		/// </summary>
		private string transactionIdentifier;
		
		/// <summary>
		/// Date when this transation was created
		/// </summary>
		private DateTime date;
		
		/// <summary>
		/// Status for the transaction
		/// </summary>
		private TransactionStatus status;
		
		/// <summary>
		/// System of charges and credits to account balances that will be created as a result for this
		/// transaction
		/// </summary>
		private List<AccountAdjustmentRecord> adjustmentRecords;
		
		/// <summary>
		/// Associated Purchase
		/// </summary>
		private Purchase purchase;
		
		/// <summary>
		/// Reason for this transaction
		/// </summary>
		private string reason;
		
		private int checkpoint;
		
		private int track;
		
		/// <summary>
		/// Receiver SNID (Gifting)
		/// </summary>
		private Snid receiverSnid;
		
		/// <summary>
		/// ZID of the receiver (Gifting)
		/// </summary>
		private string receiverZid;
		
		/// <summary>
		/// Flag to indicate if this transaction is a transfer between users
		/// </summary>
		private bool transfer;
		
		private string economyDigest;

		/// <summary>
		/// Fills the remaining fields with defaults: checkpoint and track -1, receiver SNID None,
		/// no receiver ZID, not a transfer and no digest, so IsGift is false for such a record.
		/// </summary>
		public TransactionRecord(string transactionIdentifier, DateTime date, TransactionStatus status, Purchase purchase, string reason) : this(transactionIdentifier, date, status, purchase, reason, -1, -1, Snid.None, null, false, null)
		{
			
		}
		
		public TransactionRecord(string transactionIdentifier, DateTime date, TransactionStatus status, Purchase purchase, string reason, int checkpoint, int track, Snid receiverSnid, string receiverZid, bool transfer, string economyDigest)
		{
			this.transactionIdentifier = transactionIdentifier;
			this.date = date;
			this.status = status;
			this.purchase = purchase;
			this.reason = reason;
			this.checkpoint = checkpoint;
			this.track = track;
			this.receiverSnid = receiverSnid;
			this.receiverZid = receiverZid;
			this.transfer = transfer;
			this.economyDigest = economyDigest;
			// The adjustment list starts empty rather than null, so IsEmpty, the filters and
			// AddAdjustment work on a new record, and IsEmpty returns true for it.
			this.adjustmentRecords = new List<AccountAdjustmentRecord>(0);
		}
		
		public string TransactionIdentifier
		{
			get
			{
				return transactionIdentifier;
			}
			private set
			{
				transactionIdentifier = value;
			}
		}
		
		public DateTime Date
		{
			get
			{
				return date;
			}
			private set
			{
				date = value;
			}
		}
		
		public TransactionStatus Status
		{
			get
			{
				return status;
			}
			set
			{
				status = value;
			}
		}
		
		public List<AccountAdjustmentRecord> AdjustmentRecords
		{
			get
			{
				return adjustmentRecords;
			}
			set
			{
				adjustmentRecords = value;
			}
		}
		
		public Purchase Purchase
		{
			get
			{
				return purchase;
			}
			set
			{
				purchase = value;
			}
		}
		
		public string Reason
		{
			get
			{
				return reason;
			}
			private set
			{
				reason = value;
			}
		}
		
		public int Checkpoint
		{
			get
			{
				return checkpoint;
			}
			private set
			{
				checkpoint = value;
			}
		}
		
		public int Track
		{
			get
			{
				return track;
			}
			set
			{
				track = value;
			}
		}
		
		public Snid ReceiverSnid
		{
			get
			{
				return receiverSnid;
			}
			private set
			{
				receiverSnid = value;
			}
		}
		
		public string ReceiverZid
		{
			get
			{
				return receiverZid;
			}
			private set
			{
				receiverZid = value;
			}
		}
		
		public bool IsTransfer
		{
			get
			{
				return transfer;
			}
			private set
			{
				transfer = value;
			}
		}
		
		public string EconomyDigest
		{
			get
			{
				return economyDigest;
			}
			set
			{
				economyDigest = value;
			}
		}

		/// <summary>
		/// Determines whether this is a purchase instance
		/// </summary>
		public bool IsPurchase()
		{
			return purchase != null;
		}
		
		/// <summary>
		/// Determines whether this is a gift purchase instance
		/// </summary>
		public bool IsGift()
		{
			// A gift needs a purchase, a receiver SNID other than None and a non-null receiver
			// ZID; an empty ZID string still counts.
			return IsPurchase() && receiverSnid != Snid.None && receiverZid != null;
		}
		
		/// <summary>
		/// Determines whether this is a purchase instance, and that the object adquired can be only
		/// exchange through transaction
		/// </summary>
		public bool IsVirtualPurchase()
		{
			if (!IsPurchase())
			{
				return false;
			}
			return (purchase is VirtualPurchase);
		}
		
		/// <summary>
		/// Determines whether this is a purchase instance, and that the object adquired has been paid
		/// with real money
		/// </summary>
		public bool IsRealPurchase()
		{
			if (!IsPurchase())
			{
				return false;
			}
			return (purchase is RealMoneyPurchase);
		}
		
		/// <summary>
		/// Determines whether this transaction has a final state: Successful or an error
		/// </summary>
		public bool IsAtFinalState()
		{
			return status == TransactionStatus.Finished || status == TransactionStatus.Failed;
		}

		/// <summary>
		/// True when the list is empty or every record has both Amount and Duration at zero.
		/// Records with amounts 0 and 5 give false, and the loop stops at the first nonzero one.
		/// </summary>
		public bool IsEmpty()
		{
			bool isEmpty = true;
			foreach (AccountAdjustmentRecord adjustmentRecord in this.adjustmentRecords)
			{
				if (adjustmentRecord.Amount != 0L || adjustmentRecord.Duration != 0L)
				{
					isEmpty = false;
					break;
				}
			}
			return isEmpty;
		}
		
		/// <summary>
		/// Builds a new list holding the same record objects in their order. A record that is
		/// neither a currency nor a good adjustment appears neither here nor in
		/// GoodAdjustmentRecords.
		/// </summary>
		public List<AccountAdjustmentRecord> CurrencyAdjustmentRecords()
		{
			List<AccountAdjustmentRecord> list = new List<AccountAdjustmentRecord>(0);
			foreach (AccountAdjustmentRecord adjustmentRecord in adjustmentRecords)
			{
				if (adjustmentRecord.IsCurrencyAdjustment())
				{
					list.Add(adjustmentRecord);
				}
			}
			return list;
		}
		
		public List<AccountAdjustmentRecord> GoodAdjustmentRecords()
		{
			List<AccountAdjustmentRecord> list = new List<AccountAdjustmentRecord>(0);
			foreach (AccountAdjustmentRecord adjustmentRecord in adjustmentRecords)
			{
				if (adjustmentRecord.IsGoodAdjustment())
				{
					list.Add(adjustmentRecord);
				}
			}
			return list;
		}
		
		/// <summary>
		/// Compares the reason with the literal exactly and case-sensitively. The reason must not
		/// be null here or in IsSync, since Equals is called on it.
		/// </summary>
		public bool IsMigration()
		{
			return reason.Equals("__migration");
		}
		
		public bool IsSync()
		{
			return reason.Equals("__sync");
		}
		
		/// <summary>
		/// An adjustment whose kind (currency or good) and Code match an existing record is folded
		/// into the first such record by CombineWithAdjustment and is not stored itself. Otherwise,
		/// and for an adjustment of neither kind, it is appended. Two currency adjustments with
		/// code "coins" thus leave one record.
		/// </summary>
		public void AddAdjustment(AccountAdjustmentRecord adjustment)
		{
			if (adjustment.IsCurrencyAdjustment())
			{
				foreach (AccountAdjustmentRecord record in this.adjustmentRecords)
				{
					if (record.IsCurrencyAdjustment() && record.Code.Equals(adjustment.Code))
					{
						record.CombineWithAdjustment(adjustment);
						return;
					}
				}
			}
			else if (adjustment.IsGoodAdjustment())
			{
				foreach (AccountAdjustmentRecord record in this.adjustmentRecords)
				{
					if (record.IsGoodAdjustment() && record.Code.Equals(adjustment.Code))
					{
						record.CombineWithAdjustment(adjustment);
						return;
					}
				}
			}
			adjustmentRecords.Add(adjustment);
		}
		
		public Dictionary<string, object> ToDictionary()
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary[SerializingConstants.CLASS] = SerializingConstants.TRANSACTION_RECORD;
			dictionary[SerializingConstants.TRANSACTION_IDENTIFIER] = transactionIdentifier;
			dictionary[SerializingConstants.DATE] = DateUtils.DateToISO8601(date);
			// Status and receiver SNID are written as enum names so FromDictionary can read them
			// back with Enum.Parse.
			dictionary[SerializingConstants.STATUS] = status.ToString();
			List<Dictionary<string, object>> list = new List<Dictionary<string, object>>(adjustmentRecords.Count);
			foreach (AccountAdjustmentRecord adjustmentRecord in adjustmentRecords)
			{
				list.Add(adjustmentRecord.ToDictionary());
			}
			dictionary[SerializingConstants.ADJUSTMENT_RECORDS] = list;
			// The purchase key is written only when there is a purchase, and FromDictionary checks
			// for the key before reading it.
			if (purchase != null)
			{
				dictionary[SerializingConstants.PURCHASE] = this.purchase.ToDictionary();
			}
			dictionary[SerializingConstants.REASON] = this.reason;
			dictionary[SerializingConstants.CHECKPOINT] = this.checkpoint;
			dictionary[SerializingConstants.TRACK] = this.track;
			dictionary[SerializingConstants.RECEIVER_SNID] = receiverSnid.ToString();
			dictionary[SerializingConstants.RECEIVER_ZID] = receiverZid;
			dictionary[SerializingConstants.TRANSFER] = this.transfer;
			dictionary[SerializingConstants.ECONOMY_DIGEST] = this.economyDigest;
			return dictionary;
		}
		
		/// <summary>
		/// Returns null for a null or empty map. A status or SNID string that names no enum member
		/// makes Enum.Parse throw. Adjustment entries that are not maps are skipped, and the parsed
		/// list replaces the empty one the constructor created.
		/// </summary>
		public static TransactionRecord FromDictionary(Dictionary<string, object> dictionary)
		{
			Purchase purchase = null;
			if ((dictionary == null) || (dictionary.Count == 0))
			{
				return null;
			}
			if (dictionary.ContainsKey(SerializingConstants.PURCHASE))
			{
				purchase = Economy.Purchase.FromDictionary(DictionaryUtils.GetDictionary(dictionary, SerializingConstants.PURCHASE));
			}
			TransactionRecord record = new TransactionRecord(DictionaryUtils.GetString(dictionary, SerializingConstants.TRANSACTION_IDENTIFIER), DateUtils.DateFromISO8601(DictionaryUtils.GetString(dictionary, SerializingConstants.DATE)), (TransactionStatus) Enum.Parse(typeof(TransactionStatus), DictionaryUtils.GetString(dictionary, SerializingConstants.STATUS)), purchase, DictionaryUtils.GetString(dictionary, SerializingConstants.REASON), DictionaryUtils.GetInt(dictionary, SerializingConstants.CHECKPOINT), DictionaryUtils.GetInt(dictionary, SerializingConstants.TRACK), (Snid) Enum.Parse(typeof(Snid), DictionaryUtils.GetString(dictionary, SerializingConstants.RECEIVER_SNID)), DictionaryUtils.GetString(dictionary, SerializingConstants.RECEIVER_ZID), DictionaryUtils.GetBool(dictionary, SerializingConstants.TRANSFER), DictionaryUtils.GetString(dictionary, SerializingConstants.ECONOMY_DIGEST));
			List<object> entries = DictionaryUtils.GetList(dictionary, SerializingConstants.ADJUSTMENT_RECORDS);
			List<AccountAdjustmentRecord> adjustments = new List<AccountAdjustmentRecord>(entries.Count);
			foreach (object entry in entries)
			{
				if (entry is Dictionary<string, object>)
				{
					adjustments.Add(AccountAdjustmentRecord.FromDictionary((Dictionary<string, object>) entry));
				}
			}
			record.AdjustmentRecords = adjustments;
			return record;
		}
	}
}
