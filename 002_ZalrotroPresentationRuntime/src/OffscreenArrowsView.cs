using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>One placed arrow chip model.
    /// Issued ping chips also carry the issuer's name badge, tinted by the ping kind.</summary>
    public readonly struct ArrowChipState
    {
        public readonly int PlayerId;
        public readonly ArrowPlacement Placement;
        public readonly string Label;
        /// <summary>The issuer's nickname badge; empty for personal pins.</summary>
        public readonly string Badge;
        /// <summary>Issued-ping kind tinting the badge; null for non-pings.</summary>
        public readonly PingKind? BadgeKind;

        public ArrowChipState(int playerId, ArrowPlacement placement, string label, string badge = "",
            PingKind? badgeKind = null)
        {
            PlayerId = playerId;
            Placement = placement;
            Label = label;
            // A null badge becomes empty so Bind can read its Length without a null check.
            Badge = badge ?? "";
            BadgeKind = badgeKind;
        }
    }

    /// <summary>The world-navigation layer: off-screen chips pinned on the screen border, the wedge
    /// pointing in the world direction.</summary>
    public sealed class OffscreenArrowsView
    {
        public const string RootName = "arrow-layer";

        public VisualElement Root { get; }

        public int Count => _chips.Count;
        public VisualElement ChipAt(int index) => _chips[index].Root;
        /// <summary>
        /// Reports empty while the badge is hidden, even if stale text remains on the label.
        /// </summary>
        public string BadgeAt(int index) => _chips[index].Badge.style.display != DisplayStyle.None
            ? _chips[index].Badge.text : "";

        readonly List<Chip> _chips = new List<Chip>();

        sealed class Chip
        {
            public VisualElement Root;
            public TriangleElement Arrow;
            public VisualElement Pill;
            public Label Label;
            public Label Badge;
        }

        public OffscreenArrowsView()
        {
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList(RootName);
        }

        /// <summary>Places each chip at its border point, turns the wedge onto the world direction and
        /// pushes the pill back along the opposite direction so it clears the ring.</summary>
        public void Bind(IReadOnlyList<ArrowChipState> states)
        {
            while (_chips.Count < states.Count) _chips.Add(Build());
            // Chips only grow; extras are hidden and kept for reuse.
            for (var i = 0; i < _chips.Count; i++)
            {
                var chip = _chips[i];
                var visible = i < states.Count;
                chip.Root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                if (!visible) continue;
                var state = states[i];
                if (chip.Label.text != state.Label) chip.Label.text = state.Label;
                if (chip.Badge.text != state.Badge) chip.Badge.text = state.Badge;
                var hasBadge = state.Badge.Length > 0;
                // An empty badge hides the badge label entirely.
                chip.Badge.style.display = hasBadge ? DisplayStyle.Flex : DisplayStyle.None;
                if (hasBadge)
                    chip.Badge.style.backgroundColor = state.BadgeKind.HasValue
                        ? new StyleColor(PingGlyphs.TintOf(state.BadgeKind.Value))
                        : new StyleColor(StyleKeyword.Null);   // personal pins keep the stylesheet's colour
                // The chip root sits at the border point; the wedge is rotated to the world
                // heading around it.
                chip.Root.style.left = state.Placement.X;
                chip.Root.style.top = state.Placement.Y;
                chip.Arrow.style.rotate = new Rotate(new Angle(state.Placement.AngleDegrees, AngleUnit.Degree));

                const float ringMargin = 16f;
                var radians = state.Placement.AngleDegrees * Mathf.Deg2Rad;
                var unitX = Mathf.Cos(radians);
                var unitY = Mathf.Sin(radians);
                // Half-extents estimated from the text length until the pill has a measured layout.
                var halfX = 14f + 5.5f * state.Label.Length
                    + (hasBadge ? (12f + 6f * state.Badge.Length) : 0f);
                var halfY = 15f;
                var measured = chip.Pill.layout;
                // The measured layout replaces the guess once the pill has a real size; sizes of 1
                // or less count as unmeasured.
                if (measured.width > 1f && measured.height > 1f)
                {
                    halfX = measured.width * 0.5f;
                    halfY = measured.height * 0.5f;
                }

                // Shortest distance along the direction that keeps the pill box clear of the ring.
                var distance = Mathf.Min(
                    Mathf.Abs(unitX) > 0.001f ? (halfX + ringMargin) / Mathf.Abs(unitX) : float.MaxValue,
                    Mathf.Abs(unitY) > 0.001f ? (halfY + ringMargin) / Mathf.Abs(unitY) : float.MaxValue);
                // Negated so the pill sits behind the wedge, back towards screen centre.
                chip.Pill.style.left = -unitX * distance;
                chip.Pill.style.top = -unitY * distance;
            }
        }

        Chip Build()
        {
            var chip = new Chip();
            chip.Root = new VisualElement { name = "arrow-chip", pickingMode = PickingMode.Ignore };
            chip.Root.AddToClassList("arrow-chip");

            chip.Arrow = new TriangleElement { name = "arrow-tip" };
            chip.Arrow.AddToClassList("arrow-tip");
            chip.Arrow.Color = new Color(0.91f, 0.69f, 0.23f, 1f);

            chip.Pill = new VisualElement { name = "arrow-pill", pickingMode = PickingMode.Ignore };
            chip.Pill.AddToClassList("arrow-pill");
            // The -50% translate centres the pill on its left/top point, which is why the offset
            // uses half-extents.
            chip.Pill.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
            chip.Label = new Label { name = "arrow-label", pickingMode = PickingMode.Ignore };
            chip.Label.enableRichText = false;
            chip.Label.AddToClassList("arrow-label");
            chip.Label.AddToClassList("font-body");
            chip.Badge = new Label { name = "arrow-badge", pickingMode = PickingMode.Ignore };
            chip.Badge.enableRichText = false;
            chip.Badge.AddToClassList("arrow-badge");
            chip.Badge.AddToClassList("font-body");
            // Badge above the label; hidden until a badge is bound.
            chip.Badge.style.display = DisplayStyle.None;
            chip.Pill.Add(chip.Badge);
            chip.Pill.Add(chip.Label);

            chip.Root.Add(chip.Pill);
            // The wedge is added after the pill so it draws on top where they overlap.
            chip.Root.Add(chip.Arrow);
            Root.Add(chip.Root);
            return chip;
        }
    }
}
