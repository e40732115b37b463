// Stand-in for the Unity engine's UnityEngine.MonoBehaviour (the engine is not available outside Unity).
using System.Collections;

namespace UnityEngine
{
	public class MonoBehaviour : Component
	{
		/// <summary>
		/// Runs the routine up to its first yield at once, as Unity does; the engine loop
		/// (EngineLoop.Update) resumes it once what it yielded has elapsed.
		/// </summary>
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			return EngineLoop.Start(this, routine);
		}

		/// <summary>
		/// Stops the coroutine started with this routine object. Safe from inside a running step and
		/// from other threads.
		/// </summary>
		public void StopCoroutine(IEnumerator routine)
		{
			EngineLoop.Stop(this, routine);
		}
	}
}
