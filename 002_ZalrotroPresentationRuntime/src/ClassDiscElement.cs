using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>One connection / victory marker: class circle + connected plug + defeat cross.
    /// The lobby portrait strip and the in-match sidebar both use it; the side semantics
    /// live here exactly once. The element carries a <c>class-disc</c> class so its states are styled
    /// by the surface's own rules.</summary>
    public sealed class ClassDiscElement : VisualElement
    {
        public Label Text { get; }
        public VisualElement Cross { get; }
        public VisualElement Plug { get; }

        string _lastClass;
        CharacterSex _lastSex;
        bool _lastPortrait;   // class identity prefix + portrait-flag push, both identity-change-only

        public ClassDiscElement()
        {
            // Decorative, never clickable: a disc inside a submit cell must not absorb its hit area.
            pickingMode = PickingMode.Ignore;
            AddToClassList("class-disc");

            Text = new Label { pickingMode = PickingMode.Ignore };
            Text.enableRichText = false;
            Text.AddToClassList("class-disc-text");
            Text.AddToClassList("font-body");
            Add(Text);

            Cross = new VisualElement { name = "disc-cross", pickingMode = PickingMode.Ignore };
            Cross.AddToClassList("disc-cross");
            Cross.Add(MakeBar("disc-cross-a"));
            Cross.Add(MakeBar("disc-cross-b"));
            Add(Cross);

            Plug = new VisualElement { name = "disc-plug", pickingMode = PickingMode.Ignore };
            Plug.AddToClassList("disc-plug");
            var prongs = new VisualElement { pickingMode = PickingMode.Ignore };
            prongs.AddToClassList("disc-plug-prongs");
            prongs.Add(new VisualElement { pickingMode = PickingMode.Ignore, name = "prong" });
            prongs.Add(new VisualElement { pickingMode = PickingMode.Ignore, name = "prong" });
            foreach (var prong in prongs.Children()) prong.AddToClassList("disc-plug-prong");
            var body = new VisualElement { pickingMode = PickingMode.Ignore };
            body.AddToClassList("disc-plug-body");
            Plug.Add(prongs);
            Plug.Add(body);
            Add(Plug);
        }

        /// <param name="alive">false = defeated: red cross.</param>
        /// <param name="connected">false = dropped: unplugged icon (orthogonal to alive).</param>
        /// <param name="relation">Side hue: ally or enemy.</param>
        /// <param name="classId">The holder's class id: when a portrait applies it replaces the
        /// 2-letter badge; otherwise exactly the badge shows.</param>
        /// <param name="sex">Portrait gender. Identity-change-only like classId.</param>
        public void Bind(string abbreviation, SideRelation relation, bool alive, bool connected,
                         bool self, string classId = null, CharacterSex sex = CharacterSex.Male)
        {
            // Portrait lookup runs only when class or sex changes; otherwise the cached result is
            // reused, so per-poll rebinds stay cheap.
            bool portrait;
            if (classId != _lastClass || sex != _lastSex)
            {
                portrait = _lastPortrait = ClassPortraits.Apply(this, classId, sex);
            }
            else
            {
                portrait = _lastPortrait;
            }
            // Recorded after the comparison so the next Bind compares against this call's
            // identity.
            _lastClass = classId;
            _lastSex = sex;
            // Write-if-changed so the poll coalesces to no-ops.
            if (Text.text != abbreviation) Text.text = abbreviation;
            // The abbreviation is still written while hidden, so it is ready if a later identity
            // has no portrait.
            Text.style.display = portrait ? DisplayStyle.None : DisplayStyle.Flex;
            // TeamA and TeamB map onto the same ally and enemy hues as Ally and Enemy.
            EnableInClassList("rel-ally", relation == SideRelation.Ally || relation == SideRelation.TeamA);
            EnableInClassList("rel-enemy", relation == SideRelation.Enemy || relation == SideRelation.TeamB);
            EnableInClassList("disc-self", self);
            EnableInClassList("disc-dead", !alive);
            // A defeated holder never gets the offline class, even when also disconnected.
            EnableInClassList("disc-offline", alive && !connected);   // defeat trumps disconnect
            // Cross and plug visibility are independent, so a defeated and dropped holder shows
            // both icons.
            Cross.style.display = alive ? DisplayStyle.None : DisplayStyle.Flex;
            Plug.style.display = connected ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// Each bar carries the shared bar class plus its own name as a class, so the two diagonals
        /// can be styled apart.
        /// </summary>
        static VisualElement MakeBar(string name)
        {
            var bar = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            bar.AddToClassList("disc-cross-bar");
            bar.AddToClassList(name);
            return bar;
        }
    }
}
