// Stand-in for the Unity engine's UnityEngine.PlayerPrefsException (the engine is not available outside Unity).
using System;

namespace UnityEngine
{
	public sealed class PlayerPrefsException : Exception
	{
		public PlayerPrefsException(string error) : base(error)
		{
		}
	}
}
