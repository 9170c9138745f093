// Stand-in for the Unity engine (UI Toolkit events): events are dispatched for real along the element tree.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp }
    public enum MouseButton { LeftMouse = 0, RightMouse = 1, MiddleMouse = 2 }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler { }

    public abstract class EventBase : IDisposable
    {
        private static long s_NextTypeId;
        internal static long RegisterEventType() => ++s_NextTypeId;

        public abstract long eventTypeId { get; }
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        /// <summary>Input events (pointer, click, key, wheel) skip handlers on disabled elements.</summary>
        internal virtual bool isInputEvent => false;

        /// <summary>
        /// No StopImmediatePropagation exists here, so isImmediatePropagationStopped stays false
        /// and the checks on it in HandleEvent and Invoke never stop anything; Unity sets it from
        /// that method.
        /// </summary>
        public void StopPropagation() => isPropagationStopped = true;
        public void PreventDefault() => isDefaultPrevented = true;

        protected virtual void Init()
        {
            target = null; currentTarget = null; propagationPhase = PropagationPhase.None;
            isPropagationStopped = false; isImmediatePropagationStopped = false; isDefaultPrevented = false;
        }

        internal virtual void OnCurrentTargetChanged() { }

        public virtual void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        private static readonly long s_TypeId = RegisterEventType();
        public static long TypeId() => s_TypeId;
        public override long eventTypeId => s_TypeId;

        protected EventBase() { Init(); }

        public static T GetPooled()
        {
            // Each call builds a fresh event and nothing is pooled, and Dispose has an empty body
            // that returns nothing to a pool, whereas Unity reuses released events.
            var e = new T();
            e.Init();
            return e;
        }

        protected override void Init()
        {
            base.Init();
            LocalInit();
        }

        protected virtual void LocalInit() { }
    }

    /// <summary>Pointer events: positions in panel space (localPosition relative to the current target).</summary>
    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }
        internal override bool isInputEvent => true;

        protected override void LocalInit()
        {
            bubbles = true; tricklesDown = true;
            position = default; localPosition = default; button = -1; pressedButtons = 0; clickCount = 0; modifiers = EventModifiers.None;
        }

        internal override void OnCurrentTargetChanged()
        {
            if (currentTarget is VisualElement ve)
            {
                Rect wb = ve.worldBound;
                localPosition = new Vector3(position.x - wb.x, position.y - wb.y, position.z);
            }
        }

        /// <summary>From an IMGUI mouse event: its button, position, modifiers and click count.</summary>
        public static T GetPooled(Event systemEvent)
        {
            T e = GetPooled();
            if (systemEvent == null) return e;
            e.button = systemEvent.button;
            e.position = systemEvent.mousePosition;
            e.localPosition = systemEvent.mousePosition;
            e.modifiers = systemEvent.modifiers;
            e.clickCount = systemEvent.clickCount;
            if (systemEvent.type == EventType.MouseDown) e.pressedButtons = 1 << systemEvent.button;
            return e;
        }

        /// <summary>Stand-in helper: a pointer event at a panel position.</summary>
        internal static T Make(Vector2 panelPosition, int button, int pressedButtons, int clickCount, EventModifiers modifiers)
        {
            T e = GetPooled();
            e.position = panelPosition; e.localPosition = panelPosition;
            e.button = button; e.pressedButtons = pressedButtons; e.clickCount = clickCount; e.modifiers = modifiers;
            return e;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }

    /// <summary>Sent to an element the pointer has entered (each entered ancestor gets its own); does not propagate.</summary>
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        protected override void LocalInit() { base.LocalInit(); bubbles = false; tricklesDown = false; }
    }

    /// <summary>Sent to an element the pointer has left (each left ancestor gets its own); does not propagate.</summary>
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        protected override void LocalInit() { base.LocalInit(); bubbles = false; tricklesDown = false; }
    }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    /// <summary>
    /// Here the event derives from the pointer base; in Unity, WheelEvent is a mouse event built on
    /// MouseEventBase.
    /// </summary>
    public sealed class WheelEvent : PointerEventBase<WheelEvent>
    {
        public Vector3 delta { get; set; }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        internal override bool isInputEvent => true;

        protected override void LocalInit()
        {
            bubbles = true; tricklesDown = true;
            keyCode = KeyCode.None; character = '\0'; modifiers = EventModifiers.None;
        }

        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            T e = GetPooled();
            e.character = c; e.keyCode = keyCode; e.modifiers = modifiers;
            return e;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; set; }

        protected override void LocalInit() { bubbles = true; tricklesDown = true; }

        public static T GetPooled(IEventHandler target, Focusable relatedTarget)
        {
            T e = GetPooled();
            e.target = target; e.relatedTarget = relatedTarget;
            return e;
        }
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }

        protected override void LocalInit() { bubbles = true; tricklesDown = true; previousValue = default; newValue = default; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue; e.newValue = newValue;
            return e;
        }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            var e = GetPooled();
            e.oldRect = oldRect; e.newRect = newRect;
            return e;
        }
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private readonly List<(long TypeId, Delegate Key, TrickleDown Phase, Action<EventBase> Invoke)> m_Callbacks =
            new List<(long, Delegate, TrickleDown, Action<EventBase>)>();

        /// <summary>Adds a callback for one event type and phase; the same callback twice is kept once.</summary>
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            long id = EventBase<TEventType>.TypeId();
            foreach (var c in m_Callbacks)
                if (c.TypeId == id && c.Phase == useTrickleDown && Equals(c.Key, callback)) return;
            m_Callbacks.Add((id, callback, useTrickleDown, e => callback((TEventType)e)));
        }

        public abstract void SendEvent(EventBase e);

        /// <summary>Runs this handler's callbacks for the event's current phase (at the target: trickle-down ones, then bubble-up ones).</summary>
        public virtual void HandleEvent(EventBase evt)
        {
            if (evt == null || m_Callbacks.Count == 0) return;
            switch (evt.propagationPhase)
            {
                case PropagationPhase.TrickleDown: Invoke(evt, TrickleDown.TrickleDown); break;
                case PropagationPhase.BubbleUp: Invoke(evt, TrickleDown.NoTrickleDown); break;
                case PropagationPhase.AtTarget:
                    Invoke(evt, TrickleDown.TrickleDown);
                    if (!evt.isImmediatePropagationStopped) Invoke(evt, TrickleDown.NoTrickleDown);
                    break;
            }
        }

        private void Invoke(EventBase evt, TrickleDown phase)
        {
            // a snapshot: callbacks may register more while running
            foreach (var c in m_Callbacks.ToArray())
            {
                if (c.TypeId != evt.eventTypeId || c.Phase != phase) continue;
                c.Invoke(evt);
                if (evt.isImmediatePropagationStopped) return;
            }
        }

        protected virtual void ExecuteDefaultActionAtTarget(EventBase evt) { }

        internal void RunDefaultActions(EventBase evt)
        {
            evt.propagationPhase = PropagationPhase.DefaultActionAtTarget;
            ExecuteDefaultActionAtTarget(evt);
        }
    }

    internal static class EventDispatch
    {
        /// <summary>Trickle-down from the root, at-target, bubble-up, then the target's default actions.</summary>
        public static void Dispatch(EventBase evt, VisualElement target)
        {
            if (evt == null || target == null) return;
            evt.target ??= target;
            var path = new List<VisualElement>();
            for (var p = target.hierarchy.parent; p != null; p = p.hierarchy.parent) path.Add(p);
            bool input = evt.isInputEvent;

            if (evt.tricklesDown)
            {
                evt.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                    Invoke(evt, path[i], input);
            }
            if (!evt.isPropagationStopped)
            {
                evt.propagationPhase = PropagationPhase.AtTarget;
                Invoke(evt, target, input);
            }
            if (evt.bubbles)
            {
                evt.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = 0; i < path.Count && !evt.isPropagationStopped; i++)
                    Invoke(evt, path[i], input);
            }
            evt.currentTarget = target;
            if (!evt.isDefaultPrevented && (!input || target.enabledInHierarchy))
                target.RunDefaultActions(evt);
            evt.propagationPhase = PropagationPhase.None;
            evt.currentTarget = null;
        }

        private static void Invoke(EventBase evt, VisualElement e, bool input)
        {
            if (input && !e.enabledInHierarchy) return;
            evt.currentTarget = e;
            evt.OnCurrentTargetChanged();
            e.HandleEvent(evt);
        }
    }
}
