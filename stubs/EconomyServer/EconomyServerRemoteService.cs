// Stand-in for the economy's remote service (the transport to the economy server, which is not part of the
// project): the service RemoteServiceFactory hands out. Each request goes to the in-process EconomyServer as
// JSON text with the player's login identification and the acknowledged message codes, and the answer comes
// back, parsed from JSON text, through the caller's listener. While not Reachable, every request fails as a
// network failure (code 0, no body).
using System.Collections.Generic;
using MiniJSON;

namespace Economy
{
	public class EconomyServerRemoteService : AbstractRemoteService
	{
		private static string LOG_TAG = "EconomyServerRemoteService";

		public EconomyServer Server = new EconomyServer();

		public bool Reachable = true;

		public override void FetchStartupData(RemoteRequestListener listener)
		{
			Request("startup", null, listener);
		}

		public override void FetchPlayerDetails(RemoteRequestListener listener)
		{
			Request("player", null, listener);
		}

		public override void CreateVirtualTransaction(Dictionary<string, object> transaction, RemoteRequestListener listener)
		{
			Request("virtual_transaction", transaction, listener);
		}

		public override void CreateVirtualTransactions(List<object> transactions, RemoteRequestListener listener)
		{
			Request("virtual_transactions", transactions, listener);
		}

		public override void CreateIAPPurchase(Dictionary<string, object> transactionData, RemoteRequestListener listener)
		{
			Request("iap_create", transactionData, listener);
		}

		public override void FinishIAPPurchase(Dictionary<string, object> transactionData, RemoteRequestListener listener)
		{
			Request("iap_finish", transactionData, listener);
		}

		public override void FailIAPPurchase(Dictionary<string, object> transactionData, RemoteRequestListener listener)
		{
			Request("iap_fail", transactionData, listener);
		}

		public override void RecordEvents(List<object> events, RemoteRequestListener listener)
		{
			Request("events", events, listener);
		}

		public override void StoreCounters(Dictionary<string, object> counters, RemoteRequestListener listener)
		{
			Request("counters", counters, listener);
		}

		private void Request(string call, object body, RemoteRequestListener listener)
		{
			if (!Reachable) {
				EconomyLog.w(LOG_TAG, call + ": economy server unreachable");
				listener.OnError(0, "Economy server unreachable", null);
				return;
			}
			EconomyServer.Response response = Server.Handle(call, EconomyConfiguration.GetInstance().EconomyPlayer.GetLoginIdentification(),
				GetAcknowledgePlayerMessageCodes(), Json.Deserialize(Json.Serialize(body)));
			Dictionary<string, object> responseData = (Dictionary<string, object>)Json.Deserialize(Json.Serialize(response.Body));
			if (response.Code == EconomyServer.OK) {
				listener.OnSuccess(responseData);
			} else {
				listener.OnError(response.Code, response.Message, responseData);
			}
		}
	}
}
