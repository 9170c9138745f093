/*
 * Does a breadth-first walk over every object reachable from the roots, recording for each object
 * the object and field name it was first reached through. Static fields are visited first, then
 * the live roots. While the queue drains, destroyed Unity objects are counted by type name, and up
 * to MaxPaths of them, together with WarlockRigPrefabSet and KeyposeClassSkin instances, are kept
 * as hits. Each hit's chain is then rebuilt by following the parent map back to its root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zalrotro.Presentation.Runtime
{
    // Investigation aid: walk the managed graph (static fields of every loaded type, plus the given
    // live roots) with reference tracking, and report WHY destroyed UnityEngine.Objects and rig
    // prefab sets / class skins are still reachable, as the chain of fields leading to each.
    internal static class MemDumpRetainers
    {
        /// <summary>
        /// Cap on visited objects: once parent holds more than this, Visit drops new objects and
        /// the report covers only part of the graph.
        /// </summary>
        private const int MaxObjects = 4000000;
        /// <summary>
        /// Caps only the printed chains; the dead-by-type counts still include every destroyed
        /// object found.
        /// </summary>
        private const int MaxPaths = 40;

        /// <summary>
        /// Instance field lists per type, filled by FieldsOf and kept across Report calls.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();

        public static string Report(IEnumerable<UnityEngine.Object> liveRoots)
        {
            // Keyed by reference identity so that types overriding Equals, UnityEngine.Object
            // among them, never merge distinct objects; roots get a null predecessor.
            var parent = new Dictionary<object, (object from, string via)>(new RefEq());
            var queue = new Queue<object>();
            void Visit(object o, object from, string via)
            {
                // Recording the parent before enqueueing means each object is queued at most once,
                // and its first path wins.
                if (o == null || parent.ContainsKey(o) || parent.Count > MaxObjects) return;
                var t = o.GetType();
                // Skipped values get no parent entry, so they never appear in a chain and their
                // contents are not walked.
                if (t.IsPrimitive || t.IsEnum || o is string || o is Type || o is MemberInfo || o is Module || o is Assembly || t.IsPointer) return;
                parent[o] = (from, via);
                queue.Enqueue(o);
            }
            // Static roots of every type in every loaded assembly.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                {
                    if (t == null || t.ContainsGenericParameters) continue;
                    FieldInfo[] fis;
                    try { fis = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly); } catch { continue; }
                    foreach (var fi in fis)
                    {
                        if (fi.IsLiteral || fi.FieldType.IsPrimitive) continue;
                        object v;
                        try { v = fi.GetValue(null); } catch { continue; }
                        Visit(v, null, "static " + t.FullName + "." + fi.Name);
                    }
                }
            }
            // Roots come after statics, so an object already reachable from a static keeps its
            // static chain.
            foreach (var r in liveRoots) if (r != null) Visit(r, null, "live " + r.GetType().Name + " '" + r.name + "'");

            var hits = new List<object>();
            var deadByType = new Dictionary<string, int>();
            while (queue.Count > 0)
            {
                var o = queue.Dequeue();
                // A destroyed object's managed wrapper survives and compares equal to null; its
                // fields are still walked below.
                if (o is UnityEngine.Object uo && uo == null)
                {
                    string n = uo.GetType().Name;
                    deadByType.TryGetValue(n, out int c); deadByType[n] = c + 1;
                    if (hits.Count < MaxPaths) hits.Add(o);
                }
                else if (o is WarlockRigPrefabSet || o is KeyposeClassSkin)
                {
                    if (hits.Count < MaxPaths) hits.Add(o);
                }
                // Only one-dimensional arrays of non-primitive elements are walked, with "[i]"
                // labels; the continue skips field reflection for every array.
                if (o is Array arr)
                {
                    var et = arr.GetType().GetElementType();
                    if (!et.IsPrimitive && !et.IsPointer && !et.IsEnum && arr.Rank == 1)
                        try { for (int i = 0; i < arr.Length; i++) Visit(arr.GetValue(i), o, "[" + i + "]"); } catch { }
                    continue;
                }
                foreach (var fi in FieldsOf(o.GetType()))
                {
                    object v;
                    try { v = fi.GetValue(o); } catch { continue; }
                    Visit(v, o, fi.Name);
                }
            }
            var sb = new StringBuilder();
            sb.Append("visited=").Append(parent.Count).Append(" dead=");
            foreach (var kv in deadByType) sb.Append(kv.Key).Append(':').Append(kv.Value).Append(' ');
            sb.Append('\n');
            foreach (var leaf in hits)
            {
                var chain = new List<string>();
                object cur = leaf;
                // Every hit was visited, so parent[cur] exists; the walk ends at a root (from is
                // null) or after 60 links.
                while (cur != null && chain.Count < 60)
                {
                    var (from, via) = parent[cur];
                    chain.Add(via + " -> " + cur.GetType().Name);
                    cur = from;
                }
                // Reversed so each line reads root first, such as "static A.b -> C | d -> E".
                chain.Reverse();
                sb.Append(string.Join(" | ", chain)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Walks base types because DeclaredOnly with NonPublic would otherwise miss private fields
        /// declared in base classes.
        /// </summary>
        private static FieldInfo[] FieldsOf(Type t)
        {
            if (Fields.TryGetValue(t, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var c = t; c != null; c = c.BaseType)
                foreach (var fi in c.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (!fi.FieldType.IsPrimitive && !fi.FieldType.IsEnum && !fi.FieldType.IsPointer && fi.FieldType != typeof(string)) list.Add(fi);
            return Fields[t] = list.ToArray();
        }

        private sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            /// <summary>
            /// Identity hash that ignores overrides, matching the ReferenceEquals test above.
            /// </summary>
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
    }
}
