// Stand-in for the Unity engine: the player loop.
//
// Public API for hosts and tests:
//   UnityEngine.PlayerLoop.RunFrame(float deltaTime = 1f / 60f)   runs one frame: advances Time, then
//       pending scene loads, Start, FixedUpdate, Update, Invoke, coroutines, LateUpdate, WaitForEndOfFrame,
//       and the destroys queued by Object.Destroy (one queued between frames happens at the start of the next).
//   UnityEngine.PlayerLoop.RunFrames(int count, float deltaTime = 1f / 60f)   runs count frames.
//   UnityEngine.PlayerLoop.RunUntil(Func<bool> condition, int maxFrames = 10000, float deltaTime = 1f / 60f)
//       runs frames until condition is true (checked before each frame); returns whether it became true.
//   UnityEngine.PlayerLoop.Reset()   destroys every object (OnDisable/OnDestroy run), drops coroutines and
//       invokes, resets Time and the scenes: a fresh engine for the next test.
//
// async/await: the first RunFrame on a thread with no SynchronizationContext installs the engine's one there;
// continuations posted to it run at the start of each frame, on that thread, as in the engine.
//
// Lifecycle: AddComponent on an active object calls Awake then OnEnable at once; on an inactive one they wait
// until it becomes active. Start runs at the next frame before the first Update. Deactivating calls OnDisable and
// stops the object's coroutines; Destroy calls OnDisable then OnDestroy. The methods are the scripts' own instance
// methods of any visibility (cached per type); an exception in one is logged with Debug.LogException, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<ScriptableObject> s_ScriptableObjects = new List<ScriptableObject>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        static readonly List<KeyValuePair<Object, float>> s_DestroyQueue = new List<KeyValuePair<Object, float>>();
        static readonly object s_Lock = new object();
        static readonly UnitySynchronizationContext s_Context = new UnitySynchronizationContext();

        internal enum Phase { None, Fixed, Update, EndOfFrame }
        internal static Phase CurrentPhase { get; private set; }
        static bool s_InFrame;

        static Thread s_MainThread;

        /// <summary>True on the thread that runs the frames (or any thread before the first frame).</summary>
        internal static bool IsMainThread => s_MainThread == null ? SynchronizationContext.Current == s_Context : Thread.CurrentThread == s_MainThread;

        internal static SynchronizationContext MainThreadContext => s_Context;

        // ================= frames =================

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            if (s_InFrame) throw new InvalidOperationException("PlayerLoop.RunFrame called from inside a frame.");
            s_InFrame = true;
            try
            {
                Time.frameCount++;
                Time.unscaledDeltaTime = deltaTime;
                Time.deltaTime = deltaTime * Time.timeScale;
                Time.unscaledTime += deltaTime;
                Time.time += Time.deltaTime;

                s_MainThread = Thread.CurrentThread;
                if (SynchronizationContext.Current == null) SynchronizationContext.SetSynchronizationContext(s_Context);
                s_Context.ExecuteTasks();
                SceneManager.ProcessPending();
                RunDueDestroys(false);

                // Start, for every enabled script not yet started (also the ones a Start adds).
                for (int guard = 0; guard < 100; guard++)
                {
                    bool any = false;
                    foreach (MonoBehaviour mb in Snapshot())
                    {
                        if (mb.m_Started || !mb.m_EnabledState || mb.m_Destroyed) continue;
                        mb.m_Started = true;
                        any = true;
                        CallStart(mb);
                    }
                    if (!any) break;
                }

                // FixedUpdate at the fixed step, capped by Time.maximumDeltaTime.
                int steps = 0, maxSteps = Math.Max(1, (int)Math.Ceiling(Time.maximumDeltaTime / Math.Max(1E-4f, Time.fixedDeltaTime)));
                while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1E-6f && steps < maxSteps)
                {
                    Time.fixedTime += Time.fixedDeltaTime;
                    Time.inFixedTimeStep = true;
                    CurrentPhase = Phase.Fixed;
                    // No physics step runs in this stub, so between FixedUpdate and the
                    // WaitForFixedUpdate coroutines there are no collision or trigger callbacks,
                    // unlike Unity.
                    CallOnAll(m => m.FixedUpdate);
                    RunCoroutines(Phase.Fixed);
                    Time.inFixedTimeStep = false;
                    steps++;
                }
                if (steps == maxSteps) Time.fixedTime = Time.time;

                CurrentPhase = Phase.Update;
                CallOnAll(m => m.Update);
                RunInvokes();
                RunCoroutines(Phase.Update);
                CallOnAll(m => m.LateUpdate);

                CurrentPhase = Phase.EndOfFrame;
                RunCoroutines(Phase.EndOfFrame);
                CurrentPhase = Phase.None;
                RunDueDestroys(true);
            }
            finally
            {
                CurrentPhase = Phase.None;
                s_InFrame = false;
            }
        }

        public static void RunFrames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) RunFrame(deltaTime);
        }

        public static bool RunUntil(Func<bool> condition, int maxFrames = 10000, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                RunFrame(deltaTime);
            }
            return condition();
        }

        public static void Reset()
        {
            foreach (GameObject go in AllGameObjects())
                if (go.m_Transform.m_Parent == null) Object.DestroyNow(go);
            foreach (GameObject go in AllGameObjects()) Object.DestroyNow(go);
            foreach (ScriptableObject so in s_ScriptableObjects.ToArray()) Object.DestroyNow(so);
            lock (s_Lock)
            {
                s_GameObjects.Clear();
                s_Behaviours.Clear();
                s_ScriptableObjects.Clear();
                s_Coroutines.Clear();
                s_Invokes.Clear();
                s_DestroyQueue.Clear();
            }
            Time.Reset();
            SceneManager.Reset();
            Application.quitRequested = false;
        }

        static MonoBehaviour[] Snapshot()
        {
            lock (s_Lock) return s_Behaviours.ToArray();
        }

        static void CallOnAll(Func<Lifecycle, MethodInfo> pick)
        {
            foreach (MonoBehaviour mb in Snapshot())
            {
                if (!mb.m_Started || !mb.m_EnabledState || mb.m_Destroyed) continue;
                MethodInfo m = pick(Lifecycle.Of(mb.GetType()));
                if (m != null) Call(mb, m);
            }
        }

        static void CallStart(MonoBehaviour mb)
        {
            MethodInfo m = Lifecycle.Of(mb.GetType()).Start;
            if (m == null) return;
            object result = Call(mb, m);
            if (result is IEnumerator e && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) StartCoroutine(mb, e, null);
        }

        internal static object Call(Component target, MethodInfo m, params object[] args)
        {
            try
            {
                return m.Invoke(target, m.GetParameters().Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
                return null;
            }
        }

        // ================= registry =================

        internal static void RegisterGameObject(GameObject go) { lock (s_Lock) s_GameObjects.Add(go); }
        internal static void UnregisterGameObject(GameObject go) { lock (s_Lock) s_GameObjects.Remove(go); }
        internal static void ScriptableObjectCreated(ScriptableObject so) { lock (s_Lock) s_ScriptableObjects.Add(so); }
        internal static void ScriptableObjectDestroyed(ScriptableObject so) { lock (s_Lock) s_ScriptableObjects.Remove(so); }

        internal static GameObject[] AllGameObjects()
        {
            lock (s_Lock) return s_GameObjects.ToArray();
        }

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                foreach (ScriptableObject so in s_ScriptableObjects.ToArray())
                    if (type.IsInstanceOfType(so) && !so.m_Destroyed) yield return so;
                yield break;
            }
            foreach (GameObject go in AllGameObjects())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c.m_Destroyed || !type.IsInstanceOfType(c)) continue;
                    yield return c;
                }
            }
        }

        // ================= lifecycle =================

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb) lock (s_Lock) s_Behaviours.Add(mb);
            if (!c.m_GameObject.m_Dormant) SyncComponent(c);
        }

        /// <summary>Wakes a hierarchy made by Instantiate once all of it is copied.</summary>
        internal static void ActivateHierarchy(GameObject root)
        {
            var all = new List<GameObject>();
            Collect(root, all);
            foreach (GameObject go in all)
            {
                go.m_Dormant = false;
                foreach (Component c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb) lock (s_Lock) s_Behaviours.Add(mb);
            }
            SyncHierarchy(root);
        }

        static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform child in go.m_Transform.m_Children) Collect(child.m_GameObject, all);
        }

        /// <summary>After an active-state change: Awake/OnEnable/OnDisable for every component under go, parent first.</summary>
        internal static void SyncHierarchy(GameObject go)
        {
            if (go.m_Destroyed || go.m_Dormant) return;
            foreach (Component c in go.m_Components.ToArray()) SyncComponent(c);
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) SyncHierarchy(child.m_GameObject);
        }

        internal static void SyncComponent(Component c)
        {
            if (c.m_Destroyed || c.m_GameObject == null || c.m_GameObject.m_Dormant) return;
            if (!(c is MonoBehaviour mb))
            {
                c.m_Awoken = true;
                c.m_EnabledState = c.m_GameObject.activeInHierarchy && (!(c is Behaviour b) || b.m_Enabled);
                return;
            }
            bool active = mb.m_GameObject.activeInHierarchy;
            Lifecycle lc = Lifecycle.Of(mb.GetType());
            if (active && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                if (lc.Awake != null) Call(mb, lc.Awake);
                if (mb.m_Destroyed) return;
                active = mb.m_GameObject.activeInHierarchy;
            }
            bool enable = active && mb.m_Enabled;
            if (enable == mb.m_EnabledState) return;
            mb.m_EnabledState = enable;
            if (enable)
            {
                if (lc.OnEnable != null) Call(mb, lc.OnEnable);
            }
            else
            {
                if (lc.OnDisable != null) Call(mb, lc.OnDisable);
                if (!mb.m_GameObject.activeInHierarchy) StopCoroutines(mb, co => true);
            }
        }

        internal static void ComponentDestroying(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            Lifecycle lc = Lifecycle.Of(mb.GetType());
            if (mb.m_EnabledState)
            {
                mb.m_EnabledState = false;
                if (lc.OnDisable != null) Call(mb, lc.OnDisable);
            }
            if (mb.m_Awoken && lc.OnDestroy != null) Call(mb, lc.OnDestroy);
            StopCoroutines(mb, co => true);
            CancelInvoke(mb, null);
            lock (s_Lock) s_Behaviours.Remove(mb);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            lock (s_Lock) s_DestroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));
        }

        static void RunDueDestroys(bool endOfFrame)
        {
            KeyValuePair<Object, float>[] due;
            lock (s_Lock)
            {
                due = s_DestroyQueue.FindAll(p => p.Value <= Time.time && (endOfFrame || p.Value < Time.time)).ToArray();
                foreach (var p in due) s_DestroyQueue.Remove(p);
            }
            foreach (var p in due) Object.DestroyNow(p.Key);
        }

        internal static void CallApplicationMessage(string message, params object[] args)
        {
            foreach (MonoBehaviour mb in Snapshot())
            {
                if (mb.m_Destroyed || !mb.m_EnabledState) continue;
                MethodInfo m = FindMethod(mb.GetType(), message, args.Length > 0 ? args[0] : null);
                if (m != null && m.GetParameters().Length == args.Length) Call(mb, m, args);
            }
        }

        internal static bool CallByName(MonoBehaviour mb, string name, object value)
        {
            MethodInfo m = FindMethod(mb.GetType(), name, value);
            if (m == null) return false;
            Call(mb, m, value);
            return true;
        }

        internal static MethodInfo FindMethod(Type type, string name, object value)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo best = null;
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    int n = m.GetParameters().Length;
                    if (n == 0 && best == null) best = m;
                    if (n == 1 && value != null && m.GetParameters()[0].ParameterType.IsInstanceOfType(value)) return m;
                }
                if (best != null) return best;
            }
            return null;
        }

        sealed class Lifecycle
        {
            static readonly Dictionary<Type, Lifecycle> s_Cache = new Dictionary<Type, Lifecycle>();
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy;

            public static Lifecycle Of(Type type)
            {
                lock (s_Cache)
                {
                    if (s_Cache.TryGetValue(type, out var lc)) return lc;
                    lc = new Lifecycle
                    {
                        Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                        Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"), FixedUpdate = Find(type, "FixedUpdate"),
                        OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                    };
                    s_Cache[type] = lc;
                    return lc;
                }
            }

            static MethodInfo Find(Type type, string name)
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null && !m.IsAbstract) return m;
                }
                return null;
            }
        }

        // ================= coroutines =================

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var co = new Coroutine { m_Owner = owner, m_Routine = routine, m_MethodName = methodName };
            lock (s_Lock) s_Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            Coroutine[] all;
            lock (s_Lock) all = s_Coroutines.ToArray();
            foreach (Coroutine co in all)
                if (ReferenceEquals(co.m_Owner, owner) && !co.m_Done && match(co)) Finish(co);
        }

        static void Finish(Coroutine co)
        {
            co.m_Done = true;
            lock (s_Lock) s_Coroutines.Remove(co);
        }

        static void Advance(Coroutine co)
        {
            if (co.m_Done) return;
            bool more;
            try
            {
                more = co.m_Routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e, co.m_Owner);
                more = false;
            }
            if (!more || co.m_Done)
            {
                Finish(co);
                // A parent waiting on this one goes on in the same pass, as in the engine.
                if (CurrentPhase == Phase.Update)
                {
                    Coroutine[] all;
                    lock (s_Lock) all = s_Coroutines.ToArray();
                    foreach (Coroutine parent in all)
                        if (!parent.m_Done && parent.m_Kind == WaitKind.Child && ReferenceEquals(parent.m_Child, co) && Time.frameCount > parent.m_YieldFrame)
                            Advance(parent);
                }
                return;
            }

            object y = co.m_Routine.Current;
            co.m_YieldFrame = Time.frameCount;
            co.m_YieldPhase = CurrentPhase;
            co.m_Wait = y;
            co.m_Child = null;
            switch (y)
            {
                case WaitForSeconds ws:
                    co.m_Kind = WaitKind.Seconds; co.m_Until = Time.time + ws.m_Seconds; break;
                case WaitForEndOfFrame _:
                    co.m_Kind = WaitKind.EndOfFrame; break;
                case WaitForFixedUpdate _:
                    co.m_Kind = WaitKind.Fixed; break;
                case Coroutine child:
                    co.m_Kind = WaitKind.Child; co.m_Child = child; break;
                case AsyncOperation op:
                    co.m_Kind = WaitKind.Async; break;
                case CustomYieldInstruction custom:
                    co.m_Kind = WaitKind.Custom; break;
                case IEnumerator nested:
                    // A yielded enumerator (CustomYieldInstruction included) runs as a nested coroutine.
                    co.m_Kind = WaitKind.Child;
                    co.m_Child = StartCoroutine(co.m_Owner, nested, null);
                    break;
                default:
                    co.m_Kind = WaitKind.NextFrame; break;
            }
        }

        static bool Ready(Coroutine co, Phase phase)
        {
            bool laterFrame = Time.frameCount > co.m_YieldFrame;
            switch (co.m_Kind)
            {
                case WaitKind.NextFrame: return phase == Phase.Update && laterFrame;
                case WaitKind.Seconds: return phase == Phase.Update && laterFrame && Time.time >= co.m_Until;
                case WaitKind.EndOfFrame: return phase == Phase.EndOfFrame && (laterFrame || co.m_YieldPhase != Phase.EndOfFrame);
                case WaitKind.Fixed: return phase == Phase.Fixed && (laterFrame || co.m_YieldPhase == Phase.Update);
                case WaitKind.Child: return phase == Phase.Update && (co.m_Child == null || co.m_Child.m_Done);
                case WaitKind.Async: return phase == Phase.Update && ((AsyncOperation)co.m_Wait).isDone;
                case WaitKind.Custom: return phase == Phase.Update && laterFrame && !((CustomYieldInstruction)co.m_Wait).keepWaiting;
            }
            return false;
        }

        static void RunCoroutines(Phase phase)
        {
            Coroutine[] all;
            lock (s_Lock) all = s_Coroutines.ToArray();
            foreach (Coroutine co in all)
            {
                if (co.m_Done) continue;
                MonoBehaviour owner = co.m_Owner;
                if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy) { Finish(co); continue; }
                if (Ready(co, phase)) Advance(co);
            }
        }

        // ================= Invoke =================

        sealed class InvokeEntry
        {
            public MonoBehaviour Owner;
            public string Method;
            public float Due;
            public float Repeat;
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay, float repeat)
        {
            lock (s_Lock) s_Invokes.Add(new InvokeEntry { Owner = owner, Method = method, Due = Time.time + Math.Max(0f, delay), Repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            lock (s_Lock) s_Invokes.RemoveAll(e => ReferenceEquals(e.Owner, owner) && (method == null || e.Method == method));
        }

        static void RunInvokes()
        {
            InvokeEntry[] all;
            lock (s_Lock) all = s_Invokes.ToArray();
            foreach (InvokeEntry e in all)
            {
                if (e.Due > Time.time) continue;
                lock (s_Lock) if (!s_Invokes.Contains(e)) continue;
                if (e.Owner.m_Destroyed) { lock (s_Lock) s_Invokes.Remove(e); continue; }
                if (e.Repeat > 0f) e.Due += e.Repeat;
                else lock (s_Lock) s_Invokes.Remove(e);
                if (!e.Owner.m_GameObject.activeInHierarchy) continue;
                MethodInfo m = FindMethod(e.Owner.GetType(), e.Method, null);
                if (m == null || m.GetParameters().Length != 0)
                    Debug.LogError("Trying to Invoke method: " + e.Owner.GetType().Name + "." + e.Method + " couldn't be called.");
                else Call(e.Owner, m);
            }
        }
    }

    /// <summary>The engine's main-thread context: posted work runs at the start of the next frame.</summary>
    internal sealed class UnitySynchronizationContext : SynchronizationContext
    {
        readonly Queue<KeyValuePair<SendOrPostCallback, object>> m_Queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (m_Queue) m_Queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Current == this) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        internal void ExecuteTasks()
        {
            int n;
            lock (m_Queue) n = m_Queue.Count;
            for (int i = 0; i < n; i++)
            {
                KeyValuePair<SendOrPostCallback, object> work;
                lock (m_Queue) work = m_Queue.Dequeue();
                try { work.Key(work.Value); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    internal enum WaitKind { NextFrame, Seconds, EndOfFrame, Fixed, Child, Async, Custom }
}
