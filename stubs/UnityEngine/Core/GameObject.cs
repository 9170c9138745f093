// Stand-in for the Unity engine (it can't be had here): GameObject, holding only what the client calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        bool m_activeSelf = true;
        internal Scene m_scene;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_scene = SceneManager.SceneForNewObjects;
            m_components.Add(new Transform { m_gameObject = this });
            s_all.Add(this);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => (Transform)m_components[0];
        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the tag
        /// manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Scene scene => transform.root.gameObject.m_scene;
        internal void SetScene(Scene s) { m_scene = s; foreach (Transform c in transform) c.gameObject.SetScene(s); }
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (var t = transform; t != null; t = t.m_parent) if (!t.gameObject.m_activeSelf) return false;
                return true;
            }
        }
        public void SetActive(bool value)
        {
            // On a destroyed object this just returns; Unity throws MissingReferenceException for
            // calls on a destroyed GameObject.
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            PlayerLoopCore.RefreshActivation(this);
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                var path = name.TrimStart('/');
                var parts = path.Split('/');
                foreach (var go in s_all.ToArray())
                {
                    if (!IsAlive(go) || go.transform.m_parent != null || go.name != parts[0]) continue;
                    var t = parts.Length == 1 ? go.transform : go.transform.Find(string.Join("/", parts.Skip(1)));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return s_all.ToArray().FirstOrDefault(g => IsAlive(g) && g.name == name && g.activeInHierarchy);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // MeshFilter and MeshRenderer come only from this hook, so when it is unset a
            // primitive gets just its collider, and a Plane or Quad gets a MeshCollider with no
            // mesh; Unity always adds both mesh components.
            PlayerLoopCore.PrimitiveBuilder?.Invoke(go, type);
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>()?.sharedMesh; break;
            }
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // A destroyed object gives null here, where Unity throws MissingReferenceException.
            if (m_destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(type))
            {
                var old = transform;
                if (type.IsInstanceOfType(old) || type == typeof(Transform)) return old;
                var nt = (Transform)Activator.CreateInstance(type, true);
                nt.m_gameObject = this;
                nt.TakeOver(old);
                m_components[0] = nt;
                old.m_destroyed = true;
                return nt;
            }
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            PlayerLoopCore.OnComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in m_components) if (IsAlive(c) && c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_components) if (IsAlive(c) && type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() => m_components.Where(IsAlive).OfType<T>().ToArray();

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in transform.m_children.ToArray())
                foreach (var g in c.gameObject.SelfAndDescendants()) yield return g;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var g in SelfAndDescendants()) { if (!includeInactive && !g.activeInHierarchy) continue; var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.m_parent) { if (!includeInactive && !t.gameObject.activeInHierarchy) continue; var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // Children first, then this object's components, then detach.
            foreach (var child in transform.m_children.ToArray()) child.gameObject.DestroyNow();
            PlayerLoopCore.DeactivateForDestroy(this);
            for (int i = m_components.Count - 1; i >= 1; i--) m_components[i].DestroyComponentNow();
            var tr = transform;
            if (tr.m_parent != null) tr.m_parent.m_children.Remove(tr);
            tr.m_parent = null;
            tr.m_destroyed = true;
            m_destroyed = true;
            s_all.Remove(this);
        }

        internal static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CloneShell(src, map);
            root.name = src.name + "(Clone)";
            var rt = root.transform;
            if (pos.HasValue) { rt.m_localPosition = pos.Value; rt.m_localRotation = rot.Value; }
            if (parent != null)
            {
                if (pos.HasValue) rt.SetParent(parent, true);
                else rt.SetParent(parent, worldStays);
            }
            // Copy fields, remapping references inside the cloned hierarchy, then wake components.
            foreach (var kv in map)
            {
                if (kv.Key is Component sc && kv.Value is Component dc && sc is not Transform) { CopyFields(sc, dc, map); dc.AfterStandInClone(); }
            }
            PlayerLoopCore.WakeCloned(root);
            return root;
        }
        static GameObject CloneShell(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            if (src.transform.GetType() != typeof(Transform)) go.AddComponent(src.transform.GetType());
            var t = go.transform; var st = src.transform;
            t.m_localPosition = st.m_localPosition; t.m_localRotation = st.m_localRotation; t.m_localScale = st.m_localScale;
            map[st] = t;
            foreach (var c in src.m_components.Skip(1))
            {
                if (!IsAlive(c)) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_gameObject = go;
                go.m_components.Add(nc);
                map[c] = nc;
            }
            foreach (var ch in st.m_children.ToArray())
            {
                var cg = CloneShell(ch.gameObject, map);
                cg.transform.m_parent = t; t.m_children.Add(cg.transform);
                s_all.Remove(cg); s_all.Add(cg);
            }
            return go;
        }
        // Engine components (this assembly) keep their whole state; script components get what Unity
        // serializes (public / [SerializeField] fields), deep-copied, on a fresh instance.
        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            bool engine = src.GetType().Assembly == typeof(GameObject).Assembly;
            for (var type = src.GetType(); type != null && type != typeof(Component) && type != typeof(Object); type = type.BaseType)
            {
                if (type == typeof(MonoBehaviour)) continue;
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (engine || type.Assembly == typeof(GameObject).Assembly) { f.SetValue(dst, Remap(f.GetValue(src), map)); continue; }
                    if (!IsUnitySerialized(f)) continue;
                    f.SetValue(dst, DeepCopy(f.GetValue(src), f.FieldType, map));
                }
            }
        }

        static bool IsUnitySerialized(FieldInfo f)
            => !f.IsInitOnly && !f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute), false)
               && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsCopyableType(f.FieldType, false);

        static bool IsCopyableType(Type t, bool inCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return !inCollection && t.GetArrayRank() == 1 && IsCopyableType(t.GetElementType(), true);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return !inCollection && IsCopyableType(t.GetGenericArguments()[0], true);
            if (t.Assembly == typeof(object).Assembly || t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            // Any value type outside the core library passes here; Unity serializes a custom
            // struct only when it carries [Serializable], so this copies some struct fields that
            // Instantiate in Unity would leave at their defaults.
            return t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object Remap(object v, Dictionary<Object, Object> map) => v is Object o && map.TryGetValue(o, out var mapped) ? mapped : v;

        static object DeepCopy(object v, Type t, Dictionary<Object, Object> map)
        {
            // A null field stays null in the copy; Unity's serializer gives a plain serializable
            // class field a new instance instead, so after Instantiate in Unity such a field is
            // not null.
            if (v == null || v is string || t.IsPrimitive || t.IsEnum) return v;
            if (v is Object) return Remap(v, map);
            if (v is Array a)
            {
                var el = t.GetElementType();
                var r = Array.CreateInstance(el, a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(DeepCopy(a.GetValue(i), el, map), i);
                return r;
            }
            if (v is System.Collections.IList list && t.IsGenericType)
            {
                var el = t.GetGenericArguments()[0];
                var r = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (var item in list) r.Add(DeepCopy(item, el, map));
                return r;
            }
            var copy = t.IsValueType ? v : Activator.CreateInstance(v.GetType(), true);
            if (t.IsValueType) return copy;
            for (var k = v.GetType(); k != null && k != typeof(object); k = k.BaseType)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsUnitySerialized(f)) f.SetValue(copy, DeepCopy(f.GetValue(v), f.FieldType, map));
            return copy;
        }
    }
}
