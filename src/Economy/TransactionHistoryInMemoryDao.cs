/*
 * Keeps transaction history in memory in three dictionaries, each with its own lock object. The
 * first holds transaction records keyed by transaction identifier, the second a purchase queue
 * mapping receipt ids to JSON strings, and the third the set of transaction ids already seen.
 * Virtual and real record operations go through the same private add and update helpers and write
 * to the same record dictionary. Queue entries are deserialized into a dictionary on every read,
 * and merged writes serialize the result back. No state is written anywhere else, so everything
 * lasts only as long as the instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MiniJSON;

namespace Economy
{
    /// <summary>
    /// A non persistent implementation of the TransactionHistoryDataAccessObject.
    /// This is intended to be used in situations where some app will not persist data
    /// between launches - for example browser, facebook.
    /// </summary>
    public class TransactionHistoryInMemoryDao : TransactionHistoryDataAccessObject
    {
        /// <summary>
        /// Each dictionary has its own lock, so record, queue and distinct-id calls do not block
        /// one another. No method holds two of these locks at the same time.
        /// </summary>
        private readonly object purchaseQueueLock = new object();
        private readonly object transactionRecordsLock = new object();
        private readonly object distinctTransactionIdsLock = new object();

        /// <summary>
        /// Maps a receipt id to a JSON object string. SetItemPurchasePendingApprovalInQueue treats
        /// a stored null as an empty entry, and the readers return their default for it.
        /// </summary>
        private Dictionary<string, string> purchaseQueue;
        private Dictionary<string, TransactionRecord> transactionRecords;
        /// <summary>
        /// Used as a set: only the keys matter, and InsertDistinctTransactionId stores true as each
        /// value.
        /// </summary>
        private Dictionary<string, object> distinctTransactionIds;

        /// <summary>
        /// Initializes a new instance of the <see cref="TransactionHistoryInMemoryDao"/> class.
        /// </summary>
        /// <param name="distinctTransactionIds">Distinct transaction ids.</param>
        public TransactionHistoryInMemoryDao(Dictionary<string, object> distinctTransactionIds)
        {
            this.purchaseQueue = new Dictionary<string, string>();
            this.transactionRecords = new Dictionary<string, TransactionRecord>();
            if (distinctTransactionIds != null)
            {
                // The caller's dictionary is kept by reference rather than copied. Ids inserted
                // later therefore also appear in the caller's dictionary, and the caller's own
                // changes show up here.
                this.distinctTransactionIds = distinctTransactionIds;
            }
            else
            {
                this.distinctTransactionIds = new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Wipe all data from all containers.
        /// </summary>
        public void WipeAll()
        {
            // Only the queue and the records are cleared. The distinct id set is left as it is, so
            // ids seen before a wipe still count as not distinct. The two locks are taken one
            // after the other, so another thread can see the queue empty while records still
            // remain.
            lock (this.purchaseQueueLock)
            {
                this.purchaseQueue.Clear();
            }
            lock (this.transactionRecordsLock)
            {
                this.transactionRecords.Clear();
            }
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public TransactionRecord GetTransactionRecord(string transactionIdentifier)
        {
            lock (this.transactionRecordsLock)
            {
                // An unknown identifier falls through to the null return. A null identifier makes
                // the Dictionary lookup throw.
                if (this.transactionRecords.ContainsKey(transactionIdentifier))
                {
                    return this.transactionRecords[transactionIdentifier];
                }
            }
            return null;
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public int GetHighestIncurredCheckpoint()
        {
            // The loop starts at zero and looks at every record whatever its status. An empty
            // history, or one with only negative checkpoints, gives 0, while checkpoints 2, 7 and
            // 4 give 7.
            int maxCheckpoint = 0;
            lock (this.transactionRecordsLock)
            {
                foreach (TransactionRecord record in this.transactionRecords.Values)
                {
                    if (record.Checkpoint > maxCheckpoint)
                    {
                        maxCheckpoint = record.Checkpoint;
                    }
                }
            }
            return maxCheckpoint;
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public List<TransactionRecord> GetTransactionRecords()
        {
            lock (this.transactionRecordsLock)
            {
                // The values are copied into a new list, so callers can iterate it without the
                // lock. The record objects themselves are shared, and changing one changes the
                // stored record.
                return new List<TransactionRecord>(this.transactionRecords.Values);
            }
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool SetTransactionRecords(List<TransactionRecord> transactionRecords)
        {
            lock (this.transactionRecordsLock)
            {
                // The whole set is replaced. Existing records are dropped first, null entries are
                // skipped, and when two records share an identifier the later one in the list
                // wins. The list itself must not be null.
                this.transactionRecords.Clear();
                foreach (TransactionRecord record in transactionRecords)
                {
                    if (record != null)
                    {
                        this.transactionRecords[record.TransactionIdentifier] = record;
                    }
                }
            }
            return true;
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool AddVirtualTransactionRecord(TransactionRecord record)
        {
            // An existing record with the same identifier is replaced, whether it was added as
            // virtual or real.
            return this.AddTransactionRecord(record);
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool UpdateVirtualTransactionStatus(string transactionIdentifier, TransactionStatus status)
        {
            return this.UpdateTransactionStatus(transactionIdentifier, status);
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool UpdateVirtualTransactionDigestAndStatus(string transactionIdentifier, string digest, TransactionStatus status)
        {
            return this.UpdateTransactionDigestAndStatus(transactionIdentifier, digest, status);
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool DeleteVirtualTransactionRecord(string transactionIdentifier)
        {
            // Returns true both when a record is removed and when no record had that identifier,
            // so the result does not show whether anything was deleted.
            lock (this.transactionRecordsLock)
            {
                if (this.transactionRecords.ContainsKey(transactionIdentifier))
                {
                    return this.transactionRecords.Remove(transactionIdentifier);
                }
            }
            return true;
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool UpdateVirtualTransactionTrack(string transactionIdentifier, int track)
        {
            // An unknown identifier is ignored and the method still returns true. The record is
            // changed in place, so references handed out earlier by GetTransactionRecord or
            // GetTransactionRecords see the new track.
            lock (this.transactionRecordsLock)
            {
                if (this.transactionRecords.ContainsKey(transactionIdentifier))
                {
                    TransactionRecord record = this.transactionRecords[transactionIdentifier];
                    record.Track = track;
                }
            }
            return true;
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool AddAdjustmentToVirtualTransaction(string transactionIdentifier, AccountAdjustmentRecord adjustment)
        {
            // Unlike the other record updates, this returns false for an unknown identifier. The
            // adjustment is added to the stored record object itself.
            lock (this.transactionRecordsLock)
            {
                if (this.transactionRecords.ContainsKey(transactionIdentifier))
                {
                    this.transactionRecords[transactionIdentifier].AddAdjustment(adjustment);
                    return true;
                }
            }
            return false;
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public void UpdateIncurredVirtualTransactionsTrack(int track, int checkpoint)
        {
            // Only incurred records at or below the checkpoint take the new track. With checkpoint
            // 5, incurred records at checkpoints 3 and 5 change, one at 6 does not, and a pending
            // record at 3 is left alone.
            lock (this.transactionRecordsLock)
            {
                foreach (var record in this.transactionRecords.Values)
                {
                    // Note the less than or equals sign; it's intentional.
                    if (record.Checkpoint <= checkpoint && record.Status == TransactionStatus.Incurred)
                    {
                        record.Track = track;
                    }
                }
            }
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public void UpdateIncurredVirtualTransactionsStatus(List<string> transactionIdentifiers)
        {
            // Set incurred status to pending for only and all passed identifiers
            lock (this.transactionRecordsLock)
            {
                // List.Contains scans the list, so the work grows with records times identifiers.
                // Records in any status other than incurred are not touched, and identifiers with
                // no record are ignored.
                foreach (var record in this.transactionRecords.Values)
                {
                    if (transactionIdentifiers.Contains(record.TransactionIdentifier) && record.Status == TransactionStatus.Incurred)
                    {
                        record.Status = TransactionStatus.Pending;
                    }
                }
            }
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool AddRealTransactionRecord(TransactionRecord record)
        {
            return this.AddTransactionRecord(record);
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool UpdateRealTransactionStatus(string transactionIdentifier, TransactionStatus status)
        {
            return this.UpdateTransactionStatus(transactionIdentifier, status);
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool UpdateRealTransactionDigestAndStatus(string transactionIdentifier, string digest, TransactionStatus status)
        {
            return this.UpdateTransactionDigestAndStatus(transactionIdentifier, digest, status);
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool AddItemPurchaseToQueue(string receiptId, string jsonData)
        {
            lock (this.purchaseQueueLock)
            {
                // When the receipt is already queued, the new JSON is merged key by key over the
                // stored entry. New values overwrite old ones and keys found only in the old entry
                // survive, so old {a:1,b:2} plus new {b:3,c:4} becomes {a:1,b:3,c:4}. This keeps a
                // pending approval flag set earlier by SetItemPurchasePendingApprovalInQueue.
                if (this.purchaseQueue.ContainsKey(receiptId))
                {
                    var existingEntry = this.purchaseQueue[receiptId];

                    // Update existing entry
                    Dictionary<string, object> existingEntryDeserialized = (Dictionary<string, object>)Json.Deserialize(existingEntry);
                    Dictionary<string, object> newEntryDeserialized = (Dictionary<string, object>)Json.Deserialize(jsonData);

                    foreach (var item in newEntryDeserialized)
                    {
                        existingEntryDeserialized[item.Key] = item.Value;
                    }

                    var updatedEntry = Json.Serialize(existingEntryDeserialized);
                    this.purchaseQueue[receiptId] = updatedEntry;

                    return true;
                }
                // The first entry for a receipt is stored exactly as given, without parsing.
                this.purchaseQueue[receiptId] = jsonData;
            }

            return true;
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool SetItemPurchasePendingApprovalInQueue(string receiptId)
        {
            lock (this.purchaseQueueLock)
            {
                Dictionary<string, object> entryDict;
                // An unqueued receipt gets a new entry holding only the pending approval flag. If
                // the stored string fails to deserialize or cast to a dictionary, the method
                // returns false and leaves the entry unchanged.
                if (this.purchaseQueue.ContainsKey(receiptId))
                {
                    try
                    {
                        var existingEntry = this.purchaseQueue[receiptId];
                        if (existingEntry != null)
                        {
                            entryDict = (Dictionary<string, object>)Json.Deserialize(existingEntry);
                        }
                        else
                        {
                            entryDict = new Dictionary<string, object>();
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                else 
                {
                    entryDict = new Dictionary<string, object>();
                }

                entryDict[StoreFrontConstants.PURCHASE_PENDING_APPROVAL] = true;

                var updatedEntry = Json.Serialize(entryDict);
                this.purchaseQueue[receiptId] = updatedEntry;

                return true;
            }
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public string GetItemVariantFromQueue(string receiptId)
        {
            string itemVariant = null;
            lock (this.purchaseQueueLock)
            {
                // Returns null for an unknown receipt or a null entry. If deserializing or casting
                // throws, the whole stored string is returned as the variant instead.
                if (this.purchaseQueue.ContainsKey(receiptId))
                {
                    try
                    {
                        var entry = this.purchaseQueue[receiptId];
                        if (entry != null)
                        {
                            var entryDict = (Dictionary<string, object>)Json.Deserialize(entry);
                            itemVariant = DictionaryUtils.GetString(entryDict, StoreFrontConstants.VARIANT_CODE);
                        }
                    }
                    catch (Exception)
                    {
                        itemVariant = this.purchaseQueue[receiptId];
                    }
                }
            }

            return itemVariant;
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public string GetTrackingId(string receiptId)
        {
            string trackingId = null;
            lock (this.purchaseQueueLock)
            {
                // Uses the same fallback as GetItemVariantFromQueue: when the entry cannot be read
                // as a JSON object, the raw stored string is returned as the tracking id.
                if (this.purchaseQueue.ContainsKey(receiptId))
                {
                    try
                    {
                        var entry = this.purchaseQueue[receiptId];
                        if (entry != null)
                        {
                            var entryDict = (Dictionary<string, object>)Json.Deserialize(entry);
                            trackingId = DictionaryUtils.GetString(entryDict, StoreFrontConstants.TRACKING_ID);
                        }
                    }
                    catch (Exception)
                    {
                        trackingId = this.purchaseQueue[receiptId];
                    }
                }
            }

            return trackingId;
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool GetPurchasePendingApproval(string receiptId)
        {
            bool pendingApproval = false;
            lock (this.purchaseQueueLock)
            {
                // An unknown receipt, a null entry or an entry that fails to parse all count as
                // not pending. OptBool supplies false when the flag key is absent.
                if (this.purchaseQueue.ContainsKey(receiptId))
                {
                    try
                    {
                        var entry = this.purchaseQueue[receiptId];
                        if (entry != null)
                        {
                            var entryDict = (Dictionary<string, object>)Json.Deserialize(entry);
                            pendingApproval = DictionaryUtils.OptBool(entryDict, StoreFrontConstants.PURCHASE_PENDING_APPROVAL, false);
                        }
                    }
                    catch (Exception)
                    {
                        pendingApproval = false;
                    }
                }
            }

            return pendingApproval;
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public string GetAdditionalPropertiesFromQueue(string receiptId)
        {
            string addlProperties = null;
            lock (this.purchaseQueueLock)
            {
                // This reader has no try/catch, so a parse or cast exception propagates to the
                // caller. The key check means a missing property gives null.
                if (this.purchaseQueue.ContainsKey(receiptId))
                {
                    var entry = this.purchaseQueue[receiptId];
                    if (entry != null)
                    {
                        var entryDict = (Dictionary<string, object>)Json.Deserialize(entry);
                        if(entryDict.ContainsKey(StoreFrontConstants.ADDITIONAL_PROPERTIES))
                        {
                            addlProperties = DictionaryUtils.GetString(entryDict, StoreFrontConstants.ADDITIONAL_PROPERTIES);
                        }
                    }
                }
            }

            return addlProperties;
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool DeleteItemPurchaseFromQueue(string receiptId)
        {
            lock (this.purchaseQueueLock)
            {
                // Dictionary.Remove on a missing key only returns false, which is ignored here, so
                // deleting an unqueued receipt still returns true.
                this.purchaseQueue.Remove(receiptId);
            }

            return true;
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool SetItemPurchaseQueue(Dictionary<string, string> purchaseQueue)
        {
            lock (this.purchaseQueueLock)
            {
                // The caller's entries are copied into the existing dictionary rather than keeping
                // the caller's object, so later changes to the argument do not reach the queue.
                this.purchaseQueue.Clear();
                foreach (String key in purchaseQueue.Keys)
                {
                    this.purchaseQueue[key] = purchaseQueue[key];
                }
            }

            return true;
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public Dictionary<string, string> GetItemPurchaseQueue()
        {
            // A new dictionary is built under the lock so the caller can change or iterate it
            // freely. The string values are immutable, so nothing shared can change.
            var queueCopy = new Dictionary<string, string>();
            lock (this.purchaseQueueLock)
            {
                foreach (String receiptId in this.purchaseQueue.Keys)
                {
                    queueCopy[receiptId] = this.purchaseQueue[receiptId];
                }
            }

            return queueCopy;
        }

        /// <summary>
        /// Both the virtual and the real add methods use this. Assigning through the indexer
        /// replaces any record with the same identifier instead of throwing, and a null record
        /// throws when its identifier is read.
        /// </summary>
        private bool AddTransactionRecord(TransactionRecord record)
        {
            lock (this.transactionRecordsLock)
            {
                this.transactionRecords[record.TransactionIdentifier] = record;
            }
            return true;
        }

        /// <summary>
        /// Both status update paths use this. An unknown identifier is a silent no-op, and the
        /// result is true in every case.
        /// </summary>
        private bool UpdateTransactionStatus(string transactionIdentifier, TransactionStatus status)
        {
            lock (this.transactionRecordsLock)
            {
                if (this.transactionRecords.ContainsKey(transactionIdentifier))
                {
                    TransactionRecord record = this.transactionRecords[transactionIdentifier];
                    record.Status = status;
                }
            }
            return true;
        }

        /// <summary>
        /// Digest and status change together under a single hold of the lock. An unknown identifier
        /// is ignored and true is still returned.
        /// </summary>
        private bool UpdateTransactionDigestAndStatus(string transactionIdentifier, string digest, TransactionStatus status)
        {
            lock (this.transactionRecordsLock)
            {
                if (this.transactionRecords.ContainsKey(transactionIdentifier))
                {
                    TransactionRecord record = this.transactionRecords[transactionIdentifier];
                    record.EconomyDigest = digest;
                    record.Status = status;
                }
            }
            return true;
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool IsTransactionIdDistinct(string transactionId)
        {
            lock (this.distinctTransactionIdsLock)
            {
                // An id stays distinct until InsertDistinctTransactionId records it. Ids in the
                // dictionary passed to the constructor count as already seen.
                return !this.distinctTransactionIds.ContainsKey(transactionId);
            }
        }

        /// <see cref="TransactionHistoryDataAccessObject"/>
        public bool InsertDistinctTransactionId(string transactionId)
        {
            lock (this.distinctTransactionIdsLock)
            {
                // Inserting an id already present only overwrites its value, so repeats do no
                // harm, and the result is true in every case.
                this.distinctTransactionIds[transactionId] = true;
                return true;
            }
        }
    }
}
