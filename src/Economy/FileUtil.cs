/*
 * Stores record sets as JSON text in Unity PlayerPrefs. The key is either a DatabaseType name plus
 * a fixed suffix or a caller-supplied string. Write puts each record's JSON on its own line ended
 * by Environment.NewLine, and Read splits the text back into records. ReadOne and WriteOne store
 * one JSON object per key without line splitting. Stored text is wrapped by EncodeString in an
 * envelope holding the payload and an HMAC computed with the client receipt key. DecodeString
 * returns empty text when the envelope is incomplete or the HMAC differs, so such data reads as no
 * records. ReadResource separately loads a JSON object from Unity Resources.
 */
using System.Collections.Generic;
using UnityEngine;
using MiniJSON;
namespace Economy {
	/// <summary>
	/// Util class to read/save the file from local file system from both mobile and Win Editor 
	/// </summary>
	public class FileUtil {
		private const string LOG_TAG = "FILE_UTIL";
		private FileUtil() { }
		/// <summary>
		/// Suffix added to a database type's name to form its PlayerPrefs key, for example Goods
		/// becomes "Goods.economy.db.txt".
		/// </summary>
		private static readonly string fileExtension = "economy.db.txt";
		private static readonly FileUtil fileUtil = new FileUtil();		
		/// <summary>
		/// Only the member names appear in storage keys, through GetDatabaseFile, so renaming a
		/// member moves that database to a new, empty key.
		/// </summary>
		public enum DatabaseType {
			Catalog = 1,
			ConfigurationData,
			Goods,
			PlayerMessage,
			Balance,
			Inventory,
			Cohort,
			Properties,
			TransactionHistory,
			PurchaseQueue,
			Counters,
			InventoryExpiries,
			TransactionIdentifiers,
			RealTransactionHistory,
			GameConfigData,
			EventTrackingEvent,
			DistinctVirtualTransactions
		}
		/// <summary>
		/// static method to get the singleton instance
		/// </summary>
		/// <returns>
		/// The instance.
		/// </returns>
		public static FileUtil GetInstance() {
			return fileUtil;
		}
		/// <summary>
		/// Read the file for all the database. and assumes each line in the file is a json format String
		/// </summary>
		/// <returns>
		/// The read.
		/// </returns>
		/// <param name="type">
		/// Database type.
		/// </param>
		public List<Dictionary<string, object>> Read(DatabaseType type) {
			List<Dictionary<string, object>> records =
				new List<Dictionary<string, object>>(0);
			
			try {
				
                // PlayerPrefs.GetString returns an empty string for a missing key. DecodeString
                // then returns empty, and the method returns an empty list.
                string data = PlayerPrefs.GetString(GetDatabaseFile(type));
				string result = DecodeString(data);
                
                if(result == null || result == string.Empty)
                    return records;
                
				// StringSplitOptions.None keeps the empty piece that follows the newline Write
				// appends after the last record.
				string[] lines = result.Split(new string[] {System.Environment.NewLine} , System.StringSplitOptions.None);
				
				// The last piece is skipped because it is the empty text after the final newline.
				// Example: "r1\nr2\n" splits into "r1", "r2" and "", which gives two records.
				for (int i = 0; i < lines.Length - 1; i++) {
					records.Add((Dictionary<string, object>)Json.Deserialize(lines[i]));
				}
            } catch (PlayerPrefsException e) {
                // Only PlayerPrefsException is caught. Records parsed before the failure stay in
                // the returned list.
                EconomyLog.w(LOG_TAG, "Could not Read from player prefs " + type + ": " + e.Message);
            }
			return records;
		}

        public Dictionary<string, object> ReadOne(string identifierKey)
        {
            return ReadOneForKey(identifierKey);
        }

		/// <summary>
		/// Uses the same key as Read and Write for this type. ReadOneForKey parses the whole
		/// decoded text as one JSON object, though, so it matches data saved by WriteOne, not by
		/// Write.
		/// </summary>
		public Dictionary<string, object> ReadOne(DatabaseType type) {
            string identifierKey = GetDatabaseFile(type);
            return ReadOneForKey(identifierKey);
		}

        public void Write(FileUtil.DatabaseType type, List<Dictionary<string, object>> records)
        {
            string identifierKey = GetDatabaseFile(type);
            try
            {
                System.Text.StringBuilder json = new System.Text.StringBuilder();
                foreach (Dictionary<string, object> record in records)
                {
                    string line = Json.Serialize(record);
                    json.Append(line);
                    json.Append(System.Environment.NewLine);
                }
                // The checksum covers the whole joined text, so changing any one line fails
                // verification for every record under the key.
                string result = EncodeString(json.ToString());
                PlayerPrefs.SetString(identifierKey, result);
                // Save writes PlayerPrefs to disk now instead of leaving it until Unity quits.
                PlayerPrefs.Save();
            }
            catch (PlayerPrefsException e)
            {
                EconomyLog.w(LOG_TAG, "Could not write player prefs " + type + ": " + e.Message);
            }
        }

        public void WipeFile(string identifierKey)
        {
            WipeForKey(identifierKey);
        }

        /// <summary>
        /// Deletes the key outright, so IsDatabaseExist returns false afterwards. CreateDatabase
        /// instead leaves the key present with empty content.
        /// </summary>
        public void WipeFile(FileUtil.DatabaseType type)
        {
            string identifierKey = GetDatabaseFile(type);
            WipeForKey(identifierKey);
        }

        public void WriteOne(string identifierKey, Dictionary<string, object> record)
        {
            WriteOneForKey(identifierKey, record);
        }

		public void WriteOne(FileUtil.DatabaseType type, Dictionary<string, object> record) {
            string identifierKey = GetDatabaseFile(type);
            WriteOneForKey(identifierKey, record);
        }

        public void CreateDatabase(string identifierKey)
        {
            CreateDatabaseForKey(identifierKey);
        }

		public void CreateDatabase(FileUtil.DatabaseType type) {
            string identifierKey = GetDatabaseFile(type);
            CreateDatabaseForKey(identifierKey);
        }

        public bool IsDatabaseExist(string identifierKey)
        {
            return IsDatabaseExistForKey(identifierKey);
        }

		public bool IsDatabaseExist(FileUtil.DatabaseType type) {
            string identifierKey = GetDatabaseFile(type);
            return IsDatabaseExistForKey(identifierKey);
        }

        /// <summary>
        /// Reads a Resource File and returns the associated Dictionary as a result
        /// </summary>
        /// <param name="filePath">The path relative to the Resources directory (without .txt).</param>
        /// <returns>Returns null if the Dictionary cannot be formed, else the dictionary matching the data.</returns>
        public Dictionary<string, object> ReadResource(string filePath) {
            // The path is relative to a Resources folder and has no extension. The result is null
            // when no asset exists or the asset is not a TextAsset.
            TextAsset file = Resources.Load(filePath) as TextAsset;
            if (file == null) {
                return null;
            }
            // The bytes are decoded as UTF-8, and the cast assumes the top-level JSON value is an
            // object.
            string json = System.Text.Encoding.UTF8.GetString(file.bytes);
            return (Dictionary<string, object>) Json.Deserialize(json);
        }

        #region Private Methods

        private void CreateDatabaseForKey(string identifierKey)
        {
            try
            {
                // An empty value makes the key exist, so IsDatabaseExist returns true, while Read
                // and ReadOne still return empty results because DecodeString treats empty input
                // as no data.
                PlayerPrefs.SetString(identifierKey, string.Empty);
                PlayerPrefs.Save();
            }
            catch (PlayerPrefsException e)
            {
                EconomyLog.w(LOG_TAG, "Could not create player pref " + identifierKey + ": " + e.Message);
            }
        }

        private bool IsDatabaseExistForKey(string identifierKey)
        {
            return PlayerPrefs.HasKey(identifierKey);
        }

        private Dictionary<string, object> ReadOneForKey(string identifierKey)
        {
            // Starts as an empty dictionary, so a missing key, an empty value or failed
            // verification returns an empty dictionary rather than null.
            Dictionary<string, object> record = new Dictionary<string, object>();
            try
            {
                string data = PlayerPrefs.GetString(identifierKey);
                string result = DecodeString(data);

                if (result == null || result == string.Empty)
                {
                    return record;
                }

                record = (Dictionary<string, object>)Json.Deserialize(result);
            }
            catch (PlayerPrefsException e)
            {
                EconomyLog.w(LOG_TAG, "Could not Read line player prefs " + identifierKey + ": " + e.Message);
            }

            return record;
        }

        /// <summary>
        /// Reads only the first line of a local file. An IOException is logged and the method
        /// returns null.
        /// </summary>
        private Dictionary<string, object> ReadOneFromFile(string fileName) {
            Dictionary<string, object> record = null;
            System.IO.StreamReader file = null;
			try {
				file = new System.IO.StreamReader(fileName);	
                string line = file.ReadLine();
                record = (Dictionary<string, object>)Json.Deserialize(line);
                return record;//only one line in file
			} catch (System.IO.IOException e) {
				EconomyLog.w(LOG_TAG, "Could not Read line from file " + fileName + ": " + e.Message);
                record = null;
			} finally {
				if (file != null) {
					file.Close();
				}
			}
            return record;
		}
        
        private void WriteOneToFile(string fileName, Dictionary<string, object> record) {
            System.IO.FileStream fileStream = null;
            try {
                // FileMode.Create truncates any existing file, so the file holds only this record
                // afterwards.
                fileStream = System.IO.File.Open(fileName, System.IO.FileMode.Create);
                string json = Json.Serialize(record);
                // Encoded as ASCII, where each character becomes one byte, so json.Length equals
                // the byte count.
                fileStream.Write(System.Text.Encoding.ASCII.GetBytes(json), 0, json.Length);
            } catch (System.IO.IOException e) {
                EconomyLog.w(LOG_TAG, "Could not write file " + fileName + ": " + e.Message);
            } finally {
                if (fileStream != null) {
                    fileStream.Close();
                }
            }
        }

        private void WipeForKey(string identifierKey)
        {
            try
            {
                PlayerPrefs.DeleteKey(identifierKey);
                PlayerPrefs.Save();
            }
            catch (PlayerPrefsException e)
            {
                EconomyLog.w(LOG_TAG, "Could not wipe file " + identifierKey + ": " + e.Message);
            }
        }

        private void WriteOneForKey(string identifierKey, Dictionary<string, object> record)
        {
            try
            {
                string json = Json.Serialize(record);
                string result = EncodeString(json);

                PlayerPrefs.SetString(identifierKey, result);
                PlayerPrefs.Save();
            }
            catch (PlayerPrefsException e)
            {
                EconomyLog.w(LOG_TAG, "Could not write player pref " + identifierKey + ": " + e.Message);
            }
        }

		private string GetDatabaseFile(DatabaseType type) {
			// For example, DatabaseType.Balance gives the key "Balance.economy.db.txt".
			return type + "." + fileExtension;
		}
		
        private string DecodeString(string rawData) {
            string data = string.Empty;            
            if (rawData == null || rawData == string.Empty)
                return data;
            // The stored value is expected to be a JSON object with a CHECKSUM entry and a
            // JSON_DATA entry, the shape EncodeString produces.
            Dictionary<string, object> rawJson = (Dictionary<string, object>)Json.Deserialize(rawData);
            if (!rawJson.ContainsKey(SerializingConstants.CHECKSUM) || !rawJson.ContainsKey(SerializingConstants.JSON_DATA))
                return data;
            // With checksums skipped, the payload is returned unverified, so data written with an
            // empty checksum still reads back.
            if (EconomyConfiguration.GetInstance().GameConfig.SkipLocalStorageChecksums()) {
                return (string) rawJson[SerializingConstants.JSON_DATA];
            }
            // Recomputes the HMAC over the stored payload and compares it with the stored
            // checksum. On a mismatch, data stays empty and callers return empty results.
            string checksum = Checksum((string) rawJson[SerializingConstants.JSON_DATA]);
            
            bool result = checksum.Equals((string) rawJson[SerializingConstants.CHECKSUM]);
            if(result)
                data = (string) rawJson[SerializingConstants.JSON_DATA];
           
            return data;
        }

        private string EncodeString(string jsonData) {
            // With checksums skipped, the envelope DecodeString expects is still written, with an
            // empty checksum.
            string checksum = string.Empty;
            if (!EconomyConfiguration.GetInstance().GameConfig.SkipLocalStorageChecksums()) {
                checksum = Checksum(jsonData);
            }

            Dictionary<string, object> encodedData = new Dictionary<string, object>();
            encodedData[SerializingConstants.CHECKSUM] = checksum;
            encodedData[SerializingConstants.JSON_DATA] = jsonData;

            return Json.Serialize(encodedData);
        }
		
        private string Checksum(string data) {
            // Every stored checksum depends on this key. If the configured key changes, earlier
            // data fails verification and reads as empty, unless checksums are skipped.
            string clientReceiptKey = EconomyConfiguration.GetInstance().ClientReceiptKey;
            return CryptoUtils.HmacForKeyAndData(clientReceiptKey, data);
        }
        
        #endregion
	}
}
