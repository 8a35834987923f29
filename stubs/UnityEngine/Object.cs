// Stand-in for the Unity engine's object model (UnityEngine.Object, Component, Behaviour,
// MonoBehaviour, GameObject, Transform). The engine is not on this machine; this keeps the
// behaviour the scripts rely on: Awake on AddComponent, Start before the first Update,
// SendMessage by name, Destroy with OnDestroy, coroutines run by Engine.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		string m_Name;
		internal bool m_Destroyed;

		public virtual string name { get { return m_Name; } set { m_Name = value; } }

		public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.m_Destroyed; }

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = !a, bNull = !b;
			if (aNull || bNull)
				return aNull && bNull;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public override bool Equals(object o) { return ReferenceEquals(this, o) || (o == null && m_Destroyed); }
		public override int GetHashCode() { return base.GetHashCode(); }
		public override string ToString() { return name + " (" + GetType().Name + ")"; }

		/// <summary>Destroys the object at the start of the next frame.</summary>
		public static void Destroy(Object obj)
		{
			if (obj)
				Engine.Post(() => DestroyImmediate(obj));
		}

		public static void DestroyImmediate(Object obj)
		{
			if (!obj)
				return;
			GameObject go = obj as GameObject;
			if (go != null)
			{
				foreach (Component c in go.m_Components.ToArray())
					DestroyImmediate(c);
				go.m_Destroyed = true;
				Engine.s_Objects.Remove(go);
				return;
			}
			Component comp = obj as Component;
			if (comp != null)
			{
				if (comp is MonoBehaviour && ((MonoBehaviour)comp).m_Awoken)
					Engine.Call(comp, "OnDestroy");
				comp.m_Destroyed = true;
				comp.gameObject.m_Components.Remove(comp);
				return;
			}
			obj.m_Destroyed = true;
		}

		/// <summary>
		/// DontDestroyOnLoad does nothing in this stub, while Unity keeps the object alive across
		/// scene loads.
		/// </summary>
		public static void DontDestroyOnLoad(Object obj) {}

		/// <summary>Copies a GameObject with new components of the same types and field values.</summary>
		public static Object Instantiate(Object original)
		{
			GameObject go = original as GameObject;
			// Given a component, this stub makes a shallow copy of that component alone, still
			// pointing at the same game object. Unity instead clones the component's whole game
			// object and returns the copy's component.
			if (go == null)
				return (Object)original.MemberwiseClone();
			GameObject copy = new GameObject(go.name + "(Clone)");
			// Only position and scale are copied here, not localEulerAngles, whereas Unity's
			// Instantiate copies the full transform, rotation included.
			copy.transform.position = go.transform.position;
			copy.transform.localScale = go.transform.localScale;
			foreach (Component c in go.m_Components)
			{
				if (c is Transform)
					continue;
				Component n = copy.AddComponent(c.GetType());
				// Every instance field is copied here, private and non-serialized ones too,
				// whereas Unity copies only serialized fields.
				foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
					if (f.DeclaringType != typeof(Object) && f.DeclaringType != typeof(Component) && f.DeclaringType != typeof(MonoBehaviour) && f.DeclaringType != typeof(Behaviour))
						f.SetValue(n, f.GetValue(c));
			}
			return copy;
		}
	}

	public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

	public class Component : Object
	{
		internal GameObject m_GameObject;

		public GameObject gameObject { get { return m_GameObject; } }
		public Transform transform { get { return m_GameObject.transform; } }
		public override string name { get { return m_GameObject.name; } set { m_GameObject.name = value; } }

		public T GetComponent<T>() where T : class { return m_GameObject.GetComponent<T>(); }
		public void SendMessage(string methodName) { m_GameObject.SendMessage(methodName); }
		public void SendMessage(string methodName, object value) { m_GameObject.SendMessage(methodName, value); }
		public void SendMessage(string methodName, object value, SendMessageOptions options) { m_GameObject.SendMessage(methodName, value, options); }
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class Coroutine
	{
		internal Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
		internal MonoBehaviour m_Owner;
		internal string m_Name;
		internal object m_Wait;
		internal int m_YieldFrame;
		internal bool m_Done;
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool m_Awoken;
		internal bool m_Started;
		internal List<Coroutine> m_Coroutines = new List<Coroutine>();

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			Coroutine co = new Coroutine { m_Owner = this };
			co.m_Stack.Push(routine);
			m_Coroutines.Add(co);
			Engine.Step(co);
			return co;
		}

		// as in the engine, only a coroutine started by its method's name can be stopped by that name
		public Coroutine StartCoroutine(string methodName)
		{
			IEnumerator routine = (IEnumerator)GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null);
			Coroutine co = StartCoroutine(routine);
			co.m_Name = methodName;
			return co;
		}

		public void StopCoroutine(string methodName)
		{
			foreach (Coroutine co in m_Coroutines.Where(c => c.m_Name == methodName).ToList())
				StopCoroutine(co);
		}

		public void StopCoroutine(Coroutine co)
		{
			co.m_Done = true;
			m_Coroutines.Remove(co);
		}
	}

	public class GameObject : Object
	{
		internal List<Component> m_Components = new List<Component>();
		bool m_Active = true;
		Transform m_Transform;

		public GameObject() : this("New Game Object") {}

		public GameObject(string name)
		{
			this.name = name;
			m_Transform = (Transform)AddComponent(typeof(Transform));
			Engine.s_Objects.Add(this);
		}

		public Transform transform { get { return m_Transform; } }
		public GameObject gameObject { get { return this; } }

		public static GameObject Find(string name)
		{
			return Engine.s_Objects.FirstOrDefault(o => o.m_Active && o.name == name);
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type type)
		{
			foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
					if (t != null && GetComponent(t) == null)
						AddComponent(t);
			Component c = (Component)Activator.CreateInstance(type, true);
			c.m_GameObject = this;
			m_Components.Add(c);
			if (m_Active)
				Engine.Awake(c);
			return c;
		}

		public T GetComponent<T>() where T : class
		{
			return m_Components.OfType<T>().FirstOrDefault();
		}

		public Component GetComponent(Type type)
		{
			return m_Components.FirstOrDefault(c => type.IsInstanceOfType(c));
		}

		public void SetActive(bool value)
		{
			// Deactivating only clears the flag in this stub; Unity also calls OnDisable on the
			// object's enabled scripts.
			m_Active = value;
			if (value)
				foreach (Component c in m_Components.ToArray())
					Engine.Awake(c);
		}

		public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }

		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			bool received = false;
			foreach (Component c in m_Components.ToArray())
				received |= Engine.Call(c, methodName, value);
			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		internal bool Active { get { return m_Active; } }
	}

	public class Transform : Component
	{
		public Vector3 position;
		public Vector3 localScale = Vector3.one;
		/// <summary>Turns accumulated by Rotate, in degrees about each axis.</summary>
		public Vector3 localEulerAngles;

		public void Rotate(Vector3 axis, float angle)
		{
			// Rotate here adds the normalized axis times the angle to the Euler angles, so (0,2,0)
			// by 90 gives (0,90,0). Unity composes quaternion rotations, so its turns about
			// different axes do not simply add.
			localEulerAngles = localEulerAngles + axis.normalized * angle;
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponent : Attribute
	{
		internal Type m_Type0, m_Type1, m_Type2;
		public RequireComponent(Type type) { m_Type0 = type; }
		public RequireComponent(Type type, Type type2) { m_Type0 = type; m_Type1 = type2; }
		public RequireComponent(Type type, Type type2, Type type3) { m_Type0 = type; m_Type1 = type2; m_Type2 = type3; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class AddComponentMenu : Attribute
	{
		public AddComponentMenu(string menuName) {}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class SerializeField : Attribute {}

	[AttributeUsage(AttributeTargets.Method)]
	public class RPC : Attribute {}

	/// <summary>An animation player (no member is called; plays nothing).</summary>
	public class Animation : Behaviour {}

	/// <summary>An audio player (no member is called; plays nothing).</summary>
	public class AudioSource : Behaviour {}
}
