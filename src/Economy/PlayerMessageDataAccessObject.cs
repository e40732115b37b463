/*
 * Contract for a player message store: replace or append the list, acknowledge one by code, read
 * all of them, or wipe them.
 */
using System.Collections.Generic;

namespace Economy {
	/// <summary>
	/// Store of the player's messages.
	/// </summary>
	public interface PlayerMessageDataAccessObject {
		void WipeAll();
		bool SetPlayerMessages(List<PlayerMessage> playerMessages);
		bool AddPlayerMessages(List<PlayerMessage> playerMessages);
		bool AcknowledgePlayerMessage(string code);
		List<PlayerMessage> GetPlayerMessages();
	}
}
