// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform, MonoBehaviour
// (Awake/OnEnable/Start/Update/FixedUpdate/LateUpdate/OnDestroy, coroutines, Invoke), Time, Input, Debug.
// Not Unity's code: a plain host loop that the example and tests step with Host.Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model with a plain frame loop: Host.Step advances Time, ticks each
    /// registered MonoBehaviour through FixedUpdate, Update, Invoke calls, coroutines and
    /// LateUpdate, then runs timed and end-of-frame destroys. Every GameObject is kept in one
    /// static list that Find and FindObjectsOfType search, and lifecycle messages such as Awake and
    /// OnEnable are found by reflection.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        static int s_nextId = 1;
        readonly int m_id = s_nextId++;
        internal bool m_destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.m_destroyed, bn = ReferenceEquals(b, null) || b.m_destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !this;
        public override int GetHashCode() => m_id;

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (ReferenceEquals(o, null)) return;
            if (t > 0f) { Host.Later(t, () => DestroyImmediate(o)); return; }
            Host.EndOfFrame(() => DestroyImmediate(o));
        }
        public static void DestroyImmediate(Object o)
        {
            if (ReferenceEquals(o, null) || o.m_destroyed) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.DestroyComponent();
            else o.m_destroyed = true;
        }
        /// <summary>
        /// Empty in this stub, unlike Unity, where the object is kept when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object => (T)CloneObject(original, null, pos, rot);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot, Transform parent) where T : Object
        {
            var o = Instantiate(original, pos, rot);
            var t = o is GameObject g ? g.transform : (o as Component)?.transform;
            t?.SetParent(parent, true);
            return o;
        }
        /// <summary>The copy is placed (pos/rot) before its components wake, as Unity does.</summary>
        static Object CloneObject(Object original, Transform parent, Vector3? pos = null, Quaternion? rot = null)
        {
            if (original is GameObject g) return g.Clone(parent, pos, rot);
            if (original is Component c) { var go = c.gameObject.Clone(parent, pos, rot); return go.GetComponent(c.GetType()); }
            var copy = (Object)original.MemberwiseClone();
            return copy;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>
        /// Unlike Unity, whose FindObjectsOfType skips inactive objects, this stub returns
        /// components on inactive GameObjects too and skips only destroyed ones.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.s_all.Where(g => !g.m_destroyed).SelectMany(g => g.m_components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        bool m_activeSelf = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        Transform m_transform;
        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; m_transform = new Transform(); Attach(m_transform); s_all.Add(this); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) if (value && b.gameObject.activeInHierarchy) { b.CallAwake(); b.Enable(); } else if (!value) b.Disable();
        }

        void Attach(Component c) { c.m_gameObject = this; m_components.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (t == typeof(RectTransform))
            {
                if (m_transform is RectTransform have) return have;
                var rt = new RectTransform();
                Attach(rt);
                m_transform.MoveTo(rt);
                m_components.Remove(m_transform);
                m_transform = rt;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(t, true);
            c.name = name;
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) { mb.CallAwake(); mb.Enable(); }
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => m_components.FirstOrDefault(c => !c.m_destroyed && t.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            void Walk(GameObject g) { if (g.m_destroyed || (!includeInactive && !g.activeInHierarchy)) return; r.AddRange(g.GetComponents<T>()); foreach (Transform ch in g.transform) Walk(ch.gameObject); }
            Walk(this);
            return r.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public static GameObject Find(string name) => s_all.FirstOrDefault(g => !g.m_destroyed && g.name == name && g.activeInHierarchy);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().mesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Every shape other than Cube gets a SphereCollider in this stub, while Unity gives
            // Capsule and Cylinder a CapsuleCollider and Plane and Quad a MeshCollider.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>(); else go.AddComponent<SphereCollider>();
            return go;
        }
        /// <summary>
        /// The options argument is ignored here, so a missing receiver passes silently, unlike
        /// Unity, which logs an error under RequireReceiver.
        /// </summary>
        public void SendMessage(string method, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in m_components.OfType<MonoBehaviour>().ToArray())
                c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, new[] { value });
        }

        internal void DestroyTree()
        {
            foreach (Transform ch in transform.Cast<Transform>().ToArray()) ch.gameObject.DestroyTree();
            foreach (var c in m_components.ToArray()) c.DestroyComponent();
            transform.SetParent(null);
            m_destroyed = true;
            s_all.Remove(this);
        }

        internal GameObject Clone(Transform parent, Vector3? pos = null, Quaternion? rot = null)
        {
            var go = new GameObject(name + "(Clone)") { layer = layer, tag = tag };
            go.m_activeSelf = m_activeSelf;
            go.transform.CopyFrom(transform);
            go.transform.SetParent(parent, false);
            if (pos.HasValue) { go.transform.position = pos.Value; go.transform.rotation = rot.Value; }
            var map = new Dictionary<Component, Component>();
            foreach (var c in m_components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.ShallowCopy();
                copy.m_gameObject = go; copy.m_destroyed = false;
                copy.ResetRuntimeState();
                go.m_components.Add(copy);
            }
            foreach (Transform ch in transform) ch.gameObject.Clone(go.transform).transform.CopyFrom(ch);
            if (go.activeInHierarchy)
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>()) { mb.CallAwake(); mb.Enable(); }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal object ShallowCopy() => MemberwiseClone();
        internal virtual void ResetRuntimeState() { }
        internal virtual void DestroyComponent()
        {
            if (m_destroyed) return;
            if (this is MonoBehaviour mb) { mb.Disable(); mb.CallOnDestroy(); }
            m_destroyed = true;
            m_gameObject?.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; if (this is MonoBehaviour mb && gameObject.activeInHierarchy) { if (value) mb.Enable(); else mb.Disable(); } }
        }
        public bool isActiveAndEnabled => m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public class Coroutine : YieldInstruction { internal IEnumerator m_routine; internal bool m_done; internal object m_wait; internal float m_waitStart; internal MonoBehaviour m_owner; }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float m_seconds; public WaitForSeconds(float s) { m_seconds = s; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public class CustomYieldInstruction : IEnumerator
    {
        public virtual bool keepWaiting => false;
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> m_p; public WaitUntil(Func<bool> p) { m_p = p; } public override bool keepWaiting => !m_p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> m_p; public WaitWhile(Func<bool> p) { m_p = p; } public override bool keepWaiting => m_p(); }

    public class MonoBehaviour : Behaviour
    {
        bool m_awoken, m_started, m_live;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();
        readonly List<(string name, float at, float repeat)> m_invokes = new List<(string, float, float)>();

        internal override void ResetRuntimeState() { m_awoken = m_started = m_live = false; }
        MethodInfo Find(string n) { for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType) { var m = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null); if (m != null) return m; } return null; }
        internal void Call(string n) { var m = Find(n); if (m == null) return; try { m.Invoke(this, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); } }
        internal void CallAwake() { if (m_awoken) return; m_awoken = true; Call("Awake"); }
        internal void CallOnDestroy() { if (m_awoken) Call("OnDestroy"); }
        internal void Enable() { if (m_live || !enabled || m_destroyed) return; m_live = true; Host.Register(this); Call("OnEnable"); }
        internal void Disable() { if (!m_live) return; m_live = false; Host.Unregister(this); m_coroutines.Clear(); Call("OnDisable"); }
        internal void Tick(string phase)
        {
            if (!m_live || m_destroyed) return;
            if (!m_started) { m_started = true; Call("Start"); if (!m_live) return; }
            Call(phase);
        }
        internal void RunInvokes()
        {
            foreach (var inv in m_invokes.ToArray())
            {
                if (!m_live || Time.time < inv.at) continue;
                m_invokes.Remove(inv);
                if (inv.repeat > 0) m_invokes.Add((inv.name, inv.at + inv.repeat, inv.repeat));
                Call(inv.name);
            }
        }
        internal void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in m_coroutines.ToArray()) { if (!m_live) return; Advance(co, endOfFrame); }
            m_coroutines.RemoveAll(c => c.m_done);
        }
        static bool Waiting(Coroutine co, bool endOfFrame)
        {
            switch (co.m_wait)
            {
                case null: return endOfFrame;
                case WaitForSeconds w: return Time.time < co.m_waitStart + w.m_seconds;
                case WaitForEndOfFrame _: return !endOfFrame;
                case Coroutine c: return !c.m_done;
                case IEnumerator e: return e.MoveNext();
                default: return endOfFrame;
            }
        }
        void Advance(Coroutine co, bool endOfFrame)
        {
            if (co.m_done || Waiting(co, endOfFrame)) return;
            bool more;
            try { more = co.m_routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { co.m_done = true; return; }
            co.m_wait = co.m_routine.Current;
            if (co.m_wait is WaitForSeconds ws) co.m_waitStart = Time.time;
            if (co.m_wait is IEnumerator nested && !(co.m_wait is CustomYieldInstruction)) co.m_wait = StartCoroutine(nested);
        }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { m_routine = routine, m_owner = this };
            m_coroutines.Add(co);
            Advance(co, false);
            return co;
        }
        public void StopCoroutine(Coroutine co) { if (co == null) return; co.m_done = true; m_coroutines.Remove(co); }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in m_coroutines.Where(c => c.m_routine == routine).ToArray()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in m_coroutines) c.m_done = true; m_coroutines.Clear(); }
        public void Invoke(string name, float delay) => m_invokes.Add((name, Time.time + delay, 0f));
        public void InvokeRepeating(string name, float delay, float rate) => m_invokes.Add((name, Time.time + delay, rate));
        public void CancelInvoke() => m_invokes.Clear();
        public void CancelInvoke(string name) => m_invokes.RemoveAll(i => i.name == name);
        public bool IsInvoking(string name) => m_invokes.Any(i => i.name == name);
        public static void print(object message) => Debug.Log(message);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        /// <summary>
        /// The stub's loop never reads this value. Host.Step runs FixedUpdate exactly once per
        /// frame with the frame's dt, whereas Unity runs it zero or more times at this fixed step.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Nothing in this stub reads timeScale, so deltaTime is never scaled. In Unity, deltaTime
        /// is scaled by timeScale.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => time;
    }

    /// <summary>The host's frame loop: what the engine does between frames. Stand-in only; the example and tests call it.</summary>
    public static class Host
    {
        static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        static readonly List<(float at, Action a)> s_later = new List<(float, Action)>();
        static readonly List<Action> s_endOfFrame = new List<Action>();
        internal static void Register(MonoBehaviour b) { if (!s_live.Contains(b)) s_live.Add(b); }
        internal static void Unregister(MonoBehaviour b) => s_live.Remove(b);
        internal static void Later(float t, Action a) => s_later.Add((Time.time + t, a));
        internal static void EndOfFrame(Action a) => s_endOfFrame.Add(a);

        /// <summary>Runs one frame of dt seconds: FixedUpdate, Update, Invoke, coroutines, LateUpdate, deferred destroys.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (var b in s_live.ToArray()) b.Tick("FixedUpdate");
            Physics.Simulate(dt);
            foreach (var b in s_live.ToArray()) b.Tick("Update");
            foreach (var b in s_live.ToArray()) b.RunInvokes();
            foreach (var b in s_live.ToArray()) b.RunCoroutines(false);
            foreach (var b in s_live.ToArray()) b.Tick("LateUpdate");
            foreach (var b in s_live.ToArray()) b.RunCoroutines(true);
            foreach (var l in s_later.Where(l => l.at <= Time.time).ToArray()) { s_later.Remove(l); l.a(); }
            foreach (var a in s_endOfFrame.ToArray()) { s_endOfFrame.Remove(a); a(); }
            Input.EndFrame();
        }
        /// <summary>Steps frames for the given seconds.</summary>
        public static void Run(float seconds, float dt = 0.02f) { for (float t = 0; t < seconds - 1e-4f; t += dt) Step(dt); }
        /// <summary>Destroys every object and resets the clock, as a new scene would.</summary>
        public static void Reset()
        {
            foreach (var g in GameObject.s_all.ToArray()) if (g.transform.parent == null) Object.DestroyImmediate(g);
            s_live.Clear(); s_later.Clear(); s_endOfFrame.Clear(); Input.ReleaseAll();
        }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("[Warning] " + m);
        public static void LogError(object m) => Console.WriteLine("[Error] " + m);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
        /// <summary>
        /// Both draw methods are empty in this stub, unlike Unity, which draws the line in the
        /// Scene view.
        /// </summary>
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float t = 0f) { }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable with fixed defaults in this stub, while Unity's Screen.width and height are
        /// read-only and reflect the real display.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static bool isPlaying => true;
        /// <summary>
        /// Fixed values in this stub. Unity reports the project's version and whether the player
        /// actually runs in batch mode.
        /// </summary>
        public static string version => "0";
        public static bool isBatchMode => true;
    }

    public static class Resources
    {
        /// <summary>
        /// Unlike Unity, which also returns inactive objects and loaded assets, this stub returns
        /// only components on GameObjects that are not destroyed.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
        /// <summary>
        /// Always returns null in this stub, unlike Unity, which loads the asset at this path under
        /// a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t) { var o = (ScriptableObject)Activator.CreateInstance(t, true); o.name = t.Name; return o; }
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)] public class DisallowMultipleComponent : Attribute { }
    /// <summary>
    /// The type is ignored in this stub, so AddComponent does not add the required component as
    /// Unity does.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class RequireComponent : Attribute { public RequireComponent(Type t) { } }
}
