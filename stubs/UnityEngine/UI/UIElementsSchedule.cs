// Stand-in for the Unity engine (UI Toolkit scheduler + per-frame UI update): the player loop calls UiStandInScheduler.Tick once a frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduledItem
    {
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        private readonly VisualElement m_Owner;
        internal Scheduler(VisualElement owner) { m_Owner = owner; }

        public IVisualElementScheduledItem Execute(Action updateEvent) => new ScheduledItem(m_Owner, updateEvent);
    }

    /// <summary>Runs once after its delay (next update by default), or every interval; Pause stops it, ExecuteLater restarts it.</summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly VisualElement m_Element;
        private readonly Action m_Action;
        private long m_Delay, m_Interval, m_Start, m_LastRun;
        private bool m_RanOnce, m_Active;

        internal ScheduledItem(VisualElement element, Action action)
        {
            m_Element = element;
            m_Action = action;
            Start();
        }

        private void Start()
        {
            m_Start = m_LastRun = UiStandInScheduler.NowMs;
            m_RanOnce = false;
            if (m_Active) return;
            m_Active = true;
            UiStandInScheduler.s_Items.Add(this);
        }

        public void Pause()
        {
            if (!m_Active) return;
            m_Active = false;
            UiStandInScheduler.s_Items.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            m_Delay = delayMs;
            Start();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs) { m_Delay = delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { m_Interval = Math.Max(0, intervalMs); return this; }

        /// <summary>Runs when due; an item of an element off every panel waits until it is on one.</summary>
        internal void Tick(long now)
        {
            if (!m_Active || m_Element.panel == null) return;
            if (now < (m_RanOnce ? m_LastRun + m_Interval : m_Start + m_Delay)) return;
            m_LastRun = now;
            m_RanOnce = true;
            if (m_Interval <= 0) Pause();
            m_Action();
        }
    }

    /// <summary>The per-frame UI update the player loop calls: layout, geometry events, repaint callbacks, scheduled items.</summary>
    public static class UiStandInScheduler
    {
        internal static readonly List<ScheduledItem> s_Items = new List<ScheduledItem>();
        private static long s_Now;

        /// <summary>The scheduler clock in ms (the last value handed to Tick).</summary>
        public static long NowMs => s_Now;

        /// <summary>Call once per frame with the player's clock in milliseconds.</summary>
        public static void Tick(long nowMs)
        {
            s_Now = nowMs;
            try { UnityEngine.UI.UguiStandIn.LayoutAll(); }
            catch (Exception e) { Debug.LogException(e); }
            UpdatePanels();
            foreach (var item in s_Items.ToArray())
            {
                try { item.Tick(nowMs); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Lays every panel out at the screen size and runs generateVisualContent of dirty elements.</summary>
        private static void UpdatePanels()
        {
            foreach (var panel in Panel.s_All.ToArray())
            {
                if (panel.settings == null)
                {
                    // its PanelSettings was destroyed
                    panel.Dispose();
                    continue;
                }
                try
                {
                    LayoutEngine.LayoutPanel(panel, Screen.width, Screen.height);
                    Repaint(panel.visualTree);
                }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private static void Repaint(VisualElement e)
        {
            if (e.style.display.keyword == StyleKeyword.Undefined && e.style.display.value == DisplayStyle.None) return;
            if (e.m_RepaintDirty)
            {
                e.m_RepaintDirty = false;
                e.generateVisualContent?.Invoke(new MeshGenerationContext(e));
            }
            if (e.m_Children != null) foreach (var c in e.m_Children.ToArray()) Repaint(c);
        }
    }
}
