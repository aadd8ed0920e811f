// Stand-in for Unity's player loop: frames of 1/60 s paced to real time, messages, coroutines,
// Invoke, the SynchronizationContext that async code resumes on, and end-of-frame destroys.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        public const float FrameTime = 1f / 60f;
        static readonly ConcurrentQueue<Action> _posted = new ConcurrentQueue<Action>();
        static readonly LoopContext _context = new LoopContext();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<(MonoBehaviour owner, string method, float due)> Invokes = new List<(MonoBehaviour, string, float)>();
        /// <summary>Polled once a frame after Update (UniTask's timers, waits and frame yields).</summary>
        internal static readonly List<Func<bool>> Waiters = new List<Func<bool>>();
        static bool _quit;
        public static int FrameCount { get; private set; }
        public static event Action Quitting;
        /// <summary>Device input for the frame (the command script); set by the start.</summary>
        public static Action InputPhase;

        /// <summary>Thread-safe: runs on the loop thread at the start of the next frame.</summary>
        public static void Post(Action action) => _posted.Enqueue(action);

        /// <summary>Lays out the scene: every active object gets Awake and OnEnable.</summary>
        public static void LoadScene()
        {
            SynchronizationContext.SetSynchronizationContext(_context);
            Scene.Loaded = true;
            foreach (var root in Scene.Roots.ToList()) if (root._activeSelf) root.ApplyActivation(true);
        }

        /// <summary>Runs frames paced to real time until Application.Quit.</summary>
        public static void Run()
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double next = 0;
            while (!_quit)
            {
                Step();
                next += FrameTime;
                double now = clock.Elapsed.TotalSeconds;
                if (next > now) Thread.Sleep(TimeSpan.FromSeconds(next - now));
                else if (now - next > 0.1) next = now; // a slow frame is not caught up on, as in Unity
            }
            Quitting?.Invoke();
        }

        internal static void Quit() => _quit = true;

        public static void Step()
        {
            SynchronizationContext.SetSynchronizationContext(_context);
            FrameCount++;
            // Every frame advances time by exactly FrameTime times timeScale, even when a frame
            // runs late. Unity instead measures deltaTime from the real time that has passed,
            // capped at its maximum delta time.
            Time.deltaTime = FrameTime * Time.timeScale;
            Time.time += Time.deltaTime;
            while (_posted.TryDequeue(out var a)) Guard(a);
            InputPhase?.Invoke();

            var behaviours = Scene.ActiveComponents<Behaviour>().ToList();
            foreach (var b in behaviours)
                if (!b._started && b is MonoBehaviour && b.isActiveAndEnabled && !b._destroyed) { b._started = true; b.Send("Start"); }
            foreach (var b in behaviours)
                if (b._started && b.isActiveAndEnabled && !b._destroyed) b.Send("Update");
            foreach (var b in behaviours) if (b is Animator an && an.isActiveAndEnabled) an.Tick();

            foreach (var w in Waiters.ToList()) if (Guard(w)) Waiters.Remove(w);
            _context.Drain();
            foreach (var co in Coroutines.ToList())
                if (!co.owner || !co.owner.gameObject.activeInHierarchy || !Guard(co.routine.MoveNext)) Coroutines.Remove(co);
            foreach (var inv in Invokes.ToList())
                if (inv.due <= Time.time) { Invokes.Remove(inv); if (inv.owner) inv.owner.Send(inv.method); }
            _context.Drain();

            foreach (var b in behaviours)
                if (b._started && b.isActiveAndEnabled && !b._destroyed) b.Send("LateUpdate");

            DestroyPending();
            Input.EndFrame();
        }

        static bool Guard(Func<bool> f) { try { return f(); } catch (Exception e) { Debug.LogException(e); return true; } }
        static void Guard(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }

        static void DestroyPending()
        {
            while (PendingDestroy.Count > 0)
            {
                var list = PendingDestroy.ToList(); PendingDestroy.Clear();
                foreach (var o in list) if (!o._destroyed) DestroyNow(o);
            }
        }

        static void DestroyNow(Object o)
        {
            if (o is GameObject go)
            {
                if (go.activeInHierarchy) go.ApplyActivation(false);
                foreach (var t in go.transform.GetComponentsInChildren<Transform>(true).Reverse())
                    foreach (var c in t.gameObject._components.ToList()) DestroyComponent(c, false);
                foreach (var t in go.transform.GetComponentsInChildren<Transform>(true)) t.gameObject._destroyed = true;
                go.transform.SetParent(null, false);
                Scene.Roots.Remove(go);
            }
            else if (o is Component c && !(c is Transform)) DestroyComponent(c, true);
        }

        static void DestroyComponent(Component c, bool alone)
        {
            if (c is Behaviour b)
            {
                if (alone && b.isActiveAndEnabled && b._awoken) b.Send("OnDisable");
                if (b._awoken) b.Send("OnDestroy");
            }
            if (c is MonoBehaviour mb) mb._destroyCts?.Cancel();
            c._destroyed = true;
            if (alone) c.gameObject._components.Remove(c);
        }

        sealed class LoopContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
            /// <summary>
            /// Send runs the callback at once on whichever thread calls it. Unity's main-thread
            /// context runs it directly only when called on the main thread; from any other thread
            /// it queues the callback and blocks until the main thread has run it.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public void Drain() { for (int n = 0; n < 100000 && _queue.TryDequeue(out var item); n++) Guard(() => item.Item1(item.Item2)); }
        }
    }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float timeScale = 1f;
        public static int frameCount => EngineLoop.FrameCount;
    }
}
