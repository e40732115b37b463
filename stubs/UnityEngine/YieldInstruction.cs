// Stand-in for the Unity engine's coroutine yield types: YieldInstruction, WaitForSeconds and Coroutine
// (the engine is not available outside Unity).
using System.Collections;

namespace UnityEngine
{
	public class YieldInstruction
	{
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	/// <summary>
	/// A running coroutine as StartCoroutine returns it.
	/// </summary>
	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour owner;
		internal readonly IEnumerator routine;
		// Real time (engine clock, seconds) from which the routine may resume, and the frame it last
		// yielded in: Unity resumes a routine at the earliest on the next frame.
		internal double resumeAt;
		internal long yieldedInFrame;
		internal bool stopped;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			this.routine = routine;
		}
	}
}
