// Stand-in for the Unity engine (it can't be had here): coroutines and yield instructions, holding only what the client calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_until;
                if (!wait) m_until = -1f;
                return wait;
            }
        }
        public override void Reset() { m_until = -1f; }
    }

    public class AsyncOperation : YieldInstruction
    {
        bool m_done;
        Action<AsyncOperation> m_completed;
        public bool isDone => m_done;
        internal void Complete()
        {
            if (m_done) return;
            m_done = true;
            var c = m_completed; m_completed = null;
            try { c?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal float m_waitUntil;
        internal int m_yieldFrame;
        internal bool m_done;
        internal Coroutine() { }
    }

    internal static class CoroutineRunner
    {
        internal enum Phase { Update, EndOfFrame }
        static readonly List<Coroutine> s_active = new List<Coroutine>();
        internal static Coroutine Current;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            owner.m_coroutines.Add(co);
            s_active.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            if (co.m_done) return;
            co.m_done = true;
            co.m_stack.Clear();
            s_active.Remove(co);
            co.m_owner?.m_coroutines.Remove(co);
        }

        // Runs the coroutine until it yields something to wait for, or finishes.
        static void Step(Coroutine co)
        {
            var prev = Current;
            Current = co;
            try
            {
                while (!co.m_done && co.m_stack.Count > 0)
                {
                    var top = co.m_stack.Peek();
                    bool more;
                    try { more = top.MoveNext(); }
                    catch (Exception e) { Debug.LogException(e); Stop(co); return; }
                    if (co.m_done) return;
                    if (!more) { co.m_stack.Pop(); continue; }
                    var y = top.Current;
                    if (y is IEnumerator nested && y is not CustomYieldInstruction) { co.m_stack.Push(nested); continue; }
                    co.m_wait = y;
                    co.m_yieldFrame = Time.frameCount;
                    if (y is WaitForSeconds w) co.m_waitUntil = Time.time + w.m_Seconds;
                    return;
                }
                Stop(co);
            }
            finally { Current = prev; }
        }

        static bool Ready(Coroutine co, Phase phase)
        {
            if (phase == Phase.Update && co.m_yieldFrame >= Time.frameCount) return false;
            switch (co.m_wait)
            {
                case WaitForEndOfFrame: return phase == Phase.EndOfFrame;
                case WaitForSeconds: return phase == Phase.Update && Time.time >= co.m_waitUntil;
                case CustomYieldInstruction c: return phase == Phase.Update && !c.keepWaiting;
                case Coroutine other: return phase == Phase.Update && other.m_done;
                case AsyncOperation op: return phase == Phase.Update && op.isDone;
                default: return phase == Phase.Update;
            }
        }

        internal static void ResumeAll(Phase phase)
        {
            foreach (var co in s_active.ToArray())
            {
                if (co.m_done) continue;
                var o = co.m_owner;
                if (o == null || o.m_destroyed || o.m_gameObject == null || !o.m_gameObject.activeInHierarchy) { Stop(co); continue; }
                if (!Ready(co, phase)) continue;
                co.m_wait = null;
                Step(co);
            }
        }
    }
}
