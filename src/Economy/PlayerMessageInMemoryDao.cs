using System;
using System.Collections.Generic;

namespace Economy {
    /// <summary>
    /// Keyed by Code; a later message with the same code replaces the earlier one.
    /// </summary>
    public class PlayerMessageInMemoryDao : PlayerMessageDataAccessObject {

        // Object lock
        private readonly object playerMessagesLock = new Object();

        // Member variables
        private Dictionary<string, PlayerMessage> playerMessages;

        public PlayerMessageInMemoryDao() {
            this.playerMessages = new Dictionary<string, PlayerMessage>();
        }

        /// <summary>
        /// Delete all data in the database
        /// </summary>
        public void WipeAll() {
            lock (playerMessagesLock) {
                playerMessages.Clear();
            }
        }

        /// <summary>
        /// Set Player Messages in the database
        /// </summary>
        /// <param name="playerMessages">List of player messages</param>
        /// <returns>success or failure</returns>
        public bool SetPlayerMessages(List<PlayerMessage> playerMessages) {
            lock (playerMessagesLock) {
                this.playerMessages.Clear();
                foreach (PlayerMessage playerMessage in playerMessages) {
                    this.playerMessages[playerMessage.Code] = playerMessage;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Adds Player Messages in the database
        /// </summary>
        /// <param name="playerMessages">List of player messages</param>
        /// <returns>success or failure</returns>
        public bool AddPlayerMessages(List<PlayerMessage> playerMessages) {
            lock (playerMessagesLock) {
                foreach (PlayerMessage playerMessage in playerMessages) {
                    this.playerMessages[playerMessage.Code] = playerMessage;
                }
            }
            return true;
        }

        /// <summary>
        /// Acknowledge player message in the database
        /// </summary>
        /// <param name="code">code</param>
        /// <returns>success or failure</returns>
        public bool AcknowledgePlayerMessage(string code) {
            lock (playerMessagesLock) {
                if (playerMessages.ContainsKey(code)) {
                    // Changes the stored object itself, which is also the object held by any list
                    // already returned. An unknown code is ignored and still returns true.
                    playerMessages[code].IsAcknowledged = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Retrieve the player messages as last saved in database
        /// </summary>
        /// <returns>List of player messages</returns>
        public List<PlayerMessage> GetPlayerMessages() {
            lock (playerMessagesLock) {
                return new List<PlayerMessage>(playerMessages.Values);
            }
        }
    }
}
