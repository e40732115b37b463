/*
 * Persists economy transaction records, a pending purchase queue and a set of distinct transaction
 * ids through FileUtil databases. Virtual transactions live in an in-memory dictionary that is
 * loaded at construction and written to the TransactionHistory database only by
 * FlushVirtualTransactions. Real purchases are never cached; each change reads, edits and rewrites
 * the whole RealTransactionHistory database. Add and update calls hand a record to the other store
 * when its IsRealPurchase answer or its location doesn't match the method called. The constructor
 * creates missing databases and then runs two one-time migrations in a fixed order:
 * per-transaction files into one history file, then real purchases out into their own file.
 */
using System.Collections.Generic;
using System;
using MiniJSON;

namespace Economy
{
  public class TransactionHistoryFileDao : TransactionHistoryDataAccessObject
  {
    private const string LOG_TAG = "TRANSACTION_HISTORY_FILE_DAO";
    /// <summary>
    /// Virtual transaction cache keyed by TransactionIdentifier; edits here reach disk only through
    /// FlushVirtualTransactions, so anything not flushed is lost when the object goes away.
    /// </summary>
    private Dictionary<string,TransactionRecord> transactionRecords;
    /// <summary>
    /// Guards the cache and the read-modify-write of the real transaction file; C# lock is
    /// reentrant, so a locked method can call another locked method of this class on the same
    /// thread, as AddVirtualTransactionRecord does with AddRealTransactionRecord.
    /// </summary>
    private readonly object transactionLock = new object();
    /// <summary>
    /// Dirty flag read by FlushVirtualTransactions; it lets a flush write an emptied cache, which
    /// the record count alone would treat as nothing to do.
    /// </summary>
    private bool transactionRecordsChanged;

    public TransactionHistoryFileDao()
    {
      // Ensure that we have all our databases created
      if (!FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.PurchaseQueue))
      {
        // Only these three databases are created here; RealTransactionHistory is created by
        // UpgradeSeparateRealTransactions, and its existence is what marks that migration as done.
        FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.PurchaseQueue);
      }

      if (!FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.TransactionHistory))
      {
        FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.TransactionHistory);
      }

      if (!FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.DistinctVirtualTransactions))
      {
        FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.DistinctVirtualTransactions);
      }
      // The dictionary must exist before the upgrade runs, because UpgradeFromSingleTransactions
      // stores migrated records into it and flushes them.
      transactionRecords = new Dictionary<string, TransactionRecord>();

      // First move our single transaction files into our newer version.
      UpgradeFromSingleTransactions();
      // Load this after upgrading!
      transactionRecords = GetTransactionRecordsFromFile(FileUtil.DatabaseType.TransactionHistory);

      // Next Upgrade for separate real transaction file.
      UpgradeSeparateRealTransactions();
    }

    public void WipeAll()
    {
      // The two history files and the cache are reset under the lock, while the purchase queue
      // below is not.
      lock (transactionLock)
      {
        if (FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.TransactionHistory))
        {
          FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.TransactionHistory);
          // Wiping and then recreating keeps each database present, so later IsDatabaseExist
          // checks and reads find an empty database.
          FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.TransactionHistory);
        }
        if (FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.RealTransactionHistory))
        {
          FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.RealTransactionHistory);
          FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.RealTransactionHistory);
        }
        transactionRecords.Clear();
        // Clearing the flag with the cache empty makes the next FlushVirtualTransactions return
        // without writing.
        transactionRecordsChanged = false;
      }

      if (FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.PurchaseQueue))
      {
        FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.PurchaseQueue);
        FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.PurchaseQueue);
      }
    }

    /// <summary>
    /// Gets all persisted transactions records from our transaction database file.
    /// </summary>
    public List<TransactionRecord> GetTransactionRecords()
    {
      // The result joins the cached virtual records, which may hold unflushed changes, with real
      // records read fresh from disk on every call; two virtual records in memory and one real
      // record on file give a list of three.
      lock (transactionLock)
      {
        // Grab a copy of all the transactionRecords of this database and return it
        var output = new List<TransactionRecord>(0);

        foreach (KeyValuePair<string, TransactionRecord> pair in transactionRecords)
        {
          output.Add(pair.Value);
        }
        foreach (KeyValuePair<string, TransactionRecord> pair in GetTransactionRecordsFromFile(FileUtil.DatabaseType.RealTransactionHistory))
        {
          output.Add(pair.Value);
        }

        return output;
      }
    }

    public bool AddVirtualTransactionRecord(TransactionRecord record)
    {
      lock (transactionLock)
      {
        // A real purchase is passed to the real file instead; AddRealTransactionRecord sends
        // non-real records back here, and because each side checks IsRealPurchase the opposite
        // way, the two calls don't bounce back and forth.
        if (!record.IsRealPurchase())
        {
          // Indexer assignment replaces any record that already has the same identifier.
          transactionRecords[record.TransactionIdentifier] = record;
          transactionRecordsChanged = true;
          return true;
        }
        EconomyLog.w(LOG_TAG, "Trying to add a real purcahse into virtual records");
        return AddRealTransactionRecord(record);
      }
    }

    public bool UpdateVirtualTransactionStatus(string transactionIdentifier, TransactionStatus status)
    {
      lock (transactionLock)
      {
        // Only records in the cache are handled here; an identifier not found falls through to the
        // real transaction file, and false comes back only when neither store holds it.
        if (transactionRecords.ContainsKey(transactionIdentifier))
        {
          TransactionRecord record = transactionRecords[transactionIdentifier];
          // A virtual record reaching Finished or Failed is removed rather than updated, so it
          // drops out of the history; a real record held in the cache keeps the new status.
          if (!record.IsRealPurchase() && (status == TransactionStatus.Finished || status == TransactionStatus.Failed))
          {
            return DeleteVirtualTransactionRecord(transactionIdentifier);
          }
          record.Status = status;
          transactionRecords[transactionIdentifier] = record;
          transactionRecordsChanged = true;
          return true;
        }
        EconomyLog.w(LOG_TAG, "Trying to update status of missing vTxn");
        return UpdateRealTransactionStatus(transactionIdentifier, status);
      }
    }

    public bool UpdateVirtualTransactionDigestAndStatus(string transactionIdentifier, string digest, TransactionStatus status)
    {
      lock (transactionLock)
      {
        if (transactionRecords.ContainsKey(transactionIdentifier))
        {
          TransactionRecord record = transactionRecords[transactionIdentifier];
          // Same end-state rule as UpdateVirtualTransactionStatus: a finished or failed virtual
          // record is deleted and the digest is not stored.
          if (!record.IsRealPurchase() && (status == TransactionStatus.Finished || status == TransactionStatus.Failed))
          {
            return DeleteVirtualTransactionRecord(transactionIdentifier);
          }
          record.EconomyDigest = digest;
          record.Status = status;
          transactionRecords[transactionIdentifier] = record;
          transactionRecordsChanged = true;
          return true;
        }
        EconomyLog.w(LOG_TAG, "Trying to update digest and status of missing vTxn");
        return UpdateRealTransactionDigestAndStatus(transactionIdentifier, digest, status);
      }
    }

    public bool DeleteVirtualTransactionRecord(string transactionIdentifier)
    {
      lock (transactionLock)
      {
        // Removing a missing identifier does nothing, yet the method still marks the cache changed
        // and returns true.
        transactionRecords.Remove(transactionIdentifier);
        transactionRecordsChanged = true;
        return true;
      }
    }

    public bool UpdateVirtualTransactionTrack(string transactionIdentifier, int track)
    {
      lock (transactionLock)
      {
        if (transactionRecords.ContainsKey(transactionIdentifier))
        {
          TransactionRecord record = transactionRecords[transactionIdentifier];
          // Neither this method nor AddAdjustmentToVirtualTransaction sets the dirty flag; the
          // change is written by the next flush as long as the cache holds any record.
          if (record != null)
          {
            record.Track = track;
            transactionRecords[transactionIdentifier] = record;
            return true;
          }
        }
        // False means the identifier isn't in the cache; the real transaction file is not
        // searched.
        return false;
      }
    }

    public bool AddAdjustmentToVirtualTransaction(string transactionIdentifier, AccountAdjustmentRecord adjustment)
    {
      lock (transactionLock)
      {
        if (transactionRecords.ContainsKey(transactionIdentifier))
        {
          TransactionRecord record = transactionRecords[transactionIdentifier];
          if (record != null)
          {
            record.AddAdjustment(adjustment);
            transactionRecords[transactionIdentifier] = record;
            return true;
          }
        }
        return false;
      }
    }

    public void UpdateIncurredVirtualTransactionsTrack(int track, int checkpoint)
    {
      lock (transactionLock)
      {
        // The loop runs over a copied list because it writes into the dictionary, and writing to a
        // Dictionary while enumerating it can make the enumerator throw.
        foreach (KeyValuePair<string, TransactionRecord> pair in new List<KeyValuePair<string, TransactionRecord>>(transactionRecords))
        {
          if (pair.Value.Status == TransactionStatus.Incurred)
          {
            TransactionRecord record = pair.Value;
            if (record == null) continue;
            // Only Incurred records at or before the checkpoint get the track; with checkpoint 5,
            // records at checkpoints 3 and 5 are updated and one at 7 is left alone.
            if (record.Checkpoint <= checkpoint)
            {
              record.Track = track;
              transactionRecords[record.TransactionIdentifier] = record;
            }
          }
        }
      }
    }

    public void UpdateIncurredVirtualTransactionsStatus(List<string> transactionIdentifiers)
    {
      lock (transactionLock)
      {
        // Copied for the same reason as in UpdateIncurredVirtualTransactionsTrack, since matching
        // records are written back during the loop.
        foreach (KeyValuePair<string, TransactionRecord> pair in new List<KeyValuePair<string, TransactionRecord>>(transactionRecords))
        {
          if (pair.Value.Status == TransactionStatus.Incurred)
          {
            TransactionRecord record = pair.Value;
            if (record == null) continue;
            // Listed identifiers that are absent from the cache, or whose record isn't Incurred,
            // are ignored; List.Contains scans the whole list for each cached record.
            if (transactionIdentifiers.Contains(record.TransactionIdentifier))
            {
              record.Status = TransactionStatus.Pending;
              transactionRecords[pair.Key] = record;
              transactionRecordsChanged = true;
            }
          }
        }
      }
    }

    public bool AddRealTransactionRecord(TransactionRecord record)
    {
      lock (transactionLock)
      {
        if (record.IsRealPurchase())
        {
          // The whole real file is read, one entry is set (replacing any with the same
          // identifier), and the whole file is written back.
          Dictionary<string, TransactionRecord> realTransactions = GetTransactionRecordsFromFile(FileUtil.DatabaseType.RealTransactionHistory);
          realTransactions[record.TransactionIdentifier] = record;
          WriteTransactionsToFile(realTransactions, FileUtil.DatabaseType.RealTransactionHistory);
        }
        else
        {
          EconomyLog.e(LOG_TAG, "Cannot add virtual transaction to Real Transaction File");
          AddVirtualTransactionRecord(record);
        }
        // True is returned on both branches, including when the record was sent to the virtual
        // cache.
        return true;
      }
    }

    public bool DeleteRealTransactionRecord(string transactionIdentifier)
    {
      lock (transactionLock)
      {
        // The file is rewritten even when the identifier isn't present, and true is returned
        // either way.
        Dictionary<string, TransactionRecord> realTransactions = GetTransactionRecordsFromFile(FileUtil.DatabaseType.RealTransactionHistory);
        if (realTransactions.ContainsKey(transactionIdentifier))
        {
          realTransactions.Remove(transactionIdentifier);
        }
        WriteTransactionsToFile(realTransactions, FileUtil.DatabaseType.RealTransactionHistory);
        return true;
      }
    }

    public bool UpdateRealTransactionStatus(string transactionIdentifier, TransactionStatus status)
    {
      lock (transactionLock)
      {
        Dictionary<string, TransactionRecord> realTransactions = GetTransactionRecordsFromFile(FileUtil.DatabaseType.RealTransactionHistory);
        // A missing identifier returns false without writing the file.
        if (!realTransactions.ContainsKey(transactionIdentifier))
        {
          return false;
        }
        // Setting a property through the dictionary indexer compiles only because
        // TransactionRecord is a reference type, so the record held in the dictionary is changed
        // directly.
        realTransactions[transactionIdentifier].Status = status;
        WriteTransactionsToFile(realTransactions, FileUtil.DatabaseType.RealTransactionHistory);
        return true;
      }
    }

    public bool UpdateRealTransactionDigestAndStatus(string transactionIdentifier, string digest, TransactionStatus status)
    {
      lock (transactionLock)
      {
        Dictionary<string, TransactionRecord> realTransactions = GetTransactionRecordsFromFile(FileUtil.DatabaseType.RealTransactionHistory);
        if (!realTransactions.ContainsKey(transactionIdentifier))
        {
          return false;
        }
        // Identical read-modify-write to UpdateRealTransactionStatus, with the digest set on the
        // same record before the single write.
        realTransactions[transactionIdentifier].Status = status;
        realTransactions[transactionIdentifier].EconomyDigest = digest;
        WriteTransactionsToFile(realTransactions, FileUtil.DatabaseType.RealTransactionHistory);
        return true;
      }
    }
    /// <summary>
    /// Add Item Purchase To Queue
    /// </summary>
    /// <returns>
    /// AddItemPurchaseToQueue does not use locks because it will
    /// only be called in a lock in the VirtualGoodsModel
    /// </returns>
    public bool AddItemPurchaseToQueue(string receiptId, string jsonData)
    {
      Dictionary<string, string> purchaseQueue = GetItemPurchaseQueue();
      // A second entry for the same receipt replaces the first.
      purchaseQueue[receiptId] = jsonData;
      return SetItemPurchaseQueue(purchaseQueue);
    }
    /// <summary>
    /// Sets the item purchase pending approval in queue.
    /// </summary>
    /// <returns>
    /// SetItemPurchasePendingApprovalInQueue does not use locks because it will
    /// only be called in a lock in the StoreFrontModel
    /// </returns>
    public bool SetItemPurchasePendingApprovalInQueue(string receiptId)
    {
     // insert purchasePending true
      Dictionary<string, string> purchaseQueue = GetItemPurchaseQueue();
      try {
        // A missing receipt throws here and the method returns false.
        var jsondata = purchaseQueue[receiptId];
        Dictionary<string, object> currObject;
        if(jsondata != null) {
          // Keys already in the stored JSON object are kept; only the pending-approval key is
          // added or overwritten before the object is serialized again.
          currObject = (Dictionary<string,object>)Json.Deserialize(jsondata);
        } else {
          // The data should already have been there. This shouldn't happen
          currObject = new Dictionary<string,object>();
        }
        // adding the new value that indicates that these items were not received from Unity purchase
        currObject[StoreFrontConstants.PURCHASE_PENDING_APPROVAL] = true;
        purchaseQueue[receiptId] = Json.Serialize(currObject);
        return SetItemPurchaseQueue(purchaseQueue);
      } catch (Exception) {
        // Any failure, including a missing receipt or a stored value that isn't a JSON object,
        // returns false before SetItemPurchaseQueue runs, so the queue on disk stays unchanged.
        return false;
      }
    }
    /// <summary>
    /// Gets the item variant from queue.
    /// </summary>
    /// <returns>GetItemVariantFromQueue does not use locks because it will
    /// only be called in a lock in the StoreFrontModel</returns>
    public string GetItemVariantFromQueue(string receiptId)
    {
      Dictionary<string, string> purchaseQueue = GetItemPurchaseQueue();
      string variantCode = null;
      try {
        var jsondata = purchaseQueue[receiptId];
        if(jsondata != null) {
          Dictionary<string, object> innerDict = (Dictionary<string,object>)Json.Deserialize(jsondata);
          variantCode = DictionaryUtils.GetString(innerDict, StoreFrontConstants.VARIANT_CODE);
        }
      } catch (Exception) {
        // A missing receipt, or a stored value that fails to read as a JSON object, leads here:
        // the result is null when the receipt is absent and otherwise the raw stored string
        // itself.
        purchaseQueue.TryGetValue(receiptId, out variantCode);
      }
      return variantCode;
    }
    /// <summary>
    /// Gets the tracking identifier from queue.
    /// </summary>
    /// <returns>
    /// GetTrackingIdFromQueue does not use locks because it will
    /// only be called in a lock in the StoreFrontModel
    /// </returns>
    public string GetTrackingIdFromQueue(string receiptId)
    {
      Dictionary<string, string> purchaseQueue = GetItemPurchaseQueue();
      string trackingId = null;
      // A missing receipt gives null; unlike GetItemVariantFromQueue there is no catch, so an
      // exception from the cast reaches the caller.
      if (purchaseQueue.ContainsKey(receiptId))
      {
        var jsondata = purchaseQueue[receiptId];
        Dictionary<string, object> innerDict = (Dictionary<string, object>)Json.Deserialize(jsondata);
        trackingId = DictionaryUtils.GetString(innerDict, StoreFrontConstants.TRACKING_ID);
        return trackingId;
      }
      return null;
    }
    /// <summary>
    /// Gets the purchase pending approval.
    /// </summary>
    /// <returns>GetPurchasePendingApproval does not use locks because it will
    /// only be called in a lock in the StoreFrontModel</returns>
    public bool GetPurchasePendingApproval(string receiptId)
    {
      Dictionary<string, string> purchaseQueue = GetItemPurchaseQueue();
      bool purchasePending = false;
      // False is returned when the receipt is missing or its JSON has no pending-approval key.
      if (purchaseQueue.ContainsKey(receiptId))
      {
        var jsondata = purchaseQueue[receiptId];
        Dictionary<string, object> currObject = (Dictionary<string,object>)Json.Deserialize(jsondata);
        // this way if it doen't work then it'll return False
        purchasePending = DictionaryUtils.OptBool(currObject, StoreFrontConstants.PURCHASE_PENDING_APPROVAL, false);
      }
      return purchasePending;
    }

    /// <summary>
    /// Gets the additional properties.
    /// </summary>
    /// <returns>GetAdditionalProperties does not use locks because it will
    /// only be called in a lock in the StoreFrontModel</returns>
    public string GetAdditionalPropertiesFromQueue(string receiptId)
    {
      Dictionary<string, string> purchaseQueue = GetItemPurchaseQueue();
      string additionalProperties = null;
      if (purchaseQueue.ContainsKey(receiptId))
      {
        var jsondata = purchaseQueue[receiptId];
        if(jsondata != null) {
          Dictionary<string, object> innerDict = (Dictionary<string, object>)Json.Deserialize(jsondata);
          // Null is returned when the receipt, its data or the additional-properties key is
          // absent.
          if(innerDict.ContainsKey(StoreFrontConstants.ADDITIONAL_PROPERTIES)) {
            additionalProperties = DictionaryUtils.GetString(innerDict, StoreFrontConstants.ADDITIONAL_PROPERTIES);
          }
        }
      }
      return additionalProperties;
    }
    /// <summary>
    /// Deletes the item purchase from queue.
    /// </summary>
    /// <returns>DeleteItemPurchaseFromQueue does not use locks because it will
    /// only be called in a lock in the VirtualGoodsModel</returns>
    public bool DeleteItemPurchaseFromQueue(string receiptId)
    {
      Dictionary<string, string> purchaseQueue = GetItemPurchaseQueue();
      if (purchaseQueue.ContainsKey(receiptId)) {
        purchaseQueue.Remove(receiptId);
      }
      // The queue is written back even when the receipt wasn't present, and true is returned
      // either way.
      return SetItemPurchaseQueue(purchaseQueue);
    }

    public bool SetItemPurchaseQueue(Dictionary<string, string> purchaseQueue)
    {
      // Convert to Dictionary<string, object>
      Dictionary<string, object> output = new Dictionary<string, object>();
      // Copying into a Dictionary<string, object> is needed because WriteOne takes that type, and
      // a Dictionary<string, string> cannot be passed where a Dictionary<string, object> is
      // expected.
      foreach( KeyValuePair<string, string> pair in purchaseQueue)
      {
	      output[pair.Key] = pair.Value;
      }
      FileUtil.GetInstance().WriteOne(FileUtil.DatabaseType.PurchaseQueue, output);
      // The result is always true; the queue is stored as one object mapping each receipt id to
      // its JSON string.
      return true;
    }
    /// <summary>
    /// Gets the item purchase queue.
    /// </summary>
    /// <returns>GetItemPurchaseQueue does not use locks because it will
    /// only be called in a lock in the VirtualGoodsModel</returns>
    public Dictionary<string, string> GetItemPurchaseQueue()
    {
      Dictionary<string, object> fromFile = FileUtil.GetInstance().ReadOne(FileUtil.DatabaseType.PurchaseQueue);
      Dictionary<string, string> output = new Dictionary<string, string>();
      // A null read gives an empty queue, so callers can add to it and write it back.
      if (fromFile != null)
      {
        foreach (KeyValuePair<string, object> pair in fromFile)
        {
          // Each value is turned into a string with ToString, undoing the widening done in
          // SetItemPurchaseQueue.
          output[pair.Key] = pair.Value.ToString();
        }
      }
      return output;
    }

    public void FlushVirtualTransactions()
    {
      lock (transactionLock)
      {
        // The write is skipped only when nothing changed and the cache is empty; after deleting
        // the last record the flag is set, so an empty list is written and the file is emptied,
        // and a non-empty cache is always written.
        if (!transactionRecordsChanged && transactionRecords.Count == 0)
        {
          return;
        }
        WriteTransactionsToFile(transactionRecords, FileUtil.DatabaseType.TransactionHistory);
        transactionRecordsChanged = false;
      }
    }

    /// <summary>
    /// Each stored dictionary becomes a record keyed by its own identifier, so a later entry with
    /// the same identifier replaces an earlier one.
    /// </summary>
    private Dictionary<string, TransactionRecord> GetTransactionRecordsFromFile(FileUtil.DatabaseType dbType)
    {
      var transactions = new Dictionary<string, TransactionRecord>();
      List<Dictionary<string, object>> readArray = FileUtil.GetInstance().Read(dbType);
      foreach (Dictionary<string, object> transactionDictionary in readArray)
      {
        TransactionRecord record = TransactionRecord.FromDictionary(transactionDictionary);
        transactions[record.TransactionIdentifier] = record;
      }
      return transactions;
    }

    private bool WriteTransactionsToFile(Dictionary<string, TransactionRecord> transactions, FileUtil.DatabaseType dbType)
    {
      var transactionArray = new List<Dictionary<string, object>>(transactions.Count);

      foreach (KeyValuePair<string, TransactionRecord> pair in transactions)
      {
        // Null entries are left out, so a null in the map is dropped from the file on the next
        // write.
        if (pair.Value != null)
        {
          transactionArray.Add(pair.Value.ToDictionary());
        }
      }
      FileUtil.GetInstance().Write(dbType, transactionArray);
      return true;
    }

    // Migration methods
    private Dictionary<string, TransactionStatus> GetTransactionIdsFromFile()
    {
      Dictionary<string, object> fromFile = FileUtil.GetInstance().ReadOne(FileUtil.DatabaseType.TransactionIdentifiers);
      var output = new Dictionary<string,TransactionStatus>();
      if (fromFile != null){
        foreach (KeyValuePair<string, object> pair in fromFile)
        {
          // Enum.Parse accepts a member name or numeric string and throws on any other value,
          // which would stop the migration during construction.
          output[pair.Key] = (TransactionStatus)Enum.Parse(typeof(TransactionStatus), pair.Value.ToString());
        }
      }
      return output;
    }

    private TransactionRecord GetTransactionFromFile(string transactionIdentifier)
    {
      Dictionary<string, object> fromFile = FileUtil.GetInstance().ReadOne(GetTransactionIdentifierKey(transactionIdentifier));
      return TransactionRecord.FromDictionary(fromFile);
    }

    private bool DeleteTransactionFromFile(string transactionIdentifier)
    {

      FileUtil.GetInstance().WipeFile(GetTransactionIdentifierKey(transactionIdentifier));
      return true;
    }

    private string GetTransactionIdentifierKey(string transactionIdentifier)
    {
      // Each record in the older format was stored under this prefix followed by its identifier.
      return "transaction-" + transactionIdentifier;
    }

    private bool UpgradeFromSingleTransactions()
    {
      // The older id index is the marker for this migration; once it is wiped, later constructions
      // return false here.
      if (!FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.TransactionIdentifiers))
      {
        return false;
      }

      Dictionary<string, TransactionStatus> transactionIds = GetTransactionIdsFromFile();
      foreach (KeyValuePair<string, TransactionStatus> pair in transactionIds)
      {
        // Only the keys of the index are used; each record's status comes from its own file.
        transactionRecords[pair.Key] = GetTransactionFromFile(pair.Key);
        transactionRecordsChanged = true;
      }
      // The migrated records are written to the new history file before the index and the single
      // files are wiped, so they reach the new file before anything old is deleted.
      FlushVirtualTransactions();

      // Wipe our file of Single IDs upon completion
      FileUtil.GetInstance().WipeFile(FileUtil.DatabaseType.TransactionIdentifiers);

      // Now that we've moved into new format, delete our singles
      foreach (KeyValuePair<string, TransactionStatus> pair in transactionIds) {
        DeleteTransactionFromFile(pair.Key);
      }
      return true;
    }

    private void UpgradeSeparateRealTransactions()
    {
      // If we already have a real transaction file, we've upgraded.
      if (FileUtil.GetInstance().IsDatabaseExist(FileUtil.DatabaseType.RealTransactionHistory))
      {
         return;
      }
      // Creating the file first also marks this migration as done for every later construction,
      // even when no real purchase is found.
      FileUtil.GetInstance().CreateDatabase(FileUtil.DatabaseType.RealTransactionHistory);

      // Real records are gathered into a list first because removing entries from the dictionary
      // while enumerating it can make the enumerator throw.
      var realTransactions = new List<TransactionRecord>(0);
      foreach (KeyValuePair<string, TransactionRecord> pair in transactionRecords)
      {
        if (pair.Value != null && pair.Value.IsRealPurchase())
        {
          realTransactions.Add(pair.Value);
        }
      }
      if (realTransactions.Count > 0)
      {
        // Reading the just-created file and merging into it keeps any records it already contains
        // rather than replacing them.
        Dictionary<string, TransactionRecord> newRealTransactions = GetTransactionRecordsFromFile(FileUtil.DatabaseType.RealTransactionHistory);
        // Put real transactions into new file
        foreach (TransactionRecord transaction in realTransactions)
        {
          newRealTransactions[transaction.TransactionIdentifier] = transaction;
        }
        WriteTransactionsToFile(newRealTransactions, FileUtil.DatabaseType.RealTransactionHistory);

        // Remove from Virtual Transactions
        foreach (TransactionRecord transaction in realTransactions)
        {
          // Real records are removed from the cache only after the real file has been written.
          transactionRecords.Remove(transaction.TransactionIdentifier);
        }
        // Flagging and flushing rewrites the virtual history without the real records that were
        // moved.
        transactionRecordsChanged = true;
        FlushVirtualTransactions();
      }
    }

    public bool IsTransactionIdDistinct(string transactionId)
    {
      Dictionary<string, object> distinctTransactions = GetDistinctTransactionIds();
      // True means the id has not been inserted yet; the database stores ids as keys with the
      // value true, so only key presence matters.
      return !distinctTransactions.ContainsKey(transactionId);
    }
    public bool InsertDistinctTransactionId(string transactionId)
    {
      Dictionary<string, object> distinctTransactions = GetDistinctTransactionIds();
      // Reinserting an id that is already present just sets the same key again.
      distinctTransactions[transactionId] = true;
      FileUtil.GetInstance().WriteOne(FileUtil.DatabaseType.DistinctVirtualTransactions, distinctTransactions);
      return true;
    }
    public Dictionary<string, object> GetDistinctTransactionIds()
    {
      // The returned dictionary comes straight from ReadOne; the database is created in the
      // constructor, but this method itself does no null check.
      return FileUtil.GetInstance().ReadOne(FileUtil.DatabaseType.DistinctVirtualTransactions);
    }
  }
}
