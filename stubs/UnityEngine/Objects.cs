// Stand-in of Unity's object model: Object (with Instantiate's copies), GameObject, Component, Behaviour,
// MonoBehaviour, Transform, Time and coroutines, with Unity's messages (Awake, OnEnable, Start,
// FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy) sent by Engine, which the host calls in
// place of Unity's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags;
        public int GetInstanceID() => id;
        public override string ToString() => name;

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
            // Destruction happens at once, so OnDisable and OnDestroy run and the object compares
            // equal to null before Destroy returns, unlike Unity, which waits until the end of the
            // current frame.
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.DestroyComponent();
            else o.destroyed = true;
        }

        /// <summary>Scenes are never unloaded here, so every object already lives on.</summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>The live components of a type on active objects.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            // The sort mode is ignored, so results come in GameObject creation order and then
            // component order, even when InstanceID is asked for, unlike Unity, which sorts by
            // instance id in that case.
            var list = new List<T>();
            foreach (var go in GameObject.All.ToArray())
                if (go.activeInHierarchy)
                    foreach (var c in go.components) if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Clone(original, null, position, rotation);
            return (T)copy;
        }

        /// <summary>
        /// Copies a GameObject (or a component's GameObject) with its children and components, as a
        /// root or under parent, and wakes the copy's behaviours; references inside the copied tree
        /// point into the copy.
        /// </summary>
        static Object Clone(Object original, Transform parent, Vector3? pos = null, Quaternion? rot = null)
        {
            var src = original is Component oc ? oc.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            var copy = src.CopyTree(map);
            copy.name = src.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            else copy.transform.SetPositionAndRotation(src.transform.position, src.transform.rotation);
            if (pos.HasValue) copy.transform.SetPositionAndRotation(pos.Value, rot.Value);
            foreach (var kv in map) if (kv.Value is Component c) Remap(c, map);
            foreach (var b in copy.transform.GetComponentsInChildren<MonoBehaviour>(true).OrderBy(Engine.Order)) Engine.Added(b);
            return original is Component ? map[original] : copy;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(c.GetType()))
            {
                var v = f.GetValue(c);
                if (v is Object o && o is not null && map.TryGetValue(o, out var n)) f.SetValue(c, n);
            }
        }

        static readonly HashSet<Type> engineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(MonoBehaviour), typeof(Transform) };

        /// <summary>The serialized state of a component: every instance field below the engine's base classes.</summary>
        internal static IEnumerable<FieldInfo> SerializedFields(Type t)
        {
            // All instance fields count, including private fields without SerializeField, unlike
            // Unity, which copies only serialized fields; readonly fields of reference types other
            // than string are skipped, so a copy keeps the instance its constructor made.
            for (; t != null && !engineBases.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly || f.FieldType.IsValueType || f.FieldType == typeof(string)) yield return f;
        }
    }

    /// <summary>Behaviours with a lower order wake first when an object is copied.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer;
        public Transform transform { get; }
        public GameObject gameObject => this;

        /// <summary>Every GameObject that is not destroyed.</summary>
        public static readonly List<GameObject> All = new List<GameObject>();
        public string tag = "Untagged";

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

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            transform.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            transform.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>A cube, sphere or quad with a renderer and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every type gets a BoxCollider, which is flattened to zero depth for Quad and Plane,
            // unlike Unity, which gives spheres a SphereCollider, capsules a CapsuleCollider and
            // planes and quads a MeshCollider.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            var box = go.AddComponent<BoxCollider>();
            if (type == PrimitiveType.Quad || type == PrimitiveType.Plane) box.size = new Vector3(1f, 1f, 0f);
            return go;
        }

        /// <summary>Copies this object's tree without waking it; map takes each original to its copy.</summary>
        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, active = active };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in components)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = copy;
                foreach (var f in SerializedFields(c.GetType())) f.SetValue(n, CopyValue(f.GetValue(c)));
                if (c is Behaviour b) ((Behaviour)n).on = b.on;
                copy.components.Add(n);
                map[c] = n;
            }
            foreach (var child in transform.children)
                child.gameObject.CopyTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>Lists are copied so the clone doesn't share them; everything else is kept as is.</summary>
        static object CopyValue(object v)
        {
            // Only generic lists get a new instance, and that copy is shallow; arrays and objects
            // of plain serializable classes stay shared between original and copy, unlike Unity,
            // which copies serialized arrays and such objects by value.
            if (v is System.Collections.IList list && v.GetType().IsGenericType)
            {
                var n = (System.Collections.IList)Activator.CreateInstance(v.GetType());
                foreach (var x in list) n.Add(x);
                return n;
            }
            return v;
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
        public string tag => go.tag;
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() where T : class => go.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => go.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => go.GetComponentsInChildren<T>(includeInactive);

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
        internal bool on = true;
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

        public void StopAllCoroutines() => Engine.coroutines.RemoveAll(c => c.owner == this);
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

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            bool wasActive = go.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (go.activeInHierarchy != wasActive)
                foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) Engine.ActiveChanged(b);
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

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        /// <summary>A child by name, or a path of names split by '/'.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void LookAt(Vector3 target)
        {
            var d = target - position;
            if (d.sqrMagnitude > 1e-8f) rotation = Quaternion.LookRotation(d, Vector3.up);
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

        public new T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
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
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>Speed of game time; scales deltaTime and time, not unscaledDeltaTime.</summary>
        public static float timeScale = 1f;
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

        /// <summary>
        /// Only Clone sorts by this value; Frame and SendAll send messages in the order behaviours
        /// were added, while Unity applies the execution order to every message.
        /// </summary>
        internal static int Order(MonoBehaviour b) =>
            ((DefaultExecutionOrder)Attribute.GetCustomAttribute(b.GetType(), typeof(DefaultExecutionOrder)))?.order ?? 0;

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
            catch (TargetInvocationException e) { System.Console.Error.WriteLine($"{b.GetType().Name}.{name}: {e.InnerException}"); }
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
                // Any other yielded value, including null or a wait object, just waits one frame;
                // WaitForSeconds and similar types get no special timing here.
                if (top.Current is Coroutine other && !other.done) { co.stack.Push(WaitFor(other)); }
                return;
            }
            co.done = true;
        }

        static IEnumerator WaitFor(Coroutine c) { while (!c.done) yield return null; }

        /// <summary>One frame of dt seconds.</summary>
        public static void Frame(float dt)
        {
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            foreach (var b in behaviours.ToArray())
                if (Live(b) && !b.started) { b.started = true; Send(b, "Start"); }
            // FixedUpdate is sent exactly once per frame, using the frame's deltaTime, unlike
            // Unity, which runs it zero or more times per frame at a fixed step.
            SendAll("FixedUpdate");
            SendAll("Update");
            foreach (var co in coroutines.ToArray())
                if (!co.done && Live(co.owner)) Step(co);
            coroutines.RemoveAll(c => c.done);
            SendAll("LateUpdate");
            GUI.RunFrame();
        }

        /// <summary>Sends a message to every enabled behaviour on an active object.</summary>
        public static void SendAll(string message)
        {
            foreach (var b in behaviours.ToArray()) if (Live(b)) Send(b, message);
        }
    }
}
