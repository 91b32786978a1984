// Stand-in for the engine's objects and its frame loop: game objects, their components and the behaviours it updates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>A destroyed game object's behaviours get no more updates.</summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go == null) return;
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>()) MonoBehaviour.live.Remove(b);
            go.components.Clear();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
        }

        public Transform transform { get; }

        /// <summary>A behaviour's Awake runs at once, as the engine does when a component is added.</summary>
        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                MonoBehaviour.live.Add(b);
                b.Call("Awake");
            }
            return c;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Awake and Update are private in the behaviours, and found by name as the engine does, once for each type.</summary>
        internal void Call(string method)
        {
            if (!s_methods.TryGetValue((GetType(), method), out MethodInfo m))
            {
                for (Type t = GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(GetType(), method)] = m;
            }
            m?.Invoke(this, null);
        }
    }

    public static class Time
    {
        /// <summary>Game seconds since the start, moved on by each frame.</summary>
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        /// <summary>One frame of the engine: the clock moves on, then every live behaviour gets its Update.</summary>
        public static void Frame(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            foreach (MonoBehaviour b in MonoBehaviour.live.ToList())
                if (MonoBehaviour.live.Contains(b)) b.Call("Update");
        }
    }
}
