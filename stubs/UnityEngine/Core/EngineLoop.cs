// Stand-in only (no Unity counterpart): the frame loop that the player and the tests drive, and the registry of live objects. Part of the engine stand-in (see README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Each frame, in order: time advances; Input.NewFrame; posted actions; OnApplicationFocus(true)
    /// on the very first frame; Start for behaviours not started yet; coroutines resumed; Update;
    /// LateUpdate; OnGUI (once per IMGUI pass); WaitForEndOfFrame coroutines; objects given to
    /// Destroy removed; then the loop sleeps to Application.targetFrameRate (60 when unset) unless
    /// <see cref="Pace"/> is false. Awake and OnEnable run at AddComponent (or on activation).
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>Sleep to the target frame rate; tests turn it off.</summary>
        public static bool Pace { get; set; } = true;

        /// <summary>When above zero every frame lasts exactly this many seconds, and the real-time clock
        /// (realtimeSinceStartup, WaitForSecondsRealtime) follows it too: deterministic tests. Reset sets 0.</summary>
        public static double StepSeconds { get; set; }

        public static bool QuitRequested => Application._quitRequested;

        public static int ExitCode => Application._exitCode;

        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<Behaviour> _behaviours = new List<Behaviour>();
        private static readonly List<Behaviour> _pendingStart = new List<Behaviour>();
        private static readonly List<Object> _pendingDestroy = new List<Object>();
        private static readonly ConcurrentQueue<Action> _posted = new ConcurrentQueue<Action>();
        private static readonly Stopwatch _paceClock = Stopwatch.StartNew();
        private static bool _focusSent;
        private static bool _quitDone;

        /// <summary>Runs one frame.</summary>
        public static void RunFrame()
        {
            double frameStart = _paceClock.Elapsed.TotalSeconds;
            Time.AdvanceFrame();
            Input.NewFrame();
            while (_posted.TryDequeue(out Action action))
            {
                try { action(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            if (!_focusSent)
            {
                _focusSent = true;
                foreach (Behaviour b in _behaviours.ToArray())
                {
                    if (b._enableCalled && !b._destroyed) Messages.Send(b, "OnApplicationFocus", true, true);
                }
            }
            RunStarts();
            Coroutines.ResumeFrame();
            SendToEnabled("Update");
            SendToEnabled("LateUpdate");
            RunOnGUI();
            Coroutines.ResumeEndOfFrame();
            ProcessDestroys();
            if (Pace && !Application._quitRequested) Sleep(frameStart);
        }

        /// <summary>Runs <paramref name="count"/> frames (a test helper).</summary>
        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) RunFrame();
        }

        /// <summary>
        /// Loops until Application.Quit, then sends OnApplicationQuit, raises Application.quitting,
        /// saves PlayerPrefs, destroys every object and returns the exit code.
        /// </summary>
        public static int Run()
        {
            while (!Application._quitRequested) RunFrame();
            Shutdown();
            return Application._exitCode;
        }

        private static void Shutdown()
        {
            if (_quitDone) return;
            _quitDone = true;
            foreach (Behaviour b in _behaviours.ToArray())
            {
                if (b._awoken && !b._destroyed && b._gameObject.activeInHierarchy) Messages.Send(b, "OnApplicationQuit");
            }
            Application.RaiseQuitting();
            try { PlayerPrefs.Save(); }
            catch (Exception ex) { Debug.LogException(ex); }
            DestroyAll();
        }

        /// <summary>Destroys every object at once and clears all engine state (for tests). Pace is left as it is.</summary>
        public static void Reset()
        {
            DestroyAll();
            _objects.Clear();
            _behaviours.Clear();
            _pendingStart.Clear();
            _pendingDestroy.Clear();
            while (_posted.TryDequeue(out _)) { }
            _focusSent = false;
            _quitDone = false;
            StepSeconds = 0;
            Coroutines.Reset();
            Time.Reset();
            Application.Reset();
            PlayerPrefs.Reset();
            Resources.Reset();
            Debug.Reset();
            // Other parts of the stand-in clear their own statics through an
            // `internal static void ResetStatics()` on any type of this assembly.
            foreach (Type t in typeof(EngineLoop).Assembly.GetTypes())
            {
                MethodInfo m = t.GetMethod("ResetStatics", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                if (m == null || t.IsGenericTypeDefinition) continue;
                try { m.Invoke(null, null); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
            }
        }

        /// <summary>Runs an action on the loop's thread at the start of the next frame; safe from any thread.</summary>
        public static void Post(Action action)
        {
            if (action != null) _posted.Enqueue(action);
        }

        /// <summary>Sets Application.isFocused and sends OnApplicationFocus to every active behaviour.</summary>
        public static void SetFocus(bool focused)
        {
            if (Application.isFocused == focused) return;
            Application.isFocused = focused;
            foreach (Behaviour b in _behaviours.ToArray())
            {
                if (b._awoken && !b._destroyed && b._gameObject.activeInHierarchy) Messages.Send(b, "OnApplicationFocus", focused, true);
            }
        }

        /// <summary>
        /// Calls every static method marked [RuntimeInitializeOnLoadMethod] with this load type
        /// (the attribute's default is AfterSceneLoad), in a stable order.
        /// </summary>
        public static void RunInitializers(Assembly assembly, RuntimeInitializeLoadType loadType)
        {
            var methods = new List<MethodInfo>();
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = Array.FindAll(ex.Types, t => t != null); }
            foreach (Type t in types)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr != null && attr.loadType == loadType && m.GetParameters().Length == 0) methods.Add(m);
                }
            }
            methods.Sort((a, b) => string.CompareOrdinal(a.DeclaringType.FullName + "." + a.Name, b.DeclaringType.FullName + "." + b.Name));
            foreach (MethodInfo m in methods)
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
            }
        }

        // ---- frame phases ----

        private static void RunStarts()
        {
            // Start may add components whose Start is due too; they run in this same phase.
            while (_pendingStart.Count > 0)
            {
                Behaviour[] due = _pendingStart.ToArray();
                _pendingStart.Clear();
                foreach (Behaviour b in due)
                {
                    b._startQueued = false;
                    if (b._destroyed || b._started || !b._enableCalled) continue;
                    b._started = true;
                    object result = Messages.Send(b, "Start");
                    if (result is System.Collections.IEnumerator routine && b is MonoBehaviour mb && mb.isActiveAndEnabled)
                        mb.StartCoroutine(routine);
                }
            }
        }

        private static void SendToEnabled(string message)
        {
            foreach (Behaviour b in _behaviours.ToArray())
            {
                if (!b._started || !b._enableCalled || b._destroyed) continue;
                if (Messages.Find(b.GetType(), message) == null) continue;
                Messages.Send(b, message);
            }
        }

        private static void RunOnGUI()
        {
            GUI.BeginFrame();
            var withGui = new List<Behaviour>();
            foreach (Behaviour b in _behaviours)
            {
                if (b._enableCalled && !b._destroyed && Messages.Find(b.GetType(), "OnGUI") != null) withGui.Add(b);
            }
            if (withGui.Count == 0) return;
            // Unity calls OnGUI once per IMGUI event: Layout, the input events, Repaint.
            do
            {
                foreach (Behaviour b in withGui)
                {
                    if (b._enableCalled && !b._destroyed) Messages.Send(b, "OnGUI");
                }
            }
            while (GUI.NextPass());
        }

        private static void Sleep(double frameStart)
        {
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double wait = frameStart + 1.0 / fps - _paceClock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }

        // ---- registry and lifecycle, called by the object classes ----

        internal static void Register(GameObject go) => _objects.Add(go);

        internal static void AddBehaviour(Behaviour b)
        {
            _behaviours.Add(b);
            if (b._gameObject.activeInHierarchy)
            {
                b._awoken = true;
                Messages.Send(b, "Awake");
            }
            RefreshEnabled(b);
        }

        /// <summary>Sends OnEnable or OnDisable when the behaviour's effective state differs from the last one sent.</summary>
        internal static void RefreshEnabled(Behaviour b)
        {
            bool should = b.enabled && !b._destroyed && b._awoken && b._gameObject.activeInHierarchy;
            if (should && !b._enableCalled)
            {
                b._enableCalled = true;
                Messages.Send(b, "OnEnable");
                if (!b._started && !b._startQueued && b._enableCalled)
                {
                    b._startQueued = true;
                    _pendingStart.Add(b);
                }
            }
            else if (!should && b._enableCalled)
            {
                b._enableCalled = false;
                Messages.Send(b, "OnDisable");
            }
        }

        /// <summary>Called when a GameObject's activeInHierarchy flipped: Awake/OnEnable or OnDisable down the tree.</summary>
        internal static void HierarchyActivationChanged(GameObject root) => Propagate(root._transform, true);

        private static void Propagate(Transform t, bool isRoot)
        {
            GameObject go = t._gameObject;
            // Below the changed object, one that is inactive itself stayed inactive: skip its subtree.
            if (!isRoot && !go._activeSelf) return;
            foreach (Component c in go._components.ToArray())
            {
                if (!(c is Behaviour b) || b._destroyed) continue;
                bool active = go.activeInHierarchy;
                if (active && !b._awoken)
                {
                    b._awoken = true;
                    Messages.Send(b, "Awake");
                }
                RefreshEnabled(b);
                // Unity stops coroutines when the GameObject goes inactive (not when only the behaviour is disabled).
                if (!go.activeInHierarchy && b is MonoBehaviour mb) Coroutines.StopAll(mb);
            }
            foreach (Transform child in t._children.ToArray()) Propagate(child, false);
        }

        internal static void QueueDestroy(Object obj) => _pendingDestroy.Add(obj);

        private static void ProcessDestroys()
        {
            // OnDestroy may destroy more; those go in the same frame.
            while (_pendingDestroy.Count > 0)
            {
                Object[] due = _pendingDestroy.ToArray();
                _pendingDestroy.Clear();
                foreach (Object o in due) DestroyNow(o);
            }
            _objects.RemoveAll(go => go._destroyed);
            _behaviours.RemoveAll(b => b._destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj._destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    obj._destroyed = true;
                    obj.OnObjectDestroyed();
                    break;
            }
        }

        /// <summary>OnDisable over the whole subtree first, then OnDestroy, then everything is gone and detached.</summary>
        private static void DestroyGameObject(GameObject root)
        {
            var all = new List<GameObject>();
            Collect(root._transform, all);
            foreach (GameObject go in all) go._destroyPending = true;
            foreach (GameObject go in all)
            {
                foreach (Component c in go._components.ToArray())
                {
                    if (!(c is Behaviour b)) continue;
                    if (b._enableCalled)
                    {
                        b._enableCalled = false;
                        Messages.Send(b, "OnDisable");
                    }
                    if (b is MonoBehaviour mb) Coroutines.StopAll(mb);
                }
            }
            foreach (GameObject go in all)
            {
                foreach (Component c in go._components.ToArray())
                {
                    if (c is Behaviour b && b._awoken && !b._destroyed) Messages.Send(b, "OnDestroy");
                }
            }
            Transform rootT = root._transform;
            rootT._parent?._children.Remove(rootT);
            rootT._parent = null;
            foreach (GameObject go in all)
            {
                foreach (Component c in go._components)
                {
                    c._destroyed = true;
                    c.OnObjectDestroyed();
                }
                go._destroyed = true;
                go.OnObjectDestroyed();
            }
        }

        private static void Collect(Transform t, List<GameObject> into)
        {
            into.Add(t._gameObject);
            foreach (Transform child in t._children) Collect(child, into);
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Behaviour b)
            {
                if (b._enableCalled)
                {
                    b._enableCalled = false;
                    Messages.Send(b, "OnDisable");
                }
                if (b is MonoBehaviour mb) Coroutines.StopAll(mb);
                if (b._awoken) Messages.Send(b, "OnDestroy");
            }
            c._destroyed = true;
            c._gameObject?._components.Remove(c);
            c.OnObjectDestroyed();
        }

        private static void DestroyAll()
        {
            foreach (GameObject go in _objects.ToArray())
            {
                if (!go._destroyed && go._transform._parent == null) DestroyNow(go);
            }
            _objects.RemoveAll(go => go._destroyed);
            _behaviours.RemoveAll(b => b._destroyed);
        }

        // ---- queries ----

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            for (int i = 0; i < _objects.Count; i++)
            {
                if (!_objects[i]._destroyed) yield return _objects[i];
            }
        }

        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            for (int i = 0; i < _objects.Count; i++)
            {
                GameObject go = _objects[i];
                if (go._destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T self)
                {
                    yield return self;
                    continue;
                }
                foreach (Component c in go._components.ToArray())
                {
                    if (c is T found && !c._destroyed) yield return found;
                }
            }
        }

        internal static int RootIndex(Transform t)
        {
            int index = 0;
            foreach (GameObject go in AllGameObjects())
            {
                if (go._transform == t) return index;
                if (go._transform._parent == null) index++;
            }
            return -1;
        }
    }
}
