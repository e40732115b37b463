// Stand-in for the Unity engine's UnityEngine.Object base class (the engine is not available outside Unity).
namespace UnityEngine
{
	public class Object
	{
		/// <summary>
		/// Unity's bool conversion: an object reads as true while it exists. Nothing is ever destroyed
		/// here, so only null reads as false.
		/// </summary>
		public static implicit operator bool(Object obj)
		{
			return !ReferenceEquals(obj, null);
		}
	}
}
