// Stand-in for the Unity engine (UI Toolkit queries): Q/Query by type, name and classes, depth-first from the root (root included).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Only the name and class filters given at creation are applied. Unity's UQueryBuilder also
    /// offers chained filters and steps such as Name, Class, Where, Children and Descendents, which
    /// this stub lacks.
    /// </summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement m_Root;
        private readonly string m_Name;
        private readonly string[] m_Classes;

        internal UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            m_Root = root; m_Name = name; m_Classes = classes;
        }

        internal void Collect(List<T> into, bool firstOnly)
        {
            if (m_Root != null) Walk(m_Root, into, firstOnly);
        }

        private bool Walk(VisualElement e, List<T> into, bool firstOnly)
        {
            if (e is T t && Matches(e))
            {
                into.Add(t);
                if (firstOnly) return true;
            }
            if (e.m_Children != null)
                foreach (var c in e.m_Children)
                    if (Walk(c, into, firstOnly)) return true;
            return false;
        }

        private bool Matches(VisualElement e)
        {
            if (!string.IsNullOrEmpty(m_Name) && e.name != m_Name) return false;
            if (m_Classes != null)
                foreach (var c in m_Classes)
                    if (!string.IsNullOrEmpty(c) && !e.ClassListContains(c)) return false;
            return true;
        }

        public List<T> ToList()
        {
            var l = new List<T>();
            Collect(l, false);
            return l;
        }

        public void ForEach(Action<T> funcCall)
        {
            foreach (var e in ToList()) funcCall(e);
        }

        public List<T2> ForEach<T2>(Func<T, T2> f)
        {
            var r = new List<T2>();
            foreach (var e in ToList()) r.Add(f(e));
            return r;
        }

        public T First()
        {
            var l = new List<T>();
            Collect(l, true);
            return l.Count > 0 ? l[0] : null;
        }
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className == null ? null : new[] { className }).First();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
            => new UQueryBuilder<VisualElement>(e, name, className == null ? null : new[] { className }).First();

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className == null ? null : new[] { className });

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null)
            => new UQueryBuilder<VisualElement>(e, name, className == null ? null : new[] { className });
    }
}
