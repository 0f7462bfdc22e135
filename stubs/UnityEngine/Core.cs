// Stand-in for UnityEngine (not Unity's code): objects, components, transforms, the frame loop, time, log, input and plain physics, written from the plug-ins' callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of every Unity object: identity, name, and Unity's rule that a destroyed object == null.</summary>
    public class Object
    {
        static int nextId;
        internal static readonly List<Object> All = new List<Object>();
        readonly int id;
        string objName;
        internal bool destroyed;

        public Object()
        {
            id = ++nextId;
            All.Add(this);
        }

        public string name
        {
            get { var c = this as Component; return c != null && c.go != null ? c.go.name : objName; }
            set { var c = this as Component; if (c != null && c.go != null) c.go.name = value; else objName = value; }
        }

        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => (other == null || other is Object) && Same(this, other as Object);

        static bool Same(Object x, Object y)
        {
            bool xn = ReferenceEquals(x, null) || x.destroyed, yn = ReferenceEquals(y, null) || y.destroyed;
            if (ReferenceEquals(x, null) || ReferenceEquals(y, null)) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator ==(Object x, Object y) => Same(x, y);
        public static bool operator !=(Object x, Object y) => !Same(x, y);

        /// <summary>Destroys at the end of the frame (the object stays != null until then).</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            Host.pendingDestroy.Add(new KeyValuePair<double, Object>(Time.t + t, obj));
        }

        public static void DestroyImmediate(Object obj) => Host.DestroyNow(obj);

        /// <summary>
        /// The body is empty, unlike Unity, where the object would be kept when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            All.OfType<T>().Where(o => !o.destroyed && (!(o is Component c) || (c.go != null && c.go.activeInHierarchy))).ToArray();

        /// <summary>A new GameObject original.name + "(Clone)" at position/rotation (components are not cloned).</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(original.name + "(Clone)");
            go.transform.SetPositionAndRotation(position, rotation);
            return go;
        }
    }

    /// <summary>A named holder of components; always has a Transform.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component of the type; a MonoBehaviour gets Awake then OnEnable at once if the object is active.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            comps.Add(c);
            if (c is MonoBehaviour mb)
            {
                Host.behaviours.Add(mb);
                if (activeInHierarchy) Host.Activate(mb);
            }
            return c;
        }

        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.comps.OfType<T>());
            foreach (var c in t.children.ToArray()) Collect(c, includeInactive, list);
        }

        /// <summary>Activates or deactivates; MonoBehaviours whose activeInHierarchy changes get Awake/OnEnable or OnDisable.</summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            var subtree = GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
            var before = subtree.Select(g => g.activeInHierarchy).ToList();
            active = value;
            for (int i = 0; i < subtree.Count; i++)
            {
                if (subtree[i].activeInHierarchy == before[i]) continue;
                foreach (var mb in subtree[i].comps.OfType<MonoBehaviour>().ToList())
                {
                    if (value) Host.Activate(mb);
                    else if (mb.enabled) Host.Send(mb, "OnDisable");
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
    }

    public class Behaviour : Component
    {
        bool on = true;

        /// <summary>Switching a MonoBehaviour on or off on an active object calls OnEnable/OnDisable.</summary>
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour mb && mb.awoken && go != null && go.activeInHierarchy && !destroyed)
                    Host.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        /// <summary>Runs the routine to its first yield now, then one step a frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this, routine = routine, frame = Host.frame };
            // Each later step moves the routine on by one frame and ignores what it yields, unlike
            // Unity, which waits on yield instructions such as WaitForSeconds before resuming.
            if (Host.Step(co)) Host.coroutines.Add(co);
            return co;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int frame;
    }

    /// <summary>Parent, children, local and world position, rotation and scale.</summary>
    public class Transform : Component
    {
        Transform par;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;

        public Transform parent { get => par; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, par)) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            par?.children.Remove(this);
            par = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = p == null ? Vector3.one : p.lossyScale;
            ls = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.par)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 lossyScale => par == null ? ls : Vector3.Scale(par.lossyScale, ls);

        public Vector3 position
        {
            get => par == null ? lp : par.TransformPoint(lp);
            set => lp = par == null ? value : par.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => par == null ? lr : par.rotation * lr;
            set => lr = par == null ? value : Quaternion.Inverse(par.rotation) * value;
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = lp + lr * Vector3.Scale(ls, position);
            return par == null ? p : par.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var q = Quaternion.Inverse(lr) * ((par == null ? position : par.InverseTransformPoint(position)) - lp);
            return new Vector3(Div(q.x, ls.x), Div(q.y, ls.y), Div(q.z, ls.z));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        static float Div(float a, float b) => b == 0f ? 0f : a / b;
    }

    public static class Time
    {
        internal static double t;
        /// <summary>
        /// This is fixed at 0.02 seconds every frame, unlike Unity, where deltaTime is the measured
        /// length of the last frame.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
        public static float fixedDeltaTime => 0.02f;
        public static float unscaledDeltaTime => deltaTime;
        public static float time => (float)t;
        public static float fixedTime => (float)t;
        /// <summary>
        /// This is the same simulated clock as time, unlike Unity, where realtimeSinceStartup is
        /// wall-clock time that keeps running while the game is paused or scaled.
        /// </summary>
        public static float realtimeSinceStartup => (float)t;
    }

    /// <summary>Prints to the console and keeps each line in Host.Log.</summary>
    public static class Debug
    {
        public static void Log(object message) => Host.Write("", message);
        public static void LogWarning(object message) => Host.Write("[WRN] ", message);
        public static void LogError(object message) => Host.Write("[ERR] ", message);

        public static void LogException(Exception exception)
        {
            // Only the first stack frame is kept, unlike Unity's LogException, which logs the
            // whole stack trace.
            string at = exception.StackTrace?.Split('\n')[0].Trim();
            Host.Write("[EXC] ", exception.GetType().Name + ": " + exception.Message + (string.IsNullOrEmpty(at) ? "" : " (" + at + ")"));
        }
    }

    public enum KeyCode
    {
        Comma = 44, Period = 46, Alpha0 = 48, N = 110,
        RightShift = 303, LeftShift = 304, LeftControl = 306, RightAlt = 307, LeftAlt = 308, AltGr = 313,
    }

    /// <summary>Keys the host pressed for the current frame (Host.Press).</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), next = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        /// <summary>
        /// This is the same test as GetKey, unlike Unity, where GetKeyDown is true only in the
        /// first frame of a press.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => held.Contains(key);
    }

    public enum ForceMode { Force = 0, VelocityChange = 2 }

    /// <summary>A box collider in effect: host-side local <see cref="center"/> and <see cref="size"/> give the world bounds.</summary>
    public class Collider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var rb = t.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        /// <summary>World axis-aligned box around the rotated, scaled local box.</summary>
        public Bounds bounds
        {
            get
            {
                var t = transform;
                var e = Vector3.Scale(size * 0.5f, t.lossyScale);
                Quaternion r = t.rotation;
                Vector3 ax = r * Vector3.right * e.x, ay = r * Vector3.up * e.y, az = r * Vector3.forward * e.z;
                var ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                    Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                return new Bounds { center = t.TransformPoint(center), extents = ext };
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Stores velocities and records the forces (host-side: forces); only a VelocityChange has an effect (on velocity).</summary>
    public class Rigidbody : Component
    {
        public readonly List<Vector3> forces = new List<Vector3>();
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        /// <summary>
        /// This is the transform position, unlike Unity, which gives the center of mass worked out
        /// from the attached colliders.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            forces.Add(force);
            if (mode == ForceMode.VelocityChange && !isKinematic) velocity += force;
        }

        /// <summary>
        /// The position is ignored, so no torque results, unlike Unity, where a force applied off
        /// the center of mass also turns the body.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);
    }

    /// <summary>Queries over the colliders the host made (their world bounds); nothing is simulated.</summary>
    public static class Physics
    {
        static readonly HashSet<long> ignored = new HashSet<long>();

        static IEnumerable<Collider> Live(int layerMask) =>
            Object.All.OfType<Collider>().Where(c => !c.destroyed && c.enabled && c.gameObject != null
                && c.gameObject.activeInHierarchy && ((1 << c.gameObject.layer) & layerMask) != 0);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1) =>
            Live(layerMask).Where(c =>
            {
                Bounds b = c.bounds;
                Vector3 d = position - b.center, e = b.extents;
                float dx = Math.Max(Math.Abs(d.x) - e.x, 0f), dy = Math.Max(Math.Abs(d.y) - e.y, 0f), dz = Math.Max(Math.Abs(d.z) - e.z, 0f);
                return dx * dx + dy * dy + dz * dz <= radius * radius;
            }).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) =>
            Live(-1).Where(c => Overlap(c.bounds, center, halfExtents, out _, out _)).ToArray();

        /// <summary>True when the ray enters some collider's bounds within maxDistance (a ray starting inside does not hit it).</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            Vector3 dir = direction.normalized;
            foreach (var c in Live(layerMask))
            {
                Bounds b = c.bounds;
                double tin = double.NegativeInfinity, tout = double.PositiveInfinity;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    double o = origin[i], d = dir[i], lo = b.center[i] - b.extents[i], hi = b.center[i] + b.extents[i];
                    if (Math.Abs(d) < 1e-12) { miss = o < lo || o > hi; continue; }
                    double t1 = (lo - o) / d, t2 = (hi - o) / d;
                    tin = Math.Max(tin, Math.Min(t1, t2));
                    tout = Math.Min(tout, Math.Max(t1, t2));
                }
                if (!miss && tin <= tout && tin >= 0 && tin <= maxDistance) return true;
            }
            return false;
        }

        /// <summary>Overlap of the two colliders' bounds: the shortest axis push that moves A out of B.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB,
            Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Bounds a = colliderA.bounds, b = colliderB.bounds;
            // The rotationA and rotationB arguments are ignored; only the position shifts move the
            // bounds. Unity places each collider at the given pose, rotation included.
            Vector3 ca = a.center + positionA - colliderA.transform.position, cb = b.center + positionB - colliderB.transform.position;
            return Overlap(new Bounds { center = ca, extents = a.extents }, cb, b.extents, out direction, out distance);
        }

        static bool Overlap(Bounds a, Vector3 center, Vector3 ext, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float d = a.center[i] - center[i], pen = a.extents[i] + ext[i] - Math.Abs(d);
                if (pen <= 0f) { distance = 0f; direction = Vector3.zero; return false; }
                if (pen < distance) { distance = pen; direction = Vector3.zero; direction[i] = d < 0f ? -1f : 1f; }
            }
            return true;
        }

        static long Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? ((long)x << 32) ^ (uint)y : ((long)y << 32) ^ (uint)x;
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains(Key(collider1, collider2));

        /// <summary>
        /// Only GetIgnoreCollision reads this set, since nothing simulates contacts. In Unity the
        /// pair would stop colliding with each other.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignored.Add(Key(collider1, collider2)); else ignored.Remove(Key(collider1, collider2));
        }

        /// <summary>
        /// The body is empty, unlike Unity, which pushes pending transform changes into the physics
        /// scene; the queries here read the transforms directly.
        /// </summary>
        public static void SyncTransforms() { }

        internal static void Reset() => ignored.Clear();
    }

    public static class Resources
    {
        static readonly Dictionary<string, GameObject> effects = new Dictionary<string, GameObject>();

        /// <summary>The art is missing: null, except the game's stock effect prefabs ("Effects/..."), each a blank inactive GameObject.</summary>
        public static Object Load(string path)
        {
            if (path == null || !path.StartsWith("Effects/", StringComparison.Ordinal)) return null;
            if (!effects.TryGetValue(path, out GameObject go) || go == null)
            {
                go = new GameObject(path.Substring(8));
                go.SetActive(false);
                effects[path] = go;
            }
            return go;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Screen.width and Screen.height are fixed at 1920 by 1080, unlike Unity, which reports
        /// the actual window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>The host's side of Unity: the frame loop, keys, the log.</summary>
    public static partial class Host
    {
        public static readonly List<string> Log = new List<string>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<KeyValuePair<double, Object>> pendingDestroy = new List<KeyValuePair<double, Object>>();
        internal static int frame;
        static readonly string[] Messages = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnGUI", "OnDisable", "OnDestroy" };
        static readonly Dictionary<System.Type, MethodInfo[]> cache = new Dictionary<System.Type, MethodInfo[]>();

        static partial void BeginGui();
        static partial void EndGui();
        static partial void ResetGui();

        /// <summary>One frame: time, FixedUpdate, Update, coroutines, LateUpdate, OnGUI, then the Destroy queue.</summary>
        public static void Frame()
        {
            frame++;
            // Each frame runs FixedUpdate exactly once and advances time by one fixed step, unlike
            // Unity, which may run FixedUpdate zero or more times per rendered frame.
            Time.t += Time.fixedDeltaTime;
            Input.held.Clear();
            Input.held.UnionWith(Input.next);
            Input.next.Clear();
            Phase("FixedUpdate");
            Phase("Update");
            foreach (var co in coroutines.ToArray())
                if (co.frame < frame && coroutines.Contains(co) && !Step(co)) coroutines.Remove(co);
            Phase("LateUpdate");
            Camera.Render();
            BeginGui();
            Phase("OnGUI");
            EndGui();
            for (var due = new List<Object>(); ; due.Clear())
            {
                pendingDestroy.RemoveAll(p => p.Key <= Time.t + 1e-9 && Add(due, p.Value));
                if (due.Count == 0) break;
                foreach (var o in due) DestroyNow(o);
            }
            Object.All.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            Input.held.Clear();
        }

        /// <summary>Runs Frame() seconds/0.02 times (rounded).</summary>
        public static void Run(double seconds)
        {
            for (long i = 0, n = (long)Math.Round(seconds / 0.02); i < n; i++) Frame();
        }

        /// <summary>The keys are held (and down) during the next frame only.</summary>
        public static void Press(params KeyCode[] keys) => Input.next.UnionWith(keys);

        /// <summary>Destroys every live object at once without messages; clears coroutines, keys, time and the GUI state.</summary>
        public static void Reset()
        {
            foreach (var o in Object.All) o.destroyed = true;
            Object.All.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            Input.held.Clear();
            Input.next.Clear();
            Physics.Reset();
            Time.t = 0;
            frame = 0;
            ResetGui();
        }

        static void Phase(string message)
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (mb.destroyed || !mb.enabled || mb.go == null || !mb.go.activeInHierarchy) continue;
                if (!mb.started)
                {
                    mb.started = true;
                    if (Find(mb, "Start") != null && Send(mb, "Start") is IEnumerator it) mb.StartCoroutine(it);
                }
                if (!mb.destroyed && mb.enabled && mb.go.activeInHierarchy) Send(mb, message);
            }
        }

        /// <summary>Awake (once) and OnEnable (if enabled) for a behaviour whose object just became active.</summary>
        internal static void Activate(MonoBehaviour mb)
        {
            if (!mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
            if (mb.enabled && !mb.destroyed && mb.go.activeInHierarchy) Send(mb, "OnEnable");
        }

        static MethodInfo Find(MonoBehaviour mb, string message)
        {
            var type = mb.GetType();
            if (!cache.TryGetValue(type, out var ms))
            {
                ms = new MethodInfo[Messages.Length];
                for (int i = 0; i < Messages.Length; i++)
                    for (var t = type; ms[i] == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        ms[i] = t.GetMethod(Messages[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                cache[type] = ms;
            }
            return ms[Array.IndexOf(Messages, message)];
        }

        /// <summary>Calls the message by name if the behaviour has it; an exception is logged, as Unity does.</summary>
        internal static object Send(MonoBehaviour mb, string message)
        {
            var m = Find(mb, message);
            if (m == null) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        /// <summary>One step of a coroutine; false when it has finished, failed or its behaviour is gone.</summary>
        internal static bool Step(Coroutine co)
        {
            if (co.owner == null || co.owner.go == null || !co.owner.go.activeInHierarchy) return false;
            try { return co.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); return false; }
        }

        /// <summary>Destroys now: a GameObject takes its components and child GameObjects with it (OnDisable/OnDestroy on each MonoBehaviour).</summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.comps.ToArray()) if (!(c is Transform)) DestroyNow(c);
                go.transform.parent?.children.Remove(go.transform);
                go.transform.destroyed = true;
                go.destroyed = true;
                return;
            }
            if (obj is Transform) { Debug.LogError("Can't destroy Transform component of '" + obj.name + "'."); return; }
            if (obj is MonoBehaviour mb && mb.awoken)
            {
                if (mb.enabled && mb.go.activeInHierarchy) Send(mb, "OnDisable");
                Send(mb, "OnDestroy");
            }
            obj.destroyed = true;
            if (obj is Component comp) comp.go?.comps.Remove(comp);
            coroutines.RemoveAll(co => co.owner.destroyed);
        }

        static bool Add(List<Object> list, Object o) { list.Add(o); return true; }

        /// <summary>The component in slot; a new one on a GameObject named after its type when there is none or it was destroyed.</summary>
        internal static T Lazy<T>(ref T slot) where T : Component => (Object)slot != null ? slot : slot = new GameObject(typeof(T).Name).AddComponent<T>();

        internal static void Write(string prefix, object message)
        {
            string line = prefix + (message?.ToString() ?? "Null");
            Console.WriteLine(line);
            Log.Add(line);
        }
    }
}
