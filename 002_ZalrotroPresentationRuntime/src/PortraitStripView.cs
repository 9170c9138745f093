using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Connection-status strip of class discs, one per roster entry.
    /// Roster size decides occupancy, never a hardcoded slot count; extra discs grow on demand
    /// and hide when unused.</summary>
    public sealed class PortraitStripView
    {
        public VisualElement Root { get; }

        /// <summary>Occupied-slot discs fire this with their player id when clickable (lobby drill-in).</summary>
        public event Action<int> Clicked;

        readonly List<ClassDiscElement> _discs = new List<ClassDiscElement>();
        bool _clickable;

        public PortraitStripView(string name)
        {
            Root = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            Root.AddToClassList("portrait-strip");
        }

        /// <summary>Discs stay click-passthrough unless enabled.</summary>
        public void SetClickable(bool clickable)
        {
            // A repeat call with the same value skips the loop over every disc.
            if (_clickable == clickable) return;
            _clickable = clickable;
            foreach (var disc in _discs)
                disc.pickingMode = clickable ? PickingMode.Position : PickingMode.Ignore;
        }

        public void Bind(IReadOnlyList<PortraitState> states)
        {
            // Discs only grow, never shrink; surplus discs are hidden below and reused when the
            // roster grows again.
            while (_discs.Count < states.Count)
            {
                var disc = new ClassDiscElement();
                disc.AddToClassList("portrait-disc");
                // New discs take the current clickable state so growth after SetClickable stays
                // consistent.
                disc.pickingMode = _clickable ? PickingMode.Position : PickingMode.Ignore;
                disc.RegisterCallback<ClickEvent>(_ =>
                {
                    // The click reads _clickable and userData at click time, so a disc reused for
                    // another slot reports its current player id.
                    if (_clickable && disc.userData is int id)
                        Clicked?.Invoke(id);
                });
                _discs.Add(disc);
                Root.Add(disc);
            }
            for (var i = 0; i < _discs.Count; i++)
            {
                var visible = i < states.Count;
                // An empty roster hides every disc but keeps them for reuse.
                _discs[i].style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                if (!visible) continue;
                var state = states[i];
                _discs[i].Bind(state.Abbreviation, state.Relation, state.Alive, state.Connected, state.IsSelf, state.ClassId, state.Sex);
                _discs[i].tooltip = state.Nickname;
                // Boxed player id read back by the click handler; set only for visible slots.
                _discs[i].userData = state.PlayerId;
            }
        }

        // Test seam: the live disc for a roster slot.
        public ClassDiscElement DiscAt(int index) => _discs[index];

        public int Count => _discs.Count;
    }
}
