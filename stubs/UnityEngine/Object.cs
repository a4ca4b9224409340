// Stand-in for the Unity engine: Object, GameObject, Component, Transform and MonoBehaviour, with only
// the members that the launcher calls. Unity is the host and is not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Object
	{
		public string name;
		internal bool destroyed;

		public static implicit operator bool(Object obj)
		{
			return !ReferenceEquals(obj, null) && !obj.destroyed;
		}

		// A deep copy of a GameObject tree with its components.
		public static Object Instantiate(Object original)
		{
			// Only a GameObject can be copied here, since the cast throws for any other Object,
			// unlike Unity, whose Instantiate takes any Object.
			GameObject copy = ((GameObject)original).Clone(true);
			copy.name = original.name + "(Clone)";
			return copy;
		}

		public static void Destroy(Object obj, float t = 0f)
		{
			PlayerLoop.DestroyAt(obj, Time.time + t);
		}

		internal virtual void DestroyNow()
		{
			destroyed = true;
		}
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		public Transform transform { get; private set; }
		public int layer;
		public bool activeSelf { get; private set; }

		public GameObject(string name) : this(name, true)
		{
		}

		internal GameObject(string name, bool inScene)
		{
			this.name = name;
			activeSelf = true;
			transform = (Transform)Attach(new Transform());
			if (inScene)
			{
				PlayerLoop.roots.Add(this);
			}
		}

		internal bool activeInHierarchy
		{
			get { return this && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
		}

		public void SetActive(bool value)
		{
			// Only the flag changes, and no OnEnable or OnDisable is called, unlike Unity.
			activeSelf = value;
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		// A MonoBehaviour's Awake runs at once, its Start before its first Update.
		public Component AddComponent(Type type)
		{
			Component component = Attach((Component)Activator.CreateInstance(type));
			if (component is MonoBehaviour)
			{
				PlayerLoop.Register((MonoBehaviour)component);
			}
			return component;
		}

		internal Component Attach(Component component)
		{
			component.gameObject = this;
			components.Add(component);
			return component;
		}

		public T GetComponent<T>() where T : Component
		{
			return components.OfType<T>().FirstOrDefault();
		}

		// Calls the method of that name on every MonoBehaviour of this GameObject, private ones too.
		public void SendMessage(string methodName, object value)
		{
			foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToList())
			{
				PlayerLoop.Call(behaviour, methodName, value);
			}
		}

		internal GameObject Clone(bool inScene)
		{
			var copy = new GameObject(name, inScene) { layer = layer, activeSelf = activeSelf };
			foreach (Component component in components.Where(c => !(c is Transform)))
			{
				// Copied MonoBehaviours are never registered with PlayerLoop, so they get no
				// Awake, Start or Update, unlike Unity.
				copy.Attach(component.Clone());
			}
			foreach (Transform child in transform.children)
			{
				child.gameObject.Clone(false).transform.SetParent(copy.transform, false);
			}
			return copy;
		}

		internal override void DestroyNow()
		{
			base.DestroyNow();
			transform.SetParent(null, false);
			PlayerLoop.roots.Remove(this);
			foreach (Component component in components.ToList())
			{
				component.DestroyNow();
			}
			foreach (Transform child in transform.children.ToList())
			{
				child.gameObject.DestroyNow();
			}
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform
		{
			get { return gameObject.transform; }
		}

		public T GetComponent<T>() where T : Component
		{
			return gameObject.GetComponent<T>();
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
		{
			var found = new List<T>();
			if (includeInactive || gameObject.activeInHierarchy)
			{
				found.AddRange(gameObject.components.OfType<T>());
				foreach (Transform child in transform.children)
				{
					found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
				}
			}
			return found.ToArray();
		}

		internal virtual Component Clone()
		{
			return (Component)MemberwiseClone();
		}

		internal override void DestroyNow()
		{
			base.DestroyNow();
			gameObject.components.Remove(this);
		}
	}

	public class Transform : Component
	{
		internal Transform parent;
		internal readonly List<Transform> children = new List<Transform>();
		public Vector3 eulerAngles;

		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			if (parent != null)
			{
				parent.children.Remove(this);
			}
			else if (newParent != null)
			{
				PlayerLoop.roots.Remove(gameObject);
			}
			// Unparenting does not put the GameObject back among the roots, unlike Unity, where it
			// becomes a root of the scene.
			parent = newParent;
			if (newParent != null)
			{
				newParent.children.Add(this);
			}
		}

		// A path of child names, "a/b"; inactive children are found too.
		public Transform Find(string path)
		{
			Transform found = this;
			foreach (string part in path.Split('/'))
			{
				found = found.children.Find(child => child.gameObject.name == part);
				if (found == null)
				{
					return null;
				}
			}
			return found;
		}

		public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
		{
			// relativeTo is ignored, and the angles are simply added.
			eulerAngles = new Vector3(eulerAngles.x + xAngle, eulerAngles.y + yAngle, eulerAngles.z + zAngle);
		}
	}

	public class MonoBehaviour : Component
	{
		internal bool started;

		// Runs the routine to its first yield at once; the player loop resumes it.
		public void StartCoroutine(IEnumerator routine)
		{
			PlayerLoop.StartCoroutine(this, routine);
		}

		public static void print(object message)
		{
			Debug.Log(message);
		}
	}
}
