/*
 * Builds a pooled list of teammate HUD frames and refreshes them from a list of TeammateFrameState
 * values. Bind first grows the pool with Build until it has one frame per state, then hides the
 * surplus and pushes each state into its frame's class disc, labels and HP track. Frames are never
 * removed, only hidden, so a later, shorter list reuses the same elements. Each frame keeps the
 * entity of the state last bound to it, and its pointer handler reports that entity.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Persistent teammate frames: one per bound teammate state. Identity reuses the class disc
    /// plus the nickname and class name; HP fills a neutral track. <c>Down</c> replaces the bar and
    /// <c>HP?</c> replaces the fill when the HP is not known. Pressing a frame reports its entity.</summary>
    public sealed class TeammateFramesView
    {
        public const string RootName = "teammate-frames";

        public VisualElement Root { get; }

        /// <summary>
        /// Counts pooled frames, including those hidden by a shorter last Bind, not the states last
        /// bound.
        /// </summary>
        public int Count => _frames.Count;
        public VisualElement FrameAt(int index) => _frames[index].Root;

        public event Action<EntityId> FrameClicked;

        /// <summary>
        /// After Bind, frame i shows states[i]; frames past the state count stay in the list with
        /// display None.
        /// </summary>
        readonly List<Frame> _frames = new List<Frame>();

        sealed class Frame
        {
            public VisualElement Root;
            public ClassDiscElement Disc;
            public Label Name;
            public Label Class;
            public Label Down;
            public VisualElement Track;
            public VisualElement Fill;
            public Label Unknown;
            public EntityId Entity;
        }

        public TeammateFramesView()
        {
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList("tm-frames");
        }

        public void Bind(IReadOnlyList<TeammateFrameState> states)
        {
            while (_frames.Count < states.Count) _frames.Add(Build());
            for (var i = 0; i < _frames.Count; i++)
            {
                var frame = _frames[i];
                var visible = i < states.Count;
                frame.Root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                if (!visible) continue;

                var state = states[i];
                // The press handler built once in Build reads this field, so a reused frame
                // reports its current teammate rather than the first one bound to it.
                frame.Entity = state.EntityId;
                var down = state.Kind == TeammateFrameKind.Down;
                // A Down teammate draws the disc's defeat cross, which also suppresses its offline
                // style; the relation is always Ally and never self.
                frame.Disc.Bind(state.Abbreviation, SideRelation.Ally, alive: !down,
                    connected: state.Connected, self: false, classId: state.ClassId, sex: state.Sex);
                SetText(frame.Name, state.Nickname);
                // The key is built from the class id; a null ClassId yields the bare key "class.".
                SetText(frame.Class, Loc.TDyn("class." + state.ClassId));
                frame.Root.EnableInClassList("tm-down", down);
                frame.Root.EnableInClassList("tm-lastknown",
                    state.Kind == TeammateFrameKind.LastKnown);

                frame.Down.style.display = down ? DisplayStyle.Flex : DisplayStyle.None;
                frame.Track.style.display = down ? DisplayStyle.None : DisplayStyle.Flex;
                // A negative HpFraction marks unknown last-known HP. For example, LastKnown with
                // -1 hides the fill and shows the unknown label, while Live with 1.3 clamps to a
                // 100% fill.
                var known = state.Kind == TeammateFrameKind.Live ||
                    (state.Kind == TeammateFrameKind.LastKnown && state.HpFraction >= 0f);
                frame.Fill.style.display = known ? DisplayStyle.Flex : DisplayStyle.None;
                if (known)
                    frame.Fill.style.width = new Length(Mathf.Clamp01(state.HpFraction) * 100f,
                        LengthUnit.Percent);
                // When Down, the whole track is hidden, so the fill and unknown flags only matter
                // for the other kinds.
                var unknown = state.Kind == TeammateFrameKind.HpHidden ||
                    (state.Kind == TeammateFrameKind.LastKnown && state.HpFraction < 0f);
                frame.Unknown.style.display = unknown ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        Frame Build()
        {
            var frame = new Frame();
            // Only the root picks; every child ignores picking, so a press anywhere on the frame
            // reaches this handler.
            frame.Root = new VisualElement { name = "tm-frame", pickingMode = PickingMode.Position };
            frame.Root.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only the primary button reports; the event is stopped so elements beneath the
                // HUD do not also receive the press.
                if (e.button != 0) return;
                FrameClicked?.Invoke(frame.Entity);
                e.StopPropagation();
            });
            frame.Root.AddToClassList("hud-panel");
            frame.Root.AddToClassList("tm-frame");

            frame.Disc = new ClassDiscElement();
            frame.Disc.AddToClassList("tm-disc");

            var who = new VisualElement { pickingMode = PickingMode.Ignore };
            who.AddToClassList("tm-who");
            var nameRow = new VisualElement { pickingMode = PickingMode.Ignore };
            nameRow.AddToClassList("tm-name-row");
            frame.Name = MakeLabel("tm-name", "font-body");
            frame.Class = MakeLabel("tm-class", "font-body");
            frame.Down = MakeLabel("tm-down-text", "font-body");
            // Static text is set once here; Bind only toggles the display of these labels.
            frame.Down.text = Loc.T("hud.down");
            nameRow.Add(frame.Name);
            nameRow.Add(frame.Class);
            nameRow.Add(frame.Down);

            frame.Track = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.Track.AddToClassList("tm-bar");
            frame.Fill = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.Fill.AddToClassList("tm-fill");
            frame.Unknown = MakeLabel("tm-unknown", "font-body");
            frame.Unknown.text = Loc.T("hud.hpUnknown");
            frame.Track.Add(frame.Fill);
            frame.Track.Add(frame.Unknown);

            who.Add(nameRow);
            who.Add(frame.Track);
            frame.Root.Add(frame.Disc);
            frame.Root.Add(who);
            Root.Add(frame.Root);
            return frame;
        }

        /// <summary>
        /// Write-if-changed, so rebinding unchanged states leaves the labels untouched.
        /// </summary>
        static void SetText(Label label, string text)
        {
            if (label.text != text) label.text = text;
        }

        static Label MakeLabel(string name, string font)
        {
            var label = new Label { name = name, pickingMode = PickingMode.Ignore };
            label.enableRichText = false;
            label.AddToClassList(name);
            label.AddToClassList(font);
            return label;
        }
    }
}
