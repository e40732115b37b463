// Stand-in for the Unity engine's serialization callback interface (the engine is not available outside Unity).
namespace UnityEngine
{
	public interface ISerializationCallbackReceiver
	{
		void OnBeforeSerialize();
		void OnAfterDeserialize();
	}
}

// Stand-in for the engine's UI namespace: the files import it but use none of its types.
namespace UnityEngine.UI
{
}
