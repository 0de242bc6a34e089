// Engine stand-in (Unity): the frame loop, message dispatch, coroutines and destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        public static event Action BeforeFrame;
        public static event Action GuiBegin, GuiEnd;
        public static event Action OnReset;
        public static bool QuitRequested;
        public static int ExitCode;

        static readonly SortedDictionary<int, GameObject> s_objects = new SortedDictionary<int, GameObject>();
        static readonly SortedDictionary<long, MonoBehaviour> s_behaviours = new SortedDictionary<long, MonoBehaviour>();
        static MonoBehaviour[] s_behaviourSnapshot;
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<Object> s_destroyQueue = new List<Object>();
        static readonly HashSet<Object> s_destroyQueued = new HashSet<Object>();
        static double s_fixedAccumulator;
        static bool s_inFrame;
        static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();
        static double s_lastFrameClock = -1;

        // ---- frames ----

        public static void Frame()
        {
            double now = s_clock.Elapsed.TotalSeconds;
            float dt = s_lastFrameClock < 0 ? 1f / 60f : (float)Math.Max(0, now - s_lastFrameClock);
            s_lastFrameClock = now;
            Frame(dt);
        }

        public static void Frame(float deltaTime)
        {
            if (s_inFrame) throw new InvalidOperationException("Engine.Frame called inside a frame");
            s_inFrame = true;
            try
            {
                Time.s_frameCount++;
                Raise(BeforeFrame);
                Time.s_unscaledDeltaTime = deltaTime;
                Time.s_unscaledTime += deltaTime;
                Time.s_deltaTime = Math.Min(deltaTime * Time.s_timeScale, Time.s_maximumDeltaTime);
                Time.s_time += Time.s_deltaTime;

                RunPendingStarts();
                s_fixedAccumulator += Time.s_deltaTime;
                for (int guard = 0; s_fixedAccumulator + 1e-6 >= Time.s_fixedDeltaTime && guard < 10000; guard++)
                {
                    float fdt = Time.s_fixedDeltaTime;
                    s_fixedAccumulator -= fdt;
                    Time.s_fixedTime += fdt;
                    Time.s_inFixedStep = true;
                    try
                    {
                        foreach (var mb in Behaviours())
                            if (Runs(mb)) Call(mb, Messages.For(mb).FixedUpdate, null);
                        try { Physics.AutoSimulate(fdt); }
                        catch (Exception e) { Debug.LogException(e); }
                    }
                    finally { Time.s_inFixedStep = false; }
                }

                RunPendingStarts();
                foreach (var mb in Behaviours())
                    if (Runs(mb)) Call(mb, Messages.For(mb).Update, null);
                RunCoroutines();
                foreach (var mb in Behaviours())
                    if (Runs(mb)) Call(mb, Messages.For(mb).LateUpdate, null);
                // OnGUI is sent once per frame here, in a single pass, while Unity calls it at
                // least twice per frame (layout and repaint) and again for each input event, so
                // code that counts OnGUI calls or reads events there sees fewer calls than on
                // Unity.
                RaiseOnGUI();
                ProcessDestroys();
            }
            finally { s_inFrame = false; }
        }

        public static void RunUntilQuit()
        {
            while (!QuitRequested)
            {
                double start = s_clock.Elapsed.TotalSeconds;
                Frame();
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double rest = 1.0 / fps - (s_clock.Elapsed.TotalSeconds - start);
                if (rest > 0 && !QuitRequested) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }

        // Destroys every object and scene, and puts time, settings and (through OnReset) the other parts back to defaults.
        public static void Reset()
        {
            s_destroyQueue.Clear();
            s_destroyQueued.Clear();
            foreach (var go in AllGameObjects())
                if (!go._destroyed && go._transform._parent == null) DestroyNow(go);
            foreach (var go in AllGameObjects()) DestroyNow(go);
            s_objects.Clear();
            s_behaviours.Clear();
            s_behaviourSnapshot = null;
            s_coroutines.Clear();
            s_destroyQueue.Clear();
            s_destroyQueued.Clear();
            SceneManagement.SceneManager.ResetScenes();
            Time.ResetDefaults();
            s_fixedAccumulator = 0;
            s_lastFrameClock = -1;
            Application.runInBackground = false;
            Application.targetFrameRate = -1;
            QualitySettings.vSyncCount = 1;
            QuitRequested = false;
            ExitCode = 0;
            Raise(OnReset);
        }

        internal static void RaiseOnGUI()
        {
            Raise(GuiBegin);
            foreach (var mb in Behaviours())
                if (Runs(mb)) Call(mb, Messages.For(mb).OnGUI, null);
            Raise(GuiEnd);
        }

        static void Raise(Action handlers)
        {
            if (handlers == null) return;
            foreach (Action h in handlers.GetInvocationList())
            {
                try { h(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---- objects and behaviours ----

        internal static void Register(GameObject go) => s_objects[go._instanceId] = go;

        internal static GameObject[] AllGameObjects()
        {
            var all = new GameObject[s_objects.Count];
            s_objects.Values.CopyTo(all, 0);
            return all;
        }

        static MonoBehaviour[] Behaviours()
        {
            if (s_behaviourSnapshot == null)
            {
                s_behaviourSnapshot = new MonoBehaviour[s_behaviours.Count];
                s_behaviours.Values.CopyTo(s_behaviourSnapshot, 0);
            }
            return s_behaviourSnapshot;
        }

        /// <summary>
        /// Behaviours run sorted by DefaultExecutionOrder and then by instance id, so their order
        /// is always fixed, while Unity guarantees only the execution order and leaves scripts with
        /// an equal order unsorted.
        /// </summary>
        static long BehaviourKey(MonoBehaviour mb) => ((long)Messages.For(mb).Order << 32) + mb._instanceId;

        static bool Runs(MonoBehaviour mb) => mb._started && mb._live && !mb._destroyed;

        // After a component joined its GameObject: OnStandInAttached, then (for a MonoBehaviour on an active object) Awake and OnEnable.
        internal static void Attached(Component c)
        {
            try { c.OnStandInAttached(); }
            catch (Exception e) { Debug.LogException(e); }
            if (!(c is MonoBehaviour mb)) return;
            if (Messages.For(mb).HasFrameMessages)
            {
                s_behaviours[BehaviourKey(mb)] = mb;
                s_behaviourSnapshot = null;
            }
            if (mb._gameObject._activeInHierarchy)
            {
                Awake(mb);
                SyncLive(mb);
            }
        }

        internal static void Awake(MonoBehaviour mb)
        {
            mb._awoken = true;
            Call(mb, Messages.For(mb).Awake, null);
        }

        // Sends OnEnable/OnDisable when "awake, enabled and active" changes.
        internal static void SyncLive(MonoBehaviour mb)
        {
            var go = mb._gameObject;
            bool live = mb._awoken && !mb._destroyed && mb.enabled && go != null && !go._destroyed && go._activeInHierarchy;
            if (live == mb._live) return;
            mb._live = live;
            Call(mb, live ? Messages.For(mb).OnEnable : Messages.For(mb).OnDisable, null);
        }

        static void RunPendingStarts()
        {
            for (int pass = 0; pass < 100; pass++)
            {
                bool any = false;
                foreach (var mb in Behaviours())
                {
                    if (mb._started || !mb._live || mb._destroyed) continue;
                    mb._started = true;
                    any = true;
                    Call(mb, Messages.For(mb).Start, null);
                }
                if (!any) return;
            }
        }

        internal static void Send(MonoBehaviour mb, string method, object arg) => Call(mb, Messages.For(mb).Get(method), arg);

        static void Call(MonoBehaviour mb, MethodInfo m, object arg)
        {
            if (m == null) return;
            try
            {
                object r = m.GetParameters().Length == 0 ? m.Invoke(mb, null) : m.Invoke(mb, new[] { arg });
                // Any message whose method returns an IEnumerator is run as a coroutine here,
                // Update included, while Unity runs only messages such as Start and the collision
                // ones as coroutines and reports an error for an Update that returns one.
                if (r is IEnumerator routine) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj._destroyed) return;
            if (s_destroyQueued.Add(obj)) s_destroyQueue.Add(obj);
        }

        static void ProcessDestroys()
        {
            while (s_destroyQueue.Count > 0)
            {
                var batch = s_destroyQueue.ToArray();
                s_destroyQueue.Clear();
                s_destroyQueued.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj._destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t: Debug.LogError("Destroying the Transform of '" + t.name + "' is not allowed; destroy its GameObject"); break;
                case Component c: DestroyComponent(c); break;
                default: obj._destroyed = true; break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb) Disable(mb);
            Finish(c);
            c._gameObject?._components.Remove(c);
        }

        static void DestroyGameObject(GameObject root)
        {
            var all = new List<GameObject>();
            Collect(root, all);
            foreach (var go in all)
                foreach (var c in go._components.ToArray())
                    if (c is MonoBehaviour mb) Disable(mb);
            foreach (var go in all)
                foreach (var c in go._components.ToArray()) Finish(c);
            root._transform._parent?._children.Remove(root._transform);
            foreach (var go in all)
            {
                go._destroyed = true;
                go._activeInHierarchy = false;
                s_objects.Remove(go._instanceId);
            }
        }

        static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (var ch in go._transform._children) Collect(ch._gameObject, all);
        }

        static void Disable(MonoBehaviour mb)
        {
            StopCoroutines(mb);
            if (!mb._live) return;
            mb._live = false;
            Call(mb, Messages.For(mb).OnDisable, null);
        }

        // OnDestroy (if Awake ran), then the part hook, then the component is marked destroyed.
        static void Finish(Component c)
        {
            if (c._destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb._awoken) Call(mb, Messages.For(mb).OnDestroy, null);
                StopCoroutines(mb);
                if (s_behaviours.Remove(BehaviourKey(mb))) s_behaviourSnapshot = null;
            }
            try { c.OnStandInDestroyed(); }
            catch (Exception e) { Debug.LogException(e); }
            c._destroyed = true;
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (owner._destroyed || owner._gameObject == null || !owner._gameObject._activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { _owner = owner };
            c._stack.Push(routine);
            s_coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c == null || c._done) return;
            c._done = true;
            c._stack.Clear();
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in s_coroutines)
                if (c._owner == (object)owner) StopCoroutine(c);
        }

        static void RunCoroutines()
        {
            foreach (var c in s_coroutines.ToArray())
            {
                if (c._done || c._stepFrame == Time.s_frameCount) continue;
                var owner = c._owner;
                if (owner._destroyed || owner._gameObject == null || !owner._gameObject._activeInHierarchy) { StopCoroutine(c); continue; }
                bool ready;
                try
                {
                    // Only null, WaitForSeconds (scaled time), another Coroutine and
                    // AsyncOperation are waited on; any other yielded object counts as ready on
                    // the next frame's pass after Update, whereas Unity holds WaitForFixedUpdate
                    // until the fixed step and resumes WaitForEndOfFrame at the end of the same
                    // frame.
                    ready = c._wait switch
                    {
                        null => true,
                        WaitForSeconds _ => Time.s_time >= c._waitUntil,
                        Coroutine other => other._done,
                        AsyncOperation op => op.isDone,
                        _ => true,
                    };
                }
                catch (Exception e) { Debug.LogException(e); StopCoroutine(c); continue; }
                if (ready) Step(c);
            }
            s_coroutines.RemoveAll(c => c._done);
        }

        // Runs the coroutine until its next wait; a yielded IEnumerator runs nested (its first step at once).
        static void Step(Coroutine c)
        {
            c._stepFrame = Time.s_frameCount;
            while (!c._done)
            {
                if (c._stack.Count == 0) { c._done = true; return; }
                var top = c._stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); StopCoroutine(c); return; }
                if (c._done) return;
                if (!moved) { c._stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c._stack.Push(nested); continue; }
                c._wait = y;
                if (y is WaitForSeconds w) c._waitUntil = Time.time + w._seconds;
                return;
            }
        }

        // ---- message lookup, cached per type ----

        sealed class Messages
        {
            static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();
            readonly Type _type;
            readonly Dictionary<string, MethodInfo> _byName = new Dictionary<string, MethodInfo>();
            public readonly MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy;
            public readonly bool HasFrameMessages;
            public readonly int Order;

            public static Messages For(MonoBehaviour mb)
            {
                var t = mb.GetType();
                lock (s_cache)
                {
                    if (!s_cache.TryGetValue(t, out var m)) s_cache[t] = m = new Messages(t);
                    return m;
                }
            }

            Messages(Type t)
            {
                _type = t;
                Awake = Get("Awake"); OnEnable = Get("OnEnable"); Start = Get("Start");
                Update = Get("Update"); LateUpdate = Get("LateUpdate"); FixedUpdate = Get("FixedUpdate");
                OnGUI = Get("OnGUI"); OnDisable = Get("OnDisable"); OnDestroy = Get("OnDestroy");
                HasFrameMessages = Start != null || Update != null || LateUpdate != null || FixedUpdate != null || OnGUI != null;
                foreach (var a in t.GetCustomAttributes(true))
                {
                    if (!a.GetType().Name.StartsWith("DefaultExecutionOrder")) continue;
                    var p = a.GetType().GetProperty("order");
                    if (p != null) Order = (int)p.GetValue(a);
                }
            }

            // The most derived instance method of that name taking at most one parameter (public or not).
            public MethodInfo Get(string name)
            {
                lock (_byName)
                {
                    if (_byName.TryGetValue(name, out var found)) return found;
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                    for (var k = _type; k != null && k != typeof(MonoBehaviour) && found == null; k = k.BaseType)
                        foreach (var m in k.GetMethods(flags))
                            if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1) { found = m; break; }
                    _byName[name] = found;
                    return found;
                }
            }
        }
    }
}
