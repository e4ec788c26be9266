// Stand-in for Unity's object model (UnityEngine): Object, GameObject, Component, Transform,
// MonoBehaviour, coroutines and the frame loop that the Unity player runs. Written from the
// scripts' callers; the host (example/) and the tests drive the loop through Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : (o == null && IsNull(this));
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object o) => Engine.Destroy(o, false);
        public static void DestroyImmediate(Object o) => Engine.Destroy(o, true);
        /// <summary>
        /// Does nothing in this stub, whereas Unity keeps the object alive when another scene is
        /// loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent);

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
            => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
            => Engine.Objects.Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws when a tag that is not defined
        /// in the project is assigned.
        /// </summary>
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = (Transform)AddComponent(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            Engine.Objects.Add(this);
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            // Only Awake (for behaviours not yet awakened) and the stopping of coroutines happen
            // here; Unity also sends OnEnable and OnDisable to the behaviours, which this stub
            // never does.
            foreach (var b in Engine.Behaviours(this, true)) if (value) Engine.Awaken(b); else b.StopAllCoroutines();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.type) == null) AddComponent(r.type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) { Engine.AllBehaviours.Add(b); if (activeInHierarchy) Engine.Awaken(b); }
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        /// <summary>
        /// Matches the exact name only; Unity also takes a path such as "Parent/Child".
        /// </summary>
        public static GameObject Find(string name) => Engine.Objects.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.Objects.Where(g => !g.destroyed && g.activeInHierarchy && g.tag == tag).ToArray();
        /// <summary>
        /// Adds a MeshRenderer and a plain Collider; Unity's primitive also gets a MeshFilter with
        /// the sphere mesh, and a SphereCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshRenderer>();
            g.AddComponent<Collider>();
            return g;
        }
    }

    public enum PrimitiveType { Sphere }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        internal bool awakened, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine c) { if (c != null) c.Stop(); }
        public void StopAllCoroutines() { foreach (var c in coroutines.ToList()) c.Stop(); }
        public void Invoke(string methodName, float time) => Engine.Invokes.Add((this, methodName, Time.time + time));
    }

    public class ScriptableObject : Object { }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 _localPosition = Vector3.zero, _localScale = Vector3.one;
        private Quaternion _localRotation = Quaternion.identity;
        public bool hasChanged = true;

        public Vector3 localPosition { get => _localPosition; set { _localPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => _localRotation; set { _localRotation = value; hasChanged = true; } }
        public Vector3 localScale { get => _localScale; set { _localScale = value; hasChanged = true; } }

        public Matrix4x4 localToWorldMatrix => (_parent == null ? Matrix4x4.identity : _parent.localToWorldMatrix) * Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        /// <summary>
        /// Read-only here; Unity's eulerAngles can also be set.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public Transform parent => _parent;
        public int childCount => children.Count;
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            hasChanged = true;
        }
        public Transform GetChild(int i) => children[i];
        /// <summary>
        /// A root transform gives 0 here, while Unity gives its index among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.children.IndexOf(this);
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta = new Vector2(100, 100);
        /// <summary>
        /// The rect is always centred, ignoring pivot and anchors, which Unity's rect depends on;
        /// the default sizeDelta of 100 by 100 gives (-50, -50, 100, 100).
        /// </summary>
        public Rect rect => new Rect(-0.5f * sizeDelta.x, -0.5f * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public static class RectTransformUtility
    {
        // Screen-space overlay canvas: world position is in screen pixels, so the local point is
        // the screen point brought into the rect's space.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // cam is ignored and the result is always true; Unity projects through the camera when
            // one is given and returns false when the ray misses the rectangle's plane.
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute { public Type type; public RequireComponent(Type t) { type = t; } }

    public sealed class WaitForSeconds { internal float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public sealed class WaitForEndOfFrame { }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object waitingFor;
        internal float resumeAt;
        internal bool done;
        internal Coroutine parent;

        internal void Stop() { done = true; owner.coroutines.Remove(this); }

        // Runs the routine up to its next yield; a finished child resumes the coroutine waiting on it.
        internal void Step()
        {
            if (done) return;
            waitingFor = null;
            bool more;
            try { more = routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { Stop(); if (parent != null && !parent.done) parent.Step(); return; }
            object y = routine.Current;
            if (y is IEnumerator nested) y = Engine.StartCoroutine(owner, nested);
            if (y is Coroutine child) { if (child.done) { Step(); return; } child.parent = this; }
            if (y is WaitForSeconds w) resumeAt = Time.time + w.seconds;
            waitingFor = y;
        }
    }

    /// <summary>The player loop that Unity runs; the host and the tests drive it.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> AllBehaviours = new List<MonoBehaviour>();
        internal static readonly List<(MonoBehaviour target, string method, float at)> Invokes = new List<(MonoBehaviour, string, float)>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        public static readonly List<string> Log = new List<string>();
        public static string Root { get; private set; }
        internal static bool quitting;

        /// <summary>Empties the scene and sets the player root (Assets, persistent data, prefs).</summary>
        public static void Reset(string root)
        {
            // The scene of an earlier run is gone: references kept in statics compare equal to null.
            foreach (var g in Objects) { g.destroyed = true; foreach (var c in g.components) c.destroyed = true; }
            Objects.Clear(); AllBehaviours.Clear(); Invokes.Clear(); pendingDestroy.Clear();
            lock (Log) Log.Clear();
            Root = System.IO.Path.GetFullPath(root);
            System.IO.Directory.CreateDirectory(Application.dataPath);
            System.IO.Directory.CreateDirectory(Application.persistentDataPath);
            PlayerPrefs.Load();
            Input.ResetAll();
            Time.Start();
            quitting = false;
            System.Threading.SynchronizationContext.SetSynchronizationContext(MainThread);
        }

        // Like Unity's synchronisation context: continuations of async methods started on the main
        // thread come back to it and run during the next frame.
        sealed class PlayerSyncContext : System.Threading.SynchronizationContext
        {
            internal readonly Queue<(System.Threading.SendOrPostCallback, object)> posted = new Queue<(System.Threading.SendOrPostCallback, object)>();
            public override void Post(System.Threading.SendOrPostCallback d, object state) { lock (posted) posted.Enqueue((d, state)); }
            public override void Send(System.Threading.SendOrPostCallback d, object state) => Post(d, state);
            // Runs what was posted before this frame's turn; what these post waits for the next frame.
            internal void Run()
            {
                (System.Threading.SendOrPostCallback d, object s)[] items;
                lock (posted) { items = posted.ToArray(); posted.Clear(); }
                foreach (var item in items)
                    try { item.d(item.s); } catch (Exception e) { Debug.LogException(e); }
            }
        }
        static readonly PlayerSyncContext MainThread = new PlayerSyncContext();

        internal static IEnumerable<MonoBehaviour> Behaviours(GameObject root, bool deep)
        {
            foreach (var b in root.components.OfType<MonoBehaviour>().ToList()) yield return b;
            if (deep) foreach (Transform c in root.transform) foreach (var b in Behaviours(c.gameObject, true)) yield return b;
        }

        static bool Runs(MonoBehaviour b) => !b.destroyed && b.gameObject.activeInHierarchy;

        internal static void Awaken(MonoBehaviour b)
        {
            if (b.awakened || !b.gameObject.activeInHierarchy) return;
            b.awakened = true;
            Send(b, "Awake");
        }

        internal static object Send(MonoBehaviour b, string message, params object[] args)
        {
            for (var t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args.Select(a => a.GetType()).ToArray(), null);
                if (m == null) continue;
                try
                {
                    var r = m.Invoke(b, args);
                    if (r is IEnumerator e) StartCoroutine(b, e);
                    return r;
                }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return null;
            }
            return null;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            owner.coroutines.Add(c);
            c.Step();
            return c;
        }

        /// <summary>One frame: Start, Update (with the host's input action first), coroutines,
        /// Invoke, LateUpdate, OnGUI, destruction, end-of-frame coroutines.</summary>
        public static void Frame(Action duringUpdate = null)
        {
            Time.Advance();
            foreach (var b in AllBehaviours.ToList()) if (Runs(b) && !b.started) { b.started = true; Send(b, "Start"); }
            if (duringUpdate != null)
            {
                try { duringUpdate(); }
                catch (Exception e) { Debug.LogException(e is TargetInvocationException t ? t.InnerException : e); }
            }
            foreach (var b in AllBehaviours.ToList()) if (Runs(b) && b.started) Send(b, "Update");
            MainThread.Run();
            foreach (var b in AllBehaviours.ToList())
                foreach (var c in b.coroutines.ToList())
                    if (!c.done && (c.waitingFor == null || (c.waitingFor is WaitForSeconds && Time.time >= c.resumeAt))) c.Step();
            foreach (var i in Invokes.ToList())
                if (Time.time >= i.at) { Invokes.Remove(i); if (!i.target.destroyed) Send(i.target, i.method); }
            foreach (var b in AllBehaviours.ToList()) if (Runs(b) && b.started) Send(b, "LateUpdate");
            // Called once per frame here; Unity calls OnGUI once for each GUI event, so several
            // times in a frame.
            foreach (var b in AllBehaviours.ToList()) if (Runs(b) && b.started) Send(b, "OnGUI");
            FlushDestroy();
            foreach (var b in AllBehaviours.ToList())
                foreach (var c in b.coroutines.ToList())
                    if (!c.done && c.waitingFor is WaitForEndOfFrame) c.Step();
            FlushDestroy();
            Input.EndFrame();
            System.Threading.Thread.Sleep(1);
        }

        /// <summary>Runs frames until the condition holds or the time runs out (real time).</summary>
        public static bool RunUntil(Func<bool> condition, float seconds = 10f)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!condition()) { if (sw.Elapsed.TotalSeconds > seconds) return false; Frame(); }
            return true;
        }

        public static void Quit()
        {
            quitting = true;
            foreach (var b in AllBehaviours.ToList()) if (!b.destroyed) Send(b, "OnApplicationQuit");
        }

        internal static void Destroy(Object o, bool now)
        {
            if (ReferenceEquals(o, null) || o.destroyed) return;
            if (!now) { if (!pendingDestroy.Contains(o)) pendingDestroy.Add(o); return; }
            if (o is GameObject g)
            {
                foreach (Transform c in g.transform) Destroy(c.gameObject, true);
                foreach (var c in g.components.ToList()) Destroy(c, true);
                g.transform.parent?.children.Remove(g.transform);
                Objects.Remove(g);
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour b)
                {
                    b.StopAllCoroutines();
                    if (b.awakened) Send(b, "OnDestroy");
                    AllBehaviours.Remove(b);
                }
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }

        static void FlushDestroy()
        {
            while (pendingDestroy.Count > 0)
            {
                var o = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                Destroy(o, true);
            }
        }

        internal static T Clone<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)CloneTree(go, parent, true);
            if (original is Component comp)
            {
                var copy = CloneTree(comp.gameObject, parent, true);
                return (T)(Object)copy.GetComponent(comp.GetType());
            }
            var asset = (T)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, asset, null, true);
            return asset;
        }

        static GameObject CloneTree(GameObject root, Transform parent, bool isRoot)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyObject(root, map, isRoot);
            foreach (var pair in map.ToList())
                if (pair.Key is Component src && !(src is Transform))
                    CopyFields(src, pair.Value, map, src.GetType().Assembly == typeof(Engine).Assembly);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var g in map.Values.OfType<GameObject>())
                foreach (var b in g.components.OfType<MonoBehaviour>()) Awaken(b);
            return copy;
        }

        static GameObject CopyObject(GameObject src, Dictionary<Object, Object> map, bool isRoot)
        {
            var g = new GameObject(isRoot ? src.name + "(Clone)" : src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            if (!src.activeSelf) g.SetActive(false);
            g.tag = src.tag;
            map[src] = g; map[src.transform] = g.transform;
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            if (src.transform is RectTransform r) ((RectTransform)g.transform).sizeDelta = r.sizeDelta;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObject = g;
                g.components.Add(n);
                if (n is MonoBehaviour b) AllBehaviours.Add(b);
                map[c] = n;
            }
            foreach (Transform child in src.transform) CopyObject(child.gameObject, map, false).transform.SetParent(g.transform, false);
            return g;
        }

        // Unity copies serialised fields (public or [SerializeField]); engine stand-ins keep all
        // their state. References into the cloned hierarchy point at the copies.
        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, bool all)
        {
            for (var t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (t == typeof(MonoBehaviour) || f.IsNotSerialized) continue;
                    if (!all && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o && map != null && map.TryGetValue(o, out var n)) return n;
            // Each clone has its own events: listeners added at run time are not copied.
            if (v != null && v.GetType().Namespace == "UnityEngine.Events") return Activator.CreateInstance(v.GetType());
            // Byte arrays skip this branch and are returned as they are, so the original and the
            // clone share one array, whereas Unity's serialised copy gets its own.
            if (v is Array a && !(v is byte[]))
            {
                var c = (Array)a.Clone();
                for (int i = 0; i < c.Length; i++) c.SetValue(Remap(c.GetValue(i), map), i);
                return c;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var c = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) c.Add(Remap(e, map));
                return c;
            }
            // Other values, including instances of serialisable classes, are shared by reference
            // with the original; Unity copies the fields of serialisable classes by value.
            return v;
        }
    }
}
