/*
 * Tracks whether the game is in a read-only phase, when threads may read shared state, or in a
 * main-thread writable phase. The nested Callbacks opens the writable phase at the start of each
 * update and closes it at the end. Each switch fires the matching mod callback handlers, and
 * CanWrite is true only on the main thread between those two points. Initialize sets read-only
 * before updates begin.
 */
using static ModLoader;
using ModLoaderInterfaces;
using UnityEngine;
using System.Diagnostics;
using DebugState;

public static class ThreadPhase
{
    [ModManager]
    public static class StaticCallbacks
    {
        public static ModCallbackHandler OnEndReadOnly;
        public static ModCallbackHandler OnStartReadOnly;
        public static ModCallbackHandler OnStartMainthread;
        public static ModCallbackHandler OnEndMainthread;
    }

    private static bool IsReadOnlyPhase = false;
    /// <summary>
    /// Both conditions are needed: any other thread, or the main thread during the read-only phase,
    /// cannot write.
    /// </summary>
    public static bool CanWrite => ThreadManager.IsMainThread && !IsReadOnlyPhase;

    public static void Initialize()
    {
        IsReadOnlyPhase = true;
    }
  
    /// <summary>
    /// Calls to these methods are removed at compile time unless UNITY_ASSERTIONS is defined.
    /// </summary>
    [Conditional("UNITY_ASSERTIONS")]
    public static void AssertCanRead()
    {
        if (IsReadOnlyPhase) return;
        _ = ThreadManager.IsMainThread;
    }

    [Conditional("UNITY_ASSERTIONS")]
    public static void AssertCanWrite()
    {
        if (!ThreadManager.IsMainThread) return;
        _ = IsReadOnlyPhase;
    }

    public static void StartCleanupPhase()
    {
        // Leaves read-only mode without firing OnStartMainthread or starting the script timer.
        StaticCallbacks.OnEndReadOnly.Invoke();


        IsReadOnlyPhase = false;
    }

    public static void StartMainThreadWritablePhase()
    {
        DebugManager.StaticAsyncWaitingGraph?.StartTimer();
        // The OnEndReadOnly handlers run before the flag is cleared and are timed as async
        // waiting.
        StaticCallbacks.OnEndReadOnly.Invoke();
        DebugManager.StaticAsyncWaitingGraph?.EndTimer();


        IsReadOnlyPhase = false;

        DebugManager.StaticMainScriptTimeGraph?.StartTimer();
        StaticCallbacks.OnStartMainthread.Invoke();
    }

    public static void EndMainThreadWritablePhase()
    {
        StaticCallbacks.OnEndMainthread.Invoke();


        // The flag is set before OnStartReadOnly runs, so those handlers already see CanWrite as
        // false.
        IsReadOnlyPhase = true;

        StaticCallbacks.OnStartReadOnly.Invoke();
        DebugManager.StaticMainScriptTimeGraph?.EndTimer();
    }


    private class Callbacks : IOnUpdateStart,
        IOnUpdateEnd
    {
        [ModCallback("endmainthreadonly", 1000000f)]
        public void OnUpdateEnd()
        {
            ThreadPhase.EndMainThreadWritablePhase();
        }

        [ModCallback("startmainthreadonly", -1000000f)]
        public void OnUpdateStart()
        {
            ThreadPhase.StartMainThreadWritablePhase();
        }
    }
}
