// Stand-in for the Unity engine's UnityEngine.Component (the engine is not available outside Unity).
namespace UnityEngine
{
	public class Component : Object
	{
		/// <summary>
		/// The GameObject this component is attached to; null for one created without AddComponent.
		/// </summary>
		public GameObject gameObject { get; internal set; }
	}
}
