// Stand-in for the Unity engine's UnityEngine.PlayerPrefs (the engine is not available outside Unity): a
// key -> string store kept in memory and written, whole, to one JSON file on Save().
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		private static readonly object prefsLock = new object();
		private static string filePath = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.json");
		private static Dictionary<string, string> values;

		/// <summary>
		/// The file the preferences live in. Setting it loads what that file holds (as a new process
		/// started on that file would) and drops unsaved changes.
		/// </summary>
		public static string FilePath
		{
			get { lock (prefsLock) { return filePath; } }
			set { lock (prefsLock) { filePath = value; values = null; } }
		}

		/// <summary>
		/// Forgets what is in memory, so the next access reads the file again (a new process).
		/// </summary>
		public static void Reload()
		{
			lock (prefsLock)
			{
				values = null;
			}
		}

		/// <summary>
		/// The stored value, or "" when the key is missing (as in Unity).
		/// </summary>
		public static string GetString(string key)
		{
			lock (prefsLock)
			{
				string value;
				return Values().TryGetValue(key, out value) ? value : "";
			}
		}

		public static void SetString(string key, string value)
		{
			lock (prefsLock)
			{
				Values()[key] = value;
			}
		}

		public static bool HasKey(string key)
		{
			lock (prefsLock)
			{
				return Values().ContainsKey(key);
			}
		}

		public static void DeleteKey(string key)
		{
			lock (prefsLock)
			{
				Values().Remove(key);
			}
		}

		/// <summary>
		/// Writes every preference to the file; a failure to write is a PlayerPrefsException, as in Unity.
		/// </summary>
		public static void Save()
		{
			lock (prefsLock)
			{
				try
				{
					string directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
					Directory.CreateDirectory(directory);
					string temp = filePath + ".tmp";
					File.WriteAllText(temp, JsonSerializer.Serialize(Values()));
					File.Move(temp, filePath, true);
				}
				catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
				{
					throw new PlayerPrefsException("Could not store preferences: " + e.Message);
				}
			}
		}

		private static Dictionary<string, string> Values()
		{
			if (values == null)
			{
				values = File.Exists(filePath)
					? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(filePath))
					: new Dictionary<string, string>();
			}
			return values;
		}
	}
}
