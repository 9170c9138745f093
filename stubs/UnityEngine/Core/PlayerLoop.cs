// Stand-in for the Unity engine (it can't be had here): the script lifecycle and player loop, holding only what the client calls.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class PlayerLoopCore
    {
        internal sealed class Entry
        {
            public MonoBehaviour mb; public int order; public long seq;
            public bool awoken, enabledCalled, started;
        }

        static readonly Dictionary<MonoBehaviour, Entry> s_entries = new Dictionary<MonoBehaviour, Entry>(ReferenceEqualityComparer.Instance);
        static readonly List<Entry> s_ordered = new List<Entry>();
        static long s_seq;
        static readonly List<Object> s_destroyQueue = new List<Object>();
        static readonly List<(Object obj, float at)> s_timedDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        internal static Action<GameObject, PrimitiveType> PrimitiveBuilder;

        internal static MethodInfo FindMessage(Type t, string name)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((t, name), out var m)) return m;
                for (var k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject) && k != typeof(object); k = k.BaseType)
                {
                    m = k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && (x.GetParameters().Length == 0 || name.StartsWith("OnApplication", StringComparison.Ordinal) && x.GetParameters().Length == 1));
                    if (m != null) break;
                }
                s_methods[(t, name)] = m;
                return m;
            }
        }

        internal static object InvokeMessage(object target, string name, params object[] args)
        {
            var m = FindMessage(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, m.GetParameters().Length == 0 ? null : args, null); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        static int OrderOf(Type t) => t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        internal static void OnComponentAdded(Component c)
        {
            if (c is Camera cam) Camera.s_cameras.Add(cam);
            if (c is not MonoBehaviour mb) return;
            var e = new Entry { mb = mb, order = OrderOf(mb.GetType()), seq = ++s_seq };
            s_entries[mb] = e;
            int i = s_ordered.Count;
            while (i > 0 && s_ordered[i - 1].order > e.order) i--;
            s_ordered.Insert(i, e);
            Refresh(e);
        }

        internal static void WakeCloned(GameObject root)
        {
            foreach (var go in root.SelfAndDescendants().ToArray())
                foreach (var c in go.m_components.ToArray())
                    if (c is not Transform && !(c is MonoBehaviour m && s_entries.ContainsKey(m))) OnComponentAdded(c);
        }

        internal static void RefreshActivation(GameObject go)
        {
            if (go == null) return;
            foreach (var g in go.SelfAndDescendants().ToArray())
                foreach (var c in g.m_components.ToArray())
                    if (c is MonoBehaviour mb && s_entries.TryGetValue(mb, out var e)) Refresh(e);
        }

        internal static void RefreshBehaviour(Behaviour b)
        {
            if (b is MonoBehaviour mb && s_entries.TryGetValue(mb, out var e)) Refresh(e);
        }

        static void Refresh(Entry e)
        {
            var mb = e.mb;
            if (mb.m_destroyed) return;
            bool active = mb.m_gameObject != null && mb.m_gameObject.activeInHierarchy;
            if (active && !e.awoken)
            {
                e.awoken = true;
                InvokeMessage(mb, "Awake");
                if (mb.m_destroyed) return;
                active = mb.m_gameObject.activeInHierarchy;
            }
            bool want = active && mb.enabled;
            if (want && !e.enabledCalled) { e.enabledCalled = true; InvokeMessage(mb, "OnEnable"); }
            else if (!want && e.enabledCalled) { e.enabledCalled = false; InvokeMessage(mb, "OnDisable"); }
            if (!active) mb.StopAllCoroutines();
        }

        internal static void DeactivateForDestroy(GameObject go)
        {
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && s_entries.TryGetValue(mb, out var e) && e.enabledCalled) { e.enabledCalled = false; InvokeMessage(mb, "OnDisable"); }
        }

        internal static void OnComponentDestroying(Component c)
        {
            if (c is Camera cam) Camera.s_cameras.Remove(cam);
            if (c is not MonoBehaviour mb) return;
            if (!s_entries.TryGetValue(mb, out var e)) return;
            if (e.enabledCalled) { e.enabledCalled = false; InvokeMessage(mb, "OnDisable"); }
            mb.StopAllCoroutines();
            if (e.awoken) InvokeMessage(mb, "OnDestroy");
            s_entries.Remove(mb);
            s_ordered.Remove(e);
        }

        internal static void QueueDestroy(Object o) { lock (s_destroyQueue) s_destroyQueue.Add(o); }
        internal static void QueueTimedDestroy(Object o, float at) { s_timedDestroy.Add((o, at)); }

        internal static void ProcessDestroyQueue()
        {
            for (int guard = 0; guard < 16; guard++)
            {
                Object[] batch;
                lock (s_destroyQueue) { if (s_destroyQueue.Count == 0) return; batch = s_destroyQueue.ToArray(); s_destroyQueue.Clear(); }
                foreach (var o in batch) if (!o.m_destroyed) o.DestroyNow();
            }
        }

        static void ProcessTimedDestroys()
        {
            for (int i = s_timedDestroy.Count - 1; i >= 0; i--)
            {
                var (o, at) = s_timedDestroy[i];
                if (Time.time >= at) { s_timedDestroy.RemoveAt(i); Object.Destroy(o); }
            }
        }

        internal static void RunStarts()
        {
            foreach (var e in s_ordered.ToArray())
            {
                if (e.started || !e.awoken || !e.mb.isActiveAndEnabled || !s_entries.ContainsKey(e.mb)) continue;
                e.started = true;
                var r = InvokeMessage(e.mb, "Start");
                if (r is IEnumerator en && e.mb.isActiveAndEnabled) e.mb.StartCoroutine(en);
            }
        }

        static void RunPhase(string message)
        {
            foreach (var e in s_ordered.ToArray())
            {
                if (!e.started || !e.mb.isActiveAndEnabled || !s_entries.ContainsKey(e.mb)) continue;
                if (FindMessage(e.mb.GetType(), message) == null) continue;
                InvokeMessage(e.mb, message);
            }
        }

        internal static void Broadcast(string message, params object[] args)
        {
            foreach (var e in s_ordered.ToArray())
                if (e.awoken && !e.mb.m_destroyed) InvokeMessage(e.mb, message, args);
        }

        internal static void Frame()
        {
            Time.BeginFrame();
            Input.BeginFrame();
            SceneManager.ProcessPending();
            ProcessTimedDestroys();
            RunStarts();
            // No FixedUpdate phase runs in this loop. Unity calls FixedUpdate on its fixed
            // timestep before Update.
            RunPhase("Update");
            CoroutineRunner.ResumeAll(CoroutineRunner.Phase.Update);
            MainThreadContext.Pump();
            StandInPlayer.InvokeFrameHooks();
            RunPhase("LateUpdate");
            Event.RunGuiPass(() => RunPhase("OnGUI"));
            ProcessDestroyQueue();
            CoroutineRunner.ResumeAll(CoroutineRunner.Phase.EndOfFrame);
            ProcessDestroyQueue();
        }

        /// <summary>Quit: OnApplicationQuit and Application.quitting, then every object is destroyed.</summary>
        internal static void Shutdown()
        {
            Broadcast("OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (var go in GameObject.s_all.ToArray())
                if (!go.m_destroyed && go.transform.m_parent == null) go.DestroyNow();
        }

        internal static void DestroyAllInScenes(Func<Scene, bool> which)
        {
            foreach (var go in GameObject.s_all.ToArray())
                if (!go.m_destroyed && go.transform.m_parent == null && which(go.scene)) go.DestroyNow();
        }
    }

    /// <summary>Posts continuations (e.g. after an await) to the main thread; pumped once per frame.</summary>
    internal sealed class MainThreadContext : SynchronizationContext
    {
        static readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> s_queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        internal static int MainThreadId;
        internal static readonly MainThreadContext Instance = new MainThreadContext();

        public override void Post(SendOrPostCallback d, object state) => s_queue.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == MainThreadId) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Exception err = null;
            s_queue.Enqueue((s => { try { d(s); } catch (Exception e) { err = e; } finally { done.Set(); } }, state));
            done.Wait();
            if (err != null) throw err;
        }
        public override SynchronizationContext CreateCopy() => this;

        internal static void Install()
        {
            MainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(Instance);
        }

        internal static void Pump()
        {
            if (SynchronizationContext.Current != Instance) SynchronizationContext.SetSynchronizationContext(Instance);
            int n = s_queue.Count;
            for (int i = 0; i < n && s_queue.TryDequeue(out var item); i++)
            {
                try { item.cb(item.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
