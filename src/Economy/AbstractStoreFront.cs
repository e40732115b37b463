/*
 * Drives the lifecycle of a real-money store purchase against local transaction storage and a
 * remote service, leaving platform-specific steps to subclasses. CreatePurchase merges catalog
 * data into the purchase, signs it, and looks up or writes a local transaction record. From that
 * record's status it either settles the purchase locally or sends it to the server through
 * CreateIAPPurchase. On a verified response, the create listener applies player data, marks the
 * record Processed and hands the purchase to the primary listener. FinishPurchase later marks it
 * Finished, and ReconcilePurchase asks the server to finish it, moving it to Reconciled on
 * success. The inProgressPurchases dictionary is keyed by transaction identifier and shared by
 * CreatePurchase and the create listener; it blocks a second create for the same transaction until
 * an exit path or server callback removes the entry.
 */
using System;
using System.Collections.Generic;

namespace Economy
{
    /// <summary>
    /// Defines the shared behaviors, purchase creation and receipt finalization, for storefronts.
    /// </summary>
    public abstract class AbstractStoreFront : StoreFront
    {
        /// <summary>
        /// Called once per session when the store is created.  After this method
        /// the store should be able to properly respond to calls to Purchase and
        /// ReconcilePurchase.
        /// </summary>
        public abstract void Initialize();

        /// <summary>
        /// Called once per session when the store is started.  After this method
        /// the store should have been able to make any modifications needed for it
        /// to not lose out on any purchases that may have been created since the last
        /// time the store was started.  This may involve for instance calling
        /// ReconcilePurchase on any pending purchases.
        /// </summary>
        public abstract void Startup();

        /// <summary>
        /// Called once per session just before the store is destroyed.
        /// </summary>
        public abstract void OnDestroy();

        /// <summary>
        /// Starts the process to make a real money purchase from the store.  This method should
        /// make sure the purchase flow is made as seamless as possible so that the player has no
        /// doubt what is being bought or how much they are paying.
        /// </summary>
        /// <param name="item">The item to purchase.</param>
        /// <param name="additionalProperties">The additional store specific properties required to make this purchase.</param>
        /// <param name="trackingId">The tracking id of this purchase.</param>
        public abstract void Purchase(Item item, Dictionary<string, object> additionalProperties, string trackingId);

        /// <summary>
        /// Tell the main PurchaseProcesser that work is completed for this purchase
        /// </summary>
        /// <param name="purchase">The purchase to finish</param>
        public abstract void ClosePurchase(RealMoneyPurchase purchase);

        /// <summary>
        /// These store-specific hooks and the three below have no shared logic in this class; each
        /// concrete store supplies the behavior.
        /// </summary>
        public abstract void UpdateItemPrices(List<string> itemSkus);

        public abstract void RestoreNonConsumablePurchases();

        public abstract void EnableLogging();

        /// <summary>
        /// Used as the tag for every log call here, including those in the nested listener classes,
        /// which can read this private static field because they are nested in this type.
        /// </summary>
        private static readonly string LOG_TAG = "AbstractStoreFront";

        // a list of transactions currently inprogress
        // we use this to fulfill multiple calls to buy
        // the same item before a create purchase request
        // has been made to the server
        private Dictionary<string, RealMoneyPurchase> inProgressPurchases = new Dictionary<string, RealMoneyPurchase>();

        /// <summary>
        /// Virtual so a concrete store can return false; the base implementation never blocks
        /// payments.
        /// </summary>
        public virtual bool CanMakePayments() {
            return true;
        }

        /// <summary>
        /// Runs after the store's side of a purchase is done. It marks the local record Finished,
        /// records tracking, and notifies the primary listener. Only then does it start server
        /// reconciliation, whose outcome arrives later through
        /// AbstractStoreFinishRemoteRequestListener.
        /// </summary>
        public void FinishPurchase(RealMoneyPurchase purchase)
        {
            EconomyLog.d(LOG_TAG, "FinishPurchase");
            // Setting Finished before reconciling means a later CreatePurchase for this
            // transaction takes the completed-state branch and only closes the purchase, even if
            // reconciliation has not yet succeeded.
            LocalStorageFactory.GetInstance().UpdateRealTransactionStatus(purchase.TransactionIdentifier, TransactionStatus.Finished);
            TrackHelper.LogRealMoneyPurchaseFinished();
            EconomyManager.GetInstance().GetPrimaryListener().OnPurchaseFinished(purchase);

            // Reconcile the purchase with the server
            ReconcilePurchase(purchase);
        }

        /// <summary>
        /// Writes a local Failed record for a purchase that never completed, so
        /// RecordFailedPurchase can report it later. The error text is stored in xdata under
        /// "error_message". RecordFailedPurchase checks for that key, and GetTransactionData turns
        /// it into the errors list sent to the server.
        /// </summary>
        public void CreateFailedPurchase(string transactionIdentifier, string itemSku, string variantCode, string errorMessage)
        {
            Dictionary<string, object> xdata = new Dictionary<string, object>();
            // Placing the message in xdata is what makes RecordFailedPurchase send this purchase
            // to the server instead of only marking it Reconciled.
            xdata["error_message"] = errorMessage;
            RealMoneyPurchase failedPurchase = new RealMoneyPurchase(
                    itemSku,
                    variantCode,
                    null,
                    null,
                    transactionIdentifier,
                    xdata);
            // Unlike the Pending record in CreatePurchase, this record takes the current UTC time
            // rather than the purchase timestamp. It is stored directly with status Failed; the
            // remaining arguments match that call.
            TransactionRecord transactionRecord = new TransactionRecord(
                failedPurchase.TransactionIdentifier,
                DateTime.UtcNow,
                TransactionStatus.Failed,
                failedPurchase,
                "Purchase",
                -1,
                -1,
                Snid.None,
                null,
                false,
                null);
            LocalStorageFactory.GetInstance().AddRealTransactionRecord(transactionRecord, false);
        }
        
        /// <summary>
        /// Virtual. Serializes the purchase with GetTransactionData and asks the server to finish
        /// it. The result is handled asynchronously, and only the success callback changes the
        /// local status.
        /// </summary>
        public virtual void ReconcilePurchase(RealMoneyPurchase purchase)
        {
            EconomyLog.d(LOG_TAG, "ReconcilePurchase");
            var data = AbstractStoreFront.GetTransactionData(purchase);
            RemoteServiceFactory.GetInstance().FinishIAPPurchase(data, new AbstractStoreFinishRemoteRequestListener(purchase));
        }

        /// <summary>
        /// Callback for the finish request. Success moves the record to Reconciled and queues a
        /// FinishPurchaseSucceeded event. An error only queues a transient-failure event and leaves
        /// the stored status as it was, typically Finished when reached through FinishPurchase.
        /// </summary>
        private class AbstractStoreFinishRemoteRequestListener : RemoteRequestListener
        {
            private RealMoneyPurchase purchase;

            public AbstractStoreFinishRemoteRequestListener(RealMoneyPurchase purchase) {
                this.purchase = purchase;
            }

            /// <summary>
            /// Carries no response data into the record; the status change and the tracking event
            /// are the whole effect.
            /// </summary>
            public void OnSuccess (Dictionary<string, object> data) {
                LocalStorageFactory.GetInstance().UpdateRealTransactionStatus(purchase.TransactionIdentifier, TransactionStatus.Reconciled);
                // The cast on the eighth argument selects the constructor overload that takes a
                // dictionary in that position. The error paths pass a string message there
                // instead.
                EconomyEventManager.GetInstance().AddEventToQueue(new PurchaseTrackingEvent(
                    purchase.TrackingId,
                    EventType.FinishPurchaseSucceeded,
                    null,
                    purchase.ItemCode,
                    purchase.ItemSku,
                    purchase.ItemVariantCode,
                    (int)purchase.Quantity,
                    (Dictionary<string, int>)null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null));                    
            }

            /// <summary>
            /// Leaves local storage untouched, so the record keeps its status after a failed finish
            /// request.
            /// </summary>
            public void OnError(int errorCode, string message, Dictionary<string, object> data) {
                EconomyEventManager.GetInstance().AddEventToQueue(new PurchaseTrackingEvent(
                    purchase.TrackingId,
                    EventType.FinishPurchaseFailedTransiently,   
                    null,
                    purchase.ItemCode,
                    purchase.ItemSku,
                    purchase.ItemVariantCode,
                    (int)purchase.Quantity,
                    message,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null));
            }
        }

        /// <summary>
        /// Reports a failed purchase to the server only if it carries an error message. Otherwise
        /// there is nothing to send, and the record is marked Reconciled locally.
        /// </summary>
        public virtual void RecordFailedPurchase(RealMoneyPurchase purchase)
        {
            // Example: a purchase built by CreateFailedPurchase has XData {"error_message":
            // "..."}, so it goes to FailIAPPurchase. A purchase with null XData is closed out
            // locally here.
            if(purchase.XData == null || !(purchase.XData.ContainsKey("error_message")))
            {
                LocalStorageFactory.GetInstance().UpdateRealTransactionStatus(purchase.TransactionIdentifier, TransactionStatus.Reconciled);                   
                return;
            }
            EconomyLog.d(LOG_TAG, "RecordFailedPurchase");

            // The payload includes XData and, derived from it, a one-element errors list; see
            // GetTransactionData.
            var data = AbstractStoreFront.GetTransactionData(purchase);
            RemoteServiceFactory.GetInstance().FailIAPPurchase(data, new AbstractStoreFailRemoteRequestListener(purchase));
        }

        /// <summary>
        /// Callback for the fail request. Success moves the record to Reconciled. An error leaves
        /// the record in its current status, with no event or log.
        /// </summary>
        private class AbstractStoreFailRemoteRequestListener : RemoteRequestListener
        {
            private RealMoneyPurchase purchase;

            public AbstractStoreFailRemoteRequestListener(RealMoneyPurchase purchase) {
                this.purchase = purchase;
            }

            public void OnSuccess (Dictionary<string, object> data) {
                LocalStorageFactory.GetInstance().UpdateRealTransactionStatus(purchase.TransactionIdentifier, TransactionStatus.Reconciled);
            }

            public void OnError(int errorCode, string message, Dictionary<string, object> data) {
                // No-op
            }
        }

        /// <summary>
        /// Entry point once the store has a purchase to credit. requestId identifies the queued
        /// item purchase; it is used to delete that queue entry and to look up the pending-approval
        /// flag for the listener callbacks. The local transaction record decides the path. No
        /// record or a Pending record leads to a server create, unless the duplicate-create setting
        /// stops it. Processed replays the hand-off without the server. Finished, Failed or
        /// Reconciled only closes the purchase. Any other status is reported as rejected.
        /// </summary>
        public virtual void CreatePurchase(RealMoneyPurchase purchase, string requestId)
        {
            EconomyLog.d(LOG_TAG, "CreatePurchase");

            // A null purchase is logged and dropped before anything is registered in
            // inProgressPurchases.
            if(purchase == null)
            {
                TrackHelper.LogRealMoneyPurchaseTemporaryFail("PurchaseIsNull");
                EconomyLog.d(LOG_TAG, "CreatePurchase exiting because purchase is null.");
                return;
            }

            // Example: two calls for transaction "T1" arrive before the server answers. The first
            // registers T1 and sends. The second finds T1 here, logs SendInProgress and returns
            // with no other effect.
            if(inProgressPurchases.ContainsKey(purchase.TransactionIdentifier))
            {   
                TrackHelper.LogRealMoneyPurchaseTemporaryFail("SendInProgress");
                EconomyLog.d(LOG_TAG, "CreatePurchase exiting because request is already in progress.");                         
                return;
            }

            // Registered before any branch below. Each early return removes the entry, and on the
            // send path removal is left to the create listener's callbacks.
            inProgressPurchases[purchase.TransactionIdentifier] = purchase;

            // Check if the catalog has more complete information about the item
            // If so, then get data from the catalog and into the purchase.
            Item item = EconomyManager.GetInstance().GetCatalog().ItemBySkuAndVariantCode(purchase.ItemSku, purchase.ItemVariantCode);
            // If the catalog has no matching SKU and variant, the purchase keeps the data it
            // arrived with.
            if(item != null)
            {
                purchase.PopulatePurchaseFromItem(item);
            }

            // Sign the purchase
            AdditionalCurrencyGranter.ApplySignature(purchase);

            // Check if the purchase is already recorded in the local storage
            // If it exists, then the send has already occured 
            // and we need to check where the transaction is.
            // If not, then we present the offer to the player.
            TransactionRecord transactionRecord = LocalStorageFactory.GetInstance().GetTransactionRecord(purchase.TransactionIdentifier);
            // A null record means this transaction was never seen. A Pending record is written
            // before anything is sent, so if the send fails or the app stops, the next call finds
            // Pending and takes the retry branch.
            if(transactionRecord == null)
            {
                transactionRecord = new TransactionRecord(
                    purchase.TransactionIdentifier,
                    purchase.Timestamp,
                    TransactionStatus.Pending,
                    purchase,
                    "Purchase",
                    -1,
                    -1,
                    Snid.None,
                    null,
                    false,
                    null);
                LocalStorageFactory.GetInstance().AddRealTransactionRecord(transactionRecord, false);
                TrackHelper.LogRealMoneyPurchaseSend();
                
                // When this setting is on, the new Pending record is kept but nothing is sent; the
                // listener gets a warning instead. A later CreatePurchase for the same transaction
                // finds Pending and sends it through the retry branch.
                if(EconomyConfiguration.GetInstance().GameConfig.DuplicateCreateIap())
                {
                    TrackHelper.LogRealMoneyPurchaseWarning();
                    EconomyManager.GetInstance().GetPrimaryListener().OnPurchaseWarning(purchase.ItemSku, GetAdditionalPurchaseDetails(requestId));                    
                    // Removal here frees the transaction identifier for that later retry.
                    inProgressPurchases.Remove(purchase.TransactionIdentifier);
                    return;
                }
            }
            else if(transactionRecord.Status == TransactionStatus.Pending)
            {
                // A Pending record means the server never confirmed the create, so control falls
                // through to send it again.
                TrackHelper.LogRealMoneyPurchaseRetrySend();
            }
            else if(transactionRecord.Status == TransactionStatus.Processed)
            {
                // Processed is set only by the create listener after the server response was
                // verified and player data stored. The purchase is handed to the listener again
                // with the stored economy digest, and the server is not called.
                EconomyLog.w(LOG_TAG, "Transaction (" + transactionRecord.TransactionIdentifier + ") found in processed state (" + transactionRecord.Status + ").  Retry handle.");
                TrackHelper.LogRealMoneyPurchaseRetryHandle();
                EconomyManager.GetInstance().GetPrimaryListener().HandlePurchase(purchase, transactionRecord.EconomyDigest, GetAdditionalPurchaseDetails(requestId)); 
                EconomyLog.d(LOG_TAG, "Purchase tracking id is: " + purchase.TrackingId + " on Processed Purchase");
                EconomyEventManager.GetInstance().AddEventToQueue(new PurchaseTrackingEvent(
                    purchase.TrackingId,
                    EventType.PurchaseSucceeded,
                    null,
                    purchase.ItemCode,
                    purchase.ItemSku,
                    purchase.ItemVariantCode,
                    (int)purchase.Quantity,
                    (Dictionary<string, int>)null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null));                                  
                // Mirrors the success path of the create listener: delete the queue entry, then
                // close the purchase.
                LocalStorageFactory.GetInstance().DeleteItemPurchaseFromQueue(requestId);
                ClosePurchase(purchase);
                inProgressPurchases.Remove(purchase.TransactionIdentifier);
                return;
            }
            else if((transactionRecord.Status == TransactionStatus.Finished) ||
                    (transactionRecord.Status == TransactionStatus.Failed) ||
                    (transactionRecord.Status == TransactionStatus.Reconciled))
            {
                // A terminal status leaves nothing to send or grant; the queue entry is deleted
                // and the store closes the purchase so it does not come back.
                TrackHelper.LogRealMoneyPurchaseRetryClose();
                LocalStorageFactory.GetInstance().DeleteItemPurchaseFromQueue(requestId);
                ClosePurchase(purchase);
                EconomyLog.w(LOG_TAG, "Transaction (" + transactionRecord.TransactionIdentifier + ") found in completed state (" + transactionRecord.Status + ").  Skipping.");
                inProgressPurchases.Remove(purchase.TransactionIdentifier);
                return;
            }
            else
            {
                // An unrecognized status is only logged and reported as rejected. The queue entry
                // is not deleted and ClosePurchase is not called.
                EconomyLog.w(LOG_TAG, "Transaction (" + transactionRecord.TransactionIdentifier + ") found in unrecognized state: " + transactionRecord.Status);
                EconomyEventManager.GetInstance().AddEventToQueue(new PurchaseTrackingEvent(
                    purchase.TrackingId,
                    EventType.PurchaseRejected,
                    null,
                    purchase.ItemCode,
                    purchase.ItemSku,
                    purchase.ItemVariantCode,
                    (int)purchase.Quantity,
                    "Transaction found in unrecognized state",
                    purchase.TransactionIdentifier,
                    purchase.ItemPrice?.Value.ToString(),
                    purchase.ItemLocalizedPrice?.Value.ToString(),
                    purchase.ItemLocalizedPrice?.CurrencyCode.ToString(),
                    purchase.ReceiptData,
                    null));
                // Removal lets a later call for this transaction be attempted again.
                inProgressPurchases.Remove(purchase.TransactionIdentifier);
                return;
            }

            // Reached only for a new record (with the duplicate-create setting off) or a Pending
            // one. The inProgressPurchases entry stays until one of the listener's callbacks
            // removes it.
            var data = AbstractStoreFront.GetTransactionData(purchase);
            RemoteServiceFactory.GetInstance().CreateIAPPurchase(data, new AbstractStoreCreateRemoteRequestListener(this, purchase, requestId, purchase.TrackingId));                 
        }

            
        /// <summary>
        /// Callback for the create request. It holds the store to reach its private
        /// inProgressPurchases and ClosePurchase, and requestId to delete the queue entry and read
        /// purchase details.
        /// </summary>
        private class AbstractStoreCreateRemoteRequestListener : RemoteRequestListener
        {
            private AbstractStoreFront store;
            private RealMoneyPurchase purchase;
            private string requestId;
            private string trackingId;
            
            public AbstractStoreCreateRemoteRequestListener(AbstractStoreFront store, RealMoneyPurchase purchase, string requestId, string trackingId) {
                this.purchase = purchase;
                this.requestId = requestId;
                this.store = store;
                this.trackingId = trackingId;
            }

            /// <summary>
            /// The response is verified before anything is applied. The transaction id and its
            /// signature over the currency and good adjustments are checked first, then the player
            /// data signatures. Only if both pass are balances stored, the record marked Processed,
            /// the queue entry removed, the purchase closed and handed to the primary listener.
            /// </summary>
            public void OnSuccess (Dictionary<string, object> data) {
                // Unpack the currency digest
                List<string> currencyCodes = LocalStorageFactory.GetInstance().GetCurrencyCodes();
                // Currency codes are used to parse the transaction and the full currencies to
                // parse player data, both read from local storage.
                List<Currency> currencies = LocalStorageFactory.GetInstance().GetCurrencies();
                EconomyLog.i(LOG_TAG, "Received callback after purchase completed");
                TransactionRecord transactionRecord = Parser.ParseTransaction(data, currencyCodes);
                EconomyLog.i(LOG_TAG, "Parsed transaction from data");
                string transactionIdentifier = transactionRecord.TransactionIdentifier;
                List<AccountAdjustmentRecord> currencyAdjustments = transactionRecord.CurrencyAdjustmentRecords();
                List<AccountAdjustmentRecord> goodAdjustments = transactionRecord.GoodAdjustmentRecords();
                string transactionSignature = Parser.ParseTransactionSignature(data);
                EconomyLog.i(LOG_TAG, "Parsed additional information from transaction");

                // Compare the local transaction to the server delta
                // if it's mismatched then we don't reconcile to protect from 
                // badly signed transactions.
                if((transactionIdentifier == null) ||
                   (!transactionIdentifier.Equals(purchase.TransactionIdentifier)) ||
                   (!Parser.CheckTransactionSignature(transactionIdentifier, currencyAdjustments, goodAdjustments, transactionSignature)))
                {
                    // Reached when the returned id is null, differs from the id sent, or its
                    // signature does not match the parsed adjustments. Nothing is applied, the
                    // record stays Pending and the queue entry remains, so a later CreatePurchase
                    // takes the retry branch.
                    EconomyLog.w(LOG_TAG, "Detected unmatched transaction id or invalid signature on response.  Response will be ignored as an error.");
                    TrackHelper.LogRealMoneyPurchaseWarning();
                    TrackHelper.LogSignatureError("transaction");
                    EconomyManager.GetInstance().GetPrimaryListener().OnPurchaseWarning(purchase.ItemSku, StoreFrontFactory.GetInstance().GetAdditionalPurchaseDetails(requestId));
                    EconomyEventManager.GetInstance().AddEventToQueue(new PurchaseTrackingEvent(
                        purchase.TrackingId,
                        EventType.PurchaseRejected,
                        null,
                        purchase.ItemCode,
                        purchase.ItemSku,
                        purchase.ItemVariantCode,
                        (int)purchase.Quantity,
                        "Unmatched or invalid transaction signature",
                        purchase.TransactionIdentifier,
                        purchase.ItemPrice?.Value.ToString(),
                        purchase.ItemLocalizedPrice?.Value.ToString(),
                        purchase.ItemLocalizedPrice?.CurrencyCode.ToString(),
                        purchase.ReceiptData,
                        null));
                    store.inProgressPurchases.Remove(purchase.TransactionIdentifier);
                    return;
                }

                // The second gate: player data is parsed and its signatures checked before any
                // balance changes.
                EconomyPlayerData playerData = Parser.ParsePlayerData(data, currencies);
                if(!Parser.CheckPlayerDataSignatures(playerData))
                {
                    EconomyLog.w(LOG_TAG, "Detected invalid signature for player Data");
                    TrackHelper.LogSignatureError("playerData");
                    TrackHelper.LogRealMoneyPurchaseWarning();
                    EconomyManager.GetInstance().GetPrimaryListener().OnPurchaseWarning(purchase.ItemSku, StoreFrontFactory.GetInstance().GetAdditionalPurchaseDetails(requestId)); 
                    EconomyEventManager.GetInstance().AddEventToQueue(new PurchaseTrackingEvent(
                        purchase.TrackingId,
                        EventType.PurchaseRejected,
                        null,
                        purchase.ItemCode,
                        purchase.ItemSku,
                        purchase.ItemVariantCode,
                        (int)purchase.Quantity,
                        "Invalid player signature",
                        purchase.TransactionIdentifier,
                        purchase.ItemPrice?.Value.ToString(),
                        purchase.ItemLocalizedPrice?.Value.ToString(),
                        purchase.ItemLocalizedPrice?.CurrencyCode.ToString(),
                        purchase.ReceiptData,
                        null));
                    // As with the transaction check, the record stays Pending and the queue entry
                    // is kept.
                    store.inProgressPurchases.Remove(purchase.TransactionIdentifier);
                    return;
                }

                // Apply the player data to the local balances
                EconomyLog.i(LOG_TAG, "Apply transactions and store player data");
                // Local balances are updated and stored before the status becomes Processed. That
                // order is what lets the Processed branch in CreatePurchase replay the hand-off
                // without re-applying anything.
                playerData = EconomyTransactionManager.GetInstance().ApplyTransactionsLocally(playerData);
                LocalStorageFactory.GetInstance().StorePlayerData(playerData, false);

                // Update the economy digest and set the status to processed
                EconomyLog.i(LOG_TAG, "Updating economy digest and status");
                // The digest stays null if the response has no transaction object. It is still
                // saved with status Processed and passed to HandlePurchase as null.
                string economyDigest = null;
                Dictionary<string, object> transactionData = DictionaryUtils.GetDictionary(data, JsonFields.TRANSACTION);
                if(transactionData != null)
                {
                    economyDigest = DictionaryUtils.GetString(transactionData, JsonFields.ECONOMY_DIGEST);
                }
                LocalStorageFactory.GetInstance().UpdateRealTransactionDigestAndStatus(purchase.TransactionIdentifier, economyDigest, TransactionStatus.Processed);
                
                // Remove the item from the purchase queue and close the purchase
                // We remove the item from the queue and close the purchase here
                // because we want it to be completed by the time of the purchase callback. 
                EconomyLog.i(LOG_TAG, "Remove item from queue and close purchase");
                EconomyLog.d(LOG_TAG, "Purchase tracking id is: " + purchase.TrackingId + " on Create Purchase Success");
                // Read first, while the queue entry for requestId still exists.
                Dictionary<string, string> additionalPurchaseDetails = StoreFrontFactory.GetInstance().GetAdditionalPurchaseDetails(requestId);
                LocalStorageFactory.GetInstance().DeleteItemPurchaseFromQueue(requestId);
                                // Unlike the Processed replay branch, which passes null, this
                                // event carries the adjustment records parsed from the server
                                // response.
                                EconomyEventManager.GetInstance().AddEventToQueue(new PurchaseTrackingEvent(
                    purchase.TrackingId,
                    EventType.PurchaseSucceeded,
                    null,
                    purchase.ItemCode,
                    purchase.ItemSku,
                    purchase.ItemVariantCode,
                    (int)purchase.Quantity,
                    (Dictionary<string, int>)null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    transactionRecord.AdjustmentRecords));
                store.ClosePurchase(purchase);

                // Handle the purchase, 
                EconomyLog.i(LOG_TAG, "Handle purchase");
                TrackHelper.LogRealMoneyPurchaseHandle();
                // The listener receives the same digest just stored on the record. The in-progress
                // entry is removed only after this call returns.
                EconomyManager.GetInstance().GetPrimaryListener().HandlePurchase(purchase, economyDigest, additionalPurchaseDetails); 
                store.inProgressPurchases.Remove(purchase.TransactionIdentifier);
            }

            /// <summary>
            /// The server's rejected-request code is treated as final. Any other code is treated as
            /// transient.
            /// </summary>
            public void OnError(int errorCode, string message, Dictionary<string, object> data) {

                // If errored due to a rejected receipt, close the purchase so the player sees the item come back
                if(errorCode == RemoteServiceFactory.GetInstance().GetServerRejectedRequestCode())
                {
                    // A rejected receipt ends the purchase. The queue entry is deleted, the
                    // purchase closed, the record marked Failed, and the listener gets a
                    // ServerRejectedRequest error.
                    TrackHelper.LogRealMoneyPurchaseReceiptRejected();
                    EconomyLog.d(LOG_TAG, "Purchase tracking id is: " + purchase.TrackingId + " on Purchase Rejected");
                    Dictionary<string, string> additionalPurchaseDetails = StoreFrontFactory.GetInstance().GetAdditionalPurchaseDetails(requestId);                    
                    LocalStorageFactory.GetInstance().DeleteItemPurchaseFromQueue(requestId);
                    store.ClosePurchase(purchase);
                    // With status Failed, a later CreatePurchase for this transaction takes the
                    // completed-state branch and only closes it.
                    LocalStorageFactory.GetInstance().UpdateRealTransactionStatus(purchase.TransactionIdentifier, TransactionStatus.Failed);
                    EconomyManager.GetInstance().GetPrimaryListener().OnPurchaseError (purchase.ItemSku, EconomyErrorCode.ServerRejectedRequest, message, additionalPurchaseDetails);
                    EconomyEventManager.GetInstance().AddEventToQueue(new PurchaseTrackingEvent(
                        purchase.TrackingId,
                        EventType.PurchaseRejected,
                        null,
                        purchase.ItemCode,
                        purchase.ItemSku,
                        purchase.ItemVariantCode,
                        (int)purchase.Quantity,
                        message,
                        purchase.TransactionIdentifier,
                        purchase.ItemPrice?.Value.ToString(),
                        purchase.ItemLocalizedPrice?.Value.ToString(),
                        purchase.ItemLocalizedPrice?.CurrencyCode.ToString(),
                        purchase.ReceiptData,
                        null));
                    store.inProgressPurchases.Remove(purchase.TransactionIdentifier);
                }
                else
                {
                    // A transient error leaves the record Pending and the queue entry in place.
                    // The listener only gets a warning, and the next CreatePurchase for this
                    // transaction retries the send.
                    TrackHelper.LogRealMoneyPurchaseWarning();
                    EconomyManager.GetInstance().GetPrimaryListener().OnPurchaseWarning(purchase.ItemSku, StoreFrontFactory.GetInstance().GetAdditionalPurchaseDetails(requestId));                    
                    EconomyEventManager.GetInstance().AddEventToQueue(new PurchaseTrackingEvent(
                        purchase.TrackingId,
                        EventType.CreatePurchaseFailedTransiently,
                        null,
                        purchase.ItemCode,
                        purchase.ItemSku,
                        purchase.ItemVariantCode,
                        (int)purchase.Quantity,
                        message,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null));
                    // Clearing the entry is what lets that retry pass the in-progress check.
                    store.inProgressPurchases.Remove(purchase.TransactionIdentifier);
                }
            }
        }

        /// <summary>
        /// Builds the request body shared by the create, finish and fail requests. SKU, transaction
        /// identifier and quantity are always set. Variant code, prices, timestamp, receipt fields
        /// and XData are added only when present. A null purchase yields an empty dictionary.
        /// </summary>
        protected static Dictionary<string, object> GetTransactionData(RealMoneyPurchase purchase)
        {            
            Dictionary<string, object> data = new Dictionary<string, object>();

            if(purchase == null)
            {
                EconomyLog.e(LOG_TAG, "Unable to serialize transaction create request for " + purchase);
                return data;
            }

            // Add the request data to the json data as per the api
            data[JsonFields.SKU] = purchase.ItemSku;
            data[JsonFields.TRANSACTION_IDENTIFIER] = purchase.TransactionIdentifier;
            data[JsonFields.QUANTITY] = purchase.Quantity;
            if(purchase.ItemVariantCode != null)
            {
                data[JsonFields.VARIANT_CODE] = purchase.ItemVariantCode;
            }
            // Each price adds its currency and amount as a pair, or neither when the price object
            // is null.
            if(purchase.ItemPrice != null)
            {
                data[JsonFields.UNIT_PRICE_CURRENCY] = purchase.ItemPrice.CurrencyCode;
                data[JsonFields.UNIT_PRICE_AMOUNT] = purchase.ItemPrice.Value;
            }
            if(purchase.ItemLocalizedPrice != null)
            {
                data[JsonFields.LOCALIZED_UNIT_PRICE_CURRENCY] = purchase.ItemLocalizedPrice.CurrencyCode;
                data[JsonFields.LOCALIZED_UNIT_PRICE_AMOUNT] = purchase.ItemLocalizedPrice.Value;
            }
            // DateTime.MinValue, which is also the default value of DateTime, is treated as no
            // timestamp, and the field is omitted.
            if(purchase.Timestamp != DateTime.MinValue)
            {
                data[JsonFields.OCCURRED_AT] = DateUtils.DateToISO8601(purchase.Timestamp);
            }
            if(purchase.ReceiptData != null)
            {
                data[JsonFields.RECEIPT_DATA] = purchase.ReceiptData;
            }
            if(purchase.ReceiptSignature != null)
            {
                data[JsonFields.RECEIPT_SIGNATURE] = purchase.ReceiptSignature;
            }
            if(purchase.ReceiptUser != null)
            {
                data[JsonFields.RECEIPT_USER] = purchase.ReceiptUser;
            }           
            // XData is sent whole. If it has an error message, that message is also copied into a
            // one-element errors list. For example, xdata {"error_message": "x"} adds errors
            // ["x"].
            if(purchase.XData != null)
            {
                data[JsonFields.XDATA] = purchase.XData;
                if(purchase.XData.ContainsKey("error_message"))
                {
                    // The cast expects a string, which is what CreateFailedPurchase stores under
                    // this key.
                    string errorMessage = (string)purchase.XData["error_message"];
                    List<string> errorMessages = new List<string>();
                    errorMessages.Add(errorMessage);
                    data[JsonFields.ERRORS] = errorMessages;
                }
            }

            return data;
        }

        /// <summary>
        /// Build the map of details for a purchase.  This is the pending approval as well
        /// as any other purchase details.  The RequestId is used to lookup the flags that
        /// determine pending approvals.
        /// </summary>
        /// <returns>The purchase details.</returns>        
        public Dictionary<string,string> GetAdditionalPurchaseDetails(string requestId)
        {
            // Always returns a dictionary with exactly one key, the pending-approval flag as a
            // lowercase string.
            Dictionary<string, string> additionalPurchaseDetails = new Dictionary<string,string>();
            bool purchasePendingApproval = false;
            // With a null requestId no lookup is made, and the flag is "false".
            if(requestId != null)
            {
                purchasePendingApproval = LocalStorageFactory.GetInstance().GetPurchasePendingApproval(requestId);
            }
            // bool.ToString gives "True" or "False"; lowering it yields "true" or "false".
            additionalPurchaseDetails[StoreFrontConstants.PURCHASE_PENDING_APPROVAL] = purchasePendingApproval.ToString().ToLower();
            return additionalPurchaseDetails;
        }
    }
}
