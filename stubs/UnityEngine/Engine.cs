// Stand-in for the Unity engine's player loop. Engine.Frame(delta) is the one call that runs a
// frame: queued main-thread work, Start, Update, coroutines, end-of-frame coroutines and OnGUI.
// Also Time, Application, Debug, Random, Mathf and the coroutine yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class Engine
	{
		internal static List<GameObject> s_Objects = new List<GameObject>();
		static readonly List<Action> s_Queue = new List<Action>();
		static int s_FrameCount;

		/// <summary>True once Application.Quit was called; a host stops running frames then.</summary>
		public static bool QuitRequested { get; internal set; }

		/// <summary>Runs an action on the main thread at the start of the next frame.</summary>
		public static void Post(Action action)
		{
			lock (s_Queue)
				s_Queue.Add(action);
		}

		/// <summary>Removes every object and resets the clock (a new scene); PlayerPrefs stay.</summary>
		public static void Reset()
		{
			foreach (GameObject go in s_Objects.ToArray())
				Object.DestroyImmediate(go);
			s_Objects.Clear();
			lock (s_Queue)
				s_Queue.Clear();
			Time.time = Time.deltaTime = Time.timeSinceLevelLoad = 0;
			QuitRequested = false;
			GUILayout.s_Labels.Clear();
			GUILayout.s_Frame.Clear();
		}

		/// <summary>Advances the clock by deltaTime and runs one frame.</summary>
		public static void Frame(float deltaTime)
		{
			s_FrameCount++;
			Time.deltaTime = deltaTime;
			Time.time += deltaTime;
			Time.timeSinceLevelLoad += deltaTime;

			Action[] queued;
			lock (s_Queue)
			{
				queued = s_Queue.ToArray();
				s_Queue.Clear();
			}
			foreach (Action a in queued)
				a();

			// Start runs once Awake has run even while enabled is false; Unity does not call Start
			// until the script is enabled.
			foreach (MonoBehaviour mb in Behaviours())
				if (!mb.m_Started && mb.m_Awoken)
				{
					mb.m_Started = true;
					Call(mb, "Start");
				}
			foreach (MonoBehaviour mb in Behaviours())
				if (mb.m_Started && mb.enabled)
					Call(mb, "Update");
			foreach (MonoBehaviour mb in Behaviours())
				foreach (Coroutine co in mb.m_Coroutines.ToArray())
					if (!(co.m_Wait is WaitForEndOfFrame) && co.m_YieldFrame < s_FrameCount && Ready(co))
						Step(co);
			// End-of-frame coroutines resume here, before OnGUI; in Unity they resume after OnGUI
			// and rendering.
			foreach (MonoBehaviour mb in Behaviours())
				foreach (Coroutine co in mb.m_Coroutines.ToArray())
					if (co.m_Wait is WaitForEndOfFrame)
						Step(co);
			GUILayout.s_Frame.Clear();
			foreach (MonoBehaviour mb in Behaviours())
				if (mb.m_Started && mb.enabled)
					Call(mb, "OnGUI");
			GUILayout.s_Labels = new List<string>(GUILayout.s_Frame);
		}

		static List<MonoBehaviour> Behaviours()
		{
			return s_Objects.ToArray().Where(o => o.Active).SelectMany(o => o.m_Components.ToArray()).OfType<MonoBehaviour>().Where(m => !m.m_Destroyed).ToList();
		}

		internal static void Awake(Component c)
		{
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb == null || mb.m_Awoken)
				return;
			mb.m_Awoken = true;
			Call(mb, "Awake");
		}

		static bool Ready(Coroutine co)
		{
			WaitForSeconds w = co.m_Wait as WaitForSeconds;
			if (w != null)
				return Time.time >= w.m_Until;
			Coroutine inner = co.m_Wait as Coroutine;
			if (inner != null)
				return inner.m_Done;
			return true;
		}

		/// <summary>Runs a coroutine up to its next yield.</summary>
		internal static void Step(Coroutine co)
		{
			while (!co.m_Done)
			{
				IEnumerator it = co.m_Stack.Peek();
				if (!it.MoveNext())
				{
					co.m_Stack.Pop();
					if (co.m_Stack.Count == 0)
					{
						co.m_Done = true;
						co.m_Owner.m_Coroutines.Remove(co);
					}
					continue;
				}
				object y = it.Current;
				if (y is IEnumerator)
				{
					co.m_Stack.Push((IEnumerator)y);
					continue;
				}
				WaitForSeconds w = y as WaitForSeconds;
				if (w != null)
					w.m_Until = Time.time + w.m_Seconds;
				co.m_Wait = y;
				co.m_YieldFrame = s_FrameCount;
				return;
			}
		}

		/// <summary>Calls a method by name (any visibility) with no argument or the given one.</summary>
		internal static bool Call(Component target, string method, object arg = null)
		{
			for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (m.Name != method)
						continue;
					ParameterInfo[] ps = m.GetParameters();
					object[] args;
					if (ps.Length == 0)
						args = new object[0];
					else if (ps.Length == 1 && (arg == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(arg)))
						args = new[] { arg };
					else
						continue;
					try
					{
						m.Invoke(target, args);
					}
					catch (TargetInvocationException e)
					{
						Debug.LogException(e.InnerException);
					}
					return true;
				}
			}
			return false;
		}

		internal static void Quit()
		{
			foreach (GameObject go in s_Objects.ToArray())
				foreach (Component c in go.m_Components.ToArray())
					if (c is MonoBehaviour)
						Call(c, "OnApplicationQuit");
			QuitRequested = true;
		}
	}

	public static class Time
	{
		/// <summary>
		/// Public writable fields here; Unity's Time.time and deltaTime are read-only.
		/// </summary>
		public static float time;
		public static float deltaTime;
		public static float timeSinceLevelLoad;
		static readonly System.Diagnostics.Stopwatch s_Clock = System.Diagnostics.Stopwatch.StartNew();
		public static float realtimeSinceStartup { get { return (float)s_Clock.Elapsed.TotalSeconds; } }
	}

	public static class Application
	{
		public static void Quit() { Engine.Quit(); }
	}

	public static class Debug
	{
		/// <summary>
		/// Always true here; in Unity it is true only in the editor and development builds.
		/// </summary>
		public static bool isDebugBuild = true;
		public static void Log(object message) { Console.WriteLine(message); }
		public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
		public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
		public static void LogException(Exception e) { Console.Error.WriteLine("Exception: " + e); }
	}

	public static class Random
	{
		static readonly System.Random s_Random = new System.Random();
		/// <summary>
		/// max itself is never returned here, while Unity's float Range can return max.
		/// </summary>
		public static float Range(float min, float max) { return min + (float)s_Random.NextDouble() * (max - min); }
	}

	public static class Mathf
	{
		public static float Min(float a, float b) { return Math.Min(a, b); }
		public static int Min(int a, int b) { return Math.Min(a, b); }
		public static float Clamp(float v, float min, float max) { return Math.Max(min, Math.Min(max, v)); }
		public static float Clamp01(float v) { return Clamp(v, 0, 1); }
	}

	public class YieldInstruction {}

	public class WaitForSeconds : YieldInstruction
	{
		internal float m_Seconds, m_Until;
		public WaitForSeconds(float seconds) { m_Seconds = seconds; }
	}

	public class WaitForEndOfFrame : YieldInstruction {}

	/// <summary>Immediate-mode GUI; keeps the labels of the last drawn frame (Labels) for a host to show.</summary>
	public static class GUILayout
	{
		internal static List<string> s_Frame = new List<string>();
		internal static List<string> s_Labels = new List<string>();

		public static IList<string> Labels { get { return s_Labels.AsReadOnly(); } }

		public static void Label(string text) { s_Frame.Add(text); }
		/// <summary>
		/// Areas and vertical groups do nothing here, so labels get no layout as they would in
		/// Unity.
		/// </summary>
		public static void BeginArea(Rect screenRect) {}
		public static void EndArea() {}
		public static void BeginVertical() {}
		public static void EndVertical() {}
	}

	public struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

		public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
		public static Vector3 one { get { return new Vector3(1, 1, 1); } }
		public static Vector3 up { get { return new Vector3(0, 1, 0); } }
		public static Vector3 forward { get { return new Vector3(0, 0, 1); } }

		public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
		/// <summary>
		/// Only an exact zero length gives zero here; Unity also returns zero for very small
		/// lengths.
		/// </summary>
		public Vector3 normalized { get { float m = magnitude; return m > 0 ? this / m : zero; } }

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
		public static Vector3 operator *(float d, Vector3 a) { return a * d; }
		public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
		public override string ToString() { return "(" + x.ToString("F1") + ", " + y.ToString("F1") + ", " + z.ToString("F1") + ")"; }
	}
}
