/*
 * Builds ITrackCall values, with one Create method per kind of tracked event. Most methods take
 * the same parameters, in the same order, as the matching Log method of ITrackService. The calls
 * they return are the element type that ITrackService.LogMulti, LogMultiCount and SetDeferredTrack
 * take as collections, and that IBatchedTrackStorage.Store accepts one at a time. Parameters
 * declared with a null default are optional, so callers of these long lists usually pass only the
 * leading required values plus named arguments. Renaming a parameter breaks callers that use it by
 * name, and reordering breaks callers that pass it by position.
 */
using System;

using Wellezo.Core.Util;
using Wellezo.Dravalin.Services.Common;

namespace Wellezo.Dravalin.Services.Track {

    public interface ITrackCallFactory {

        /// <summary>
        /// Takes a source string and a type string, the same two kinds of value that ITrackCall
        /// exposes through SerializeData and TrackType; neither parameter is optional.
        /// </summary>
        ITrackCall FromString(String source, String type);

        ITrackCall CreateCountTrack(
            String counter, int? value = null, Taxonomy taxonomy = null, String attribute = null,
            bool? sampleByUser = null, double? sampleRate = null
        );

        /// <summary>
        /// Every parameter is optional, so a call with no arguments compiles; string and number
        /// values arrive as two separate arrays.
        /// </summary>
        ITrackCall CreateCountDetailTrack(
            String[] stringValues = null, int[] numberValues = null,
            bool? sampleByUser = null, double? sampleRate = null
        );

        ITrackCall CreatePerfTrack(
            PerfMetric metric, int? value = null, Taxonomy taxonomy = null,
            bool? sampleByUser = null, double? sampleRate = null
        );

        ITrackCall CreateLanguageTrack(
            String language, int? value1 = null, int? value2 = null, Taxonomy taxonomy = null, bool? isChanged = null
        );

        /// <summary>
        /// numFriends is a plain int, so unlike most values here it cannot be left out; metric
        /// picks a NumFriendsMetric member.
        /// </summary>
        ITrackCall CreateNumFriendsTrack(NumFriendsMetric metric, int numFriends, String experimentName = null);

        /// <summary>
        /// The first eight parameters are required; birthdate defaults to default(DateTime?), which
        /// is null, the same as the other optional values.
        /// </summary>
        ITrackCall CreateDemographicTrack(
            int age, String firstName, String lastName, String userName, Gender gender, String email, String locale,
            String timezone, int? ageMax = null, int? ageMin = null, DateTime? birthdate = default(DateTime?),
            String city = null, String state = null, String country = null, String zip = null, String ip = null,
            String ipCountry = null, String phone = null, String pictureUrl = null, bool? emailStatus = null,
            String education = null
        );

        /// <summary>
        /// Every parameter is optional; the connected Snuid, Snid and Zid are nullable structs, so
        /// leaving them out passes null.
        /// </summary>
        ITrackCall CreateAuthTrack(
            String authFlow = null, DateTime? authTime = null, String ip = null, bool? ssoStatus = null,
            Snuid? connectedSnUid = null, Snid? connectedSnid = null, Zid? connectedZid = null, String sessionId = null
        );

        ITrackCall CreateAssociateTrack(
            string attribute, string value1, Taxonomy taxonomy = null, long? value2 = null,
            long? value3 = null, string value4 = null
        );

        ITrackCall CreateVisitTrack(
            bool? isActive = null, Taxonomy taxonomy = null, String channel = null, Zid? fromZid = null,
            Snid? fromSnid = null, DateTime? fromTs = null, int? externalSendId = null
        );

        ITrackCall CreateSessionTrack(DateTime startTs, DateTime endTs, DateTime? activeTime = null,
            Taxonomy taxonomy = null, string attribute1 = null);

        ITrackCall CreateInstallTrack(String channel, String sendKey = null, Taxonomy taxonomy = null, int? externalSendId = null);

        /// <summary>
        /// Unlike ITrackService.LogInstallSendKey, externalSendId has no default here, so callers
        /// must pass it explicitly, even if the value is null.
        /// </summary>
        ITrackCall CreateInstallSendKeyTrack(String sendKey, int? externalSendId);

        ITrackCall CreatePreInstallTrack(Taxonomy taxonomy = null);

        /// <summary>
        /// As with CreateInstallSendKeyTrack, externalSendId has no default and must be passed,
        /// though null is accepted.
        /// </summary>
        ITrackCall CreatePreinstallSendkeyTrack(String sendKey, int? externalSendId);

        ITrackCall CreateUninstallTrack();

        ITrackCall CreateSocialTrack(
                String action, Zid[] targetZidList, Taxonomy taxonomy = null, String actionObject = null, 
                int? amount = null, String attribute1 = null, bool? sampleByUser = null, double? sampleRate = null, 
                ClientId? targetClientId = null, int? targetGameId = null, 
                Snid? targetSnid = null
        );

        ITrackCall CreateSocialNetworkTransitionTrack(Snid priorSnid, Zid priorZid);

        ITrackCall CreateMilestoneTrack(String milestone, String value);

        ITrackCall CreateLevelTrack(int level);

        /// <summary>
        /// Amounts, values and balances are doubles here, while CreateEconomyTrack uses ints; the
        /// list matches CreateGoodsUseTrack except for the trailing itemCode and imageUrl.
        /// </summary>
        ITrackCall CreateGoodsPurchaseTrack(String goodsName, GoodsType goodsType, GoodsSubtype goodsSubtype, Taxonomy taxonomy = null,
                                            double? amount1 = null, double? totalAmount = null,
                                            String currency1 = null, String currency2 = null, String currency3 = null, String currency4 = null,
                                            String currencyFlow = null, double? value1 = null, double? value2 = null,
                                            double? value3 = null, double? value4 = null, double? paidAmount = null,
                                            double? paidBalance = null, double? freeAmount = null, double? freeBalance = null, double? sampleRate = null, String itemCode = null,
                                            String imageUrl = null);

        /// <summary>
        /// Differs from CreateGoodsPurchaseTrack only in ending with useType instead of itemCode
        /// and imageUrl, which matters to callers that pass these by position.
        /// </summary>
        ITrackCall CreateGoodsUseTrack(String goodsName, GoodsType goodsType, GoodsSubtype goodsSubtype, Taxonomy taxonomy = null,
                    double? amount1 = null, double? totalAmount = null,
                    String currency1 = null, String currency2 = null,
                    String currency3 = null, String currency4 = null,
                    String currencyFlow = null, double? value1 = null,
                    double? value2 = null, double? value3 = null,
                    double? value4 = null, double? paidAmount = null,
                    double? paidBalance = null, double? freeAmount = null,
                    double? freeBalance = null, double? sampleRate = null,
                    String useType = null);

        ITrackCall CreateEconomyTrack(int amount1, String currency1, Taxonomy taxonomy = null,
                                      String currency2 = null, String currency3 = null, String currency4 = null,
                                      String currencyFlow = null, int? amount2 = null, int? amount3 = null, int? amount4 = null,
                                      int? totalAmount = null);

        /// <summary>
        /// provider is a required Provider enum value; transId, status, kingdom, phylum and amount2
        /// are optional.
        /// </summary>
        ITrackCall CreatePaymentTrack(int amount1, String currency1, Provider provider, string transId = null,
                                      String status = null, String kingdom = null, String phylum = null, int? amount2 = null);

        ITrackCall CreateUserAgentTrack(String userAgent, String browser = null, String version = null, String os = null,
                                        String locale = null);

        /// <summary>
        /// toZidList and channel are required; overrideFromTime defaults to default(DateTime?),
        /// which is null.
        /// </summary>
        ITrackCall CreateMessageTrack(Zid[] toZidList, String channel, String sendKey = null, String overrideKey1 = null,
                                      String overrideKey2 = null, String overrideKey3 = null, String overrideKey4 = null,
                                      String overrideKey5 = null, DateTime? overrideFromTime = default(DateTime?),
                                      int? overrideExternalSendId = null, Taxonomy overrideTaxonomy = null, ClientId? overrideToClientId = null, int? overrideToGameId = null, 
                                      Snid? overrideToSnid = null, string status = null);

        /// <summary>
        /// Requires sendKey, while CreateMessageClickTrack makes sendKey optional along with every
        /// other parameter.
        /// </summary>
        ITrackCall CreateMessageClickSendKeyTrack(string sendKey, string clickType1 = null, string clickType2 = null,
                                                  string clickType3 = null,
                                                  Snid? sendPrimarySnid = null, Zid? sendPrimaryZid = null);

        ITrackCall CreateMessageClickTrack(
                string sendKey = null, string overrideChannel = null, string overrideKey1 = null, 
                string overrideKey2 = null, string overrideKey3 = null, string overrideKey4 = null,
                string overrideKey5 = null, string clickType1 = null,string clickType2 = null,
                string clickType3 = null, Taxonomy overrideTaxonomy = null, 
                int? overrideExternalSendId = null, Snid? overrideFromSnid = null, 
                Zid? overrideFromZid = null, Snid? sendPrimarySnid = null, Zid? sendPrimaryZid = null
        );

        /// <summary>
        /// toZidList is optional here but required by CreateMessageTrack.
        /// </summary>
        ITrackCall CreateMessageSendKeyTrack(string sendKey, string status, Zid[] toZidList = null);
    }
}
