// Stand-in for the Unity engine's object model: objects, GameObjects, components, transforms,
// scenes and the frame loop (Engine.Frame advances the world one frame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public class Object
    {
        internal bool destroyed, keep;
        private string objectName = "";
        public HideFlags hideFlags;
        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Clone.Of(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone.Of(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone.Of(original, null, position, rotation);

        public static void Destroy(Object o, float t = 0f) { if (o) Engine.later.Add((o, Time.time + t)); }
        public static void DestroyImmediate(Object o) => Engine.Kill(o);
        /// <summary>
        /// Unity applies this to a component's GameObject, but here a component only marks itself,
        /// which LoadScene never checks. Unity also warns and ignores a non-root object, whereas
        /// here its root is kept.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { if (o is GameObject g) g.transform.root.gameObject.keep = true; else if (o) o.keep = true; }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Engine.objects.OfType<GameObject>().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity calls Awake and OnEnable on a new ScriptableObject; this stub only registers it,
        /// so neither runs.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Engine.Track((T)Activator.CreateInstance(typeof(T), true));
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name = "New Game Object") : this(name, true) { }
        internal GameObject(string name, bool track)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            if (track) Engine.Track(this);
        }

        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            var was = activeInHierarchy;
            activeSelf = value;
            Engine.Wake(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Engine.Track(c);
            if (c is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            if (activeInHierarchy) Engine.Enable(c);
            return c;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal void Attach(GameObject g)
        {
            gameObject = g;
            g.components.Add(this);
        }

        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
                foreach (var c in t.gameObject.components) if (c is T found) return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool isEnabled = true;
        internal bool awoken, started, live;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (value && gameObject.activeInHierarchy) Engine.Enable(this);
                else if (!value && live) { live = false; Engine.Call(this, "OnDisable"); }
            }
        }
    }

    public class Coroutine { internal IEnumerator routine; internal MonoBehaviour owner; internal float until; }
    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float s) => seconds = s; }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine, owner = this };
            if (Engine.Step(c)) Engine.routines.Add(c);
            return c;
        }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position { get => parent ? parent.TransformPoint(localPosition) : localPosition; set => localPosition = parent ? parent.InverseTransformPoint(value) : value; }
        public Quaternion rotation { get => parent ? parent.rotation * localRotation : localRotation; set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value; }
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Transform root => parent ? parent.root : this;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent ? parent.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parent) p = parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public Matrix4x4 localToWorldMatrix => parent ? parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var s = new Vector3(1f / localScale.x, 1f / localScale.y, 1f / localScale.z);
                var inv = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, s) * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotation), Vector3.one)
                          * Matrix4x4.TRS(-localPosition, Quaternion.identity, Vector3.one);
                return parent ? inv * parent.worldToLocalMatrix : inv;
            }
        }

        public bool IsChildOf(Transform t) { for (var x = this; x; x = x.parent) if (x == t) return true; return false; }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var was = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            if (parent) parent.children.Remove(this);
            parent = p;
            if (p) p.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            Engine.Wake(gameObject, was);
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if (part.Length > 0 && !(t = t.children.FirstOrDefault(c => c.name == part))) return null;
            return t;
        }

        internal IEnumerable<Transform> Walk() => new[] { this }.Concat(children.ToList().SelectMany(c => c.Walk()));
        internal void Unlink() { if (parent) parent.children.Remove(this); }
    }

    public static class Engine
    {
        internal static readonly List<Object> objects = new List<Object>();
        internal static readonly List<(Object o, float at)> later = new List<(Object, float)>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static T Track<T>(T o) where T : Object { objects.Add(o); return o; }

        /// <summary>Runs one frame of dt seconds: Start, Update, coroutines, LateUpdate, OnGUI, delayed destroys.</summary>
        public static void Frame(float dt)
        {
            // Unlike Unity, no FixedUpdate is called and no physics step runs here.
            Time.deltaTime = dt;
            Time.time += dt;
            Microphone.Advance(dt);
            var live = objects.OfType<Behaviour>().Where(b => b.live).ToList();
            foreach (var b in live) if (b.live && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in live) if (b.live) Call(b, "Update");
            foreach (var c in routines.ToList())
                if (!c.owner || !c.owner.live) routines.Remove(c);
                else if (Time.time >= c.until && !Step(c)) routines.Remove(c);
            foreach (var b in live) if (b.live) Call(b, "LateUpdate");
            // Unity calls OnGUI once per GUI event, at least twice a frame; here it runs once.
            foreach (var b in live) if (b.live) Call(b, "OnGUI");
            foreach (var d in later.ToList()) if (Time.time >= d.at) { later.Remove(d); Kill(d.o); }
        }

        /// <summary>Loads an empty scene: every object not kept by DontDestroyOnLoad goes.</summary>
        public static void LoadScene()
        {
            // Unity's scene load finishes on the next frame and brings in the scene's content.
            // Here removal is immediate and nothing is loaded.
            foreach (var g in objects.OfType<GameObject>().Where(g => !g.transform.parent && !g.keep).ToList()) Kill(g);
        }

        internal static bool Step(Coroutine c)
        {
            if (!c.routine.MoveNext()) return false;
            // Only WaitForSeconds delays. Any other yield, even a nested IEnumerator or Coroutine,
            // waits just for the next coroutine pass, which is later that same frame for one
            // started in Start or Update. Unity resumes a null yield next frame and waits for a
            // yielded coroutine to finish.
            c.until = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time;
            return true;
        }

        internal static void Call(Component c, string method)
        {
            var key = (c.GetType(), method);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[exception] {e.InnerException.GetType().Name}: {e.InnerException.Message}"); }
        }

        internal static void Enable(Component c)
        {
            if (!(c is Behaviour b) || b.destroyed) return;
            if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
            // Awake may have destroyed it.
            if (b.enabled && !b.live && !b.destroyed && b.gameObject.activeInHierarchy) { b.live = true; Call(b, "OnEnable"); }
        }

        // Runs Awake/OnEnable or OnDisable down a hierarchy whose activity changed.
        internal static void Wake(GameObject g, bool was)
        {
            var now = g.activeInHierarchy;
            if (was == now) return;
            foreach (var t in g.transform.Walk().ToList())
                foreach (var c in t.gameObject.components.ToList())
                    if (now) { if (t.gameObject.activeInHierarchy) Enable(c); }
                    else if (c is Behaviour b && b.live) { b.live = false; Call(b, "OnDisable"); }
        }

        internal static void Kill(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                g.destroyed = true;
                foreach (Transform child in g.transform) Kill(child.gameObject);
                foreach (var c in g.components.ToList()) Kill(c);
                g.transform.Unlink();
            }
            else if (o is Component c)
            {
                // Unity refuses to destroy a Transform and logs an error; here it destroys the
                // whole GameObject.
                if (c is Transform && !c.gameObject.destroyed) { Kill(c.gameObject); return; }
                if (c is Behaviour b)
                {
                    if (b.live) { b.live = false; Call(b, "OnDisable"); }
                    if (b.awoken) Call(b, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
            objects.Remove(o);
        }
    }

    // Instantiate the Unity way: same component types, serialized fields copied, references into
    // the copied hierarchy pointing at the copies, events without runtime listeners.
    internal static class Clone
    {
        internal static T Of<T>(T original, Transform parent, Vector3? position = null, Quaternion? rotation = null) where T : Object
        {
            var map = new Dictionary<object, object>();
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                Fields(so, copy, map);
                copy.name = so.name + "(Clone)";
                return (T)(object)Engine.Track(copy);
            }
            var source = original is GameObject g ? g : ((Component)(object)original).gameObject;
            var root = Copy(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map.ToList()) if (pair.Key is Component c && !(c is Transform)) Fields(c, pair.Value, map);
            if (position.HasValue) { root.transform.localPosition = position.Value; root.transform.localRotation = rotation.Value; }
            if (parent) root.transform.SetParent(parent, false);
            foreach (var o in map.Values.OfType<Object>().Where(o => !(o is Transform))) Engine.Track(o);
            Engine.Wake(root, false);
            return (T)map[original];
        }

        private static GameObject Copy(GameObject source, Dictionary<object, object> map)
        {
            var g = new GameObject(source.name, false) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            if (!source.activeSelf) g.SetActive(false);
            map[source] = g;
            map[source.transform] = g.transform;
            g.transform.localPosition = source.transform.localPosition;
            g.transform.localRotation = source.transform.localRotation;
            g.transform.localScale = source.transform.localScale;
            foreach (var c in source.components.Where(c => !(c is Transform)))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(g);
                map[c] = copy;
            }
            foreach (Transform child in source.transform) Copy(child.gameObject, map).transform.SetParent(g.transform, false);
            return g;
        }

        private static void Fields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                        f.SetValue(to, Value(f.GetValue(from), map));
        }

        private static object Value(object v, Dictionary<object, object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                // Each event becomes a new empty one, so persistent listeners are dropped, whereas
                // Unity's Instantiate keeps them.
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case string _: return v;
                case Array a:
                    var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (var i = 0; i < a.Length; i++) array.SetValue(Value(a.GetValue(i), map), i);
                    return array;
                case IList list:
                    var copy = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) copy.Add(Value(item, map));
                    return copy;
            }
            var type = v.GetType();
            if (type.IsValueType || !type.IsSerializable) return v;
            var deep = Activator.CreateInstance(type, true);
            Fields(v, deep, map);
            return deep;
        }
    }
}

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }
}
