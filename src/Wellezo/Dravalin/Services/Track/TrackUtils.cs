/*
 * Writes tracking events into a JsonFragment that the caller supplies and owns, one public Write
 * method per event kind, each putting that event's fields as key/value pairs. Required arguments
 * go straight to json.Put, while optional ones pass through the private PutIfSet overloads, which
 * drop null values (and null or empty strings) so unset fields never reach the output. Shared
 * field groups live in WriteTaxonomy, WriteOverrideTaxonomy and WriteGoods, which the event
 * methods call before or after their own fields. Many of the methods also stamp clientDeviceTs
 * with the current time at the moment they run. The methods keep no state between calls;
 * everything written goes into the fragment passed in.
 */
using Wellezo.Core.JsonUtil;
using Wellezo.Core.Util;
using Wellezo.Dravalin.Services.Common;

namespace Wellezo.Dravalin.Services.Track
{
    /// <summary>
    /// Stateless holder of static writers; every method appends to the given fragment and returns
    /// nothing, so the caller decides where one event ends and the next begins.
    /// </summary>
    public class TrackUtils
    {
        /// <summary>
        /// Writes a counter event: counter name and device timestamp always, then value, attribute,
        /// sampling flags and taxonomy only when supplied.
        /// </summary>
        public static void WriteCount(JsonFragment json, string counter, int? value = null, Taxonomy taxonomy = null, string attribute = null, bool? sampleByUser = null, double? sampleRate = null)
        {
            json.Put("counter", counter);
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());

            // The int? is lifted to long? so the long overload of PutIfSet handles it and the
            // value goes out as a JSON number; null stays null and the key is omitted.
            PutIfSet(json, "value", value == null ? (long?) null : value.Value);
            PutIfSet(json, "attribute", attribute);
            PutIfSet(json, "sampleByUser", sampleByUser);
            PutIfSet(json, "sampleRate", sampleRate);

            WriteTaxonomy(json, taxonomy);
        }

        /// <summary>
        /// Writes detail values whose keys come from position, not from the caller: the value at
        /// index i is stored under the name at index i of TrackServiceConstants.StringNames or
        /// NumberNames.
        /// </summary>
        public static void WriteCountDetail(JsonFragment json, string[] stringValues = null, int[] numberValues = null, bool? sampleByUser = null, double? sampleRate = null)
        {
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());
            PutIfSet(json, "sampleByUser", sampleByUser);
            PutIfSet(json, "sampleRate", sampleRate);

            // A null array skips its whole loop, but an empty array also writes nothing, so both
            // mean "no values of this kind".
            if (stringValues != null)
            {
                for (var i = 0; i < stringValues.Length; ++i)
                {
                    // Entries are passed to Put directly rather than filtered by PutIfSet, so a
                    // null or empty string still reaches Put; callers must not pass more values
                    // than there are names, or the index lookup fails.
                    json.Put(TrackServiceConstants.StringNames[i], stringValues[i]);
                }
            }

            if (numberValues != null)
            {
                for (var i = 0; i < numberValues.Length; ++i)
                {
                    // For example numberValues {5, 9} writes 5 under NumberNames[0] and 9 under
                    // NumberNames[1]; reordering the array changes which key each number lands on.
                    json.Put(TrackServiceConstants.NumberNames[i], numberValues[i]);
                }
            }
        }

        /// <summary>
        /// Writes a performance metric; unlike the counter writer it adds no clientDeviceTs, so the
        /// event carries only the metric name, optional value, sampling flags and taxonomy.
        /// </summary>
        public static void WritePerf(JsonFragment json, PerfMetric metric, int? value = null, Taxonomy taxonomy = null, bool? sampleByUser = null, double? sampleRate = null)
        {
            // The enum is turned into its wire text by TrackEnums.StringValue rather than written
            // as a number.
            json.Put("metric", TrackEnums.StringValue(metric));

            PutIfSet(json, "value", value == null ? (long?) null : value.Value);
            PutIfSet(json, "sampleByUser", sampleByUser);
            PutIfSet(json, "sampleRate", sampleRate);

            WriteTaxonomy(json, taxonomy);
        }

        /// <summary>
        /// Writes a language event; value1 and value2 are optional integers and isChanged is
        /// written as a JSON boolean only when it has a value.
        /// </summary>
        public static void WriteLanguage(JsonFragment json, string language, int? value1 = null, int? value2 = null, Taxonomy taxonomy = null, bool? isChanged = null)
        {
            json.Put("language", language);
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());

            PutIfSet(json, "value1", value1 == null ? (long?) null : value1.Value);
            PutIfSet(json, "value2", value2 == null ? (long?) null : value2.Value);
            PutIfSet(json, "isChanged", isChanged);

            WriteTaxonomy(json, taxonomy);

        }

        /// <summary>
        /// Writes a friend-count metric; numFriends is required and always written, even when it is
        /// zero.
        /// </summary>
        public static void WriteNumFriends(JsonFragment json, NumFriendsMetric metric, int numFriends, string experimentName = null)
        {
            json.Put("metric", TrackEnums.StringValue(metric));
            json.Put("numFriends", numFriends);
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());
            PutIfSet(json, "experimentName", experimentName);
        }

        /// <summary>
        /// Writes a demographic profile; the eight leading fields are required and written
        /// unconditionally, the rest only when set.
        /// </summary>
        public static void WriteDemographic(JsonFragment json, int age,
            string firstName, string lastName, string userName, Gender gender, 
            string email, string locale, string timezone, 
            int? ageMax = null,  int? ageMin = null, 
            System.DateTime? birthdate = null, string city = null, string state = null,
            string country = null, string zip = null, string ip = null, string ipCountry = null,
            string phone = null, string pictureUrl = null, bool? emailStatus = null, 
            string education = null)
        {
            // Required fields use Put directly, so a null or empty firstName, email or similar is
            // handed to Put as is instead of being dropped.
            json.Put("age", age);
            json.Put("firstName", firstName);
            json.Put("lastName", lastName);
            json.Put("userName", userName);
            json.Put("gender", TrackEnums.StringValue(gender));
            json.Put("email", email);
            json.Put("locale", locale);
            json.Put("timezone", timezone);
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());

            // The asString flag makes the age bounds go out as text, so ageMax 35 is written as
            // "35" rather than 35.
            PutIfSet(json, "ageMax", ageMax == null ? (long?) null : ageMax.Value, true);
            PutIfSet(json, "ageMin", ageMin == null ? (long?) null : ageMin.Value, true);
            PutIfSet(json, "city", city);
            PutIfSet(json, "state", state);
            PutIfSet(json, "country", country);
            PutIfSet(json, "zip", zip);
            PutIfSet(json, "ip", ip);
            PutIfSet(json, "ipCountry", ipCountry);
            PutIfSet(json, "phone", phone);
            PutIfSet(json, "pictureUrl", pictureUrl);
            PutIfSet(json, "emailStatus", emailStatus);
            PutIfSet(json, "education", education);
            
            // The birthdate is written as a calendar date string, unlike other DateTime fields
            // here, which go through TimeUtil.DateTimeToTimestamp; for example 7 March 1990
            // becomes "1990-03-07" and any time of day is discarded.
            if (birthdate != null)
            {
                json.Put("birthdate", birthdate.Value.ToString("yyyy-MM-dd"));
            }
        }

        /// <summary>
        /// Writes authentication details, every field optional, so a call with no arguments adds
        /// nothing to the fragment; there is no clientDeviceTs here.
        /// </summary>
        public static void WriteAuth(JsonFragment json, string authFlow = null, System.DateTime? authTime = null, string ip = null, bool? ssoStatus = null, Snuid? connectedSnUid = null, Snid? connectedSnid = null, Zid? connectedZid = null, string sessionId = null)
        {
            PutIfSet(json, "authFlow", authFlow);
            // The DateTime? overload converts authTime with TimeUtil.DateTimeToTimestamp, the same
            // conversion used for session start and end.
            PutIfSet(json, "authTime", authTime);
            // With asString set, the status goes out as the lowercase text "true" or "false"
            // instead of a JSON boolean.
            PutIfSet(json, "ssoStatus", ssoStatus, true);
            PutIfSet(json, "ip", ip);
            // Snuid values are always written as their ToString text; the Snid on the next line
            // goes out as its integer value.
            PutIfSet(json, "connectedSnUid", connectedSnUid);
            PutIfSet(json, "connectedSnid", connectedSnid);
            // The connected Zid is written as text, so no numeric parsing happens for this key.
            PutIfSet(json, "connectedZid", connectedZid, true);
            PutIfSet(json, "sessionId", sessionId);
        }

        /// <summary>
        /// Writes an association: attribute and value1 are required, taxonomy follows, and the
        /// optional value2 to value4 come last.
        /// </summary>
        public static void WriteAssociate(JsonFragment json, string attribute, string value1, Taxonomy taxonomy = null, long? value2 = null, long? value3 = null, string value4 = null)
        {
            json.Put("attribute", attribute);
            json.Put("value1", value1);
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());

            WriteTaxonomy(json, taxonomy);

            // value2 and value3 are already long?, so no lifting is needed to pick the numeric
            // overload.
            PutIfSet(json, "value2", value2);
            PutIfSet(json, "value3", value3);
            PutIfSet(json, "value4", value4);
        }

        /// <summary>
        /// Adds prior-network fields only, without a timestamp, and reuses the value2 and value3
        /// keys; presumably it is used alongside another writer such as WriteAssociate, and then
        /// both would set the same keys, so the caller must not pass value2 or value3 there as
        /// well.
        /// </summary>
        public static void WriteSocialNetworkTransition(JsonFragment json, Snid priorSnid, Zid priorZid)
        {
            // The Snid is cast to its underlying integer so it is written as a number, while the
            // Zid is written as its text.
            json.Put("value2", (int)priorSnid);
            json.Put("value3", priorZid.ToString());
        }

        /// <summary>
        /// Writes a visit event; everything except the timestamp is optional.
        /// </summary>
        public static void WriteVisit(JsonFragment json, 
            bool? isActive = null,
            Taxonomy taxonomy = null,
            string channel = null,
            Zid? fromZid = null,
            Snid? fromSnid = null,
            System.DateTime? fromTs = null,
            int? externalSendId = null 
            )
        {
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());

            PutIfSet(json, "channel", channel);
            PutIfSet(json, "isActive", isActive);
            // fromZid is written as text because asString is true, whereas fromSnid below goes out
            // as an integer.
            PutIfSet(json, "fromZid", fromZid, true);
            PutIfSet(json, "fromSnid", fromSnid);
            // fromTs is converted through TimeUtil.DateTimeToTimestamp by the DateTime? overload.
            PutIfSet(json, "fromTs", fromTs);
            PutIfSet(json, "externalSendId", externalSendId == null ? (long?) null : externalSendId.Value);



            WriteTaxonomy(json, taxonomy);
        }
        
        /// <summary>
        /// Writes a session with required start and end times, both converted with
        /// TimeUtil.DateTimeToTimestamp, plus the device timestamp of the call.
        /// </summary>
        public static void WriteSession(JsonFragment json, System.DateTime startTs, System.DateTime endTs, 
            System.DateTime? activeTime = null, Taxonomy taxonomy = null, string attribute1 = null)
        {
            json.Put("startTs", TimeUtil.DateTimeToTimestamp(startTs));
            json.Put("endTs", TimeUtil.DateTimeToTimestamp(endTs));
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());

            PutIfSet(json, "attribute1", attribute1);
            // activeTime is typed as a DateTime?, so it is converted to a timestamp like the
            // session bounds rather than written as a duration.
            PutIfSet(json, "activeTime", activeTime);

            WriteTaxonomy(json, taxonomy);
        }

        /// <summary>
        /// Writes an install event: channel is required, then taxonomy, then the optional send id
        /// and send key.
        /// </summary>
        public static void WriteInstall(JsonFragment json, string channel, string sendKey = null, Taxonomy taxonomy = null, int? externalSendId = null)
        {
            json.Put("channel", channel);
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());

            WriteTaxonomy(json, taxonomy);
            // The send id is lifted to long? so it is written as a JSON number when present.
            PutIfSet(json, "externalSendId", externalSendId == null ? (long?) null : externalSendId.Value);
            PutIfSet(json, "sendKey", sendKey);
        }

        /// <summary>
        /// Writes only the device timestamp and any taxonomy ranks that are set.
        /// </summary>
        public static void WritePreinstall(JsonFragment json, Taxonomy taxonomy = null)
        {            
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());
            WriteTaxonomy(json, taxonomy);
        }
      
        /// <summary>
        /// Writes the send key of a preinstall with the timestamp and an optional numeric send id;
        /// the field set is the same as WriteInstallSendKey below.
        /// </summary>
        public static void WritePreinstallSendKey(JsonFragment json, string sendKey, int? externalSendId)
        {
            json.Put("sendKey", sendKey);
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());
            PutIfSet(json, "externalSendId", externalSendId == null ? (long?) null : externalSendId.Value);
        }
        
        /// <summary>
        /// Same three fields as the preinstall variant; only the caller's choice of event
        /// distinguishes them.
        /// </summary>
        public static void WriteInstallSendKey(JsonFragment json, string sendKey, int? externalSendId)
        {
            json.Put("sendKey", sendKey);
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());
            PutIfSet(json, "externalSendId", externalSendId == null ? (long?) null : externalSendId.Value);
        }

        /// <summary>
        /// The uninstall event carries nothing but the device timestamp.
        /// </summary>
        public static void WriteUninstall(JsonFragment json)
        {
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());
        }

        /// <summary>
        /// Milestone name and value are both required strings, written as given through Put.
        /// </summary>
        public static void WriteMilestone(JsonFragment json, string milestone, string value)
        {
            json.Put("milestone", milestone);
            json.Put("value", value);
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());
        }

        /// <summary>
        /// The level is written as a JSON number with the timestamp.
        /// </summary>
        public static void WriteLevel(JsonFragment json, int level)
        {
            json.Put("level", level);
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());
        }

        /// <summary>
        /// Writes the fields for building a send key; it adds no clientDeviceTs, and taxonomy is
        /// written right after the channel.
        /// </summary>
        public static void WriteBuildSendKey(JsonFragment json, string channel, Taxonomy taxonomy = null, int? externalSendId = null, ClientId? fromClientId = null, ClientId? toClientId = null, int? toGameId = null, Snid? toSnid = null, Zid? toZid = null)
        {
            json.Put("channel", channel);
            WriteTaxonomy(json, taxonomy);
            PutIfSet(json, "externalSendId", externalSendId == null ? (long?) null : externalSendId.Value);
            PutIfSet(json, "fromClientId", fromClientId);
            PutIfSet(json, "toClientId", toClientId);
            // toGameId is lifted to long? so it is written as a number when present.
            PutIfSet(json, "toGameId", toGameId == null ? (long?) null : toGameId.Value);
            PutIfSet(json, "toSnid", toSnid);
            // toZid is written through the non-string branch, so its text is parsed into a long; a
            // Zid whose text is not an integer makes Int64.Parse throw here.
            PutIfSet(json, "toZid", toZid);
        }

        /// <summary>
        /// Writes the fields for rebuilding an existing send key: sendKeyOld is required, and each
        /// override field appears only when set, so an override left null keeps the old value out
        /// of the output entirely.
        /// </summary>
        public static void WriteRebuildSendKey(JsonFragment json, string sendKeyOld,
            string overrideChannel = null, Taxonomy overrideTaxonomy = null, 
            int? overrideExternalSendId = null,
            string overrideKey1 = null, string overrideKey2 = null, 
            string overrideKey3 = null, string overrideKey4 = null, 
            string overrideKey5 = null, bool? setNewSendTime = null,
            ClientId? overrideFromClientId = null, ClientId? overrideToClientId = null, int? overrideToGameId = null,
            Snid? overrideToSnid = null, Zid? overrideToZid = null
        )
        {
            json.Put("sendKeyOld", sendKeyOld);

            // Override taxonomy ranks use their own override-prefixed keys, so they never collide
            // with the plain kingdom, phylum and other taxonomy keys.
            WriteOverrideTaxonomy(json, overrideTaxonomy);
            PutIfSet(json, "overrideChannel", overrideChannel);
            PutIfSet(json, "overrideExternalSendId", overrideExternalSendId == null ? (long?)null : overrideExternalSendId.Value);
            // setNewSendTime is written as a JSON boolean, not as text.
            PutIfSet(json, "setNewSendTime", setNewSendTime);
            PutIfSet(json, "overrideKey1", overrideKey1);
            PutIfSet(json, "overrideKey2", overrideKey2);
            PutIfSet(json, "overrideKey3", overrideKey3);
            PutIfSet(json, "overrideKey4", overrideKey4);
            PutIfSet(json, "overrideKey5", overrideKey5);

            PutIfSet(json, "overrideFromClientId", overrideFromClientId);
            PutIfSet(json, "overrideToClientId", overrideToClientId);
            // Like the other optional ints, the game id is lifted to long? so it is written as a
            // number.
            PutIfSet(json, "overrideToGameId", overrideToGameId == null ? (long?) null : overrideToGameId.Value);
            PutIfSet(json, "overrideToSnid", overrideToSnid);
            // overrideToZid is parsed into a long as in WriteBuildSendKey, so non-numeric Zid text
            // throws.
            PutIfSet(json, "overrideToZid", overrideToZid);
        }

        /// <summary>
        /// Writes a message send-key status; toZidList is optional here, unlike in WriteMessage and
        /// WriteSocial.
        /// </summary>
        public static void WriteMessageSendKey(JsonFragment json, string sendKey, string status, Zid[] toZidList = null)
        {
            json.Put("sendKey", sendKey);
            json.Put("status", status);
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());

            // A null list omits the key, but an empty array still writes toZidList as an empty
            // array.
            if (toZidList != null)
            {
                json.ObjectKey("toZidList");
                json.ArrayBegin(Wellezo.Core.JsonUtil.JsonFragment.BatchMode.Off); // We always want toZidList on the same line
                for (int i = 0; i < toZidList.Length; ++i)
                {
                    // Each Zid is written as its text, not as a number, so list entries keep
                    // whatever form ToString produces.
                    json.Write(toZidList[i].ToString());
                }
                json.ArrayEnd();
            }
        }

        /// <summary>
        /// Writes a social action; targetZidList is required and is written before every optional
        /// field.
        /// </summary>
        public static void WriteSocial(JsonFragment json, string action, Zid[] targetZidList,
            Taxonomy taxonomy = null, string actionObject = null, int? amount = null,
            string attribute1 = null, bool? sampleByUser = null, double? sampleRate = null,
            ClientId? targetClientId = null, int? targetGameId = null, Snid? targetSnid = null)
        {
            json.Put("action", action);

            // The key is emitted before the array's Length is read, so targetZidList must not be
            // null.
            json.ObjectKey("targetZidList");
            json.ArrayBegin(Wellezo.Core.JsonUtil.JsonFragment.BatchMode.Off);
            for (int i = 0; i < targetZidList.Length; ++i)
            {
                json.Write(targetZidList[i].ToString());
            }
            json.ArrayEnd();

            // amount and targetGameId are lifted to long? so they are written as numbers when
            // present.
            PutIfSet(json, "amount", amount == null ? (long?) null : amount.Value);
            PutIfSet(json, "actionObject", actionObject);
            PutIfSet(json, "attribute1", attribute1);
            PutIfSet(json, "sampleByUser", sampleByUser);
            PutIfSet(json, "sampleRate", sampleRate);
            PutIfSet(json, "targetClientId", targetClientId);
            PutIfSet(json, "targetGameId", targetGameId == null ? (long?) null : targetGameId.Value);
            // targetSnid is written as its integer value; taxonomy is appended last.
            PutIfSet(json, "targetSnid", targetSnid);
            WriteTaxonomy(json, taxonomy);
        }

        /// <summary>
        /// Shared body of the goods purchase and goods use writers: name, type and subtype are
        /// required, the numeric and currency fields are optional, and no timestamp is added.
        /// </summary>
        private static void WriteGoods(JsonFragment json, string goodsName, GoodsType goodsType, GoodsSubtype goodsSubtype,
            Taxonomy taxonomy = null, double? amount1 = null, double? totalAmount = null, string currency1 = null, string currency2 = null,
            string currency3 = null, string currency4 = null, string currencyFlow = null, double? value1 = null,
            double? value2 = null, double? value3 = null, double? value4 = null,
            double? paidAmount = null, double? paidBalance = null, double? freeAmount = null, double? freeBalance = null, 
            double? sampleRate = null)
        {
            json.Put("goodsName", goodsName);
            json.Put("goodsType", TrackEnums.StringValue(goodsType));
            // The key is spelled goodsSubType with a capital T; consumers read that exact key.
            json.Put("goodsSubType", TrackEnums.StringValue(goodsSubtype));

            // The amounts are double?, so they take the double overload and are written as JSON
            // numbers without rounding.
            PutIfSet(json, "amount1", amount1);
            PutIfSet(json, "totalAmount", totalAmount);
            PutIfSet(json, "currency1", currency1);
            PutIfSet(json, "currency2", currency2);
            PutIfSet(json, "currency3", currency3);
            PutIfSet(json, "currency4", currency4);
            PutIfSet(json, "currencyFlow", currencyFlow);
            PutIfSet(json, "sampleRate", sampleRate);
            PutIfSet(json, "value1", value1);
            PutIfSet(json, "value2", value2);
            PutIfSet(json, "value3", value3);
            PutIfSet(json, "value4", value4);
            PutIfSet(json, "paidAmount", paidAmount);
            PutIfSet(json, "paidBalance", paidBalance);
            PutIfSet(json, "freeAmount", freeAmount);
            PutIfSet(json, "freeBalance", freeBalance);

            WriteTaxonomy(json, taxonomy);
        }

        public static void WriteGoodsPurchase(JsonFragment json, string goodsName, GoodsType goodsType, GoodsSubtype goodsSubtype,
            Taxonomy taxonomy = null, double? amount1 = null, double? totalAmount = null, string currency1 = null,
            string currency2 = null, string currency3 = null, string currency4 = null, string currencyFlow = null,
            double? value1 = null, double? value2 = null, double? value3 = null, double? value4 = null,
            double? paidAmount = null, double? paidBalance = null, double? freeAmount = null, double? freeBalance = null,                                                 
            double? sampleRate = null, string itemCode = null, string imageUrl = null)
        {
            // Delegates the common goods fields, then adds the purchase-only keys; image_url uses
            // an underscore, unlike the camel-case keys around it.
            WriteGoods(json, goodsName, goodsType, goodsSubtype, taxonomy, amount1, totalAmount, currency1, currency2, currency3, currency4,
                currencyFlow, value1, value2, value3, value4, paidAmount, paidBalance, freeAmount, freeBalance, sampleRate);

            PutIfSet(json, "itemCode", itemCode);
            PutIfSet(json, "image_url", imageUrl);
        }

        public static void WriteGoodsUse(JsonFragment json, string goodsName, GoodsType goodsType, GoodsSubtype goodsSubtype,
            Taxonomy taxonomy = null, double? amount1 = null, double? totalAmount = null, string currency1 = null,
            string currency2 = null, string currency3 = null, string currency4 = null, string currencyFlow = null,
            double? value1 = null, double? value2 = null, double? value3 = null, double? value4 = null,
            double? paidAmount = null, double? paidBalance = null, double? freeAmount = null, double? freeBalance = null,
            double? sampleRate = null, string useType = null)
        {
            // Delegates the common goods fields, then adds the use type when set.
            WriteGoods(json, goodsName, goodsType, goodsSubtype, taxonomy, amount1, totalAmount, currency1, currency2, currency3, currency4,
                currencyFlow, value1, value2, value3, value4, paidAmount, paidBalance, freeAmount, freeBalance, sampleRate);

            PutIfSet(json, "useType", useType);
        }

        /// <summary>
        /// Writes an economy event: the first amount and currency are required, and the other
        /// amounts are optional ints lifted to long? for numeric output.
        /// </summary>
        public static void WriteEconomy(JsonFragment json, int amount1, string currency1,
            Taxonomy taxonomy = null, string currency2 = null,
            string currency3 = null, string currency4 = null, string currencyFlow = null,
            int? amount2 = null, int? amount3 = null, int? amount4 = null, int? totalAmount = null)
        {
            json.Put("amount1", amount1);
            json.Put("currency1", currency1);
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());
            
            PutIfSet(json, "totalAmount", totalAmount == null ? (long?) null : totalAmount.Value);
            PutIfSet(json, "currency2", currency2);
            PutIfSet(json, "currency3", currency3);
            PutIfSet(json, "currency4", currency4);
            PutIfSet(json, "currencyFlow", currencyFlow);
            PutIfSet(json, "amount2", amount2 == null ? (long?) null : amount2.Value);
            PutIfSet(json, "amount3", amount3 == null ? (long?) null : amount3.Value);
            PutIfSet(json, "amount4", amount4 == null ? (long?) null : amount4.Value);
            
            WriteTaxonomy(json, taxonomy);
        }

        /// <summary>
        /// Writes a payment; the provider enum goes through TrackEnums.StringValue, and kingdom and
        /// phylum are taken as plain strings here rather than from a Taxonomy.
        /// </summary>
        public static void WritePayment(JsonFragment json, int amount1, string currency1, Provider provider,
            string transId = null, string status = null, string kingdom = null, string phylum = null, int? amount2 = null)
        {           
            json.Put("amount1", amount1);
            json.Put("currency1", currency1);
            json.Put("provider", TrackEnums.StringValue(provider));
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());

            PutIfSet(json, "transId", transId);
            PutIfSet(json, "status", status);
            PutIfSet(json, "kingdom", kingdom);
            PutIfSet(json, "phylum", phylum);
            PutIfSet(json, "amount2", amount2 == null ? (long?) null : amount2.Value);
        }

        /// <summary>
        /// Writes the user agent string, which is always put, and any parsed browser details that
        /// are set.
        /// </summary>
        public static void WriteUserAgent(JsonFragment json, string userAgent, string browser = null, string version = null, string os = null, string locale = null)
        {
            json.Put("userAgent", userAgent);
 
            PutIfSet(json, "browser", browser);
            PutIfSet(json, "version", version);
            PutIfSet(json, "os", os);
            PutIfSet(json, "locale", locale);
        }

        /// <summary>
        /// Writes a message send event; toZidList is required and is written first, so a null list
        /// fails before any other field is added.
        /// </summary>
        public static void WriteMessage(JsonFragment json, Zid[] toZidList, string channel, string sendKey = null, string overrideKey1 = null,
            string overrideKey2 = null, string overrideKey3 = null, string overrideKey4 = null, string overrideKey5 = null,
            System.DateTime? overrideFromTime = null, int? overrideExternalSendId = null,
            Taxonomy overrideTaxonomy = null, ClientId? overrideToClientId = null, int? overrideToGameId = null,
            Snid? overrideToSnid = null, string status = null
            )
        {
            json.ObjectKey("toZidList");
            json.ArrayBegin(Wellezo.Core.JsonUtil.JsonFragment.BatchMode.Off);
            for (int i = 0; i < toZidList.Length; ++i)
            {
                json.Write(toZidList[i].ToString());
            }
            json.ArrayEnd();
            json.Put("channel", channel);
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());

            PutIfSet(json, "sendKey", sendKey);
            PutIfSet(json, "overrideKey1", overrideKey1);
            PutIfSet(json, "overrideKey2", overrideKey2);
            PutIfSet(json, "overrideKey3", overrideKey3);
            PutIfSet(json, "overrideKey4", overrideKey4);
            PutIfSet(json, "overrideKey5", overrideKey5);
            // overrideFromTime is converted through TimeUtil.DateTimeToTimestamp.
            PutIfSet(json, "overrideFromTime", overrideFromTime);
            PutIfSet(json, "overrideExternalSendId", overrideExternalSendId == null ? (long?) null : overrideExternalSendId.Value);

            PutIfSet(json, "overrideToClientId", overrideToClientId);
            PutIfSet(json, "overrideToGameId", overrideToGameId == null ? (long?) null : overrideToGameId.Value);
            PutIfSet(json, "overrideToSnid", overrideToSnid);
            PutIfSet(json, "status", status);

            // Override taxonomy ranks are written last with their override-prefixed keys.
            WriteOverrideTaxonomy(json, overrideTaxonomy);
        }

        /// <summary>
        /// Writes a click on a message identified by send key, with up to three click types and the
        /// primary sender.
        /// </summary>
        public static void WriteMessageClickSendKey(JsonFragment json, string sendKey, 
            string clickType1 = null, string clickType2 = null, string clickType3 = null, 
            Snid? sendPrimarySnid = null, Zid? sendPrimaryZid = null)
        {
            json.Put("sendKey", sendKey);
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());

            PutIfSet(json, "clickType1", clickType1);
            PutIfSet(json, "clickType2", clickType2);
            PutIfSet(json, "clickType3", clickType3);
            // The key is sendPrimarySn, not sendPrimarySnid; the Snid is written as its integer
            // value.
            PutIfSet(json, "sendPrimarySn", sendPrimarySnid);
            // sendPrimaryZid is parsed into a long because asString is left false, so its text
            // must be an integer.
            PutIfSet(json, "sendPrimaryZid", sendPrimaryZid);
        }

        /// <summary>
        /// Writes a click without requiring a send key; every field except the timestamp is
        /// optional.
        /// </summary>
        public static void WriteMessageClick(JsonFragment json, string sendKey = null, string overrideChannel = null,
            string overrideKey1 = null, string overrideKey2 = null, string overrideKey3 = null,
            string overrideKey4 = null, string overrideKey5 = null, string clickType1 = null,
            string clickType2 = null, string clickType3 = null, Taxonomy overrideTaxonomy = null,
            int? overrideExternalSendId = null, Snid? overrideFromSnid = null, Zid? overrideFromZid = null,
            Snid? sendPrimarySnid = null, Zid? sendPrimaryZid = null)
        {
            json.Put("clientDeviceTs", TimeUtil.CurrentTimestamp());

            PutIfSet(json, "sendKey", sendKey);
            PutIfSet(json, "overrideChannel", overrideChannel);
            PutIfSet(json, "overrideKey1", overrideKey1);
            PutIfSet(json, "overrideKey2", overrideKey2);
            PutIfSet(json, "overrideKey3", overrideKey3);
            PutIfSet(json, "overrideKey4", overrideKey4);
            PutIfSet(json, "overrideKey5", overrideKey5);
            PutIfSet(json, "clickType1", clickType1);
            PutIfSet(json, "clickType2", clickType2);
            PutIfSet(json, "clickType3", clickType3);
            PutIfSet(json, "overrideExternalSendId", overrideExternalSendId == null ? (long?) null : overrideExternalSendId.Value);
            PutIfSet(json, "overrideFromSnid", overrideFromSnid);
            // overrideFromZid is also parsed into a long; non-numeric Zid text throws
            // FormatException.
            PutIfSet(json, "overrideFromZid", overrideFromZid);
            PutIfSet(json, "sendPrimarySn", sendPrimarySnid);
            PutIfSet(json, "sendPrimaryZid", sendPrimaryZid);

            WriteOverrideTaxonomy(json, overrideTaxonomy);
        }

        /// <summary>
        /// A null taxonomy writes nothing; otherwise each rank goes through PutIfSet, so ranks that
        /// are unset are left out independently of one another.
        /// </summary>
        private static void WriteTaxonomy(JsonFragment json, Taxonomy taxonomy)
        {
            if (taxonomy != null)
            {
                PutIfSet(json, "kingdom", taxonomy.Kingdom);
                PutIfSet(json, "phylum", taxonomy.Phylum);
                PutIfSet(json, "class", taxonomy.Class);
                PutIfSet(json, "family", taxonomy.Family);
                PutIfSet(json, "genus", taxonomy.Genus);
            }
        }

        /// <summary>
        /// Same as WriteTaxonomy but with override-prefixed keys, used by the rebuild, message and
        /// click writers.
        /// </summary>
        private static void WriteOverrideTaxonomy(JsonFragment json, Taxonomy overrideTaxonomy )
        {
            if(overrideTaxonomy != null)
            {
                PutIfSet(json, "overrideKingdom", overrideTaxonomy.Kingdom);
                PutIfSet(json, "overridePhylum", overrideTaxonomy.Phylum);
                PutIfSet(json, "overrideClass", overrideTaxonomy.Class);
                PutIfSet(json, "overrideFamily", overrideTaxonomy.Family);
                PutIfSet(json, "overrideGenus", overrideTaxonomy.Genus);
            }
        }

        // ---------------------------------------------------------
        // All PutIfSet functions
        // A field is only written when it has a value; unset fields are left out.
        // ---------------------------------------------------------

        private static void PutIfSet(JsonFragment json, string key, long? value, bool asString = false)
        {
            // null means the key is left out; zero is a real value and is written.
            if (value != null)
            {
                if (asString)
                {
                    // With asString, 42 is written as "42"; otherwise as the number 42.
                    json.Put(key, value.Value.ToString());
                }
                else
                {
                    json.Put(key, value.Value);
                }
            }
        }

        private static void PutIfSet(JsonFragment json, string key, bool? value, bool asString = false)
        {
            if (value != null)
            {
                if (asString)
                {
                    // Literal lowercase text is used because bool.ToString() would give "True" or
                    // "False".
                    json.Put(key, value.Value ? "true" : "false");
                }
                else
                {
                    json.Put(key, value.Value);
                }
            }
        }

        private static void PutIfSet(JsonFragment json, string key, double? value, bool asString = false)
        {
            if (value != null)
            {
                if (asString)
                {
                    // Unlike the branch below, this text form follows the current culture's number
                    // format, so the decimal separator can differ between machines.
                    json.Put(key, value.Value.ToString());
                }
                else
                {
                    json.Put(key, value.Value);
                }
            }
        }


        private static void PutIfSet(JsonFragment json, string key, string value)
        {
            // Both null and the empty string are skipped, but whitespace-only text such as " " is
            // written.
            if (!string.IsNullOrEmpty(value))
            {
                json.Put(key, value);
            }
        }

        private static void PutIfSet(JsonFragment json, string key, System.DateTime? value)
        {
            if (value != null)
            {
                // The DateTime is converted with TimeUtil.DateTimeToTimestamp, so all optional
                // times share the representation used for session start and end.
                json.Put(key, TimeUtil.DateTimeToTimestamp(value.Value));
            }
        }

        private static void PutIfSet(JsonFragment json, string key, Snuid? value)
        {
            if (value != null)
            {
                // Snuid values have no numeric option; they are always written as their text.
                json.Put(key, value.Value.ToString());
            }
        }

        private static void PutIfSet(JsonFragment json, string key, Snid? value, bool asString = false)
        {
            if (value != null)
            {
                if (asString)
                {
                    // The value is cast to its underlying integer first, so the text is the
                    // number, not the enum member name.
                    json.Put(key, ((int) value.Value).ToString());
                }
                else
                {
                    // Without asString, the underlying integer is written as a JSON number.
                    json.Put(key, (int)value.Value);
                }
            }
        }

        private static void PutIfSet(JsonFragment json, string key, Zid? value, bool asString = false)
        {
            if (value != null)
            {
                if (asString)
                {
                    // With asString the Zid text is written unchanged, and no parsing takes place.
                    json.Put(key, value.Value.ToString());
                }
                else
                {
                    // Zid.value is not a long, it is a string. So convert our .ToString to a long
                    // before we put it to long json field.
                    json.Put(key, System.Int64.Parse(value.Value.ToString()));
                }
            }
        }

        /// <summary>
        /// Same handling as the Snid overload: cast to the underlying integer and written as a
        /// number, or as its decimal text when asString is set.
        /// </summary>
        private static void PutIfSet(JsonFragment json, string key, ClientId? value, bool asString = false)
        {
            if (value != null)
            {
                if (asString)
                {
                    json.Put(key, ((int) value.Value).ToString());
                }
                else
                {
                    json.Put(key, (int) value.Value);
                }
            }
        }
    }
}
