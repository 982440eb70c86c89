// Stand-in for the Unity engine's player loop: object registry, lifecycle messages (Awake, OnEnable, Start,
// Update, LateUpdate, OnDisable, OnDestroy), coroutines, Invoke, end-of-frame destruction and scene loading,
// and a main-thread SynchronizationContext pumped each frame. Driven by the player (player/) and by tests.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly HashSet<Component> awoken = new HashSet<Component>();
        static readonly HashSet<Component> started = new HashSet<Component>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double at)> pendingDestroy = new List<(Object, double)>();
        static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        static int deferDepth;
        static readonly List<Component> deferred = new List<Component>();
        static MainThreadContext context;
        static System.Diagnostics.Stopwatch clock;
        static double lastFrameReal;

        /// <summary>Builds the scene of the given name (the player's scene table).</summary>
        public static Action<string> SceneBuilder;
        /// <summary>Answers whether a scene of that name exists (the player's scene table).</summary>
        public static Func<string, bool> SceneExists;
        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested;
        /// <summary>Objects created while this is set are assets (prefabs): outside every scene, never updated.</summary>
        public static bool CreatingAssets;
        internal static bool AllowInactiveCoroutines;
        public static int MainThreadId { get; private set; }

        sealed class InvokeEntry { public MonoBehaviour target; public string method; public double at; public float repeat; }

        /// <summary>Makes the calling thread the main thread: installs the SynchronizationContext and starts the clock.</summary>
        public static void Init()
        {
            if (context == null) context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
            MainThreadId = Thread.CurrentThread.ManagedThreadId;
            if (clock == null) { clock = System.Diagnostics.Stopwatch.StartNew(); lastFrameReal = 0; }
        }

        internal static double RealTime => clock == null ? 0 : clock.Elapsed.TotalSeconds;

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            if (context == null) Init();
            double now = RealTime;
            float dt = (float)Math.Min(now - lastFrameReal, 0.3333);
            lastFrameReal = now;
            Time.Advance(dt);

            // Destroy calls made outside a frame (a scene built by the player, a test) take effect first.
            DestroyDue();
            context.Pump();
            RunInvokes();
            // As in Unity, every pending Start runs before any Update of the frame.
            foreach (var b in behaviours.ToList())
                if (!b.destroyed && b.isActiveAndEnabled && !started.Contains(b)) { started.Add(b); Call(b, "Start"); }
            foreach (var b in behaviours.ToList())
                if (!b.destroyed && b.isActiveAndEnabled && started.Contains(b)) Call(b, "Update");
            context.Pump();
            StepCoroutines(false);
            foreach (var b in behaviours.ToList())
                if (!b.destroyed && b.isActiveAndEnabled && started.Contains(b)) Call(b, "LateUpdate");
            StepCoroutines(true);
            context.Pump();
            EndOfFrame();
        }

        /// <summary>Runs frames until the condition holds or the time runs out (real seconds); answers whether it held.</summary>
        public static bool RunUntil(Func<bool> condition, double timeoutSeconds = 10)
        {
            double end = RealTime + timeoutSeconds;
            while (true)
            {
                if (condition()) return true;
                if (RealTime > end) return false;
                Frame();
                Thread.Sleep(1);
            }
        }

        /// <summary>Runs frames for the given real seconds.</summary>
        public static void Run(double seconds) => RunUntil(() => false, seconds);

        // ---------- registry ----------
        internal static void Register(GameObject go) { if (!go.isAsset) objects.Add(go); }
        internal static IEnumerable<GameObject> AllObjects() => objects.Where(o => !o.destroyed).ToList();
        internal static IEnumerable<GameObject> Roots() => objects.Where(o => !o.destroyed && o.transform.parent == null).ToList();
        internal static int RootIndex(GameObject go) => Roots().Where(r => r.sceneRef == go.sceneRef).ToList().IndexOf(go);
        internal static IEnumerable<GameObject> RootsOf(Scene s) => Roots().Where(r => r.sceneRef == s);

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var go in AllObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (var c in go.components.ToList())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---------- lifecycle ----------
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo Find(Type t, string name)
        {
            if (methodCache.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
            {
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            methodCache[(t, name)] = m;
            return m;
        }

        internal static bool Call(Component c, string message)
        {
            var m = Find(c.GetType(), message);
            if (m == null) return false;
            try
            {
                var r = m.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb && message == "Start") StartCoroutine(mb, e, null);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            return true;
        }

        /// <summary>Defers Awake/OnEnable of components added inside the scope until it ends (scene load, Instantiate).</summary>
        public static IDisposable DeferAwake() { deferDepth++; return new Scope(); }
        sealed class Scope : IDisposable
        {
            bool done;
            public void Dispose()
            {
                if (done) return; done = true;
                if (--deferDepth > 0) return;
                var list = deferred.ToList(); deferred.Clear();
                foreach (var c in list) if (!c.destroyed && c.gameObject.activeInHierarchy) Awaken(c);
                foreach (var c in list) if (!c.destroyed && c is Behaviour b && b.isActiveAndEnabled && awoken.Contains(c)) Call(c, "OnEnable");
            }
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            if (c.gameObject.isAsset) return;
            if (deferDepth > 0) { deferred.Add(c); return; }
            if (!c.gameObject.activeInHierarchy) return;
            Awaken(c);
            if (!c.destroyed && c is Behaviour b && b.isActiveAndEnabled) Call(c, "OnEnable");
        }

        static void Awaken(Component c)
        {
            if (awoken.Contains(c)) return;
            awoken.Add(c);
            Call(c, "Awake");
        }

        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            if (go.isAsset) return;
            // The object and the descendants whose active state follows it (none under an inactive one between).
            var comps = new List<Component>();
            void Collect(Transform t)
            {
                comps.AddRange(t.gameObject.components);
                foreach (var c in t.children.ToList()) if (c.gameObject.activeSelf) Collect(c);
            }
            Collect(go.transform);
            if (active)
            {
                if (deferDepth > 0) { deferred.AddRange(comps.Where(c => !deferred.Contains(c))); return; }
                foreach (var c in comps) if (!c.destroyed && c.gameObject.activeInHierarchy) Awaken(c);
                foreach (var c in comps) if (!c.destroyed && c is Behaviour b && b.isActiveAndEnabled && awoken.Contains(c)) Call(c, "OnEnable");
            }
            else
            {
                foreach (var c in comps)
                {
                    if (c is Behaviour b && b.enabled && awoken.Contains(c)) Call(c, "OnDisable");
                    if (c is MonoBehaviour mb) StopAllCoroutines(mb);
                }
            }
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (b.gameObject.isAsset) return;
            if (enabled)
            {
                if (deferDepth > 0) { if (!deferred.Contains(b)) deferred.Add(b); return; }
                Awaken(b);
                Call(b, "OnEnable");
            }
            else if (awoken.Contains(b)) Call(b, "OnDisable");
        }

        // ---------- destruction ----------
        internal static void QueueDestroy(Object obj, double delay) => pendingDestroy.Add((obj, Time.timeAsDouble + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            // A Transform passed here destroys its whole GameObject, whereas Unity refuses to
            // destroy a Transform and logs an error.
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Transform t) DestroyGameObject(t.gameObject);
            else if (obj is Component c) DestroyComponent(c, true);
            else obj.destroyed = true;
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed) return;
            bool wasActive = go.activeInHierarchy;
            foreach (var child in go.transform.children.ToList()) DestroyGameObject(child.gameObject);
            foreach (var c in go.components.ToList()) if (!(c is Transform)) DestroyComponent(c, wasActive);
            go.transform.parentRef?.children.Remove(go.transform);
            go.transform.destroyed = true;
            go.destroyed = true;
            objects.Remove(go);
        }

        static void DestroyComponent(Component c, bool wasActive)
        {
            if (c.destroyed) return;
            if (c is Transform) { DestroyGameObject(c.gameObject); return; }
            if (wasActive && c is Behaviour b && b.enabled && awoken.Contains(c) && c.gameObject.activeInHierarchy) Call(c, "OnDisable");
            if (awoken.Contains(c)) Call(c, "OnDestroy");
            if (c is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); behaviours.Remove(mb); }
            c.destroyed = true;
            c.gameObject.components.Remove(c);
            awoken.Remove(c); started.Remove(c);
        }

        static void EndOfFrame()
        {
            DestroyDue();
            SceneManager.ProcessPendingLoad();
            // What the new scene's Awake destroyed is gone before its first Start.
            DestroyDue();
        }

        static void DestroyDue()
        {
            double now = Time.timeAsDouble;
            var due = pendingDestroy.Where(p => p.at <= now).ToList();
            pendingDestroy.RemoveAll(p => p.at <= now);
            foreach (var p in due) DestroyNow(p.obj);
        }

        /// <summary>Destroys the roots of a scene (scene unload).</summary>
        internal static void DestroyScene(Scene s) { foreach (var r in RootsOf(s)) DestroyGameObject(r); }

        // ---------- coroutines ----------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string name)
        {
            var co = new Coroutine(owner, routine, name);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, object routine)
        {
            foreach (var co in coroutines.ToList())
                if (co.owner == owner && (co == routine || co.root == routine || (routine is string s && co.methodName == s))) { co.done = true; coroutines.Remove(co); }
        }
        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines.Where(c => c.owner == owner).ToList()) { co.done = true; coroutines.Remove(co); }
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToList())
            {
                if (co.done) continue;
                if (co.owner == null || co.owner.destroyed) { co.done = true; coroutines.Remove(co); continue; }
                if ((co.waitingOn is WaitForEndOfFrame) != endOfFrame) continue;
                if (Ready(co)) Advance(co);
            }
        }

        static bool Ready(Coroutine co)
        {
            switch (co.waitingOn)
            {
                case null: return true;
                case WaitForEndOfFrame _: return true;
                case WaitTime w: return Time.timeAsDouble >= w.until;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        sealed class WaitTime { public double until; }

        static void Advance(Coroutine co)
        {
            co.waitingOn = null;
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); more = false; co.stack.Clear(); break; }
                if (co.done) return;
                if (!more) { co.stack.Pop(); continue; }
                var y = top.Current;
                switch (y)
                {
                    case null: co.waitingOn = null; return;
                    case WaitForSeconds w: co.waitingOn = new WaitTime { until = Time.timeAsDouble + w.seconds }; return;
                    case CustomYieldInstruction c: co.stack.Push(c); continue;
                    case IEnumerator e: co.stack.Push(e); continue;
                    default: co.waitingOn = y; return;
                }
            }
            co.done = true;
            coroutines.Remove(co);
        }

        // CustomYieldInstruction pushed as an enumerator yields null while it keeps waiting: one check per frame.

        // ---------- Invoke ----------
        internal static void Invoke(MonoBehaviour t, string method, float time, float repeat)
            => invokes.Add(new InvokeEntry { target = t, method = method, at = Time.timeAsDouble + time, repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour t, string method) => invokes.RemoveAll(i => i.target == t && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour t, string method) => invokes.Any(i => i.target == t && (method == null || i.method == method));
        static void RunInvokes()
        {
            double now = Time.timeAsDouble;
            foreach (var i in invokes.ToList())
            {
                if (i.target == null || i.target.destroyed) { invokes.Remove(i); continue; }
                if (i.at > now || !i.target.isActiveAndEnabled) continue;
                if (i.repeat > 0) i.at = now + i.repeat; else invokes.Remove(i);
                var m = i.target.GetType().GetMethod(i.method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                try { m?.Invoke(i.target, null); } catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            }
        }

        /// <summary>Unity's main-thread context: work posted from any thread runs on the frame loop.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread.ManagedThreadId == MainThreadId) d(state);
                else { using (var done = new ManualResetEventSlim()) { queue.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state)); done.Wait(); } }
            }
            public override SynchronizationContext CreateCopy() => this;
            public void Pump()
            {
                int n = queue.Count;
                while (n-- > 0 && queue.TryDequeue(out var item))
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }
    }
}
