using System.Collections.Generic;

namespace Economy
{
	/// <summary>
	/// Reuses EconomyTransaction instances: a recycled one is reset and handed out again.
	/// </summary>
	public static class EconomyTransactionPool
	{
		private static Stack<EconomyTransaction> pool = new Stack<EconomyTransaction>();
		private static readonly object poolLock = new object();

		public static EconomyTransaction NewEconomyTransaction()
		{
			return NewEconomyTransaction(null);
		}

		/// <summary>
		/// A null transactionId gives the transaction a new guid.
		/// </summary>
		public static EconomyTransaction NewEconomyTransaction(string transactionId)
		{
			lock (poolLock) {
				if (pool.Count > 0) {
					EconomyTransaction economyTransaction = pool.Pop();
					economyTransaction.Reset(transactionId);
					return economyTransaction;
				}
			}
			return new EconomyTransaction(transactionId);
		}

		public static void Recycle(EconomyTransaction economyTransaction)
		{
			lock (poolLock) {
				if (!pool.Contains(economyTransaction)) {
					pool.Push(economyTransaction);
				}
			}
		}
	}
}
