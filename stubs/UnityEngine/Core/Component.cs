// Stand-in for the Unity engine (it can't be had here): Component, Behaviour, MonoBehaviour, ScriptableObject, holding only what the client calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public bool CompareTag(string t) => m_gameObject.CompareTag(t);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            DestroyComponentNow();
        }
        /// <summary>Called on a clone after Instantiate copied the original's fields (engine components unshare their state here).</summary>
        internal virtual void AfterStandInClone() { }
        internal void DestroyComponentNow()
        {
            if (m_destroyed) return;
            PlayerLoopCore.OnComponentDestroying(this);
            m_destroyed = true;
            m_gameObject?.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; if (!m_destroyed) PlayerLoopCore.RefreshBehaviour(this); }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return CoroutineRunner.Start(this, routine);
        }
        /// <summary>
        /// A name that matches no method throws NullReferenceException here, where Unity logs that
        /// the coroutine couldn't be started.
        /// </summary>
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            var e = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            return StartCoroutine(e);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) CoroutineRunner.Stop(routine); }
        public void StopAllCoroutines() { foreach (var c in m_coroutines.ToArray()) CoroutineRunner.Stop(c); }
    }

    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> s_all = new List<ScriptableObject>();
        public ScriptableObject() { s_all.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            PlayerLoopCore.InvokeMessage(so, "Awake");
            PlayerLoopCore.InvokeMessage(so, "OnEnable");
            return so;
        }
        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            PlayerLoopCore.InvokeMessage(this, "OnDisable");
            PlayerLoopCore.InvokeMessage(this, "OnDestroy");
            m_destroyed = true;
            s_all.Remove(this);
        }
    }
}
