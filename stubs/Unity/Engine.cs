// Stand-in for Unity's player loop: the host (stubs/Game/Host.cs) calls Engine.Step for a frame,
// which advances Time and runs Start, Update, FixedUpdate, coroutines, invokes and LateUpdate of
// every live behaviour, as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        private static readonly HashSet<Object> Awoke = new(ReferenceEqualityComparer.Instance);
        private static readonly HashSet<Object> Started = new(ReferenceEqualityComparer.Instance);
        private static readonly List<Behaviour> Live = new();
        private static readonly List<(MonoBehaviour owner, string method, float at, float repeat)> Invokes = new();
        private static readonly List<Coroutine> Routines = new();
        private static readonly List<(float at, Action act)> Timers = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        /// <summary>Errors thrown by the plug-in's callbacks during a frame, as Unity logs them.</summary>
        public static readonly List<Exception> Errors = new();

        /// <summary>Forgets every object and callback: a new process.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray()) go.destroyed = true;
            GameObject.All.Clear();
            Awoke.Clear(); Started.Clear(); Live.Clear(); Invokes.Clear(); Routines.Clear(); Timers.Clear(); Errors.Clear();
            Time.Reset();
        }

        internal static bool Awoken(Object o) => Awoke.Contains(o);

        internal static MethodInfo Find(Type t, string name)
        {
            if (Methods.TryGetValue((t, name), out MethodInfo m)) return m;
            for (Type b = t; b != null && m == null; b = b.BaseType)
                m = b.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(t, name)] = m;
        }

        internal static void Message(Object o, string name)
        {
            MethodInfo m = Find(o.GetType(), name);
            if (m == null) return;
            try { m.Invoke(o, null); }
            catch (TargetInvocationException e) { Report(e.InnerException); }
        }

        private static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogException(e);
            if (ThrowErrors) throw new Exception("exception in a Unity callback", e);
        }

        /// <summary>When set, an exception in a callback is thrown to the host instead of logged.</summary>
        public static bool ThrowErrors;

        internal static void Awake(Component c)
        {
            if (c is not Behaviour b || Awoke.Contains(c)) return;
            Awoke.Add(c);
            Live.Add(b);
            Message(c, "Awake");
            if (!c.destroyed && b.enabled && c.gameObject.activeInHierarchy) Message(c, "OnEnable");
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
            {
                if (c.destroyed) continue;
                if (!Awoke.Contains(c)) Awake(c);
                else if (c is Behaviour b && b.enabled) Message(c, "OnEnable");
            }
            foreach (Transform t in go.transform.children.ToArray()) Activate(t.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (Awoke.Contains(c) && c is Behaviour b && b.enabled) Message(c, "OnDisable");
            foreach (Transform t in go.transform.children.ToArray()) Deactivate(t.gameObject);
        }

        internal static void DestroyComponent(Component c, bool active)
        {
            if (c.destroyed) return;
            if (Awoke.Contains(c))
            {
                if (active && c is Behaviour b && b.enabled) Message(c, "OnDisable");
                Message(c, "OnDestroy");
            }
            c.destroyed = true;
            if (c is Behaviour lb) Live.Remove(lb);
            if (c is MonoBehaviour mb) { CancelInvoke(mb, null); StopAll(mb); }
        }

        internal static void Schedule(float at, Action act) => Timers.Add((at, act));

        internal static void AddInvoke(MonoBehaviour o, string method, float time, float repeat) =>
            Invokes.Add((o, method, Time.time + Mathf.Max(0f, time), repeat));
        internal static void CancelInvoke(MonoBehaviour o, string method) =>
            Invokes.RemoveAll(i => ReferenceEquals(i.owner, o) && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour o, string method) =>
            Invokes.Any(i => ReferenceEquals(i.owner, o) && (method == null || i.method == method));

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, root = routine };
            c.stack.Push(routine);
            Routines.Add(c);
            Advance(c);
            return c;
        }
        internal static void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        internal static void StopCoroutine(IEnumerator r) { foreach (Coroutine c in Routines) if (c.root == r) c.done = true; }
        internal static void StopAll(MonoBehaviour o) { foreach (Coroutine c in Routines) if (ReferenceEquals(c.owner, o)) c.done = true; }


        private static readonly Dictionary<Coroutine, float> Waits = new();

        private static void Advance(Coroutine c)
        {
            if (Waits.TryGetValue(c, out float until))
            {
                if (Time.time < until) return;
                Waits.Remove(c);
            }
            while (!c.done && c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { c.done = true; Report(e); return; }
                if (!more) { c.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (y is Coroutine other) { c.stack.Push(Wait(() => other.done)); continue; }
                if (y is WaitForSeconds w) Waits[c] = Time.time + w.seconds;
                return;
            }
            c.done = true;
        }

        private static IEnumerator Wait(Func<bool> done) { while (!done()) yield return null; }

        /// <summary>One frame of dt seconds.</summary>
        public static void Step(float dt)
        {
            Time.Advance(dt);
            foreach (Behaviour b in Live.ToArray())
            {
                if (b.destroyed || !b.isActiveAndEnabled || Started.Contains(b)) continue;
                Started.Add(b);
                Message(b, "Start");
            }
            // Runs exactly once per Step whatever dt is, whereas Unity runs FixedUpdate zero or
            // more times per frame in fixedDeltaTime steps.
            Each("FixedUpdate");
            Each("Update");
            foreach (Coroutine c in Routines.ToArray())
            {
                if (c.done || c.owner == null || !c.owner.isActiveAndEnabled) { if (c.owner == null) c.done = true; continue; }
                Advance(c);
            }
            Routines.RemoveAll(c => c.done);
            foreach (var inv in Invokes.ToArray())
            {
                if (inv.at > Time.time || !Invokes.Contains(inv)) continue;
                Invokes.Remove(inv);
                if (inv.owner.destroyed) continue;
                if (inv.repeat > 0f) Invokes.Add((inv.owner, inv.method, inv.at + inv.repeat, inv.repeat));
                if (inv.owner.isActiveAndEnabled || inv.repeat <= 0f) Message(inv.owner, inv.method);
            }
            foreach (var t in Timers.Where(t => t.at <= Time.time).ToArray()) { Timers.Remove(t); t.act(); }
            Each("LateUpdate");
        }

        private static void Each(string name)
        {
            foreach (Behaviour b in Live.ToArray())
                if (!b.destroyed && b.isActiveAndEnabled && Started.Contains(b)) Message(b, name);
        }
    }

    public static partial class Time
    {
        // Kept as doubles, as Unity does, so long runs lose no precision in the float views.
        private static double _time, _unscaledTime;
        public static float time => (float)_time;
        public static double timeAsDouble => _time;
        public static float deltaTime { get; private set; } = 0.02f;
        public static float unscaledTime => (float)_unscaledTime;
        public static float unscaledDeltaTime { get; private set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Equals time here, whereas Unity's fixedTime moves forward in whole fixedDeltaTime steps.
        /// </summary>
        public static float fixedTime => time;
        public static float fixedUnscaledTime => unscaledTime;
        /// <summary>
        /// No smoothing is applied here; it returns the last deltaTime.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        /// <summary>
        /// Follows the stepped unscaled time, not the wall clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep => false;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            _unscaledTime += dt;
            // dt is never clamped here, whereas Unity caps deltaTime at Time.maximumDeltaTime.
            deltaTime = dt * timeScale;
            _time += deltaTime;
            frameCount++;
        }

        internal static void Reset() { _time = 0; _unscaledTime = 0; frameCount = 0; timeScale = 1f; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        /// <summary>What was logged, newest last.</summary>
        public static readonly List<string> Messages = new();
        public static bool isDebugBuild => false;
        public static void Log(object m) => Messages.Add(m?.ToString());
        public static void LogWarning(object m) => Messages.Add("Warning: " + m);
        public static void LogError(object m) => Messages.Add("Error: " + m);
        public static void LogException(Exception e) => Messages.Add("Exception: " + e);
        public static void Log(object m, Object context) => Log(m);
        public static void LogWarning(object m, Object context) => LogWarning(m);
        public static void LogError(object m, Object context) => LogError(m);
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float t = 0f) { }
        public static void Assert(bool condition) { }
    }

    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer, OSXPlayer, WindowsEditor, LinuxServer }

    public static partial class Application
    {
        public static bool isBatchMode => false;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "0.0.0";
        public static string persistentDataPath => System.IO.Path.GetTempPath();
        public static string dataPath => System.AppContext.BaseDirectory;
        public static string streamingAssetsPath => System.AppContext.BaseDirectory;
        public static int targetFrameRate { get; set; } = 60;
        public static event Action quitting;
        /// <summary>
        /// Never raised by this stub's Debug methods, whereas Unity raises it for every logged
        /// message.
        /// </summary>
        public static event Action<string, string, LogType> logMessageReceived;
        /// <summary>
        /// Only raises quitting; frames keep running for as long as the host calls Step.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }
}

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        /// <summary>Not Null, so the plug-in runs its client code.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
        public static int processorCount => System.Environment.ProcessorCount;
    }
}
