using System;
using System.Collections.Generic;

namespace Economy {
  public sealed class EconomyTransactionManager {
    private const string LOG_TAG = "ECONOMY_TRANSACTION_MANAGER";

    private static volatile EconomyTransactionManager instance = new EconomyTransactionManager();

    /// <summary>
    /// The server status that marks a transaction as permanently rejected; every other error code
    /// is retried.
    /// </summary>
    private static readonly int SERVER_REJECTED_ERROR_CODE = AbstractRemoteService.SERVER_REJECTED_REQUEST_CODE;

    private EconomyTransactionManager() {}

    public static EconomyTransactionManager GetInstance()
    {
      return instance;
    }

    private Dictionary<string, EconomyTransaction> ongoingTransactions = new Dictionary<string, EconomyTransaction>();

    private Dictionary<string, TransactionRecord> incurredTransactions = new Dictionary<string, TransactionRecord>();

    private readonly object transactionsLock = new object();

    private List<TransactionRecord> transactionQueue = new List<TransactionRecord>(1);

    private readonly object transactionQueueLock = new object();

    private readonly object sendTransactionsToServerLock = new object();

    // For batch tuning
    private int transactionMaxBatchSize = DefaultRuntimeValues.TRANSACTION_MAX_BATCH_SIZE;

    private int transactionQueueSendTrigger = DefaultRuntimeValues.TRANSACTION_QUEUE_SEND_TRIGGER;

    private bool isSendingTransactionsToServer;

    private bool pauseSendingTransactions;

    private bool hasStarted;

    private readonly object startupLock = new object();

    public void Startup()
    {
      // Startup loads state only once; repeated calls return at once. Incurred records load before
      // queued ones, and queued records go through the usual queue filters.
      lock (startupLock) {
        if (hasStarted) {
          return;
        }

        // Populate incurred transactions
        List<TransactionRecord> incurredTransactions = LocalStorageFactory.GetInstance().GetIncurredVirtualTransactions();
        foreach (TransactionRecord record in incurredTransactions)
        {
          this.incurredTransactions[record.TransactionIdentifier] = record;
        }

        // Populate queued transactions
        List<TransactionRecord> queuedTransactions = LocalStorageFactory.GetInstance().GetPendingVirtualTransactions();
        foreach (TransactionRecord record in queuedTransactions)
        {
          AddTransactionToQueue(record);
        }

        hasStarted = true;
      }
    }

    public string PurchaseVirtual(Item item, string currencyCode, long quantity, int checkpoint, int track)
    {
      if (quantity <= 0) {
        throw new ArgumentException("quantity must be greater than zero");
      }

      if (item.Stereotype != Stereotype.None && item.Stereotype != Stereotype.Subscription) {
        throw new ArgumentException("item's stereotype must be purchasable or subscription");
      }

      // Free items skip currency validation, but a price is still looked up with the code given,
      // which may be null.
      if (!item.IsFree) {
        ValidateCurrencyCode(currencyCode);
      }

      EconomyTransaction economyTransaction = EconomyTransactionPool.NewEconomyTransaction();
      Price price = item.GetVirtualPrice(currencyCode);

      economyTransaction.CreateVirtualTransaction(item, price, quantity, checkpoint, track);

      string transactionIdentifier = economyTransaction.TransactionIdentifier;

      // Recycle economyTransaction at the end
      EconomyTransactionPool.Recycle(economyTransaction);

      return transactionIdentifier;
    }

    public string RewardVirtual(Item item, long quantity, int checkpoint, int track)
    {
      if (quantity <= 0) {
        throw new ArgumentException("quantity must be greater than zero");
      }

      if (item.Stereotype != Stereotype.Reward) {
        throw new ArgumentException("item's stereotype must be reward");
      }

      EconomyTransaction economyTransaction = EconomyTransactionPool.NewEconomyTransaction();
      economyTransaction.CreateVirtualTransaction(item, null, quantity, checkpoint, track);

      string transactionIdentifier = economyTransaction.TransactionIdentifier;

      // Recycle economyTransaction at the end
      EconomyTransactionPool.Recycle(economyTransaction);

      return transactionIdentifier;
    }

    public string SpendVirtual(Item item, long quantity, int checkpoint, int track)
    {
      if (quantity <= 0) {
        throw new ArgumentException("quantity must be greater than zero");
      }

      if (item.Stereotype != Stereotype.Spend) {
        throw new ArgumentException("item's stereotype must be spend");
      }

      EconomyTransaction economyTransaction = EconomyTransactionPool.NewEconomyTransaction();
      economyTransaction.CreateVirtualTransaction(item, null, quantity, checkpoint, track);

      string transactionIdentifier = economyTransaction.TransactionIdentifier;

      // Recycle economyTransaction at the end
      EconomyTransactionPool.Recycle(economyTransaction);

      return transactionIdentifier;
    }

    public string ExchangeVirtual(Item item, long quantity, int checkpoint, int track)
    {
      if (quantity <= 0) {
        throw new ArgumentException("quantity must be greater than zero");
      }

      if (item.Stereotype != Stereotype.Exchange) {
        throw new ArgumentException("item's stereotype must be exchange");
      }

      EconomyTransaction economyTransaction = EconomyTransactionPool.NewEconomyTransaction();
      economyTransaction.CreateVirtualTransaction(item, null, quantity, checkpoint, track);

      string transactionIdentifier = economyTransaction.TransactionIdentifier;

      // Recycle economyTransaction at the end
      EconomyTransactionPool.Recycle(economyTransaction);

      return transactionIdentifier;
    }

    public string PurchaseVirtualGift(Item item, string currencyCode, long quantity, int checkpoint, int track, Snid snid, string zid)
    {
      if (quantity <= 0) {
        throw new ArgumentException("quantity must be greater than zero");
      }

      ValidateCurrencyCode(currencyCode);

      EconomyTransaction economyTransaction = EconomyTransactionPool.NewEconomyTransaction();
      Price price = item.GetVirtualPrice(currencyCode);

      economyTransaction.PurchaseVirtualGift(item, price, quantity, checkpoint, track, snid, zid);

      string transactionIdentifier = economyTransaction.TransactionIdentifier;

      // Recycle economyTransaction at the end
      EconomyTransactionPool.Recycle(economyTransaction);

      return transactionIdentifier;
    }

    public bool CheckBalance(Item item, string currencyCode, long quantity)
    {
      if (quantity <= 0) {
        throw new ArgumentException("quantity must be greater than zero");
      }

      // With no currency, reward items and free purchasable or subscription items always pass; any
      // other kind besides Spend or Exchange throws.
      if (currencyCode == null) {
        if (item.Stereotype == Stereotype.Reward) {
          return true;
        }

        if (item.Stereotype == Stereotype.None || item.Stereotype == Stereotype.Subscription) {
          if (item.IsFree) {
	        return true;
          }
        }

        if (item.Stereotype != Stereotype.Spend && item.Stereotype != Stereotype.Exchange) {
          throw new ArgumentException("Check balance expected an item with stereotype Spend or Exchange");
        }
      }
      else {
        ValidateCurrencyCode(currencyCode);
      }

      // A currency code only matters for real money purchases; for other kinds it is dropped so no
      // price is looked up.
      if (currencyCode != null && item.Stereotype != Stereotype.None && item.Stereotype != Stereotype.Subscription) {
        // Not a real money purchase, set currency to null
        currencyCode = null;
      }

      EconomyTransaction economyTransaction = EconomyTransactionPool.NewEconomyTransaction();

      Price price = null;
      if (currencyCode != null) {
        price = item.GetVirtualPrice(currencyCode);
      } 

      // use -1 as the checkpoint. Allows a retry in the case where the server ordering does not match the client ordering
      economyTransaction.PrepareVirtualTransaction(item, price, quantity, -1, LocalStorageFactory.GetInstance().GetTrack());

      bool balanced = economyTransaction.CheckBalance();

      // Recycle economyTransaction at the end
      EconomyTransactionPool.Recycle(economyTransaction);

      return balanced;
    }

    /*
     * Methods for managing ongoing transactional purchases
     */
    public EconomyTransaction BeginTransferTransaction(string reason, int checkpoint, int track, Snid receiverSnid, string receiverZid)
    {
      EconomyTransaction economyTransaction = EconomyTransactionPool.NewEconomyTransaction();

      economyTransaction.BeginTransaction(null, reason, checkpoint, track, receiverSnid, receiverZid, true, false);

      lock (transactionsLock) {
        ongoingTransactions[economyTransaction.TransactionIdentifier] = economyTransaction;
      }

      return economyTransaction;
    }

    public EconomyTransaction BeginTransaction(string reason, int checkpoint, int track, bool isSet)
    {
      EconomyTransaction economyTransaction = EconomyTransactionPool.NewEconomyTransaction();

      economyTransaction.BeginTransaction(null, reason, checkpoint, track, Snid.None, null, false, isSet);

      lock (transactionsLock) {
        ongoingTransactions[economyTransaction.TransactionIdentifier] = economyTransaction;
      }

      return economyTransaction;
    }

    public bool BeginTransaction(string transactionId, string reason, int checkpoint, int track, bool isSet)
    {
      // Make sure the transaction id is distinct
      if (!LocalStorageFactory.GetInstance().IsTransactionIdDistinct(transactionId)) {
        EconomyLog.i(LOG_TAG, "Duplicate Transaction Identifier for Virtual Transaction detected");
        return false;
      }

      EconomyTransaction economyTransaction = EconomyTransactionPool.NewEconomyTransaction(transactionId);

      economyTransaction.BeginTransaction(null, reason, checkpoint, track, Snid.None, null, false, isSet);

      lock (transactionsLock) {
        ongoingTransactions[economyTransaction.TransactionIdentifier] = economyTransaction;
      }

      // Add the transaction id to the list of distinct ids so that it doesn't reapply later
      LocalStorageFactory.GetInstance().InsertDistinctTransactionId(transactionId);

      return true;
    }

    public void GrantVirtualCurrency(string transactionId, string currencyCode, long amount)
    {
      EconomyTransaction economyTransaction = null;
      // The id check and the lookup share one lock, but the call that follows runs outside it, so
      // a concurrent discard or commit can recycle the transaction while it is still being used.
      lock (transactionsLock) {
        /*
         * If the transaction is no longer in the map of ongoing transaction, it means it was already committed.
         * In those cases, we want to fail and not continue with the granting of the item
         */
        if (IsInvalidId(transactionId)) {
          return;
        }
        economyTransaction = ongoingTransactions[transactionId];
      }
      economyTransaction.GrantVirtualCurrency(currencyCode, amount);
    }

    public void ReduceVirtualCurrency(string transactionId, string currencyCode, long amount)
    {
      EconomyTransaction economyTransaction = null;
      lock (transactionsLock) {
        /*
         * If the transaction is no longer in the map of ongoing transaction, it means it was already committed.
         * In those cases, we want to fail and not continue with the granting of the item
         */
        if (IsInvalidId(transactionId)) {
          return;
        }
        economyTransaction = ongoingTransactions[transactionId];
      }
      economyTransaction.ReduceVirtualCurrency(currencyCode, amount);
    }

    public void TransferVirtualCurrency(string transactionId, string currencyCode, long amount)
    {
      EconomyTransaction economyTransaction = null;
      lock (transactionsLock) {
        /*
         * If the transaction is no longer in the map of ongoing transaction, it means it was already committed.
         * In those cases, we want to fail and not continue with the granting of the item
         */
        if (IsInvalidId(transactionId)) {
          return;
        }
        economyTransaction = ongoingTransactions[transactionId];
      }
      economyTransaction.TransferCurrency(currencyCode, amount);
    }

    public void GrantGood(string transactionId, string goodCode, long quantity)
    {
      EconomyTransaction economyTransaction = null;
      lock (transactionsLock) {
        /*
         * If the transaction is no longer in the map of ongoing transaction, it means it was already committed.
         * In those cases, we want to fail and not continue with the granting of the item
         */
        if (IsInvalidId(transactionId)) {
          return;
        }
        economyTransaction = ongoingTransactions[transactionId];
      }
      economyTransaction.GrantGood(goodCode, quantity);
    }

    public void GrantGoodForDuration(string transactionId, string goodCode, long duration)
    {
      EconomyTransaction economyTransaction = null;
      lock (transactionsLock) {
        /*
         * If the transaction is no longer in the map of ongoing transaction, it means it was already committed.
         * In those cases, we want to fail and not continue with the granting of the item
         */
        if (IsInvalidId(transactionId)) {
          return;
        }
        economyTransaction = ongoingTransactions[transactionId];
      }
      economyTransaction.GrantGoodForDuration(goodCode, duration);
    }

    public void RemoveGood(string transactionId, string goodCode, long quantity)
    {
      EconomyTransaction economyTransaction = null;
      lock (transactionsLock) {
        /*
         * If the transaction is no longer in the map of ongoing transaction, it means it was already committed.
         * In those cases, we want to fail and not continue with the granting of the item
         */
        if (IsInvalidId(transactionId)) {
          return;
        }
        economyTransaction = ongoingTransactions[transactionId];
      }
      economyTransaction.RemoveGood(goodCode, quantity);
    }

    public void TransferGood(string transactionId, string goodCode, long quantity)
    {
      EconomyTransaction economyTransaction = null;
      lock (transactionsLock) {
        /*
         * If the transaction is no longer in the map of ongoing transaction, it means it was already committed.
         * In those cases, we want to fail and not continue with the granting of the item
         */
        if (IsInvalidId(transactionId)) {
          return;
        }
        economyTransaction = ongoingTransactions[transactionId];
      }
      economyTransaction.TransferGood(goodCode, quantity);
    }

    public bool CheckBalance(string transactionId)
    {
      EconomyTransaction economyTransaction = null;
      lock (transactionsLock) {
        if (IsInvalidId(transactionId)) {
          return false;
        }
        economyTransaction = ongoingTransactions[transactionId];
      }
      return economyTransaction.CheckBalance();
    }

    public void CommitTransaction(string transactionId)
    {
      EconomyTransaction economyTransaction = null;
      lock (transactionsLock) {
        /*
         * If the transaction is no longer in the map of ongoing transaction, it means it was already committed.
         * In those cases, we want to fail and not continue with the granting of the item
         */
        if (IsInvalidId(transactionId)) {
          return;
        }
        economyTransaction = ongoingTransactions[transactionId];
      }
      economyTransaction.CommitTransaction();
    }

    public void IncurTransaction(string transactionId)
    {
      EconomyTransaction economyTransaction = null;
      lock (transactionsLock) {
        if (IsInvalidId(transactionId)) {
          return;
        }
        economyTransaction = ongoingTransactions[transactionId];
      }
      economyTransaction.IncurTransaction();
    }

    /*
     * Methods for managing incurred transactional purchases
     */

    public void CommitIncurredTransaction(string transactionId, bool log)
    {
      if (log) {
        TrackHelper.LogVirtualTransactionInitiated(VirtualTransactionType.General);        
      }

      lock (transactionsLock) {
        if (!incurredTransactions.ContainsKey(transactionId)) {
          EconomyLog.w(LOG_TAG, "Could not commit transaction " + transactionId + ".  Not found in incurred transaction list");
          return;
        }

        TransactionRecord transactionRecord = incurredTransactions[transactionId];

        // Change the status, mark it as pending
        transactionRecord.Status = TransactionStatus.Pending;
      
        // Add transaction to the queue
        AddTransactionToQueue(transactionRecord);

        TransactionCommitted(transactionRecord.TransactionIdentifier);
      }

      // Update the status in the storage
      LocalStorageFactory.GetInstance().UpdateVirtualTransactionStatus(transactionId, TransactionStatus.Pending);

      // Send transactions to server & update the database accordingly if not batching or queue size reached.
      if(!EconomyConfiguration.GetInstance().GameConfig.BatchVirtualTransactions()) {
        SendTransactionsToServer();
      } else {
        // The queue count is read without its lock; the check only decides whether to try a send,
        // and the send takes the lock itself.
        if(transactionQueue.Count >= transactionQueueSendTrigger) {
          SendTransactionsToServer();
        }
      }
    }

    public void CommitIncurredTransactions(int checkpoint, bool log)
    {
      if (log) {
        TrackHelper.LogVirtualTransactionInitiated(VirtualTransactionType.General);        
      }

      List<TransactionRecord> outputList = new List<TransactionRecord>(0);
      List<string> outputListIds = new List<string>(0);

      // Quickly loop through the incurred transactions and check which ones are less than or equal to the given checkpoint.
      // Append the lesser ones into a different list for readability
      lock (transactionsLock) {
        foreach (TransactionRecord tempRecord in incurredTransactions.Values) {
          if(tempRecord.Checkpoint <= checkpoint) {
            if(tempRecord.Status == TransactionStatus.None || tempRecord.Status == TransactionStatus.Incurred) {
              outputList.Add (tempRecord);
              outputListIds.Add(tempRecord.TransactionIdentifier);
            }
          }
        }

        outputList.Sort(delegate (TransactionRecord x, TransactionRecord y)
        {
          if (x.Checkpoint == y.Checkpoint) {
            return x.Date.CompareTo(y.Date);
          } else if (x.Checkpoint < y.Checkpoint) {
            return -1;
          } else {
            return 1;
          }
        });

        // Loop through the filtered list and process each incurredTransaction
        foreach (TransactionRecord tempRecord in outputList) {
          // Change the status, mark it as pending
          tempRecord.Status = TransactionStatus.Pending;
          
          // Add transaction to the queue
          AddTransactionToQueue(tempRecord);

          TransactionCommitted(tempRecord.TransactionIdentifier);
        }
      }

      // Update the status in the local storage
      LocalStorageFactory.GetInstance().UpdateIncurredTransactionsStatus(outputListIds);

      // Send transactions to server & update the database accordingly if not batching or queue size reached.
      if(!EconomyConfiguration.GetInstance().GameConfig.BatchVirtualTransactions()) {
        SendTransactionsToServer();
      } else {
        if(transactionQueue.Count >= transactionQueueSendTrigger) {
          SendTransactionsToServer();
        }
      }
    }

    /*
     * Utility method to check whether there are transactions present 
     */
    public bool HasActiveTransaction(string transactionId)
    {
      lock (transactionsLock) {
        return ongoingTransactions.ContainsKey(transactionId);
      }
    }

    public bool HasTransactions()
    {
      // Locks are taken in the order transactionsLock then transactionQueueLock; any other code
      // taking both must use the same order to avoid deadlock.
      lock (transactionsLock) {
        lock (transactionQueueLock) {
          return incurredTransactions.Count > 0 || transactionQueue.Count > 0;
        }
      }
    }

    // Override default max batch size
    public void OverrideTransactionMaxBatchSize(int batchSize)
    {
      this.transactionMaxBatchSize = batchSize;
    }

    // Override default transactionQueueSendTrigger
    public void OverrideTransactionQueueSendTrigger(int transactionQueueTrigger)
    {
      this.transactionQueueSendTrigger = transactionQueueTrigger;
    }

    private bool IsInvalidId(string transactionId)
    {
      lock (transactionsLock) {
        /*
         * If the transaction is no longer in the map of ongoing transaction, it means it was already committed.
         * In those cases, we want to fail and not continue with the granting of the item
         */
        if (!ongoingTransactions.ContainsKey(transactionId)) {
          EconomyLog.w(LOG_TAG, "No ongoing transaction found with id " + transactionId + ". Did you already commit it?");

          return true;
        }

        return false;
      }
    }

    public void TransactionDiscarded(string transactionId)
    {
      lock (transactionsLock) {
        if (ongoingTransactions.ContainsKey(transactionId)) {
          EconomyTransaction transaction = ongoingTransactions[transactionId];
          ongoingTransactions.Remove(transactionId);
          if (transaction != null) {
            EconomyTransactionPool.Recycle(transaction);
          }
        }
      }
    }

    /// <summary>
    /// The record outlives the pooled transaction, which is recycled here, and is kept until it is
    /// committed or purged. A transaction made in one call (PurchaseVirtual and the like) is not
    /// ongoing; its record is taken from the storage.
    /// </summary>
    public void TransactionIncurred(string transactionId)
    {
      lock (transactionsLock) {
        if (ongoingTransactions.ContainsKey(transactionId)) {
          EconomyTransaction transaction = ongoingTransactions[transactionId];
          ongoingTransactions.Remove(transactionId);
        
          if (transaction != null) {
            incurredTransactions[transactionId] = transaction.TransactionRecord;
            EconomyTransactionPool.Recycle(transaction);
          }
        } else {
          incurredTransactions[transactionId] = LocalStorageFactory.GetInstance().GetTransactionRecord(transactionId);
        }
      }
    }

    private void ValidateCurrencyCode(string currencyCode) {
      if (currencyCode == null || LocalStorageFactory.GetInstance().GetCurrency(currencyCode) == null) {
        throw new ArgumentException("Invalid currency code: " + currencyCode);
      }
    }

    public void UpdateIncurredTransactionsTrack(int track, int checkpoint)
    {
      lock (transactionsLock) {
        foreach (TransactionRecord tempRecord in incurredTransactions.Values) {
          if (tempRecord.Checkpoint <= checkpoint) {
            tempRecord.Track = track;
          }
        }
      }
    }
    /// <summary>
    /// Only non-empty virtual records with status Pending are queued, and each id appears at most
    /// once.
    /// </summary>
    public void AddTransactionToQueue(TransactionRecord transaction)
    {
      if (transaction.IsRealPurchase()) {
        EconomyLog.w(LOG_TAG, "Cannot add real money purchase to virtual transaction queue.");
        return;
      }

      if (transaction.IsEmpty()) {
        EconomyLog.w(LOG_TAG, "Cannot add empty transaction to virtual transaction queue.");
        return;
      }

      if (transaction.Status != TransactionStatus.Pending) {
        EconomyLog.w(LOG_TAG, "Cannot add transaction to virtual transaction queue that is not pending.");
        return;
      }

      lock (transactionQueueLock) {
        bool alreadyExists = false;
        foreach (TransactionRecord exitingTransaction in transactionQueue) {
          if (exitingTransaction.TransactionIdentifier.Equals(transaction.TransactionIdentifier)) {
            alreadyExists = true;
            break;
          }
        }

        if (!alreadyExists) {
          transactionQueue.Add(transaction);
        }
      }
    }

    public bool IsSendingTransactionsToServer()
    {
      return isSendingTransactionsToServer;
    }

    public void PauseSendingTransactions()
    {
      EconomyLog.i(LOG_TAG, "SEND_TRANSACTIONS: Pause sending transactions.");

      pauseSendingTransactions = true;
    }

    public void UnpauseSendingTransactions()
    {
      EconomyLog.i(LOG_TAG, "SEND_TRANSACTIONS: Unpause sending transactions.");

      pauseSendingTransactions = false;
    }

    /*
     * This method is supposed to fire at the end of any request/response scenario for single transactions. 
     */
    public void FinishedSendingTransaction(TransactionRecord transaction, bool success)
    {
      if (success) {
        lock (transactionQueueLock) {
          transactionQueue.Remove(transaction);
        }

        LocalStorageFactory.GetInstance().UpdateVirtualTransactionStatus(transaction.TransactionIdentifier, TransactionStatus.Finished);
      }

  		lock(sendTransactionsToServerLock)
      {
        isSendingTransactionsToServer = false;
      }
      // The listener is told after the sending flag is cleared, so a send started from inside the
      // listener is not dropped.
      if(success && EconomyManager.GetInstance().GetPrimaryListener() != null) {
        EconomyManager.GetInstance().GetPrimaryListener().OnTransactionFinished(transaction);
      }

      // just in case there is another batch to send
      if (success) {
        SendTransactionsToServer();
      }
    }
    
    /*
     * This method is supposed to fire at the end of any request/response scenario for batch transactions.
     */
    public void FinishedSendingTransactions(List<TransactionRecord> successfulTransactions, bool success)
    {
      if (successfulTransactions == null) {
        lock(sendTransactionsToServerLock)
        {
          isSendingTransactionsToServer = false;
        }
        if (success) {
          SendTransactionsToServer();
        }
        return;
      }

      // Remove all successful transactions from the queue
      lock (transactionQueueLock) {
        foreach (TransactionRecord successfulTransaction in successfulTransactions) {
          transactionQueue.Remove(successfulTransaction);
        }
      }

      // update the status of all the transactions
      foreach (TransactionRecord successfulTransaction in successfulTransactions) {
        LocalStorageFactory.GetInstance().UpdateVirtualTransactionStatus(successfulTransaction.TransactionIdentifier, TransactionStatus.Finished);
      }

      lock (sendTransactionsToServerLock)
      {
        isSendingTransactionsToServer = false;
      }

      // notify the client exactly once that the transaction is completed
      foreach (TransactionRecord successfulTransaction in successfulTransactions) {
        if (EconomyManager.GetInstance().GetPrimaryListener() != null) {
          EconomyManager.GetInstance().GetPrimaryListener().OnTransactionFinished(successfulTransaction);
        }
      }

      // just in case there is another batch to send
      if (success) {
        SendTransactionsToServer();
      }
    }

    // Send the next batch of transactions
    public void SendTransactionsToServer()
    {
      if (EconomyConfiguration.GetInstance().GameConfig.SuppressVirtualTransactions()) {
        // suppressing batch/single virtual transactions, returning
        return;
      }

      // first set the flag, in case we have concurrent calls
  		lock(sendTransactionsToServerLock)
      {
        if (isSendingTransactionsToServer) {
          return;
        }

        isSendingTransactionsToServer = true;
      }

      // then check if the account was created offline, if so re-run startup
      if (EconomyManager.GetInstance().DidOfflineAccountCreation()) {
        EconomyLog.i(LOG_TAG, "SEND_TRANSACTIONS: Have not started yet.  Try to start up again");

        lock(sendTransactionsToServerLock)
        {
          isSendingTransactionsToServer = false;
        }

        EconomyManager.GetInstance().RetryStartup();
        return;
      }

      if(pauseSendingTransactions) {
        lock(sendTransactionsToServerLock)
        {
          isSendingTransactionsToServer = false;
        }

        EconomyLog.i(LOG_TAG, "SEND_TRANSACTIONS: Transaction sending is paused (" + transactionQueue.Count + ")");
        return;
      }

      List<TransactionRecord> transactionSendBatch = new List<TransactionRecord>(transactionMaxBatchSize);

      lock (transactionQueueLock) {
        if (transactionQueue.Count == 0) {
          EconomyLog.i(LOG_TAG, "SEND_TRANSACTIONS: No transactions to send; Skipping");
        
          // release transaction sending lock
          lock(sendTransactionsToServerLock)
          {
            isSendingTransactionsToServer = false;
          }
          return;
        }

        // Get a batch of Transactions (up to transactionMaxBatchSize)
        transactionSendBatch = transactionQueue.GetRange(0, transactionQueue.Count > transactionMaxBatchSize ? transactionMaxBatchSize : transactionQueue.Count);

        EconomyLog.i(LOG_TAG, "SEND_TRANSACTIONS: Sending transactions to server (" + transactionSendBatch.Count + ")");
      }

      // Should never encounter this case.
      if (transactionSendBatch.Count == 0) {
        EconomyLog.i(LOG_TAG, "SEND_TRANSACTIONS: There are no records to send.");
        return;
      }

      // Single Virtual Transaction to Send
      if (transactionSendBatch.Count == 1 || EconomyConfiguration.GetInstance().GameConfig.BatchVirtualTransactions() == false) {
        // If there is 1, just send as single transaction
        Dictionary<string, object> json = Parser.TransactionRecordToJson(transactionSendBatch[0]);
        CreateVirtualTransactionRemoteRequestListener listener = new CreateVirtualTransactionRemoteRequestListener(transactionSendBatch[0]);
        RemoteServiceFactory.GetInstance().CreateVirtualTransaction(json, listener);
      }
      // Virtual Transactions Batch to Send
      else {
        // If more than one, send as a batch
        List<object> json = Parser.TransactionRecordsToJson(transactionSendBatch);
        Dictionary<string, TransactionRecord> transactionRecordsMap = new Dictionary<string, TransactionRecord>();

        foreach (TransactionRecord record in transactionSendBatch) {
          transactionRecordsMap[record.TransactionIdentifier] = record;
        }

        CreateVirtualTransactionsRemoteRequestListener listener = new CreateVirtualTransactionsRemoteRequestListener(transactionRecordsMap);
        RemoteServiceFactory.GetInstance().CreateVirtualTransactions(json, listener);
      }
    }

    private class CreateVirtualTransactionRemoteRequestListener : RemoteRequestListener {
      private TransactionRecord transactionRecord;

      public CreateVirtualTransactionRemoteRequestListener(TransactionRecord transactionRecord) {
        this.transactionRecord = transactionRecord;
      }

      /// <summary>
      /// Player data from the server is applied only after both the player data signature and the
      /// transaction signature check out; otherwise the record stays queued and a warning is
      /// raised.
      /// </summary>
      public void OnSuccess(Dictionary<string, object> responseData) {
        List<string> currencyCodes = LocalStorageFactory.GetInstance().GetCurrencyCodes();

        TransactionRecord responseRecord = Parser.ParseVirtualTransaction(responseData, currencyCodes);

        if (responseRecord == null) {
          EconomyLog.w(LOG_TAG, "Empty transaction found.");
          TrackHelper.LogVirtualTransactionWarning();
          EconomyTransactionManager.GetInstance().FinishedSendingTransaction(transactionRecord, false);
          EconomyTransactionManager.GetInstance().ProcessTemporaryTransactionFailure(transactionRecord, "Empty transaction found");
          return;
        }

        List<Currency> currencies = LocalStorageFactory.GetInstance().GetCurrencies();
        EconomyPlayerData playerData = Parser.ParsePlayerData(responseData, currencies);

        if (!Parser.CheckPlayerDataSignatures(playerData)) {
          TrackHelper.LogSignatureError("playerData");
          EconomyTransactionManager.GetInstance().FinishedSendingTransaction(transactionRecord, false);
          EconomyTransactionManager.GetInstance().ProcessTemporaryTransactionFailure(transactionRecord, "Invalid signature on player data");
          return;
        }

        Dictionary<string, object> transactionData = Parser.ParseVirtualTransactionData(responseData);

        if (EconomyTransactionManager.GetInstance().ProcessTransactionResponse(transactionData, responseRecord, transactionRecord)) {
          // Local records other than this one are replayed on top of the server balances before
          // they are stored.
          playerData = EconomyTransactionManager.GetInstance().ApplyTransactionsLocally(playerData, responseRecord.TransactionIdentifier);
          LocalStorageFactory.GetInstance().StorePlayerData(playerData, false);

          EconomyTransactionManager.GetInstance().FinishedSendingTransaction(transactionRecord, true);
        }
        else {
          EconomyTransactionManager.GetInstance().FinishedSendingTransaction(transactionRecord, false);
          EconomyTransactionManager.GetInstance().ProcessTemporaryTransactionFailure(transactionRecord, "Invalid signature on transaction");
        }

        // The catalog version is handled on every reply, after the transaction has been processed.
        EconomyManager.GetInstance().HandleCatalogVersion(DictionaryUtils.GetString(responseData, JsonFields.CATALOG_VERSION));
      }

      public void OnError(int errorCode, string errorMessage, Dictionary<string, object> responseData) {
        // Any error ends the send first, so a permanent purge that follows works on a queue with
        // no send in progress.
        EconomyTransactionManager.GetInstance().FinishedSendingTransaction(transactionRecord, false);
        EconomyTransactionManager.GetInstance().ProcessTransactionErrorResponse(errorCode, errorMessage, responseData, transactionRecord);

        EconomyManager.GetInstance().HandleCatalogVersion(DictionaryUtils.GetString(responseData, JsonFields.CATALOG_VERSION));
      }
    }

    private class CreateVirtualTransactionsRemoteRequestListener : RemoteRequestListener {
      private Dictionary<string, TransactionRecord> transactionRecords;

      public CreateVirtualTransactionsRemoteRequestListener(Dictionary<string, TransactionRecord> transactionRecords) {
        this.transactionRecords = transactionRecords;
      }

      /// <summary>
      /// Success and error go through the same path; the per-record ok flags in the body decide
      /// what happened.
      /// </summary>
      public void OnSuccess(Dictionary<string, object> responseData) {
        EconomyTransactionManager.GetInstance().ProcessMultipleTransactionResponse(responseData, transactionRecords);
        EconomyManager.GetInstance().HandleCatalogVersion(DictionaryUtils.GetString(responseData, JsonFields.CATALOG_VERSION));
      }

      public void OnError(int errorCode, string errorMessage, Dictionary<string, object> responseData) {
        EconomyTransactionManager.GetInstance().ProcessMultipleTransactionResponse(responseData, transactionRecords);
        EconomyManager.GetInstance().HandleCatalogVersion(DictionaryUtils.GetString(responseData, JsonFields.CATALOG_VERSION));
      }
    }

    /// <summary>
    /// Called with transactionsLock held.
    /// </summary>
    private void TransactionCommitted(string transactionId) {
      if (incurredTransactions.ContainsKey(transactionId)) {
        incurredTransactions.Remove(transactionId);
      }
    }

    /// <summary>
    /// Local and server adjustments that match are dropped; a leftover local one is reversed with
    /// its inverse and a leftover server one is added, so the stored transaction ends up matching
    /// the server.
    /// </summary>
    private void AuditLocalAdjustments(TransactionRecord transactionRecord, List<AccountAdjustmentRecord> serverAdjustments) {
      List<AccountAdjustmentRecord> localAdjustments = transactionRecord.AdjustmentRecords;

      EconomyLog.d(LOG_TAG, "Auditing adjustments (SERVER)in " + serverAdjustments);
      EconomyLog.d(LOG_TAG, "Auditing adjustments (LOCAL)in " + localAdjustments);

      // Remove all adjustments that matched from both lists
      RemoveMatches(serverAdjustments, localAdjustments);

      if (localAdjustments.Count > 0 || serverAdjustments.Count > 0) {
        TrackHelper.LogAfterVirtualTransactionAdjustmentNeeded();
      }

      // Whatever we have left does not match, process local adjustments
      foreach (AccountAdjustmentRecord localInvalidAdjustment in localAdjustments) {
        EconomyLog.e(LOG_TAG, "Found adjustment mismatch during transaction, revoking " + localInvalidAdjustment);
        LocalStorageFactory.GetInstance().AddAdjustmentToTransaction(transactionRecord.TransactionIdentifier, localInvalidAdjustment.GetInverse());
      }

      // Whatever we have left does not match, process server adjustments
      foreach (AccountAdjustmentRecord serverInvalidAdjustment in serverAdjustments) {
        EconomyLog.e(LOG_TAG, "Found adjustment mismatch during transaction, granting " + serverInvalidAdjustment);
        LocalStorageFactory.GetInstance().AddAdjustmentToTransaction(transactionRecord.TransactionIdentifier, serverInvalidAdjustment);
      }
    }

    /*
     * Remove matching adjustments from the provided lists
     */
    private void RemoveMatches(List<AccountAdjustmentRecord> serverAdjustments, List<AccountAdjustmentRecord> localAdjustments) {
      // need to iterate in reverse since we are removing adjustments as we go
      for (int i = serverAdjustments.Count - 1; i >= 0; i--) {
        for (int j = 0; j < localAdjustments.Count; j++) {
          if (serverAdjustments[i] == localAdjustments[j]) { // Need reference equality rather than object equality since we are de-queuing
            serverAdjustments.RemoveAt(i);
            localAdjustments.RemoveAt(j);
            break;
          }
        }
      }
    }

    /*
     * This method is executed when an error from the server indicates that a given transactionRecord is bogus.  This typically should never happen with legit game code, but
     * it can happen if the user does weird stuff.  In that case, we cancel all unfinished transactions in the queue and check for data integrity.
     */
    private void PurgeUnfinishedTransactions(TransactionRecord failedTransactionRecord) {
      // Create an empty list of transactions to clear out
      List<TransactionRecord> invalidatedTransactions = new List<TransactionRecord>(0);

      // Copy the queued transactions to the list
      lock (transactionQueueLock) {
        invalidatedTransactions.AddRange(transactionQueue);
      }

      // Copy the incurred transactions to the list
      lock (transactionsLock) {
        invalidatedTransactions.AddRange(incurredTransactions.Values);
      }

      // Add the failed transaction in case it was not part of the queue
      invalidatedTransactions.Add(failedTransactionRecord);

      // Remove all transactions that were identified to be invalidated from local storage
      foreach (TransactionRecord invalidatedTransaction in invalidatedTransactions) {
        LocalStorageFactory.GetInstance().DeleteTransactionRecord(invalidatedTransaction.TransactionIdentifier);
      }

      // Clear the transaction queue and incurredTransaction lists
      lock (transactionQueueLock) {
        transactionQueue.Clear();
      }
      lock (transactionsLock) {
        incurredTransactions.Clear();
      }
    }

    /*
     * Method to process json response from & update local database accordingly.
     */
    private bool ProcessTransactionResponse(Dictionary<string, object> responseData, TransactionRecord responseRecord, TransactionRecord sentRecord)
    {
      // check to see if the transaction is a migration or sync to a new user
      if (sentRecord.IsMigration() || sentRecord.IsSync()) {
        // do not perform a local transaction at all
        EconomyConfiguration.GetInstance().EconomyPlayer.LastSyncedCheckpoint = responseRecord.Checkpoint;
        return true;
      }

      string idFromServer = responseRecord.TransactionIdentifier;

      List<AccountAdjustmentRecord> serverCurrencyAdjustmentRecords = responseRecord.CurrencyAdjustmentRecords();
      List<AccountAdjustmentRecord> serverGoodAdjustmentRecords = responseRecord.GoodAdjustmentRecords();
      string signatureFromServer = Parser.ParseVirtualTransactionSignature (responseData);

      // These two checks may seem redundant, but they serve two purposes:
      //  1. Make sure the response did not get hijacked by a man-in-the-middle attack
      //  2. Make sure we did not get a query for a different transaction than what we asked (unlikely unless db was corrupted).
      //
      // Either one of these conditions fail, the response will be rejected and record removed
      //
      // Check Signature provided in response, make sure response matches transaction identifier and signature is valid of the given fields.
      //   This check is required, as a man in the middle could have potentially changed the change without affecting signature match.
      if (!idFromServer.Equals(sentRecord.TransactionIdentifier) || !Parser.CheckTransactionSignature(idFromServer, serverCurrencyAdjustmentRecords, serverGoodAdjustmentRecords, signatureFromServer)) {
        EconomyLog.w(LOG_TAG, "Detected unmatched transaction id or invalid signature on response.  Response will be ignored as an error.");
        TrackHelper.LogVirtualTransactionWarning();
        return false;
      }
      TrackHelper.LogVirtualTransactionSuccess();

      // Audit currency & server adjustments to correct for normal divergence
      if (responseRecord.IsPurchase()) {
        List<AccountAdjustmentRecord> serverAdjustments = Parser.ParseAdjustments(responseData, LocalStorageFactory.GetInstance().GetCurrencyCodes());
        AuditLocalAdjustments(responseRecord, serverAdjustments);
      }

      // Keep track of the server state velocity of change (not timestamps, but the actual ID of the state).
      EconomyConfiguration.GetInstance().EconomyPlayer.LastSyncedCheckpoint = responseRecord.Checkpoint;

      return true;
    }

    /*
     * Method to process json response from & update local database accordingly.
     */
    private void ProcessMultipleTransactionResponse(Dictionary<string, object> responseData, Dictionary<string, TransactionRecord> transactionRecords)
    {
      List<object> parsedTransactions = Parser.ParseVirtualTransactionsData(responseData);

      // We don't even have cross-reference transactions, give up.
      if (transactionRecords == null || transactionRecords.Count < 1) {
        TrackHelper.LogVirtualTransactionWarning();
        FinishedSendingTransactions(null, false);
        return;
      }

      // Just grab one as a reference
      List<string> keys = new List<string>(transactionRecords.Keys);
      // Any record serves as the subject of the failure report; which one depends on dictionary
      // key order.
      TransactionRecord sampleRecord = transactionRecords[keys[0]];

      // No idea what just happened
      if (parsedTransactions == null) {
        TrackHelper.LogVirtualTransactionWarning();
        // A null list clears the sending flag without touching the queue, so every record in the
        // batch stays queued for a later send.
        FinishedSendingTransactions(null, false);

        // Process it as if all transactions failed
        if (sampleRecord != null) {
          ProcessTemporaryTransactionFailure(sampleRecord, "Empty transactions");
        }
        return;
      }

      List<TransactionRecord> succssFulTransactionRecords = new List<TransactionRecord>(parsedTransactions.Count);

      // Parse the playerdata before we continue, we may need it halfway
      List<string> currencyCodes = LocalStorageFactory.GetInstance().GetCurrencyCodes();
      List<Currency> currencies = LocalStorageFactory.GetInstance().GetCurrencies();
      EconomyPlayerData playerData = Parser.ParsePlayerData(responseData, currencies);

      // If the playerdata does not check out, bail now
      if (!Parser.CheckPlayerDataSignatures(playerData)) {
        TrackHelper.LogSignatureError("playerData");
        // The list is still empty here, so this only clears the sending flag; with success false
        // no further send is started.
        FinishedSendingTransactions(succssFulTransactionRecords, false);
        ProcessTemporaryTransactionFailure(sampleRecord, "Invalid signature on playerData");
        return;
      }

      HashSet<string> succesfulTransactionRecordIds = new HashSet<string>();

      foreach (Dictionary<string, object> transactionData in parsedTransactions) {
        // Convert to transaction record
        TransactionRecord responseRecord = Parser.ParseTransactionData(transactionData, currencyCodes);

        // A missing ok flag counts as a failure; a missing permanent failure flag counts as
        // temporary, so the record is retried.
        if (!DictionaryUtils.OptBool(transactionData, JsonFields.OK, false)) {
          bool permanentFailure = DictionaryUtils.OptBool(transactionData, JsonFields.PERMANENT_FAILURE, false);
          
          if (permanentFailure) {
            // Finish it to end the callout and re enable it
            FinishedSendingTransactions(succssFulTransactionRecords, false);
            ProcessPermanentTransactionFailure(responseRecord, DictionaryUtils.GetString(transactionData, JsonFields.ERROR_MESSAGE), responseData);
          } else {
            // Save everything to this point and return, and process the failure.  When the transactionManager is re-enabled, we will send everything again
            playerData = ApplyTransactionsLocally(playerData, succesfulTransactionRecordIds);
            LocalStorageFactory.GetInstance().StorePlayerData(playerData, false);
            FinishedSendingTransactions(succssFulTransactionRecords, false);
            ProcessTemporaryTransactionFailure(responseRecord, DictionaryUtils.GetString(transactionData, JsonFields.ERROR_MESSAGE));
          }
          return;
        }

        TransactionRecord sentRecord;
        // Only records whose id was in the sent batch and whose signature and id check pass count
        // as successes; an unknown or null id stops the loop just like a bad signature.
        if (responseRecord.TransactionIdentifier != null && transactionRecords.TryGetValue(responseRecord.TransactionIdentifier, out sentRecord) && ProcessTransactionResponse(transactionData, responseRecord, sentRecord)) {
          // Save transaction for now, closer to the end it we can store everything in the local database at once
          succesfulTransactionRecordIds.Add(responseRecord.TransactionIdentifier);
          succssFulTransactionRecords.Add(sentRecord);
        } else {
          // Something went wrong, save everything to this point and return, and process the failure.  When the transactionManager is re-enabled, we will send everything again
          playerData = ApplyTransactionsLocally(playerData, succesfulTransactionRecordIds);
          LocalStorageFactory.GetInstance().StorePlayerData(playerData, false);
          FinishedSendingTransactions(succssFulTransactionRecords, false);
          ProcessTemporaryTransactionFailure(responseRecord, "Invalid signature on transaction");
          return;
        }
      }

      // Apply all transactions that succeeded partially (or fully), and store locally in DB
      playerData = ApplyTransactionsLocally(playerData, succesfulTransactionRecordIds);
      LocalStorageFactory.GetInstance().StorePlayerData(playerData, false);
      FinishedSendingTransactions(succssFulTransactionRecords, true);
      return;
    }

    private void ProcessTransactionErrorResponse(int errorCode, string errorMessage, Dictionary<string, object> responseData, TransactionRecord sentRecord) {
      // Only the server rejected code, 428, is treated as permanent; any other code, including
      // network errors, leaves the record queued for retry.
      bool wasTemporaryFailure = errorCode != SERVER_REJECTED_ERROR_CODE;

      if (wasTemporaryFailure) {
        ProcessTemporaryTransactionFailure(sentRecord, errorMessage);
      }
      else {
        ProcessPermanentTransactionFailure(sentRecord, errorMessage, responseData);
      }
    }

    private void ProcessPermanentTransactionFailure(TransactionRecord sentRecord, string errorMessage, Dictionary<string, object> responseData) {
      TrackHelper.LogVirtualTransactionRejected();
      // A permanent rejection discards every unfinished local transaction, not just the rejected
      // one, then replaces local player data with the server's.
      PurgeUnfinishedTransactions(sentRecord);

      if (EconomyManager.GetInstance().GetPrimaryListener() != null) {
        EconomyManager.GetInstance().GetPrimaryListener().OnTransactionFailed(sentRecord, EconomyErrorCode.ServerRejectedRequest, errorMessage);
      }

      // Override local playerdata with serverside data
      EconomyPlayerData playerData = Parser.ParsePlayerData(responseData, LocalStorageFactory.GetInstance().GetCurrencies());

      // Server player data with a bad signature is not stored, so local balances stay as they were
      // after the purge.
      if (!Parser.CheckPlayerDataSignatures(playerData)) {
        EconomyLog.w(LOG_TAG, "Detected invalid signature for player Data");
        TrackHelper.LogSignatureError("playerData");
      }
      else {
        // Will overwrite the previous signatures with what we got from the server.
        LocalStorageFactory.GetInstance().StorePlayerData(playerData, false);
      }
    }

    private void ProcessTemporaryTransactionFailure(TransactionRecord sentRecord, string errorMessage) {
      TrackHelper.LogVirtualTransactionWarning();

      if (EconomyManager.GetInstance().GetPrimaryListener() != null) {
        EconomyManager.GetInstance().GetPrimaryListener().OnTransactionWarning(sentRecord);
      }
    }

    /*
     * Applying a transaction will apply those balances/scarcities to the provided player data and return it for storage
     */
    public EconomyPlayerData ApplyTransactionsLocally(EconomyPlayerData playerData)
    {
      HashSet<string> transactionIds = new HashSet<string>();
      return ApplyTransactionsLocally(playerData, transactionIds);
    }

    public EconomyPlayerData ApplyTransactionsLocally(EconomyPlayerData playerData, string transactionIdentifier)
    {
      HashSet<string> transactionIds = new HashSet<string>();
      transactionIds.Add(transactionIdentifier);
      return ApplyTransactionsLocally(playerData, transactionIds);
    }

    public EconomyPlayerData ApplyTransactionsLocally(EconomyPlayerData playerData, HashSet<string> transactionIds)
    {
      // Work on a clone so the caller's player data is unchanged if applying throws; the caller
      // stores the returned copy.
      EconomyPlayerData playerDataClone = playerData.Clone();

      // Create a local list of transactions to apply to the player data
      List<TransactionRecord> transactionsToApply = new List<TransactionRecord>(0);

      lock (transactionQueueLock) {
        transactionsToApply.AddRange(transactionQueue);
      }

      lock (transactionsLock) {
        transactionsToApply.AddRange(incurredTransactions.Values);
      }

      // Loop through all transactions and just trust that they will succeed
      if (transactionsToApply.Count == 0) {
        EconomyLog.i(LOG_TAG, "Skipping applyTransactionsLocally.  No transactions to apply");
      }

      // Queued and incurred records are replayed on top of the server balances because the server
      // has not confirmed them yet; ids in transactionIds are skipped since the server data
      // already includes them.
      foreach (TransactionRecord transactionRecord in transactionsToApply) {
        // Skip if transactionIds contains it
        if (transactionIds != null && transactionIds.Contains(transactionRecord.TransactionIdentifier)) {
          continue;
        }

        // If transaction is sync or migration, wipe out local data and treat it as a complete override
        bool isSyncOrMigration = transactionRecord.IsMigration() || transactionRecord.IsSync();
        // A sync or migration record replaces state: data is cleared and its adjustments set
        // values instead of adding to them. Replay order is queue order first, then incurred
        // order, so a later sync wipes what earlier records applied.
        if (isSyncOrMigration) {
          playerDataClone.ClearAll(LocalStorageFactory.GetInstance().GetCurrencies());
        }

        // Process each adjustment
        foreach (AccountAdjustmentRecord adjustment in transactionRecord.AdjustmentRecords) {
          // If sync or migration, override and initialize records
          if (isSyncOrMigration) {
            if (adjustment.IsCurrencyAdjustment()) {
              playerDataClone.SetCurrency(adjustment);
            }
            else {
              playerDataClone.SetGood(adjustment, transactionRecord.Date);
            }
          }
          else {
            if (adjustment.IsCurrencyAdjustment()) {
              playerDataClone.AdjustCurrency(adjustment);
            }
            else {
              // Goods use the current server time when adjusted but the record date when set by a
              // sync, so timed goods start from different moments in the two paths.
              playerDataClone.AdjustGood(adjustment, EconomyManager.GetInstance().GetServerTime());
            }
          }
        }
      }

      return playerDataClone;
    }
  }
}
