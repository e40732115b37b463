// Stand-in for the Unity engine's UnityEngine.GameObject (the engine is not available outside Unity).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		private readonly List<Component> components = new List<Component>();

		public GameObject(string name)
		{
			this.name = name;
			EngineLoop.Register(this);
		}

		public string name { get; set; }

		/// <summary>
		/// Creates T through its constructor (public or not, as the engine does) and attaches it.
		/// </summary>
		public T AddComponent<T>() where T : Component
		{
			T component = (T)Activator.CreateInstance(typeof(T), true);
			component.gameObject = this;
			lock (components)
			{
				components.Add(component);
			}
			return component;
		}

		/// <summary>
		/// The first attached component of type T, or null when there is none.
		/// </summary>
		public T GetComponent<T>() where T : Component
		{
			lock (components)
			{
				foreach (Component component in components)
				{
					if (component is T)
					{
						return (T)component;
					}
				}
			}
			return null;
		}

		internal List<Component> GetComponentsSnapshot()
		{
			lock (components)
			{
				return new List<Component>(components);
			}
		}
	}
}
