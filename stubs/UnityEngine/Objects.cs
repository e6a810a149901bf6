// Stand-in of Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform,
// Time and coroutines, with Unity's messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable,
// OnDestroy) sent by Engine, which the host calls in place of Unity's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object x && this == x;
        public override int GetHashCode() => id;

        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.DestroyComponent();
            else o.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer;
        public Transform transform { get; }
        public GameObject gameObject => this;

        internal static readonly List<GameObject> All = new List<GameObject>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            All.Add(this);
            transform = new Transform();
            transform.go = this;
            components.Add(transform);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool on)
        {
            if (active == on) return;
            active = on;
            foreach (var b in transform.GetComponentsInChildren<MonoBehaviour>(true)) Engine.ActiveChanged(b);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour b) Engine.Added(b);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (c is T t && !c.destroyed) return t;
            return null;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray()) c.DestroyComponent();
            transform.parent = null;
            destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() where T : class => go.GetComponent<T>();

        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is MonoBehaviour b) Engine.Removed(b);
            destroyed = true;
            go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (this is MonoBehaviour b) Engine.ActiveChanged(b); }
        }
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        public bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enabledSent;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            Engine.Step(co);
            if (!co.done) Engine.coroutines.Add(co);
            return co;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        /// <summary>Setting the parent keeps the world position and rotation, as in Unity.</summary>
        public Transform parent
        {
            get => parentT;
            set => SetParent(value, true);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool inactive) where T : class
        {
            if (!inactive && !go.activeSelf) return;
            foreach (var c in go.components) if (c is T t) list.Add(t);
            foreach (var ch in children) ch.Collect(list, inactive);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// The stand-in's player loop: the host calls Frame once a frame; it sends Start, Update, the
    /// coroutines' next steps and LateUpdate to every enabled behaviour on an active object.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>Sends a message (a method without parameters, of any access) if the behaviour has one.</summary>
        public static void Send(MonoBehaviour b, string name)
        {
            var key = (b.GetType(), name);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{b.GetType().Name}.{name}: {e.InnerException}"); }
        }

        internal static void Added(MonoBehaviour b)
        {
            behaviours.Add(b);
            if (!b.gameObject.activeInHierarchy) return;
            b.awoken = true;
            Send(b, "Awake");
            ActiveChanged(b);
        }

        internal static void ActiveChanged(MonoBehaviour b)
        {
            bool live = Live(b);
            if (live && !b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (live == b.enabledSent) return;
            b.enabledSent = live;
            Send(b, live ? "OnEnable" : "OnDisable");
        }

        internal static void Removed(MonoBehaviour b)
        {
            if (b.enabledSent) { b.enabledSent = false; Send(b, "OnDisable"); }
            if (b.awoken) Send(b, "OnDestroy");
            behaviours.Remove(b);
            coroutines.RemoveAll(c => c.owner == b);
        }

        /// <summary>Runs a coroutine up to its next yield; a yielded IEnumerator runs nested, a yielded Coroutine is waited for.</summary>
        internal static void Step(Coroutine co)
        {
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                if (!top.MoveNext()) { co.stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) { co.stack.Push(inner); continue; }
                if (top.Current is Coroutine other && !other.done) { co.stack.Push(WaitFor(other)); }
                return;
            }
            co.done = true;
        }

        static IEnumerator WaitFor(Coroutine c) { while (!c.done) yield return null; }

        /// <summary>One frame of dt seconds.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (var b in behaviours.ToArray())
                if (Live(b) && !b.started) { b.started = true; Send(b, "Start"); }
            foreach (var b in behaviours.ToArray()) if (Live(b)) Send(b, "Update");
            foreach (var co in coroutines.ToArray())
                if (!co.done && Live(co.owner)) Step(co);
            coroutines.RemoveAll(c => c.done);
            foreach (var b in behaviours.ToArray()) if (Live(b)) Send(b, "LateUpdate");
        }
    }
}
