// Stand-in for the Unity engine (it can't be had here): Transform hierarchy and poses, holding only what the client calls.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        protected internal Transform() { }

        internal void TakeOver(Transform old)
        {
            m_localPosition = old.m_localPosition; m_localRotation = old.m_localRotation; m_localScale = old.m_localScale;
            m_parent = old.m_parent;
            if (m_parent != null) { int i = m_parent.m_children.IndexOf(old); if (i >= 0) m_parent.m_children[i] = this; }
            foreach (var c in old.m_children) { c.m_parent = this; m_children.Add(c); }
            old.m_children.Clear(); old.m_parent = null;
        }

        /// <summary>
        /// Only this transform's own setters and SetParent raise this flag. Moving or rotating a
        /// parent leaves its children's flags as they were, whereas Unity also marks the children.
        /// </summary>
        public bool hasChanged { get; set; }
        public Vector3 localPosition { get => m_localPosition; set { m_localPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_localRotation; set { m_localRotation = Quaternion.Normalize(value); hasChanged = true; } }
        public Vector3 localScale { get => m_localScale; set { m_localScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent != null ? m_parent.localToWorldMatrix * m : m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_parent != null ? m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition) : m_localPosition;
            set => localPosition = m_parent != null ? m_parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation;
            set => localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// This multiplies the local scales down the chain component by component and ignores
        /// rotation. Unity derives lossyScale from the world matrix, so the two differ for a
        /// rotated child under a parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale;
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void Rotate(Vector3 euler) => Rotate(euler, Space.Self);
        public void Rotate(Vector3 euler, Space relativeTo)
        {
            var q = Quaternion.Euler(euler);
            if (relativeTo == Space.Self) localRotation = m_localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        /// <summary>
        /// An index out of range throws the List's ArgumentOutOfRangeException here; Unity throws a
        /// UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_children[index];
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var p = parent;
            if (m_destroyed || ReferenceEquals(p, m_parent)) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot set a parent that is a child of this transform."); return; }
            Vector3 wp = default; Quaternion wr = default; Vector3 ws = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) { p.m_children.Add(this); m_gameObject.SetScene(p.gameObject.scene); }
            if (worldPositionStays)
            {
                rotation = wr; position = wp;
                var ps = p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(ps.x != 0 ? ws.x / ps.x : ws.x, ps.y != 0 ? ws.y / ps.y : ws.y, ps.z != 0 ? ws.z / ps.z : ws.z);
            }
            hasChanged = true;
            OnParentChanged();
            PlayerLoopCore.RefreshActivation(m_gameObject);
        }
        protected virtual void OnParentChanged() { }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                if (part == "..") { t = t.m_parent; if (t == null) return null; continue; }
                Transform next = null;
                foreach (var c in t.m_children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }
}
