/*
 * Queues tracking calls in two batches, high and normal priority, and sends each batch through an
 * inner track service, so that callers return at once instead of waiting on the network. Each Log
 * method builds a call with the inner service's factory and passes it to AddTrackCall.
 * AddTrackCall applies a queued-calls flood limit, picks a batcher with the priority predicate,
 * and persists the call in the matching storage. When a batcher is ready it invokes
 * SendTrackBatch, which reports back whether to retry. Before each batch, HandleOnBeforeBatch
 * applies batch-count and sent-call-count flood limits by canceling jobs. HandleOnJobDropped turns
 * every drop into an OnCallDropped event.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Wellezo.Core.Net;
using Wellezo.Core.Tasks;
using Wellezo.Core.Util;
using Wellezo.Dravalin.Services.Common;

namespace Wellezo.Dravalin.Services.Track
{
    /// <summary>
    /// Implements both the batched and the plain track service interfaces, so it can stand in
    /// wherever the inner ITrackService is used. Tracking calls are deferred and batched; the
    /// send-key, deferred-track and analytics-flow calls pass straight through.
    /// </summary>
    public class BatchedTrackService : IBatchedTrackService, ITrackService
    {
        /// <summary>
        /// Raised once per batch, before flood control runs, with the batch's jobs. Jobs a handler
        /// cancels here are not counted against the sent-calls window.
        /// </summary>
        public event System.EventHandler<CancelableTrackBatchEventArgs> OnBeforeSend;
        /// <summary>
        /// Raised for calls rejected by the queued-calls flood limit in AddTrackCall, and for jobs
        /// either batcher drops. The flag tells handlers which priority the call had.
        /// </summary>
        public event System.EventHandler<TrackCallDroppedEventArgs> OnCallDropped;
        /// <summary>
        /// Raised whenever a batch is not going to be retried. This includes a completed send whose
        /// result failed but was not retryable.
        /// </summary>
        public event System.EventHandler<TrackBatchEventArgs> OnAfterSent;
        /// <summary>
        /// Raised for each call a storage reports as loaded, after it has been re-queued.
        /// </summary>
        public event System.EventHandler<TrackCallEventArgs> OnTrackCallLoaded;

        /// <summary>
        /// Performs the actual sends and supplies the call factory used by every Log method.
        /// </summary>
        private readonly ITrackService trackService;
        private readonly IServiceClient serviceClient;
        private readonly IBatchedTrackStorage normalPriorityStorage;
        private readonly IBatchedTrackStorage highPriorityStorage;
        /// <summary>
        /// Normal-priority batcher; its send callback routes batches to SendTrackBatch with
        /// normalPriorityStorage.
        /// </summary>
        private readonly Batcher<ITrackCall> batcher;
        /// <summary>
        /// High-priority batcher; it is flushed before the normal one in SendImmediately.
        /// </summary>
        private readonly Batcher<ITrackCall> highPriorityBatcher;
        private readonly INetStatus netStatus;
        /// <summary>
        /// Never null after construction: a null argument is replaced by a predicate that always
        /// returns false.
        /// </summary>
        private readonly System.Predicate<ITrackCall> checkHighPriority;
        private readonly BatchedTrackSettings batchedTrackSettings;
        /// <summary>
        /// One completed task shared by every Log method. It is handed back whether or not the call
        /// was later dropped, so it says nothing about delivery.
        /// </summary>
        private readonly System.Threading.Tasks.Task<Result> successTask;

        /// <summary>
        /// Each flood window holds (count, UTC time) items in the order they were added. Their
        /// timestamps therefore rise from front to back, which RemoveOldFloodItems relies on.
        /// </summary>
        private readonly Queue<FloodWindowItem> batchFloodWindow = new Queue<FloodWindowItem>();
        private readonly Queue<FloodWindowItem> callSentFloodWindow = new Queue<FloodWindowItem>();
        private readonly Queue<FloodWindowItem> callQueuedFloodWindow = new Queue<FloodWindowItem>();

        /// <summary>
        /// Each count is the running sum of Count over the items in the matching queue.
        /// CheckFloodControl keeps it at or below the window's max when that max is positive.
        /// </summary>
        private int batchFloodWindowCount;
        private int callSentFloodWindowCount;
        private int callQueuedFloodWindowCount;

        /// <summary>
        /// Wires two batchers to two storages, then attaches all event handlers before the storages
        /// are initialized. Any call a storage reports as loaded once Init runs therefore finds
        /// HandleTrackCallsLoaded in place.
        /// </summary>
        public BatchedTrackService(
            ITrackService trackService,
            IServiceClient serviceClient,
            INetStatus netStatus,
            IHeartBeat heartBeat,
            BatchedTrackSettings batchedTrackSettings,
            IBatchedTrackStorage normalPriorityStorage,
            IBatchedTrackStorage highPriorityStorage,
            System.Predicate<ITrackCall> checkHighPriority)
        {
            this.netStatus = netStatus;
            this.trackService = trackService;
            this.serviceClient = serviceClient;

            this.normalPriorityStorage = normalPriorityStorage;
            this.highPriorityStorage = highPriorityStorage;

            // The lambda passes the normal storage, so BeginBatch/EndBatch for a batch go to the
            // same storage its calls were stored in.
            batcher = new Batcher<ITrackCall>(
                heartBeat,
                (trackCalls, callback) => { SendTrackBatch(trackCalls, callback, this.normalPriorityStorage); },
                batchedTrackSettings.NormalPrioritySettings
            );

            highPriorityBatcher = new Batcher<ITrackCall>(
                heartBeat,
                (trackCalls, callback) => { SendTrackBatch(trackCalls, callback, this.highPriorityStorage); },
                batchedTrackSettings.HighPrioritySettings
            );

            this.batchedTrackSettings = batchedTrackSettings;

            // Built once and reused, so no Log method allocates a task.
            successTask = AutoComplete();

            // With no predicate, every call goes to the normal-priority batcher and storage.
            if (checkHighPriority == null)
            {
                checkHighPriority = track => false;
            }
            this.checkHighPriority = checkHighPriority;

            // Both batchers share the same handlers; the handlers tell them apart by comparing the
            // sender with highPriorityBatcher.
            batcher.OnBeforeBatch += HandleOnBeforeBatch;
            batcher.OnJobDropped += HandleOnJobDropped;

            highPriorityBatcher.OnBeforeBatch += HandleOnBeforeBatch;
            highPriorityBatcher.OnJobDropped += HandleOnJobDropped;

            normalPriorityStorage.OnTrackCallsLoaded += HandleTrackCallsLoaded;
            highPriorityStorage.OnTrackCallsLoaded += HandleTrackCallsLoaded;

            // Init runs last, after both batchers and all handlers exist.
            normalPriorityStorage.Init();
            highPriorityStorage.Init();
        }

        /// <summary>
        /// Calls loaded from storage go back through AddTrackCall, so they are subject to flood
        /// control and priority routing like new calls; the storage holds them already.
        /// </summary>
        private void HandleTrackCallsLoaded(object sender, TrackCallEventArgs e)
        {
            AddTrackCall(e.TrackCall, false);

            // Raised even if flood control dropped the call in AddTrackCall, in which case
            // OnCallDropped has already fired for it.
            if (OnTrackCallLoaded != null)
            {
                OnTrackCallLoaded(this, e);
            }
        }

        /// <summary>
        /// Flushes the high-priority batch before the normal one.
        /// </summary>
        public void SendImmediately()
        {
            highPriorityBatcher.SendBatchImmediately();
            batcher.SendBatchImmediately();
        }

        public ITrackCallFactory GetTrackCallFactory()
        {
            return trackService.GetTrackCallFactory();
        }

        #region ITrackService methods

        /// <summary>
        /// Like every Log method below, this builds one call, hands it to AddTrackCall with storage
        /// enabled, and returns the shared success task without waiting for any send.
        /// </summary>
        public System.Threading.Tasks.Task<Result> LogCount(
            string counter,
            int? value = null,
            Taxonomy taxonomy = null,
            string attribute = null,
            bool? sampleByUser = null,
            double? sampleRate = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateCountTrack(
                counter,
                value,
                taxonomy,
                attribute,
                sampleByUser,
                sampleRate); 

            AddTrackCall(call);

            return successTask;
        }

        /// <summary>
        /// Each call goes through AddTrackCall on its own, so calls in one input can land in
        /// different batchers, and some may be dropped by flood control. Each still gets true in
        /// the result. An empty input gives an empty result list.
        /// </summary>
        public System.Threading.Tasks.Task<TrackMultiResult> LogMulti(IEnumerable<ITrackCall> trackCalls)
        {
            List<bool> successResults = new List<bool>(0);

            foreach (ITrackCall call in trackCalls)
            {
                AddTrackCall(call);

                successResults.Add(true);
            }

            return Task.FromResult<TrackMultiResult>(new TrackMultiResult(successResults));
        }

        /// <summary>
        /// Count calls need no separate handling here; they take the same per-call path as
        /// LogMulti.
        /// </summary>
        public System.Threading.Tasks.Task<TrackMultiResult> LogMultiCount(IEnumerable<ITrackCall> trackCalls)
        {
            return LogMulti(trackCalls);
        }

        /// <summary>
        /// Queued like any other call; the returned task completes before the call is sent.
        /// </summary>
        public System.Threading.Tasks.Task<Result> LogCountDetail(
            string[] stringValues = null,
            int[] numberValues = null,
            bool? sampleByUser = null,
            double? sampleRate = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateCountDetailTrack(
                stringValues,
                numberValues,
                sampleByUser,
                sampleRate);

            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogPerf(
            PerfMetric metric,
            int? value = null,
            Taxonomy taxonomy = null,
            bool? sampleByUser = null,
            double? sampleRate = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreatePerfTrack(
                metric,
                value,
                taxonomy,
                sampleByUser,
                sampleRate);

            AddTrackCall(call);

            return successTask;
        }

        /// <summary>
        /// Same deferred pattern: the call is queued and persisted, and the shared success task is
        /// returned.
        /// </summary>
        public System.Threading.Tasks.Task<Result> LogLanguage(
            string language,
            int? value1 = null,
            int? value2 = null,
            Taxonomy taxonomy = null,
            bool? isChanged = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateLanguageTrack(language, value1, value2, taxonomy, isChanged);
            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogNumFriends(
            NumFriendsMetric metric,
            int numFriends,
            string experimentName = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateNumFriendsTrack(metric, numFriends, experimentName);
            AddTrackCall(call);

            return successTask;
        }

        /// <summary>
        /// Every field is passed to the factory unchanged. The resulting call is stored by the
        /// priority storage like any other, so its data stays in storage until that storage removes
        /// it.
        /// </summary>
        public System.Threading.Tasks.Task<Result> LogDemographic(
            int age,
            string firstName,
            string lastName,
            string userName,
            Gender gender,
            string email,
            string locale,
            string timezone,
            int? ageMax = null,
            int? ageMin = null,
            System.DateTime? birthdate = null,
            string city = null,
            string state = null,
            string country = null,
            string zip = null,
            string ip = null,
            string ipCountry = null,
            string phone = null,
            string pictureUrl = null,
            bool? emailStatus = null,
            string education = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateDemographicTrack(
                age,
                firstName,
                lastName,
                userName,
                gender,
                email,
                locale,
                timezone,
                ageMax,
                ageMin,
                birthdate,
                city,
                state,
                country,
                zip,
                ip,
                ipCountry,
                phone,
                pictureUrl,
                emailStatus,
                education);

            AddTrackCall(call);

            return successTask;
        }

        /// <summary>
        /// Auth calls can be sent high priority only if the predicate says so; nothing here treats
        /// them specially.
        /// </summary>
        public System.Threading.Tasks.Task<Result> LogAuth(
            string authFlow = null,
            System.DateTime? authTime = null,
            string ip = null,
            bool? ssoStatus = null,
            Snuid? connectedSnUid = null,
            Snid? connectedSnid = null,
            Zid? connectedZid = null,
            string sessionId = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateAuthTrack(
                authFlow,
                authTime,
                ip,
                ssoStatus,
                connectedSnUid,
                connectedSnid,
                connectedZid,
                sessionId);

            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogVisit(
            bool? isActive = null,
            Taxonomy taxonomy = null,
            string channel = null,
            Zid? fromZid = null,
            Snid? fromSnid = null,
            System.DateTime? fromTs = null,
            int? externalSendId = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateVisitTrack(isActive, taxonomy, channel, fromZid, fromSnid, fromTs, externalSendId);
            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogSession(
            System.DateTime startTs,
            System.DateTime endTs,
            System.DateTime? activeTime = null,
            Taxonomy taxonomy = null,
            string attribute1 = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateSessionTrack(startTs, endTs, activeTime, taxonomy, attribute1);
            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogInstall(
            string channel,
            string sendKey = null,
            Taxonomy taxonomy = null,
            int? externalSendId = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateInstallTrack(channel, sendKey, taxonomy, externalSendId);
            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogInstallSendKey(
            string sendKey,
            int? externalSendId = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateInstallSendKeyTrack(sendKey, externalSendId);
            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogPreInstall(Taxonomy taxonomy = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreatePreInstallTrack(taxonomy);
            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogPreinstallSendkey(
            string sendKey,
            int? externalSendId = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreatePreinstallSendkeyTrack(sendKey, externalSendId);
            AddTrackCall(call);

            return successTask;
        }

        /// <summary>
        /// Takes no arguments but is still queued and batched like the rest.
        /// </summary>
        public System.Threading.Tasks.Task<Result> LogUninstall()
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateUninstallTrack();
            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogAssociate(
            string attribute,
            string value1,
            Taxonomy taxonomy = null,
            long? value2 = null,
            long? value3 = null,
            string value4 = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateAssociateTrack(attribute, value1, taxonomy, value2, value3, value4);
            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogSocialNetworkTransition(
            Snid priorSnid,
            Zid priorZid)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateSocialNetworkTransitionTrack(priorSnid, priorZid);
            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogMilestone(
            string milestone,
            string value)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateMilestoneTrack(milestone, value);
            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogLevel(int level)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateLevelTrack(level);
            AddTrackCall(call);
            
            return successTask;
        }

        /// <summary>
        /// Not batched: the inner service's task is returned directly, so the caller awaits the
        /// real result.
        /// </summary>
        public System.Threading.Tasks.Task<SendKeyResult> BuildSendKey(
            string channel,
            Taxonomy taxonomy = null,
            int? externalSendId = null,
            ClientId? fromClientId = null,
            ClientId? toClientId = null,
            int? toGameId = null,
            Snid? toSnid = null,
            Zid? toZid = null)
        {
            return trackService.BuildSendKey(channel, taxonomy, externalSendId, fromClientId, toClientId, toGameId, toSnid, toZid);
        }

        /// <summary>
        /// Passed straight through, with the caller awaiting the inner service's result.
        /// </summary>
        public System.Threading.Tasks.Task<SendKeyResult> RebuildSendKey(
            string sendKeyOld,
            string overrideChannel = null,
            Taxonomy overrideTaxonomy = null,
            int? overrideExternalSendId = null,
            string overrideKey1 = null,
            string overrideKey2 = null,
            string overrideKey3 = null,
            string overrideKey4 = null,
            string overrideKey5 = null,
            bool? setNewSendTime = null,
            ClientId? overrideFromClientId = null,
            ClientId? overrideToClientId = null,
            int? overrideToGameId = null,
            Snid? overrideToSnid = null,
            Zid? overrideToZid = null)
        {
            return trackService.RebuildSendKey(
                sendKeyOld,
                overrideChannel,
                overrideTaxonomy,
                overrideExternalSendId,
                overrideKey1,
                overrideKey2,
                overrideKey3,
                overrideKey4,
                overrideKey5,
                setNewSendTime,
                overrideFromClientId,
                overrideToClientId,
                overrideToGameId,
                overrideToSnid,
                overrideToZid);
        }

        /// <summary>
        /// Message tracking calls are deferred like the other Log methods.
        /// </summary>
        public System.Threading.Tasks.Task<Result> LogMessageSendKey(
            string sendKey,
            string status,
            Zid[] toZidList = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateMessageSendKeyTrack(sendKey, status, toZidList);
            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogMessage(
            Zid[] toZidList,
            string channel,
            string sendKey = null,
            string overrideKey1 = null,
            string overrideKey2 = null,
            string overrideKey3 = null,
            string overrideKey4 = null,
            string overrideKey5 = null,
            System.DateTime? overrideFromTime = null,
            int? overrideExternalSendId = null,
            Taxonomy overrideTaxonomy = null,
            ClientId? overrideToClientId = null,
            int? overrideToGameId = null,
            Snid? overrideToSnid = null,
            string status = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateMessageTrack(
                toZidList,
                channel,
                sendKey,
                overrideKey1,
                overrideKey2,
                overrideKey3,
                overrideKey4,
                overrideKey5,
                overrideFromTime,
                overrideExternalSendId,
                overrideTaxonomy,
                overrideToClientId,
                overrideToGameId,
                overrideToSnid,
                status);

            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogMessageClickSendKey(
            string sendKey,
            string clickType1 = null,
            string clickType2 = null,
            string clickType3 = null,
            Snid? sendPrimarySnid = null,
            Zid? sendPrimaryZid = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateMessageClickSendKeyTrack(
                sendKey,
                clickType1,
                clickType2,
                clickType3,
                sendPrimarySnid,
                sendPrimaryZid);

            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogMessageClick(
            string sendKey = null,
            string overrideChannel = null,
            string overrideKey1 = null,
            string overrideKey2 = null,
            string overrideKey3 = null,
            string overrideKey4 = null,
            string overrideKey5 = null,
            string clickType1 = null,
            string clickType2 = null,
            string clickType3 = null,
            Taxonomy overrideTaxonomy = null,
            int? overrideExternalSendId = null,
            Snid? overrideFromSnid = null,
            Zid? overrideFromZid = null,
            Snid? sendPrimarySnid = null,
            Zid? sendPrimaryZid = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateMessageClickTrack(
                sendKey,
                overrideChannel,
                overrideKey1,
                overrideKey2,
                overrideKey3,
                overrideKey4,
                overrideKey5,
                clickType1,
                clickType2,
                clickType3,
                overrideTaxonomy,
                overrideExternalSendId,
                overrideFromSnid,
                overrideFromZid,
                sendPrimarySnid,
                sendPrimaryZid);

            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogSocial(
            string action,
            Zid[] targetZidList,
            Taxonomy taxonomy = null,
            string actionObject = null,
            int? amount = null,
            string attribute1 = null,
            bool? sampleByUser = null,
            double? sampleRate = null,
            ClientId? targetClientId = null,
            int? targetGameId = null,
            Snid? targetSnid = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateSocialTrack(
                action,
                targetZidList,
                taxonomy,
                actionObject,
                amount,
                attribute1,
                sampleByUser,
                sampleRate,
                targetClientId,
                targetGameId,
                targetSnid);

            AddTrackCall(call);

            return successTask;
        }

        /// <summary>
        /// Purchase calls are queued and persisted, so a crash before sending leaves them for the
        /// storage to reload.
        /// </summary>
        public System.Threading.Tasks.Task<Result> LogGoodsPurchase(
            string goodsName,
            GoodsType goodsType,
            GoodsSubtype goodsSubtype,
            Taxonomy taxonomy = null,
            double? amount1 = null,
            double? totalAmount = null,
            string currency1 = null,
            string currency2 = null,
            string currency3 = null,
            string currency4 = null,
            string currencyFlow = null,
            double? value1 = null,
            double? value2 = null,
            double? value3 = null,
            double? value4 = null,
            double? paidAmount = null,
            double? paidBalance = null,
            double? freeAmount = null,
            double? freeBalance = null,
            double? sampleRate = null,
            string itemCode = null,
            string imageUrl = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateGoodsPurchaseTrack(
                goodsName,
                goodsType,
                goodsSubtype,
                taxonomy,
                amount1,
                totalAmount,
                currency1,
                currency2,
                currency3,
                currency4,
                currencyFlow,
                value1,
                value2,
                value3,
                value4,
                paidAmount,
                paidBalance,
                freeAmount,
                freeBalance,
                sampleRate,
                itemCode,
                imageUrl);

            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogGoodsUse(
            string goodsName,
            GoodsType goodsType,
            GoodsSubtype goodsSubtype,
            Taxonomy taxonomy = null,
            double? amount1 = null,
            double? totalAmount = null,
            string currency1 = null,
            string currency2 = null,
            string currency3 = null,
            string currency4 = null,
            string currencyFlow = null,
            double? value1 = null,
            double? value2 = null,
            double? value3 = null,
            double? value4 = null,
            double? paidAmount = null,
            double? paidBalance = null,
            double? freeAmount = null,
            double? freeBalance = null,
            double? sampleRate = null,
            string useType = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateGoodsUseTrack(
                goodsName,
                goodsType,
                goodsSubtype,
                taxonomy,
                amount1,
                totalAmount,
                currency1,
                currency2,
                currency3,
                currency4,
                currencyFlow,
                value1,
                value2,
                value3,
                value4,
                paidAmount,
                paidBalance,
                freeAmount,
                freeBalance,
                sampleRate,
                useType);

            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogEconomy(
            int amount1,
            string currency1,
            Taxonomy taxonomy = null,
            string currency2 = null,
            string currency3 = null,
            string currency4 = null,
            string currencyFlow = null,
            int? amount2 = null,
            int? amount3 = null,
            int? amount4 = null,
            int? totalAmount = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateEconomyTrack(
                amount1,
                currency1,
                taxonomy,
                currency2,
                currency3,
                currency4,
                currencyFlow,
                amount2,
                amount3,
                amount4,
                totalAmount);

            AddTrackCall(call);

            return successTask;
        }

        /// <summary>
        /// Payment calls go through the same queued-calls flood limit as every other call and can
        /// be dropped by it.
        /// </summary>
        public System.Threading.Tasks.Task<Result> LogPayment(
            int amount1,
            string currency1,
            Provider provider,
            string transId = null,
            string status = null,
            string kingdom = null,
            string phylum = null,
            int? amount2 = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreatePaymentTrack(amount1, currency1, provider, transId, status, kingdom, phylum, amount2);
            AddTrackCall(call);

            return successTask;
        }

        public System.Threading.Tasks.Task<Result> LogUserAgent(
            string userAgent,
            string browser = null,
            string version = null,
            string os = null,
            string locale = null)
        {
            ITrackCall call = trackService.GetTrackCallFactory().CreateUserAgentTrack(userAgent, browser, version, os, locale);
            AddTrackCall(call);

            return successTask;
        }

        /// <summary>
        /// Deferred-track and analytics-flow calls bypass the batchers and return the inner
        /// service's tasks.
        /// </summary>
        public System.Threading.Tasks.Task<DeferredTrackResult> InitDeferredTrack(int batchUpdateFrequency, int batchFlushFrequency)
        {
            return trackService.InitDeferredTrack(batchUpdateFrequency, batchFlushFrequency);
        }

        public System.Threading.Tasks.Task<Result> SetDeferredTrack(string batchKey, IEnumerable<ITrackCall> trackCalls)
        {
            return trackService.SetDeferredTrack(batchKey, trackCalls);
        }

        public System.Threading.Tasks.Task<AnalyticsFlowResult> GetAnalyticsFlow(string appId)
        {
            return trackService.GetAnalyticsFlow(appId);
        }

        public System.Threading.Tasks.Task<AnalyticsFlowResult> GetSandboxAndAnalyticsFlow(string appId)
        {
            return trackService.GetSandboxAndAnalyticsFlow(appId);
        }

        #endregion

        /// <summary>
        /// Records count against a sliding time window and returns how many exceed max, or 0 if all
        /// fit. For example, with max 5, 3 already in the window and count 4, it enqueues 2, sets
        /// the count to 5 and returns 2. Only the part that fits is recorded.
        /// </summary>
        int CheckFloodControl(int count, Queue<FloodWindowItem> floodWindow, ref int floodWindowCount, int max)
        {
            // A non-positive flood time turns off all three limits: nothing is recorded and
            // nothing is rejected.
            if (batchedTrackSettings.FloodTimeInMilliseconds <= 0)
            {
                return 0;
            }

            // A max of zero or less means this window has no cap. Items are still recorded, and
            // old ones pruned, on both paths.
            RemoveOldFloodItems(floodWindow, ref floodWindowCount);
            if (max > 0)
            {
                if (floodWindowCount + count > max)
                {
                    // When the window is already full, nothing is enqueued, so rejected items
                    // never take up space that later pruning must release.
                    if (floodWindowCount < max)
                    {
                        floodWindow.Enqueue(new FloodWindowItem(max - floodWindowCount, System.DateTime.UtcNow));
                    }

                    int overflow = floodWindowCount + count - max;

                    // Equivalent to adding the admitted part, max minus the old count, and it
                    // keeps the count capped at max.
                    floodWindowCount = max;

                    return overflow;
                }
            }

            floodWindow.Enqueue(new FloodWindowItem(count, System.DateTime.UtcNow));

            floodWindowCount += count;

            return 0;
        }

        /// <summary>
        /// Drops items older than the flood time from the front of the queue and subtracts their
        /// counts. For example, with a 1000 ms window, items stamped 1500 ms and 200 ms ago: the
        /// first is removed and the scan stops at the second.
        /// </summary>
        void RemoveOldFloodItems(Queue<FloodWindowItem> floodWindow, ref int floodWindowCount)
        {
            int removeCount = 0;

            var calculatedOldest = System.DateTime.UtcNow - System.TimeSpan.FromMilliseconds(batchedTrackSettings.FloodTimeInMilliseconds);

            // The scan stops at the first item still inside the window, which is correct only
            // because items are enqueued in time order.
            foreach (var item in floodWindow)
            {
                if (item.Timestamp < calculatedOldest)
                {
                    removeCount++;
                    floodWindowCount -= item.Count;
                }
                else
                {
                    break;
                }
            }

            // Dequeuing happens after the foreach, because a Queue cannot be changed while it is
            // being enumerated.
            for (int i = 0; i < removeCount; i++)
            {
                floodWindow.Dequeue();
            }
        }

        /// <summary>
        /// Admits one call through the queued-calls window, then routes it by priority. The store
        /// argument is false for calls that came from storage, so they are not written a second
        /// time.
        /// </summary>
        void AddTrackCall(ITrackCall call, bool store = true)
        {
            // With count 1, the check returns either 0 (admitted) or 1 (rejected).
            if (CheckFloodControl(1, callQueuedFloodWindow, ref callQueuedFloodWindowCount, batchedTrackSettings.MaxCallsQueuedBeforeFlood) == 0)
            {
                // The call is handed to the batcher before it is stored.
                if (checkHighPriority(call))
                {
                    highPriorityBatcher.Add(call);
                    if (store)
                    {
                        highPriorityStorage.Store(call);
                    }
                }
                else
                {
                    batcher.Add(call);
                    if (store)
                    {
                        normalPriorityStorage.Store(call);
                    }
                }
            }
            else if (OnCallDropped != null)
            {
                OnCallDropped(this, new TrackCallDroppedEventArgs(
                    call,
                    checkHighPriority(call),
                    TrackCallDroppedCause.CallsQueuedMaxFloodControl));
            }
        }

        /// <summary>
        /// Sends one batch and reports the retry decision to the batcher through the callback.
        /// </summary>
        void SendTrackBatch(IEnumerable<ITrackCall> trackCalls, System.Action<BatchRetryType> callback, IBatchedTrackStorage trackStorage)
        {
            // When the client is offline or has no user auth, the batch is retried without
            // counting against its retry limit, and the storage is not touched.
            if (!netStatus.IsOnline || !serviceClient.HasUserAuth)
            {
                callback(BatchRetryType.UncountedRetry);
                return;
            }

            // The batch id brackets the send, and EndBatch runs in the completion callback
            // whatever the outcome.
            var batchId = trackStorage.BeginBatch();
            trackService.LogMulti(trackCalls).Callback(task =>
            {
                trackStorage.EndBatch(batchId);

                // Short-circuiting means task.Result is read only when the task neither faulted
                // nor was canceled. Any of the three outcomes makes a retry that counts toward the
                // batcher's limit.
                if (task.IsFaulted || task.IsCanceled || IsRetryableResult(task.Result))
                {
                    callback(BatchRetryType.CountedRetry);
                }
                else
                {
                    callback(BatchRetryType.None);

                    if (OnAfterSent != null)
                    {
                        // The priority flag comes from which storage this batch was bound to in
                        // the constructor.
                        OnAfterSent(this, new TrackBatchEventArgs(trackCalls, trackStorage == highPriorityStorage));
                    }
                }
            });
        }

        /// <summary>
        /// Builds the result shared by all Log methods: a success with its errors discarded.
        /// </summary>
        private System.Threading.Tasks.Task<Result> AutoComplete()
        {
            Result result = Result.Success();

            // Confirm all errors
            result.DiscardErrors();

            return Task.FromResult(result);
        }

        /// <summary>
        /// A successful result is never retried, whatever its IsRetryable flag says.
        /// </summary>
        private bool IsRetryableResult(TrackMultiResult result)
        {
            if (result.IsSuccessful)
            {
                return false;
            }

            return result.IsRetryable;
        }

        /// <summary>
        /// Runs before each batch is sent. Handlers get the first chance to cancel jobs. Then one
        /// batch is counted against the batch window and, if it fits, the remaining jobs against
        /// the sent-calls window.
        /// </summary>
        private void HandleOnBeforeBatch(object sender, JobBatchEventArgs<ITrackCall> eventArgs)
        {
            if (OnBeforeSend != null)
            {
                OnBeforeSend(this, new CancelableTrackBatchEventArgs(eventArgs.Jobs, sender == highPriorityBatcher));
            }

            // Over the batch limit, the whole batch is canceled, and the batch is not recorded in
            // the window.
            if (CheckFloodControl(1, batchFloodWindow, ref batchFloodWindowCount, batchedTrackSettings.MaxBatchesSentBeforeFlood) > 0)
            {
                foreach (var job in eventArgs.Jobs)
                {
                    // Jobs already canceled keep their own reason, so HandleOnJobDropped can still
                    // report a handler's cancel as a custom cause.
                    if (!job.IsCanceled)
                    {
                        job.IsCanceled = true;
                        // This string must match a case in HandleOnJobDropped for the drop to be
                        // reported with the flood-control cause.
                        job.CancelReason = "BatchesSentMaxFloodControl";
                    }
                }
            }
            else
            {
                // Only jobs still active count toward the sent-calls window.
                int activeCount = 0;
                foreach (var job in eventArgs.Jobs)
                {
                    if (!job.IsCanceled)
                    {
                        activeCount++;
                    }
                }

                int removeCount = CheckFloodControl(activeCount, callSentFloodWindow, ref callSentFloodWindowCount, batchedTrackSettings.MaxCallsSentBeforeFlood);
                if (removeCount > 0)
                {
                    // The first activeCount minus removeCount active jobs are kept and the rest
                    // are canceled. For example, 5 active with 2 over skips 3 active jobs and
                    // cancels the next 2.
                    int offset = activeCount - removeCount;

                    foreach (var job in eventArgs.Jobs)
                    {
                        if (!job.IsCanceled)
                        {
                            if (offset == 0)
                            {
                                job.IsCanceled = true;
                                // Must match the string checked in HandleOnJobDropped.
                                job.CancelReason = "CallsSentMaxFloodControl";
                                removeCount--;
                            }
                            else
                            {
                                offset--;
                            }
                        }

                        // The check runs after every job, canceled ones included, and stops the
                        // loop once all the overflow jobs are canceled.
                        if (removeCount == 0)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts the batcher's drop cause into a track cause and raises OnCallDropped. It does
        /// nothing when no handler is attached.
        /// </summary>
        void HandleOnJobDropped(object sender, JobDroppedEventArgs<ITrackCall> eventArgs)
        {
            if (OnCallDropped != null)
            {
                TrackCallDroppedCause cause;
                string customCause = null;
                switch (eventArgs.Cause)
                {
                    case JobDroppedCause.Canceled:
                        // Known flood-control reasons get their own causes. Any other reason, such
                        // as one set by an OnBeforeSend handler, is reported as Canceled with that
                        // reason as the custom cause.
                        switch (eventArgs.CancelReason)
                        {
                            case "CallsSentMaxFloodControl":
                                cause = TrackCallDroppedCause.CallsSentMaxFloodControl;
                                break;

                            case "BatchesSentMaxFloodControl":
                                cause = TrackCallDroppedCause.BatchesSentMaxFloodControl;
                                break;

                            default:
                                cause = TrackCallDroppedCause.Canceled;
                                customCause = eventArgs.CancelReason;
                                break;
                        }
                        break;

                    case JobDroppedCause.MaxRetriesReached:
                        cause = TrackCallDroppedCause.MaxRetriesReached;
                        break;

                    case JobDroppedCause.QueueSizeExceeded:
                        cause = TrackCallDroppedCause.QueueSizeExceeded;
                        break;

                    // An unmapped batcher cause is reported as Canceled with the custom cause
                    // "unknown".
                    default:
                        cause = TrackCallDroppedCause.Canceled;
                        customCause = "unknown";
                        break;
                }

                OnCallDropped(this, new TrackCallDroppedEventArgs(
                    eventArgs.Job,
                    sender == highPriorityBatcher,
                    cause,
                    customCause));
            }
        }

        /// <summary>
        /// One entry in a flood window: how many items were admitted, and when, in UTC.
        /// </summary>
        struct FloodWindowItem
        {
            public FloodWindowItem(int count, System.DateTime timestamp)
            {
                Count = count;
                Timestamp = timestamp;
            }
            public int Count { get; private set; }

            public System.DateTime Timestamp { get; private set; }
        }
    }  
}
