/*
 * Declares the asynchronous tracking API: one Log method per kind of event, send-key building and
 * rebuilding, analytics-flow lookups, multi-call and deferred submission, and access to an
 * ITrackCallFactory. Every member except GetTrackCallFactory returns a Task, so results arrive
 * only when the task completes. Single events go through the Log methods. Calls built by the
 * factory are passed as collections to LogMulti, LogMultiCount and SetDeferredTrack. Default
 * parameter values declared here apply to callers holding an ITrackService reference; an
 * implementing class's own defaults apply only when it is called through the class type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Wellezo.Core.Util;
using Wellezo.Dravalin.Services.Common;

namespace Wellezo.Dravalin.Services.Track {

    public interface ITrackService {

        /// <summary>
        /// Returns a Task&lt;Result&gt;, as most Log methods do, so the outcome is known only once
        /// the task completes and the caller must await it or inspect the Result afterwards.
        /// </summary>
        Task<Result> LogCount(
                String counter, int? value = null, Taxonomy taxonomy = null, String attribute = null,
                bool? sampleByUser = null, double? sampleRate = null);


        /// <summary>
        /// Every parameter is optional; sampleByUser and sampleRate are nullable, so an omitted
        /// value can be told apart from false or zero.
        /// </summary>
        Task<Result> LogCountDetail(
            String[] stringValues = null, int[] numberValues = null,
            bool? sampleByUser = null, double? sampleRate = null);


        Task<Result> LogPerf(
            PerfMetric metric, int? value = null, Taxonomy taxonomy = null,
            bool? sampleByUser = null, double? sampleRate = null);

        Task<Result> LogLanguage(String language, int? value1 = null, int? value2 = null, Taxonomy taxonomy = null, bool? isChanged = null);

        Task<Result> LogNumFriends(NumFriendsMetric metric, int numFriends, String experimentName = null);

        /// <summary>
        /// age is a non-nullable int and must be given, while ageMax and ageMin are nullable and
        /// optional.
        /// </summary>
        Task<Result> LogDemographic(
            int age, String firstName, String lastName, String userName, Gender gender, String email, String locale, 
            String timezone, int? ageMax = null, int? ageMin = null, DateTime? birthdate = null, String city = null, 
            String state = null, String country = null, String zip = null, String ip = null, String ipCountry = null, 
            String phone = null, String pictureUrl = null, bool? emailStatus = null, String education = null
        );

        /// <summary>
        /// All eight parameters are optional.
        /// </summary>
        Task<Result> LogAuth(string authFlow = null, DateTime? authTime = null, String ip = null, bool? ssoStatus = null, Snuid? connectedSnUid = null, Snid? connectedSnid = null, Zid? connectedZid = null, String sessionId = null);

        /// <summary>
        /// Every parameter is optional, so LogVisit() with no arguments is a valid call.
        /// </summary>
        Task<Result> LogVisit(bool? isActive = null, Taxonomy taxonomy = null, String channel = null, Zid? fromZid = null, Snid? fromSnid = null, DateTime? fromTs = null, int? externalSendId = null);

        Task<Result> LogSession(DateTime startTs, DateTime endTs, DateTime? activeTime = null, Taxonomy taxonomy = null, string attribute1 = null);

        Task<Result> LogInstall(String channel, String sendKey = null, Taxonomy taxonomy = null, int? externalSendId = null);

        /// <summary>
        /// externalSendId defaults to null here, while ITrackCallFactory.CreateInstallSendKeyTrack
        /// requires it to be passed.
        /// </summary>
        Task<Result> LogInstallSendKey(String sendKey, int? externalSendId = null);

        Task<Result> LogPreInstall(Taxonomy taxonomy = null);

        /// <summary>
        /// As with LogInstallSendKey, externalSendId is optional here but has no default in
        /// CreatePreinstallSendkeyTrack.
        /// </summary>
        Task<Result> LogPreinstallSendkey(
            String sendKey, int? externalSendId = null
        );

        Task<Result> LogUninstall();

        Task<Result> LogAssociate(
            string attribute, string value1, Taxonomy taxonomy = null, long? value2 = null, 
            long? value3 = null, string value4 = null
        );

        Task<Result> LogSocialNetworkTransition(Snid priorSnid, Zid priorZid);

        Task<Result> LogMilestone(String milestone, String value);

        Task<Result> LogLevel(int level);

        // Build a send key with an optional: externalSendId, toZid
        Task<SendKeyResult> BuildSendKey(String channel, Taxonomy taxonomy = null, int? externalSendId = null, ClientId? fromClientId = null, ClientId? toClientId = null, int? toGameId = null, Snid? toSnid = null, Zid? toZid = null);


        // Rebuild an existing send key, overriding the given fields.
        Task<SendKeyResult> RebuildSendKey(
            String sendKeyOld,                                      // send key you want to rebuild
            String overrideChannel = null, Taxonomy overrideTaxonomy = null, 
            int? overrideExternalSendId = null,
            String overrideKey1 = null, String overrideKey2 = null, String overrideKey3 = null, 
            String overrideKey4 = null, String overrideKey5 = null, bool? setNewSendTime = null, 
            ClientId? overrideFromClientId = null,  ClientId? overrideToClientId = null, int? overrideToGameId = null, 
            Snid? overrideToSnid = null, Zid? overrideToZid = null
        );


        /// <summary>
        /// Returns a plain Result; toZidList is optional here, unlike in LogMessage.
        /// </summary>
        Task<Result> LogMessageSendKey(String sendKey, String status, Zid[] toZidList = null);

        /// <summary>
        /// toZidList and channel are required; every override parameter is optional.
        /// </summary>
        Task<Result> LogMessage(
            Zid[] toZidList, String channel, String sendKey = null, String overrideKey1 = null,
            String overrideKey2 = null, String overrideKey3 = null, String overrideKey4 = null,
            String overrideKey5 = null, DateTime? overrideFromTime = null,
            int? overrideExternalSendId = null, Taxonomy overrideTaxonomy = null, ClientId? overrideToClientId = null, int? overrideToGameId = null, 
            Snid? overrideToSnid = null, string status = null
        );

        Task<Result> LogMessageClickSendKey(
            string sendKey, string clickType1 = null, string clickType2 = null, string clickType3 = null, 
            Snid? sendPrimarySnid = null, Zid? sendPrimaryZid = null
        );

        /// <summary>
        /// Every parameter is optional, including sendKey, which LogMessageClickSendKey requires.
        /// </summary>
        Task<Result> LogMessageClick(
                string sendKey = null, string overrideChannel = null,
                string overrideKey1 = null, string overrideKey2 = null,
                string overrideKey3 = null, string overrideKey4 = null,
                string overrideKey5 = null, string clickType1 = null,
                string clickType2 = null, string clickType3 = null,
                Taxonomy overrideTaxonomy = null,
                int? overrideExternalSendId = null, Snid? overrideFromSnid = null, Zid? overrideFromZid = null, 
                Snid? sendPrimarySnid = null, Zid? sendPrimaryZid = null);


        /// <summary>
        /// action and targetZidList are required; sampleByUser and sampleRate appear here as in
        /// LogCount.
        /// </summary>
        Task<Result> LogSocial(
                String action, Zid[] targetZidList, Taxonomy taxonomy = null, String actionObject = null, 
                int? amount = null, String attribute1 = null, bool? sampleByUser = null, double? sampleRate = null, 
                ClientId? targetClientId = null, int? targetGameId = null, 
                Snid? targetSnid = null
        );

        /// <summary>
        /// Quantities are doubles here and in LogGoodsUse, but ints in LogEconomy and LogPayment,
        /// so callers moving values between them must convert.
        /// </summary>
        Task<Result> LogGoodsPurchase(
                String goodsName, GoodsType goodsType, GoodsSubtype goodsSubtype, Taxonomy taxonomy = null, 
                double? amount1 = null, double? totalAmount = null, String currency1 = null, 
                String currency2 = null, String currency3 = null, String currency4 = null, 
                String currencyFlow = null, double? value1 = null, double? value2 = null, 
                double? value3 = null, double? value4 = null, double? paidAmount = null, 
                double? paidBalance = null, double? freeAmount = null, double? freeBalance = null, 
                double? sampleRate = null, String itemCode = null, String imageUrl = null
        );

        Task<Result> LogGoodsUse(
                String goodsName, GoodsType goodsType, GoodsSubtype goodsSubtype, Taxonomy taxonomy = null, 
                double? amount1 = null, double? totalAmount = null, String currency1 = null, String currency2 = null, 
                String currency3 = null, String currency4 = null, String currencyFlow = null, 
                double? value1 = null, double? value2 = null, double? value3 = null, double? value4 = null, 
                double? paidAmount = null, double? paidBalance = null, double? freeAmount = null, 
                double? freeBalance = null, double? sampleRate = null, String useType = null
        );

        /// <summary>
        /// amount1 and currency1 are required; amount2 to amount4 and totalAmount are optional
        /// ints.
        /// </summary>
        Task<Result> LogEconomy(
                int amount1, String currency1, Taxonomy taxonomy = null, String currency2 = null, 
                String currency3 = null, String currency4 = null, String currencyFlow = null, 
                int? amount2 = null, int? amount3 = null, int? amount4 = null, 
                int? totalAmount = null
        );

        /// <summary>
        /// amount1, currency1 and provider are required; provider takes a Provider enum member.
        /// </summary>
        Task<Result> LogPayment(
            int amount1, String currency1, Provider provider, string transId = null, String status = null, 
            String kingdom = null, String phylum = null, int? amount2 = null
        );

        Task<Result> LogUserAgent(
                String userAgent, String browser = null, String version = null, String os = null, String locale = null
        );

        /// <summary>
        /// Both analytics-flow methods take an appId and return a Task&lt;AnalyticsFlowResult&gt;
        /// rather than a Result.
        /// </summary>
        Task<AnalyticsFlowResult> GetAnalyticsFlow(string appId);

        Task<AnalyticsFlowResult> GetSandboxAndAnalyticsFlow(string appId);

        /// <summary>
        /// LogMulti and LogMultiCount take a collection of ITrackCall values, such as those built
        /// by the factory from GetTrackCallFactory, and return a TrackMultiResult.
        /// </summary>
        Task<TrackMultiResult> LogMulti(IEnumerable<ITrackCall> trackCalls);
        
        Task<TrackMultiResult> LogMultiCount(IEnumerable<ITrackCall> track);

        /// <summary>
        /// Takes two int frequencies and returns a DeferredTrackResult; SetDeferredTrack, by
        /// contrast, takes a batch key string together with its calls.
        /// </summary>
        Task<DeferredTrackResult> InitDeferredTrack(int batchUpdateFrequency, int batchFlushFrequency);

        Task<Result> SetDeferredTrack(String batchKey, IEnumerable<ITrackCall> trackCalls);

        /// <summary>
        /// Returns the factory that builds the ITrackCall values used by LogMulti, LogMultiCount
        /// and SetDeferredTrack.
        /// </summary>
        ITrackCallFactory GetTrackCallFactory();

    }
}
