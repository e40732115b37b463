// Stand-in for the Unity engine's own player loop, which outside Unity a host (or a test) drives: each
// Update() is one frame that resumes the coroutines whose wait has elapsed (WaitForSeconds in real time),
// and SendApplicationPause delivers the OnApplicationPause(bool) message to every component that has one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public static class EngineLoop
	{
		private static readonly object engineLock = new object();
		private static readonly Stopwatch clock = Stopwatch.StartNew();
		private static List<GameObject> gameObjects = new List<GameObject>();
		private static List<Coroutine> coroutines = new List<Coroutine>();
		private static long frame;

		/// <summary>
		/// Runs one frame: every coroutine that yielded in an earlier frame and whose wait has elapsed
		/// is resumed up to its next yield. Coroutines started or stopped meanwhile (also from inside a
		/// step) take effect at once.
		/// </summary>
		public static void Update()
		{
			List<Coroutine> due = new List<Coroutine>();
			lock (engineLock)
			{
				frame++;
				double now = Now();
				foreach (Coroutine coroutine in coroutines)
				{
					if (coroutine.yieldedInFrame < frame && coroutine.resumeAt <= now)
					{
						due.Add(coroutine);
					}
				}
			}
			foreach (Coroutine coroutine in due)
			{
				if (!coroutine.stopped)
				{
					Step(coroutine);
				}
			}
		}

		/// <summary>
		/// Runs frames for the given real time, sleeping between frames.
		/// </summary>
		public static void RunFor(TimeSpan duration, int frameMilliseconds = 10)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (watch.Elapsed < duration)
			{
				Update();
				Thread.Sleep(frameMilliseconds);
			}
		}

		/// <summary>
		/// Delivers Unity's OnApplicationPause(bool) message to every component of every GameObject
		/// that declares it.
		/// </summary>
		public static void SendApplicationPause(bool paused)
		{
			List<GameObject> snapshot;
			lock (engineLock)
			{
				snapshot = new List<GameObject>(gameObjects);
			}
			foreach (GameObject gameObject in snapshot)
			{
				foreach (Component component in gameObject.GetComponentsSnapshot())
				{
					MethodInfo method = component.GetType().GetMethod("OnApplicationPause",
						BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(bool) }, null);
					if (method != null)
					{
						method.Invoke(component, new object[] { paused });
					}
				}
			}
		}

		/// <summary>
		/// Forgets every GameObject and stops every coroutine, as when the player quits.
		/// </summary>
		public static void Reset()
		{
			lock (engineLock)
			{
				foreach (Coroutine coroutine in coroutines)
				{
					coroutine.stopped = true;
				}
				coroutines = new List<Coroutine>();
				gameObjects = new List<GameObject>();
			}
		}

		internal static void Register(GameObject gameObject)
		{
			lock (engineLock)
			{
				gameObjects.Add(gameObject);
			}
		}

		internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
		{
			if (routine == null)
			{
				throw new NullReferenceException("routine is null");
			}
			Coroutine coroutine = new Coroutine(owner, routine);
			lock (engineLock)
			{
				coroutines.Add(coroutine);
			}
			Step(coroutine);
			return coroutine;
		}

		internal static void Stop(MonoBehaviour owner, IEnumerator routine)
		{
			lock (engineLock)
			{
				for (int i = coroutines.Count - 1; i >= 0; i--)
				{
					Coroutine coroutine = coroutines[i];
					if (coroutine.owner == owner && coroutine.routine == routine)
					{
						coroutine.stopped = true;
						coroutines.RemoveAt(i);
					}
				}
			}
		}

		private static void Step(Coroutine coroutine)
		{
			bool more;
			try
			{
				more = coroutine.routine.MoveNext();
			}
			catch (Exception e)
			{
				// As in Unity, an exception ends only its coroutine and is logged.
				Console.Error.WriteLine(e);
				more = false;
			}
			lock (engineLock)
			{
				if (!more || coroutine.stopped)
				{
					coroutines.Remove(coroutine);
					return;
				}
				WaitForSeconds wait = coroutine.routine.Current as WaitForSeconds;
				coroutine.resumeAt = Now() + (wait != null ? wait.seconds : 0);
				coroutine.yieldedInFrame = frame;
			}
		}

		private static double Now()
		{
			return clock.Elapsed.TotalSeconds;
		}
	}
}
