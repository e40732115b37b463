/*
 * Turns typed analytics events into ITrackCall objects that pair a fixed type name with a JSON
 * object string. Every Create method goes through Build, passing its type literal and a lambda
 * that forwards all of its arguments to the matching TrackUtils writer. Build gives that writer an
 * empty JsonFragment and then wraps the written text in braces. FromString takes the reverse path,
 * rebuilding a call from stored text and type without going through any writer. The factory has no
 * fields, so one instance can be shared freely.
 */
using System;
using Wellezo.Core.JsonUtil;
using Wellezo.Dravalin.Services.Common;

namespace Wellezo.Dravalin.Services.Track
{
    /// <summary>
    /// Builds each call by writing its fields through the matching TrackUtils writer into one JSON object.
    /// </summary>
    public class TrackCallFactory : ITrackCallFactory
    {
        /// <summary>
        /// The call is taken back as it was stored: the JSON text is not parsed again.
        /// </summary>
        public ITrackCall FromString(String source, String type)
        {
            // The arguments swap places here: this method receives the source first, but the
            // TrackCall constructor takes the type first and the JSON second, as in Build. The
            // source is not checked to be a JSON object.
            return new TrackCall(type, source);
        }

        /// <summary>
        /// Each call gets its own fresh fragment, so no fields leak from one call into the next.
        /// Because the braces are added here, the writer's output becomes the members of a single
        /// JSON object.
        /// </summary>
        private static ITrackCall Build(string trackType, Action<JsonFragment> write)
        {
            var json = new JsonFragment();
            // The lambda runs synchronously before Build returns, so the captured arguments are
            // read exactly once, at creation time.
            write(json);
            // The string concatenation turns the fragment into text immediately, so the call keeps
            // a snapshot: arrays such as targetZidList or stringValues that change after creation
            // do not alter it.
            return new TrackCall(trackType, "{" + json + "}");
        }

        public ITrackCall CreateCountTrack(String counter, int? value, Taxonomy taxonomy, String attribute, bool? sampleByUser, double? sampleRate)
        {
            // The first argument to Build is the call's type name, a literal fixed per method.
            // Nullable arguments are passed on unchanged; this factory neither filters nor
            // validates them.
            return Build("count", json => TrackUtils.WriteCount(json, counter, value, taxonomy, attribute, sampleByUser, sampleRate));
        }

        public ITrackCall CreateCountDetailTrack(String[] stringValues, int[] numberValues, bool? sampleByUser, double? sampleRate)
        {
            // Both arrays are handed over as they are; pairing their elements and handling null
            // arrays is left to TrackUtils.WriteCountDetail.
            return Build("countDetail", json => TrackUtils.WriteCountDetail(json, stringValues, numberValues, sampleByUser, sampleRate));
        }

        public ITrackCall CreatePerfTrack(PerfMetric metric, int? value, Taxonomy taxonomy, bool? sampleByUser, double? sampleRate)
        {
            return Build("perf", json => TrackUtils.WritePerf(json, metric, value, taxonomy, sampleByUser, sampleRate));
        }

        public ITrackCall CreateLanguageTrack(String language, int? value1, int? value2, Taxonomy taxonomy, bool? isChanged)
        {
            return Build("language", json => TrackUtils.WriteLanguage(json, language, value1, value2, taxonomy, isChanged));
        }

        public ITrackCall CreateNumFriendsTrack(NumFriendsMetric metric, int numFriends, String experimentName)
        {
            return Build("numFriends", json => TrackUtils.WriteNumFriends(json, metric, numFriends, experimentName));
        }

        public ITrackCall CreateDemographicTrack(int age, String firstName, String lastName, String userName, Gender gender, String email,
            String locale, String timezone, int? ageMax, int? ageMin, DateTime? birthdate, String city, String state, String country,
            String zip, String ip, String ipCountry, String phone, String pictureUrl, bool? emailStatus, String education)
        {
            // All twenty-one values are forwarded by position. Many of them are adjacent strings
            // (city, state, country, zip, ip), so a swapped pair would still compile. When adding
            // a field, keep this order identical to the writer's parameter order.
            return Build("demographic", json => TrackUtils.WriteDemographic(json, age, firstName, lastName, userName, gender, email, locale,
                timezone, ageMax, ageMin, birthdate, city, state, country, zip, ip, ipCountry, phone, pictureUrl, emailStatus, education));
        }

        public ITrackCall CreateAuthTrack(String authFlow, DateTime? authTime, String ip, bool? ssoStatus, Snuid? connectedSnUid,
            Snid? connectedSnid, Zid? connectedZid, String sessionId)
        {
            // The social-network ids arrive as nullable structs and reach the writer unchanged.
            return Build("auth", json => TrackUtils.WriteAuth(json, authFlow, authTime, ip, ssoStatus, connectedSnUid, connectedSnid,
                connectedZid, sessionId));
        }

        public ITrackCall CreateAssociateTrack(string attribute, string value1, Taxonomy taxonomy, long? value2, long? value3, string value4)
        {
            return Build("associate", json => TrackUtils.WriteAssociate(json, attribute, value1, taxonomy, value2, value3, value4));
        }

        public ITrackCall CreateVisitTrack(bool? isActive, Taxonomy taxonomy, String channel, Zid? fromZid, Snid? fromSnid, DateTime? fromTs,
            int? externalSendId)
        {
            return Build("visit", json => TrackUtils.WriteVisit(json, isActive, taxonomy, channel, fromZid, fromSnid, fromTs, externalSendId));
        }

        public ITrackCall CreateSessionTrack(DateTime startTs, DateTime endTs, DateTime? activeTime, Taxonomy taxonomy, string attribute1)
        {
            // startTs and endTs are required while activeTime is optional; this method does not
            // check how the two timestamps relate to each other.
            return Build("session", json => TrackUtils.WriteSession(json, startTs, endTs, activeTime, taxonomy, attribute1));
        }

        public ITrackCall CreateInstallTrack(String channel, String sendKey, Taxonomy taxonomy, int? externalSendId)
        {
            return Build("install", json => TrackUtils.WriteInstall(json, channel, sendKey, taxonomy, externalSendId));
        }

        public ITrackCall CreateInstallSendKeyTrack(String sendKey, int? externalSendId)
        {
            return Build("installSendKey", json => TrackUtils.WriteInstallSendKey(json, sendKey, externalSendId));
        }

        public ITrackCall CreatePreInstallTrack(Taxonomy taxonomy)
        {
            // The type literal is "preinstall" with a lowercase i, unlike the method name, so code
            // that matches on type must use the literal rather than the method name.
            return Build("preinstall", json => TrackUtils.WritePreinstall(json, taxonomy));
        }

        public ITrackCall CreatePreinstallSendkeyTrack(String sendKey, int? externalSendId)
        {
            // Here the literal is "preinstallSendKey" with a capital K, while the method name
            // spells it Sendkey.
            return Build("preinstallSendKey", json => TrackUtils.WritePreinstallSendKey(json, sendKey, externalSendId));
        }

        public ITrackCall CreateUninstallTrack()
        {
            // The only argument is the fragment itself, so this call's body holds only what
            // WriteUninstall writes.
            return Build("uninstall", json => TrackUtils.WriteUninstall(json));
        }

        public ITrackCall CreateSocialTrack(String action, Zid[] targetZidList, Taxonomy taxonomy, String actionObject, int? amount,
            String attribute1, bool? sampleByUser, double? sampleRate, ClientId? targetClientId, int? targetGameId, Snid? targetSnid)
        {
            return Build("social", json => TrackUtils.WriteSocial(json, action, targetZidList, taxonomy, actionObject, amount, attribute1,
                sampleByUser, sampleRate, targetClientId, targetGameId, targetSnid));
        }

        public ITrackCall CreateSocialNetworkTransitionTrack(Snid priorSnid, Zid priorZid)
        {
            // Both prior ids are non-nullable, so every call of this type passes a value for each
            // of them.
            return Build("socialNetworkTransition", json => TrackUtils.WriteSocialNetworkTransition(json, priorSnid, priorZid));
        }

        public ITrackCall CreateMilestoneTrack(String milestone, String value)
        {
            return Build("milestone", json => TrackUtils.WriteMilestone(json, milestone, value));
        }

        public ITrackCall CreateLevelTrack(int level)
        {
            return Build("level", json => TrackUtils.WriteLevel(json, level));
        }

        public ITrackCall CreateGoodsPurchaseTrack(String goodsName, GoodsType goodsType, GoodsSubtype goodsSubtype, Taxonomy taxonomy,
            double? amount1, double? totalAmount, String currency1, String currency2, String currency3, String currency4, String currencyFlow,
            double? value1, double? value2, double? value3, double? value4, double? paidAmount, double? paidBalance, double? freeAmount,
            double? freeBalance, double? sampleRate, String itemCode, String imageUrl)
        {
            // This method shares its first twenty parameters, in the same order, with
            // CreateGoodsUseTrack. Only the tail differs: itemCode and imageUrl here, useType
            // there.
            return Build("goodsPurchase", json => TrackUtils.WriteGoodsPurchase(json, goodsName, goodsType, goodsSubtype, taxonomy, amount1,
                totalAmount, currency1, currency2, currency3, currency4, currencyFlow, value1, value2, value3, value4, paidAmount, paidBalance,
                freeAmount, freeBalance, sampleRate, itemCode, imageUrl));
        }

        public ITrackCall CreateGoodsUseTrack(String goodsName, GoodsType goodsType, GoodsSubtype goodsSubtype, Taxonomy taxonomy,
            double? amount1, double? totalAmount, String currency1, String currency2, String currency3, String currency4, String currencyFlow,
            double? value1, double? value2, double? value3, double? value4, double? paidAmount, double? paidBalance, double? freeAmount,
            double? freeBalance, double? sampleRate, String useType)
        {
            // The argument list mirrors the one for goods purchase up to sampleRate and then ends
            // with useType.
            return Build("goodsUse", json => TrackUtils.WriteGoodsUse(json, goodsName, goodsType, goodsSubtype, taxonomy, amount1,
                totalAmount, currency1, currency2, currency3, currency4, currencyFlow, value1, value2, value3, value4, paidAmount, paidBalance,
                freeAmount, freeBalance, sampleRate, useType));
        }

        public ITrackCall CreateEconomyTrack(int amount1, String currency1, Taxonomy taxonomy, String currency2, String currency3,
            String currency4, String currencyFlow, int? amount2, int? amount3, int? amount4, int? totalAmount)
        {
            // amount1 is a required int while the other amounts are nullable, so only the first
            // amount is always supplied.
            return Build("economy", json => TrackUtils.WriteEconomy(json, amount1, currency1, taxonomy, currency2, currency3, currency4,
                currencyFlow, amount2, amount3, amount4, totalAmount));
        }

        public ITrackCall CreatePaymentTrack(int amount1, String currency1, Provider provider, string transId, String status, String kingdom,
            String phylum, int? amount2)
        {
            // transId is forwarded as an unchecked string, and status, kingdom and phylum are
            // plain strings with no enumeration behind them.
            return Build("payment", json => TrackUtils.WritePayment(json, amount1, currency1, provider, transId, status, kingdom, phylum, amount2));
        }

        public ITrackCall CreateUserAgentTrack(String userAgent, String browser, String version, String os, String locale)
        {
            return Build("userAgent", json => TrackUtils.WriteUserAgent(json, userAgent, browser, version, os, locale));
        }

        public ITrackCall CreateMessageTrack(Zid[] toZidList, String channel, String sendKey, String overrideKey1, String overrideKey2,
            String overrideKey3, String overrideKey4, String overrideKey5, DateTime? overrideFromTime, int? overrideExternalSendId,
            Taxonomy overrideTaxonomy, ClientId? overrideToClientId, int? overrideToGameId, Snid? overrideToSnid, string status)
        {
            // The override values are forwarded unchanged, each in the same position as in the
            // writer's signature.
            return Build("message", json => TrackUtils.WriteMessage(json, toZidList, channel, sendKey, overrideKey1, overrideKey2, overrideKey3,
                overrideKey4, overrideKey5, overrideFromTime, overrideExternalSendId, overrideTaxonomy, overrideToClientId, overrideToGameId,
                overrideToSnid, status));
        }

        public ITrackCall CreateMessageClickSendKeyTrack(string sendKey, string clickType1, string clickType2, string clickType3,
            Snid? sendPrimarySnid, Zid? sendPrimaryZid)
        {
            return Build("messageClickSendKey", json => TrackUtils.WriteMessageClickSendKey(json, sendKey, clickType1, clickType2, clickType3,
                sendPrimarySnid, sendPrimaryZid));
        }

        public ITrackCall CreateMessageClickTrack(string sendKey, string overrideChannel, string overrideKey1, string overrideKey2,
            string overrideKey3, string overrideKey4, string overrideKey5, string clickType1, string clickType2, string clickType3,
            Taxonomy overrideTaxonomy, int? overrideExternalSendId, Snid? overrideFromSnid, Zid? overrideFromZid, Snid? sendPrimarySnid,
            Zid? sendPrimaryZid)
        {
            // sendPrimarySnid and sendPrimaryZid close the list here, as they do in
            // CreateMessageClickSendKeyTrack.
            return Build("messageClick", json => TrackUtils.WriteMessageClick(json, sendKey, overrideChannel, overrideKey1, overrideKey2,
                overrideKey3, overrideKey4, overrideKey5, clickType1, clickType2, clickType3, overrideTaxonomy, overrideExternalSendId,
                overrideFromSnid, overrideFromZid, sendPrimarySnid, sendPrimaryZid));
        }

        public ITrackCall CreateMessageSendKeyTrack(string sendKey, string status, Zid[] toZidList)
        {
            // This writer receives the recipient array directly, under the same snapshot rule as
            // every other Create method.
            return Build("messageSendKey", json => TrackUtils.WriteMessageSendKey(json, sendKey, status, toZidList));
        }
    }
}
