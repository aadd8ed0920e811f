// Stand-in for UniTask (Cysharp.Threading.Tasks): awaitables on the engine's frame loop. Built on
// System.Threading.Tasks; continuations resume on the loop's SynchronizationContext; Delay counts game
// time; WaitUntil, Yield, NextFrame and DelayFrame are polled once a frame.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming { Initialization, EarlyUpdate, FixedUpdate, PreUpdate, Update, PreLateUpdate, PostLateUpdate }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        internal readonly Task task;
        internal UniTask(Task t) { task = t; }
        /// <summary>
        /// Being Task-backed, a UniTask here may be awaited more than once; UniTask's own must be
        /// awaited only once.
        /// </summary>
        public TaskAwaiter GetAwaiter() => (task ?? Task.CompletedTask).GetAwaiter();

        public static UniTask CompletedTask => new UniTask(Task.CompletedTask);

        /// <summary>Completes when the loop has polled done() true, or is cancelled by the token.</summary>
        static UniTask Poll(Func<bool> done, CancellationToken token)
        {
            var tcs = new TaskCompletionSource<bool>();
            if (token.IsCancellationRequested) { tcs.SetCanceled(); return new UniTask(tcs.Task); }
            var reg = token.Register(() => tcs.TrySetCanceled());
            // Every wait is polled at one point each frame, whatever PlayerLoopTiming is given;
            // UniTask resumes at the chosen timing.
            EngineLoop.Waiters.Add(() =>
            {
                if (tcs.Task.IsCompleted) return true;
                bool ok;
                try { ok = done(); } catch (Exception e) { reg.Dispose(); tcs.TrySetException(e); return true; }
                if (ok) { reg.Dispose(); tcs.TrySetResult(true); }
                return ok;
            });
            return new UniTask(tcs.Task);
        }

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            Delay(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale, delayTiming, cancellationToken);
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            // ignoreTimeScale and delayTiming are ignored: the wait always counts scaled
            // Time.time, e.g. 500 ms started at time 3.0 ends on the first polled frame whose
            // Time.time is at least 3.4999; UniTask uses unscaled time when ignoreTimeScale is
            // true.
            float due = Time.time + (float)delayTimeSpan.TotalSeconds;
            return Poll(() => Time.time >= due - 1e-4f, cancellationToken);
        }
        public static UniTask DelayFrame(int delayFrameCount, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            int due = Time.frameCount + delayFrameCount;
            return Poll(() => Time.frameCount >= due, cancellationToken);
        }
        public static UniTask NextFrame() => DelayFrame(1);
        /// <summary>
        /// Yield waits a whole frame here, like NextFrame; UniTask's Yield resumes at the next run
        /// of its loop timing, which can fall in the same frame.
        /// </summary>
        public static UniTask Yield() => DelayFrame(1);
        public static UniTask Yield(PlayerLoopTiming timing) => DelayFrame(1);
        public static UniTask Yield(CancellationToken cancellationToken) => DelayFrame(1, PlayerLoopTiming.Update, cancellationToken);
        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken) => DelayFrame(1, timing, cancellationToken);
        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            predicate() ? CompletedTask : Poll(predicate, cancellationToken);

        /// <summary>True when the task was cancelled, instead of throwing.</summary>
        public UniTask<bool> SuppressCancellationThrow()
        {
            var t = task ?? Task.CompletedTask;
            return new UniTask<bool>(t.ContinueWith(x => { if (x.IsFaulted) throw x.Exception.InnerException; return x.IsCanceled; }, TaskContinuationOptions.ExecuteSynchronously));
        }

        public void Forget() => UniTaskForget.Watch(task);
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly partial struct UniTask<T>
    {
        internal readonly Task<T> task;
        internal UniTask(Task<T> t) { task = t; }
        public TaskAwaiter<T> GetAwaiter() => task.GetAwaiter();
        public void Forget() => UniTaskForget.Watch(task);
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly partial struct UniTaskVoid
    {
        internal readonly Task task;
        internal UniTaskVoid(Task t) { task = t; }
        public void Forget() => UniTaskForget.Watch(task);
    }

    static class UniTaskForget
    {
        /// <summary>An exception is logged like Debug.LogException; a cancellation is dropped.</summary>
        internal static void Watch(Task t)
        {
            if (t == null) return;
            t.ContinueWith(x => Debug.LogException(x.Exception.InnerException ?? x.Exception), CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    public struct AsyncUniTaskMethodBuilder
    {
        AsyncTaskMethodBuilder _b;
        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { _b = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(_b.Task);
        public void Start<TStateMachine>(ref TStateMachine sm) where TStateMachine : IAsyncStateMachine => _b.Start(ref sm);
        public void SetStateMachine(IAsyncStateMachine sm) => _b.SetStateMachine(sm);
        public void SetResult() => _b.SetResult();
        public void SetException(Exception e) => _b.SetException(e);
        public void AwaitOnCompleted<TA, TSM>(ref TA a, ref TSM sm) where TA : INotifyCompletion where TSM : IAsyncStateMachine => _b.AwaitOnCompleted(ref a, ref sm);
        public void AwaitUnsafeOnCompleted<TA, TSM>(ref TA a, ref TSM sm) where TA : ICriticalNotifyCompletion where TSM : IAsyncStateMachine => _b.AwaitUnsafeOnCompleted(ref a, ref sm);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        AsyncTaskMethodBuilder<T> _b;
        public static AsyncUniTaskMethodBuilder<T> Create() => new AsyncUniTaskMethodBuilder<T> { _b = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(_b.Task);
        public void Start<TStateMachine>(ref TStateMachine sm) where TStateMachine : IAsyncStateMachine => _b.Start(ref sm);
        public void SetStateMachine(IAsyncStateMachine sm) => _b.SetStateMachine(sm);
        public void SetResult(T r) => _b.SetResult(r);
        public void SetException(Exception e) => _b.SetException(e);
        public void AwaitOnCompleted<TA, TSM>(ref TA a, ref TSM sm) where TA : INotifyCompletion where TSM : IAsyncStateMachine => _b.AwaitOnCompleted(ref a, ref sm);
        public void AwaitUnsafeOnCompleted<TA, TSM>(ref TA a, ref TSM sm) where TA : ICriticalNotifyCompletion where TSM : IAsyncStateMachine => _b.AwaitUnsafeOnCompleted(ref a, ref sm);
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        AsyncTaskMethodBuilder _b;
        public static AsyncUniTaskVoidMethodBuilder Create() => new AsyncUniTaskVoidMethodBuilder { _b = AsyncTaskMethodBuilder.Create() };
        public UniTaskVoid Task => new UniTaskVoid(_b.Task);
        public void Start<TStateMachine>(ref TStateMachine sm) where TStateMachine : IAsyncStateMachine => _b.Start(ref sm);
        public void SetStateMachine(IAsyncStateMachine sm) => _b.SetStateMachine(sm);
        public void SetResult() => _b.SetResult();
        public void SetException(Exception e) => _b.SetException(e);
        public void AwaitOnCompleted<TA, TSM>(ref TA a, ref TSM sm) where TA : INotifyCompletion where TSM : IAsyncStateMachine => _b.AwaitOnCompleted(ref a, ref sm);
        public void AwaitUnsafeOnCompleted<TA, TSM>(ref TA a, ref TSM sm) where TA : ICriticalNotifyCompletion where TSM : IAsyncStateMachine => _b.AwaitUnsafeOnCompleted(ref a, ref sm);
    }

    public static partial class UniTaskCancellationExtensions
    {
        /// <summary>Cancelled when the component is destroyed.</summary>
        public static CancellationToken GetCancellationTokenOnDestroy(this MonoBehaviour component) => component.DestroyToken;
    }
}

namespace Cysharp.Threading.Tasks.Linq
{
    static class UniTaskLinqNamespace { }
}
