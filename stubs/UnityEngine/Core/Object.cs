// Stand-in for the Unity engine (it can't be had here): Object, holding only what the client calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int s_nextId;
        readonly int m_id = System.Threading.Interlocked.Increment(ref s_nextId);
        string m_name = "";
        internal bool m_destroyed;
        internal bool m_destroyQueued;

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override string ToString() => IsAlive(this) ? $"{name} ({GetType().FullName})" : "null";

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static implicit operator bool(Object o) => IsAlive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = !IsAlive(a), bn = !IsAlive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal virtual void DestroyNow() { m_destroyed = true; }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj) || obj.m_destroyQueued) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead."); return; }
            if (t > 0f) { PlayerLoopCore.QueueTimedDestroy(obj, Time.time + t); return; }
            obj.m_destroyQueued = true;
            PlayerLoopCore.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, and every live non-Transform object is destroyed
        /// at once. Unity refuses to destroy an asset with DestroyImmediate unless that flag is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead."); return; }
            obj.DestroyNow();
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.SetScene(SceneManagement.SceneManager.DontDestroyOnLoadScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateCore(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateCore(original, parent, false, null, null);

        static Object InstantiateCore(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) { var c = GameObject.CloneHierarchy(go, parent, worldStays, pos, rot); return c; }
            if (original is Component comp)
            {
                var c = GameObject.CloneHierarchy(comp.gameObject, parent, worldStays, pos, rot);
                int idx = comp.gameObject.m_components.IndexOf(comp);
                return c.m_components[idx];
            }
            var copy = (Object)original.MemberwiseCloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        internal object MemberwiseCloneObject()
        {
            var o = (Object)MemberwiseClone();
            typeof(Object).GetField("m_id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(o, System.Threading.Interlocked.Increment(ref s_nextId));
            return o;
        }

        static IEnumerable<Object> AllObjects(bool includeInactive)
        {
            var gos = GameObject.s_all.ToArray();
            for (int i = 0; i < gos.Length; i++)
            {
                var go = gos[i];
                if (go.m_destroyed) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                yield return go;
                var comps = go.m_components;
                for (int k = 0; k < comps.Count; k++) if (!comps[k].m_destroyed) yield return comps[k];
            }
            foreach (var so in ScriptableObject.s_all.ToArray()) if (IsAlive(so)) yield return so;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = AllObjects(findObjectsInactive == FindObjectsInactive.Include).OfType<T>();
            if (sortMode == FindObjectsSortMode.InstanceID) list = list.OrderBy(o => o.GetInstanceID());
            return list.ToArray();
        }
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => AllObjects(findObjectsInactive == FindObjectsInactive.Include).Where(type.IsInstanceOfType).ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => AllObjects(findObjectsInactive == FindObjectsInactive.Include).OfType<T>().FirstOrDefault();
        /// <summary>
        /// This stub returns whatever FindAnyObjectByType finds first, in enumeration order, with
        /// no InstanceID sort. Unity's FindFirstObjectByType returns the first object by
        /// InstanceID.
        /// </summary>
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
    }
}
