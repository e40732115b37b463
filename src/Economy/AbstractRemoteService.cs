/*
 * Base class for a remote economy backend. Subclasses implement the abstract request methods, and
 * each one reports its outcome through the RemoteRequestListener it is given. The base class
 * supplies the rejected-request status code and a comma-joined string of player message codes for
 * subclasses to use.
 */
using System.Text;
using System.Collections.Generic;
using System;

namespace Economy
{
    public abstract class AbstractRemoteService
    {
        public const int SERVER_REJECTED_REQUEST_CODE = 428; // Precondition required
        private bool airplaneMode;
        public AbstractRemoteService()
        {
        }
        public bool AirplaneMode
        {
            get { return airplaneMode; }
            private set { airplaneMode = value; }
        }

        public void Initialize()
        {
        }
        public void OnDestroy()
        {
        }

        /// <summary>
        /// Returns an empty string before the economy manager has started. Otherwise it joins the
        /// codes of the messages from GetPlayerMessages(true) with commas and no spaces, so codes
        /// 3, 7 and 9 give "3,7,9", and an empty list also gives an empty string.
        /// </summary>
        protected String GetAcknowledgePlayerMessageCodes() {
            if (!EconomyManager.GetInstance().HasStarted()) {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            bool isFirst = true;
            List<PlayerMessage> queue = EconomyManager.GetInstance().GetPlayerMessages(true);
            foreach (var playerMessage in queue) {
                // isFirst puts a comma before every code except the first, so the result never has
                // a leading or trailing comma.
                if (!isFirst) {
                    sb.Append(",");
                }
                sb.Append("" + playerMessage.Code);
                isFirst = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Exposes the constant 428 through an instance method, for callers that hold a service
        /// object rather than the class.
        /// </summary>
        public int GetServerRejectedRequestCode()
        {
            return SERVER_REJECTED_REQUEST_CODE;
        }

        /// <summary>
        /// The game config, currencies, goods, catalog, player, track, player messages and server time.
        /// </summary>
        public abstract void FetchStartupData(RemoteRequestListener listener);

        /// <summary>
        /// The player (balances, inventory, expiries, their signatures, track, messages) and cohorts.
        /// </summary>
        public abstract void FetchPlayerDetails(RemoteRequestListener listener);

        public abstract void CreateVirtualTransaction(Dictionary<string, object> transaction, RemoteRequestListener listener);

        public abstract void CreateVirtualTransactions(List<object> transactions, RemoteRequestListener listener);

        public abstract void CreateIAPPurchase(Dictionary<string, object> transactionData, RemoteRequestListener listener);

        public abstract void FinishIAPPurchase(Dictionary<string, object> transactionData, RemoteRequestListener listener);

        public abstract void FailIAPPurchase(Dictionary<string, object> transactionData, RemoteRequestListener listener);

        public abstract void RecordEvents(List<object> events, RemoteRequestListener listener);

        public abstract void StoreCounters(Dictionary<string, object> counters, RemoteRequestListener listener);

    }
}
