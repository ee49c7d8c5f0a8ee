// Stand-in for the Unity engine (headless): the frame loop, coroutines, Invoke and deferred destroys.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // A yield instruction the coroutine runner waits on while KeepWaiting.
    internal interface IWait { bool KeepWaiting { get; } }

    public sealed class Coroutine : IWait
    {
        internal bool done;
        internal Coroutine() { }
        bool IWait.KeepWaiting => !done;
    }

    public sealed class WaitForSeconds : IWait
    {
        readonly float seconds;
        double until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
        internal void Begin() => until = Time.timeAsDouble + seconds;
        bool IWait.KeepWaiting => Time.timeAsDouble < until - 1e-9;
    }

    public sealed class WaitForSecondsRealtime : IWait
    {
        readonly float seconds;
        double until;
        public WaitForSecondsRealtime(float time) { seconds = time; }
        internal void Begin() => until = Time.realtimeSinceStartup + seconds;
        bool IWait.KeepWaiting => Time.realtimeSinceStartup < until;
    }

    public sealed class WaitForEndOfFrame
    {
        public WaitForEndOfFrame() { }
    }

    internal static class Engine
    {
        sealed class Routine
        {
            internal MonoBehaviour owner;
            internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            internal object wait;
            internal Coroutine handle;
            internal int stepped;
            internal bool dead;
        }

        sealed class Pending { internal MonoBehaviour mb; internal string method; internal double at; }

        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly List<Pending> invokes = new List<Pending>();
        static readonly List<Object> destroyQueue = new List<Object>();
        internal static bool quit;
        internal static int exitCode;

        internal static void Register(MonoBehaviour mb) => behaviours.Add(mb);
        internal static void Unregister(MonoBehaviour mb) => behaviours.Remove(mb);
        internal static void QueueDestroy(Object o) => destroyQueue.Add(o);

        internal static void Quit(int code)
        {
            if (quit) return;
            quit = true;
            exitCode = code;
        }

        // The enabled, active and started behaviours in creation order.
        internal static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (var mb in behaviours) if (mb.started && !mb.destroyed && mb.isActiveAndEnabled) list.Add(mb);
            return list;
        }

        // Runs frames until Application.Quit; returns its exit code.
        internal static int Run()
        {
            // Each frame leaves background work (web requests, item downloads) a little real time, as the
            // player's real frames would; the simulated clock still advances a fixed step.
            while (!quit) { Step(); System.Threading.Thread.Sleep(1); }
            foreach (var mb in Live()) mb.Send("OnApplicationQuit");
            PlayerPrefs.Save();
            Console.Out.Flush();
            return exitCode;
        }

        internal static void Step()
        {
            Time.Advance();
            InputScript.BeginFrame(Time.frameCount);
            RunStarts();
            while (Time.fixedNow + Time.fixedDeltaTime <= Time.now + 1e-9)
            {
                Time.fixedNow += Time.fixedDeltaTime;
                Time.inFixed = true;
                Broadcast("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                Time.inFixed = false;
            }
            Broadcast("Update");
            RunInvokes();
            RunRoutines(false);
            Broadcast("LateUpdate");
            GuiDriver.Frame(Live());
            foreach (var a in InputScript.Frame)
                if (a[0] == "shot" && a.Length > 1) HeadlessScreen.Write(a[1]);
            RunRoutines(true);
            FlushDestroys();
            foreach (var a in InputScript.Frame) if (a[0] == "quit") Quit(0);
        }

        static void Broadcast(string message)
        {
            foreach (var mb in Live()) if (!mb.destroyed && mb.isActiveAndEnabled) mb.Send(message);
        }

        static void RunStarts()
        {
            for (bool any = true; any;)
            {
                any = false;
                foreach (var mb in behaviours.ToArray())
                    if (!mb.started && !mb.destroyed && mb.isActiveAndEnabled) { mb.started = any = true; mb.Send("Start"); }
            }
        }

        internal static void AddInvoke(MonoBehaviour mb, string method, float delay) =>
            invokes.Add(new Pending { mb = mb, method = method, at = Time.timeAsDouble + delay });

        static void RunInvokes()
        {
            foreach (var p in invokes.ToArray())
            {
                if (p.at > Time.timeAsDouble + 1e-9) continue;
                invokes.Remove(p);
                if (!p.mb.destroyed) p.mb.Send(p.method);
            }
        }

        internal static Coroutine StartRoutine(MonoBehaviour mb, IEnumerator e)
        {
            var r = new Routine { owner = mb, handle = new Coroutine() };
            r.stack.Push(e);
            if (Advance(r)) routines.Add(r);
            return r.handle;
        }

        internal static void StopCoroutines(MonoBehaviour mb)
        {
            foreach (var r in routines) if (r.owner == mb) Kill(r);
            routines.RemoveAll(r => r.dead);
        }

        static void Kill(Routine r) { r.dead = true; r.handle.done = true; }

        // Runs the routine to its next yield; false when it has finished.
        static bool Advance(Routine r)
        {
            r.stepped = Time.frameCount;
            r.wait = null;
            while (true)
            {
                var top = r.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Kill(r); return false; }
                if (!more)
                {
                    r.stack.Pop();
                    if (r.stack.Count == 0) { Kill(r); return false; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator inner) { r.stack.Push(inner); continue; }
                if (y is WaitForSeconds ws) ws.Begin();
                if (y is WaitForSecondsRealtime wr) wr.Begin();
                r.wait = y;
                return true;
            }
        }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (var r in routines.ToArray())
            {
                if (r.dead) continue;
                if (r.owner.destroyed || !r.owner.gameObject.activeInHierarchy) { Kill(r); continue; }
                bool eof = r.wait is WaitForEndOfFrame;
                if (eof != endOfFrame || !eof && r.stepped == Time.frameCount) continue;
                if (r.wait is IWait w && w.KeepWaiting) continue;
                Advance(r);
            }
            routines.RemoveAll(r => r.dead);
        }

        static void FlushDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                var list = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in list) o.DestroyNow();
            }
        }
    }
}
