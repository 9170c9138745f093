// Stand-in for the Unity engine (it can't be had here): UnityEvent/UnityAction, holding only what the client calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        /// <summary>
        /// Listener exceptions are logged and later listeners still run; Unity lets the exception
        /// leave Invoke.
        /// </summary>
        public void Invoke() { foreach (var c in m_calls.ToArray()) { try { c(); } catch (Exception e) { Debug.LogException(e); } } }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var c in m_calls.ToArray()) { try { c(arg0); } catch (Exception e) { Debug.LogException(e); } } }
    }
}
