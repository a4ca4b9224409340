// Stand-in for the Unity engine's static API (Application, Screen, Input, SystemInfo, Time, Debug,
// IMGUI, the value types and the enums that the launcher uses) and for the Android activity that the
// player hands to AndroidJavaClass. The host sets what a device would: paths, platform, network, keys.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	public enum RuntimePlatform { WindowsPlayer, OSXPlayer, LinuxPlayer, IPhonePlayer, Android }
	public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
	public enum CameraClearFlags { Color, Depth }
	public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
	public enum Space { World, Self }
	public enum KeyCode { A, D, G }

	public static class Application
	{
		public static string dataPath;
		public static string persistentDataPath;
		public static RuntimePlatform platform = RuntimePlatform.Android;
		public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		public static bool isWebPlayer = false;

		public static void Quit()
		{
			Debug.Log("Application.Quit");
			// Only the flag is set, for the host to stop on, while Unity ends the player.
			PlayerLoop.quit = true;
		}

		public static void OpenURL(string url)
		{
			// Only logs, while Unity opens the URL.
			Debug.Log("Application.OpenURL " + url);
		}

		public static void LoadLevelAdditive(string name)
		{
			Debug.Log("Application.LoadLevelAdditive " + name);
		}
	}

	public static class Screen
	{
		public static int width = 960;
		public static int height = 640;
		public static int sleepTimeout;
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
	}

	// What the host holds: touches and keys.
	public static class Input
	{
		public static int touchCount;
		public static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();

		public static bool GetKey(KeyCode key)
		{
			return keysHeld.Contains(key);
		}
	}

	public static class SystemInfo
	{
		public static string deviceUniqueIdentifier
		{
			// The machine name, unlike Unity's per-device identifier.
			get { return Environment.MachineName; }
		}

		public static string deviceModel
		{
			get { return RuntimeInformation.OSArchitecture.ToString(); }
		}

		public static string operatingSystem
		{
			get { return RuntimeInformation.OSDescription; }
		}
	}

	public static class Time
	{
		internal static float time;
		public static float deltaTime { get; internal set; }
	}

	public static class Mathf
	{
		public static float Max(float a, float b)
		{
			return Math.Max(a, b);
		}
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}

		public static void LogWarning(object message)
		{
			Console.WriteLine(message);
		}

		public static void LogError(object message)
		{
			Console.WriteLine(message);
		}
	}

	public static class LayerMask
	{
		public static int NameToLayer(string layerName)
		{
			// Only "UI" is known here: every other name, "Default" too, gives -1, unlike Unity.
			return layerName == "UI" ? 5 : -1;
		}
	}

	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}

	public struct Color
	{
		public float r, g, b, a;

		public static Color black
		{
			get { return new Color { a = 1f }; }
		}
	}

	public struct Matrix4x4
	{
		public Vector3 scale;

		public static Matrix4x4 Scale(Vector3 vector)
		{
			return new Matrix4x4 { scale = vector };
		}
	}

	public static class GUI
	{
		public static Matrix4x4 matrix;
	}

	public class GUILayoutOption
	{
	}

	// IMGUI: a button is true in the OnGUI of the frame in which the host tapped its label.
	public static class GUILayout
	{
		public static void Space(float pixels) { }
		public static void BeginHorizontal() { }
		public static void EndHorizontal() { }
		public static void BeginVertical() { }
		public static void EndVertical() { }

		public static GUILayoutOption Height(float height)
		{
			return new GUILayoutOption();
		}

		public static GUILayoutOption Width(float width)
		{
			return new GUILayoutOption();
		}

		public static bool Button(string text, params GUILayoutOption[] options)
		{
			// True only when the host's queued tap equals the label, with no layout or pointer
			// events.
			return text == PlayerLoop.guiTap;
		}
	}

	// The Android activity: Call prints the method and its arguments, and nothing answers.
	public class AndroidJavaObject
	{
		public void Call(string methodName, params object[] args)
		{
			// Only logs the call, and nothing reaches Java.
			Debug.Log("AndroidJavaObject.Call " + methodName + "(" + string.Join(", ", args) + ")");
		}
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className)
		{
		}

		public T GetStatic<T>(string fieldName) where T : AndroidJavaObject
		{
			return fieldName == "currentActivity" ? (T)new AndroidJavaObject() : null;
		}
	}
}
