// Stand-in for the Unity engine's player loop, which the engine itself runs: a host (the stand-in
// player, or a test) calls RunFrame, and Tap for what the player taps on the screen.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
	public static class PlayerLoop
	{
		internal static readonly List<GameObject> roots = new List<GameObject>();
		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> routines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
		static readonly List<KeyValuePair<Object, float>> destroys = new List<KeyValuePair<Object, float>>();
		static readonly Dictionary<Text, string> shown = new Dictionary<Text, string>();
		static readonly ConcurrentQueue<string> taps = new ConcurrentQueue<string>();
		static readonly Stopwatch clock = Stopwatch.StartNew();
		internal static string guiTap;

		// Set by Application.Quit: the player ends.
		public static bool quit { get; internal set; }

		// A fresh player: no scene, no input, the default platform and network.
		public static void Reset()
		{
			roots.Clear();
			behaviours.Clear();
			routines.Clear();
			destroys.Clear();
			shown.Clear();
			taps.Clear();
			quit = false;
			Application.platform = RuntimePlatform.Android;
			Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
			Input.touchCount = 0;
			Input.keysHeld.Clear();
		}

		// The name of a Button's GameObject, or the label of an IMGUI button: taken in the next frame.
		public static void Tap(string name)
		{
			taps.Enqueue(name);
		}

		// One frame: Start, the tap, Update, the coroutines, OnGUI and the Destroys that are due, then each
		// active Text whose text changed is printed as "path: text" (the stand-in's screen).
		public static void RunFrame()
		{
			float now = (float)clock.Elapsed.TotalSeconds;
			Time.deltaTime = now - Time.time;
			Time.time = now;
			foreach (MonoBehaviour behaviour in Live().Where(b => !b.started))
			{
				behaviour.started = true;
				Call(behaviour, "Start");
			}
			string tap;
			taps.TryDequeue(out tap);
			Button button = Active<Button>().FirstOrDefault(b => b.gameObject.name == tap);
			if (button != null)
			{
				button.onClick.Invoke();
				tap = null;
			}
			foreach (MonoBehaviour behaviour in Live())
			{
				Call(behaviour, "Update");
			}
			foreach (var routine in routines.ToList())
			{
				WWW www = routine.Value.Current as WWW;
				if (!routine.Key)
				{
					routines.Remove(routine);
				}
				else if (www == null || www.isDone)
				{
					Step(routine);
				}
			}
			guiTap = tap;
			foreach (MonoBehaviour behaviour in Live())
			{
				Call(behaviour, "OnGUI");
			}
			guiTap = null;
			foreach (var due in destroys.Where(d => d.Value <= now).ToList())
			{
				destroys.Remove(due);
				due.Key.DestroyNow();
			}
			foreach (Text text in Active<Text>())
			{
				string last;
				if (shown.TryGetValue(text, out last) ? last != text.text : text.text != null)
				{
					shown[text] = text.text;
					Console.WriteLine(PathOf(text.transform) + ": " + text.text);
				}
			}
		}

		internal static void Register(MonoBehaviour behaviour)
		{
			behaviours.Add(behaviour);
			Call(behaviour, "Awake");
		}

		internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			var entry = new KeyValuePair<MonoBehaviour, IEnumerator>(owner, routine);
			routines.Add(entry);
			Step(entry);
		}

		internal static void DestroyAt(Object obj, float time)
		{
			destroys.Add(new KeyValuePair<Object, float>(obj, time));
		}

		// An exception ends the call, or the coroutine, and is logged, as in Unity.
		internal static void Call(MonoBehaviour behaviour, string method, params object[] args)
		{
			MethodInfo info = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			try
			{
				if (info != null)
				{
					info.Invoke(behaviour, info.GetParameters().Length == 0 ? null : args);
				}
			}
			catch (TargetInvocationException ex)
			{
				Debug.LogError(ex.InnerException);
			}
		}

		static void Step(KeyValuePair<MonoBehaviour, IEnumerator> routine)
		{
			try
			{
				if (!routine.Value.MoveNext())
				{
					routines.Remove(routine);
				}
			}
			catch (Exception ex)
			{
				routines.Remove(routine);
				Debug.LogError(ex);
			}
		}

		static List<MonoBehaviour> Live()
		{
			behaviours.RemoveAll(b => !b);
			return behaviours.Where(b => b.gameObject.activeInHierarchy).ToList();
		}

		static IEnumerable<T> Active<T>() where T : Component
		{
			return roots.ToList().SelectMany(root => root.transform.GetComponentsInChildren<T>(false));
		}

		static string PathOf(Transform transform)
		{
			return transform.parent == null ? transform.gameObject.name : PathOf(transform.parent) + "/" + transform.gameObject.name;
		}
	}
}
