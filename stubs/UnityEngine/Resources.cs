// Stand-in for the Unity engine's UnityEngine.Resources and TextAsset (the engine is not available outside
// Unity): assets are plain files under a Resources folder, loaded by path without extension.
using System.IO;

namespace UnityEngine
{
	public static class Resources
	{
		/// <summary>
		/// The folder that plays the project's Resources folder; by default "Resources" next to the
		/// running program.
		/// </summary>
		public static string RootPath = Path.Combine(System.AppContext.BaseDirectory, "Resources");

		/// <summary>
		/// Loads the asset at the path (relative to the Resources folder, without extension) as a
		/// TextAsset, or returns null when there is none.
		/// </summary>
		public static Object Load(string path)
		{
			string full = Path.Combine(RootPath, path);
			string directory = Path.GetDirectoryName(full);
			if (!Directory.Exists(directory))
			{
				return null;
			}
			string[] files = Directory.GetFiles(directory, Path.GetFileName(full) + ".*");
			if (files.Length == 0)
			{
				return null;
			}
			return new TextAsset(File.ReadAllBytes(files[0]));
		}
	}

	public class TextAsset : Object
	{
		private readonly byte[] data;

		public TextAsset(byte[] data)
		{
			this.data = data;
		}

		public byte[] bytes
		{
			get { return data; }
		}
	}
}
