// Stand-in for the analytics server and its transport (no server, protocol or endpoint is in the files): an
// ITrackService that answers in process. It takes calls built by the project's own TrackCallFactory, checks that
// each one is a JSON object, keeps what it accepted (serialized) and answers with results. While Unavailable it
// answers every call with a failed, retryable result and keeps nothing.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Wellezo.Core.JsonUtil;
using Wellezo.Dravalin.Services.Common;

namespace Wellezo.Dravalin.Services.Track
{
	public class LocalAnalyticsServer : ITrackService
	{
		private readonly ITrackCallFactory trackCallFactory = new TrackCallFactory();
		private readonly List<List<ITrackCall>> batches = new List<List<ITrackCall>>();
		private readonly List<ITrackCall> requests = new List<ITrackCall>();

		public bool Unavailable { get; set; }

		/// <summary>
		/// The accepted calls, one list per multi call (a single Log call is a batch of one).
		/// </summary>
		public List<List<ITrackCall>> Batches
		{
			get { lock (batches) { return new List<List<ITrackCall>>(batches); } }
		}

		/// <summary>
		/// The send key, deferred and flow requests, each named after its method, with its JSON.
		/// </summary>
		public List<ITrackCall> Requests
		{
			get { lock (batches) { return new List<ITrackCall>(requests); } }
		}

		public ITrackCallFactory GetTrackCallFactory()
		{
			return trackCallFactory;
		}

		public Task<TrackMultiResult> LogMulti(IEnumerable<ITrackCall> trackCalls)
		{
			var results = new List<bool>();
			var accepted = new List<ITrackCall>();
			foreach (ITrackCall call in trackCalls)
			{
				bool valid = !Unavailable && IsJsonObject(call.SerializeData());
				results.Add(valid);
				if (valid)
				{
					accepted.Add(call);
				}
			}
			if (accepted.Count > 0)
			{
				lock (batches)
				{
					batches.Add(accepted);
				}
			}
			return Task.FromResult(new TrackMultiResult(results, Unavailable));
		}

		public Task<TrackMultiResult> LogMultiCount(IEnumerable<ITrackCall> track)
		{
			return LogMulti(track);
		}

		public Task<SendKeyResult> BuildSendKey(String channel, Taxonomy taxonomy, int? externalSendId, ClientId? fromClientId,
			ClientId? toClientId, int? toGameId, Snid? toSnid, Zid? toZid)
		{
			return Task.FromResult(IssueSendKey("BuildSendKey", json => TrackUtils.WriteBuildSendKey(json, channel, taxonomy,
				externalSendId, fromClientId, toClientId, toGameId, toSnid, toZid)));
		}

		public Task<SendKeyResult> RebuildSendKey(String sendKeyOld, String overrideChannel, Taxonomy overrideTaxonomy,
			int? overrideExternalSendId, String overrideKey1, String overrideKey2, String overrideKey3, String overrideKey4,
			String overrideKey5, bool? setNewSendTime, ClientId? overrideFromClientId, ClientId? overrideToClientId, int? overrideToGameId,
			Snid? overrideToSnid, Zid? overrideToZid)
		{
			return Task.FromResult(IssueSendKey("RebuildSendKey", json => TrackUtils.WriteRebuildSendKey(json, sendKeyOld, overrideChannel,
				overrideTaxonomy, overrideExternalSendId, overrideKey1, overrideKey2, overrideKey3, overrideKey4, overrideKey5, setNewSendTime,
				overrideFromClientId, overrideToClientId, overrideToGameId, overrideToSnid, overrideToZid)));
		}

		public Task<DeferredTrackResult> InitDeferredTrack(int batchUpdateFrequency, int batchFlushFrequency)
		{
			Record("InitDeferredTrack", "{\"batchUpdateFrequency\":" + batchUpdateFrequency + ",\"batchFlushFrequency\":" + batchFlushFrequency + "}");
			return Task.FromResult(new DeferredTrackResult(Guid.NewGuid().ToString("N")));
		}

		public Task<Result> SetDeferredTrack(String batchKey, IEnumerable<ITrackCall> trackCalls)
		{
			Record("SetDeferredTrack", "{\"batchKey\":" + JsonSerializer.Serialize(batchKey) + ",\"calls\":" + new List<ITrackCall>(trackCalls).Count + "}");
			return Task.FromResult(Result.Success());
		}

		public Task<AnalyticsFlowResult> GetAnalyticsFlow(string appId)
		{
			return Task.FromResult(AnswerFlow("GetAnalyticsFlow", appId, false));
		}

		public Task<AnalyticsFlowResult> GetSandboxAndAnalyticsFlow(string appId)
		{
			return Task.FromResult(AnswerFlow("GetSandboxAndAnalyticsFlow", appId, true));
		}

		private void Record(string request, string json)
		{
			lock (batches)
			{
				requests.Add(new TrackCall(request, json));
			}
		}

		private SendKeyResult IssueSendKey(string request, Action<JsonFragment> write)
		{
			var json = new JsonFragment();
			write(json);
			Record(request, "{" + json + "}");
			return new SendKeyResult(Guid.NewGuid().ToString("N"));
		}

		private AnalyticsFlowResult AnswerFlow(string request, string appId, bool isSandbox)
		{
			Record(request, "{\"appId\":" + JsonSerializer.Serialize(appId) + "}");
			return new AnalyticsFlowResult(appId, isSandbox);
		}

		private static bool IsJsonObject(string data)
		{
			try
			{
				using (var document = JsonDocument.Parse(data))
				{
					return document.RootElement.ValueKind == JsonValueKind.Object;
				}
			}
			catch (JsonException)
			{
				return false;
			}
		}

		private async Task<Result> Log(ITrackCall call)
		{
			return await LogMulti(new[] { call });
		}

		public Task<Result> LogCount(String counter, int? value, Taxonomy taxonomy, String attribute, bool? sampleByUser, double? sampleRate)
		{
			return Log(trackCallFactory.CreateCountTrack(counter, value, taxonomy, attribute, sampleByUser, sampleRate));
		}

		public Task<Result> LogCountDetail(String[] stringValues, int[] numberValues, bool? sampleByUser, double? sampleRate)
		{
			return Log(trackCallFactory.CreateCountDetailTrack(stringValues, numberValues, sampleByUser, sampleRate));
		}

		public Task<Result> LogPerf(PerfMetric metric, int? value, Taxonomy taxonomy, bool? sampleByUser, double? sampleRate)
		{
			return Log(trackCallFactory.CreatePerfTrack(metric, value, taxonomy, sampleByUser, sampleRate));
		}

		public Task<Result> LogLanguage(String language, int? value1, int? value2, Taxonomy taxonomy, bool? isChanged)
		{
			return Log(trackCallFactory.CreateLanguageTrack(language, value1, value2, taxonomy, isChanged));
		}

		public Task<Result> LogNumFriends(NumFriendsMetric metric, int numFriends, String experimentName)
		{
			return Log(trackCallFactory.CreateNumFriendsTrack(metric, numFriends, experimentName));
		}

		public Task<Result> LogDemographic(int age, String firstName, String lastName, String userName, Gender gender, String email,
			String locale, String timezone, int? ageMax, int? ageMin, DateTime? birthdate, String city, String state, String country,
			String zip, String ip, String ipCountry, String phone, String pictureUrl, bool? emailStatus, String education)
		{
			return Log(trackCallFactory.CreateDemographicTrack(age, firstName, lastName, userName, gender, email, locale, timezone, ageMax,
				ageMin, birthdate, city, state, country, zip, ip, ipCountry, phone, pictureUrl, emailStatus, education));
		}

		public Task<Result> LogAuth(string authFlow, DateTime? authTime, String ip, bool? ssoStatus, Snuid? connectedSnUid,
			Snid? connectedSnid, Zid? connectedZid, String sessionId)
		{
			return Log(trackCallFactory.CreateAuthTrack(authFlow, authTime, ip, ssoStatus, connectedSnUid, connectedSnid, connectedZid,
				sessionId));
		}

		public Task<Result> LogVisit(bool? isActive, Taxonomy taxonomy, String channel, Zid? fromZid, Snid? fromSnid, DateTime? fromTs,
			int? externalSendId)
		{
			return Log(trackCallFactory.CreateVisitTrack(isActive, taxonomy, channel, fromZid, fromSnid, fromTs, externalSendId));
		}

		public Task<Result> LogSession(DateTime startTs, DateTime endTs, DateTime? activeTime, Taxonomy taxonomy, string attribute1)
		{
			return Log(trackCallFactory.CreateSessionTrack(startTs, endTs, activeTime, taxonomy, attribute1));
		}

		public Task<Result> LogInstall(String channel, String sendKey, Taxonomy taxonomy, int? externalSendId)
		{
			return Log(trackCallFactory.CreateInstallTrack(channel, sendKey, taxonomy, externalSendId));
		}

		public Task<Result> LogInstallSendKey(String sendKey, int? externalSendId)
		{
			return Log(trackCallFactory.CreateInstallSendKeyTrack(sendKey, externalSendId));
		}

		public Task<Result> LogPreInstall(Taxonomy taxonomy)
		{
			return Log(trackCallFactory.CreatePreInstallTrack(taxonomy));
		}

		public Task<Result> LogPreinstallSendkey(String sendKey, int? externalSendId)
		{
			return Log(trackCallFactory.CreatePreinstallSendkeyTrack(sendKey, externalSendId));
		}

		public Task<Result> LogUninstall()
		{
			return Log(trackCallFactory.CreateUninstallTrack());
		}

		public Task<Result> LogAssociate(string attribute, string value1, Taxonomy taxonomy, long? value2, long? value3, string value4)
		{
			return Log(trackCallFactory.CreateAssociateTrack(attribute, value1, taxonomy, value2, value3, value4));
		}

		public Task<Result> LogSocialNetworkTransition(Snid priorSnid, Zid priorZid)
		{
			return Log(trackCallFactory.CreateSocialNetworkTransitionTrack(priorSnid, priorZid));
		}

		public Task<Result> LogMilestone(String milestone, String value)
		{
			return Log(trackCallFactory.CreateMilestoneTrack(milestone, value));
		}

		public Task<Result> LogLevel(int level)
		{
			return Log(trackCallFactory.CreateLevelTrack(level));
		}

		public Task<Result> LogMessageSendKey(String sendKey, String status, Zid[] toZidList)
		{
			return Log(trackCallFactory.CreateMessageSendKeyTrack(sendKey, status, toZidList));
		}

		public Task<Result> LogMessage(Zid[] toZidList, String channel, String sendKey, String overrideKey1, String overrideKey2,
			String overrideKey3, String overrideKey4, String overrideKey5, DateTime? overrideFromTime, int? overrideExternalSendId,
			Taxonomy overrideTaxonomy, ClientId? overrideToClientId, int? overrideToGameId, Snid? overrideToSnid, string status)
		{
			return Log(trackCallFactory.CreateMessageTrack(toZidList, channel, sendKey, overrideKey1, overrideKey2, overrideKey3, overrideKey4,
				overrideKey5, overrideFromTime, overrideExternalSendId, overrideTaxonomy, overrideToClientId, overrideToGameId, overrideToSnid,
				status));
		}

		public Task<Result> LogMessageClickSendKey(string sendKey, string clickType1, string clickType2, string clickType3,
			Snid? sendPrimarySnid, Zid? sendPrimaryZid)
		{
			return Log(trackCallFactory.CreateMessageClickSendKeyTrack(sendKey, clickType1, clickType2, clickType3, sendPrimarySnid,
				sendPrimaryZid));
		}

		public Task<Result> LogMessageClick(string sendKey, string overrideChannel, string overrideKey1, string overrideKey2,
			string overrideKey3, string overrideKey4, string overrideKey5, string clickType1, string clickType2, string clickType3,
			Taxonomy overrideTaxonomy, int? overrideExternalSendId, Snid? overrideFromSnid, Zid? overrideFromZid, Snid? sendPrimarySnid,
			Zid? sendPrimaryZid)
		{
			return Log(trackCallFactory.CreateMessageClickTrack(sendKey, overrideChannel, overrideKey1, overrideKey2, overrideKey3,
				overrideKey4, overrideKey5, clickType1, clickType2, clickType3, overrideTaxonomy, overrideExternalSendId, overrideFromSnid,
				overrideFromZid, sendPrimarySnid, sendPrimaryZid));
		}

		public Task<Result> LogSocial(String action, Zid[] targetZidList, Taxonomy taxonomy, String actionObject, int? amount,
			String attribute1, bool? sampleByUser, double? sampleRate, ClientId? targetClientId, int? targetGameId, Snid? targetSnid)
		{
			return Log(trackCallFactory.CreateSocialTrack(action, targetZidList, taxonomy, actionObject, amount, attribute1, sampleByUser,
				sampleRate, targetClientId, targetGameId, targetSnid));
		}

		public Task<Result> LogGoodsPurchase(String goodsName, GoodsType goodsType, GoodsSubtype goodsSubtype, Taxonomy taxonomy,
			double? amount1, double? totalAmount, String currency1, String currency2, String currency3, String currency4, String currencyFlow,
			double? value1, double? value2, double? value3, double? value4, double? paidAmount, double? paidBalance, double? freeAmount,
			double? freeBalance, double? sampleRate, String itemCode, String imageUrl)
		{
			return Log(trackCallFactory.CreateGoodsPurchaseTrack(goodsName, goodsType, goodsSubtype, taxonomy, amount1, totalAmount,
				currency1, currency2, currency3, currency4, currencyFlow, value1, value2, value3, value4, paidAmount, paidBalance, freeAmount,
				freeBalance, sampleRate, itemCode, imageUrl));
		}

		public Task<Result> LogGoodsUse(String goodsName, GoodsType goodsType, GoodsSubtype goodsSubtype, Taxonomy taxonomy,
			double? amount1, double? totalAmount, String currency1, String currency2, String currency3, String currency4, String currencyFlow,
			double? value1, double? value2, double? value3, double? value4, double? paidAmount, double? paidBalance, double? freeAmount,
			double? freeBalance, double? sampleRate, String useType)
		{
			return Log(trackCallFactory.CreateGoodsUseTrack(goodsName, goodsType, goodsSubtype, taxonomy, amount1, totalAmount, currency1,
				currency2, currency3, currency4, currencyFlow, value1, value2, value3, value4, paidAmount, paidBalance, freeAmount, freeBalance,
				sampleRate, useType));
		}

		public Task<Result> LogEconomy(int amount1, String currency1, Taxonomy taxonomy, String currency2, String currency3,
			String currency4, String currencyFlow, int? amount2, int? amount3, int? amount4, int? totalAmount)
		{
			return Log(trackCallFactory.CreateEconomyTrack(amount1, currency1, taxonomy, currency2, currency3, currency4, currencyFlow,
				amount2, amount3, amount4, totalAmount));
		}

		public Task<Result> LogPayment(int amount1, String currency1, Provider provider, string transId, String status, String kingdom,
			String phylum, int? amount2)
		{
			return Log(trackCallFactory.CreatePaymentTrack(amount1, currency1, provider, transId, status, kingdom, phylum, amount2));
		}

		public Task<Result> LogUserAgent(String userAgent, String browser, String version, String os, String locale)
		{
			return Log(trackCallFactory.CreateUserAgentTrack(userAgent, browser, version, os, locale));
		}
	}
}
