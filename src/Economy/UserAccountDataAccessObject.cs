/*
 * Declares the storage contract for one player account, mostly as get/set pairs over whole
 * collections (balances and inventory as string-to-long maps, expiries as string-to-DateTime,
 * cohorts as a list) and single account values. The collection, track and offset setters report
 * success as a bool, while the timestamp and login setters return nothing.
 */
using System;
using System.Collections.Generic;

namespace Economy {
	/// <summary>
	/// Store of the player's account: balances, inventory, expiries, cohorts and the account
	/// properties (timestamps, login identification, track, server time offset).
	/// </summary>
	public interface UserAccountDataAccessObject {
		void WipeAll();
		Dictionary<string, long> GetBalances();
		bool SetBalances(Dictionary<string, long> balances);
		Dictionary<string, long> GetInventory();
		bool SetInventory(Dictionary<string, long> inventory);
		Dictionary<string, DateTime> GetInventoryExpiries();
		bool SetInventoryExpiries(Dictionary<string, DateTime> inventoryExpiries);
		bool SetCohorts(List<Cohort> cohorts);
		List<Cohort> GetCohorts();
		void ApplyAccountAdjustment(AccountAdjustmentRecord adjustment);
		/// <summary>
		/// Takes a whole transaction record plus the isSet flag, whereas ApplyAccountAdjustment
		/// above takes a single adjustment record.
		/// </summary>
		void ApplyTransaction(TransactionRecord transaction, bool isSet);
		void SetCatalogTimestamp(DateTime dateTime);
		DateTime GetCatalogTimestamp();
		void SetGoodsTimestamp(DateTime dateTime);
		DateTime GetGoodsTimestamp();
		string GetLoginIdentification();
		void SetLoginIdentification(string loginIdentification);
		int GetTrack();
		bool SetTrack(int track);
		TimeSpan GetServerTimeOffset();
		bool SetServerTimeOffset(TimeSpan serverTimeOffset);
	}
}
