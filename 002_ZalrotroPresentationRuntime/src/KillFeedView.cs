/*
 * Paints a list of already-resolved kill lines into a fixed pool of UI Toolkit rows under one root
 * element. On its first call, Bind builds the pool. On every call it then shows one row per line,
 * hides the spare rows and rewrites each visible row's text, opacity and element visibility. Build
 * creates each row's children once, while SetRelation and MakeLabel hold the styling every row
 * shares.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The streaming kill feed. Owns its three-row pool so the HUD controller stays short; the
    /// presenter resolves each line into plain text and this class only paints it. A kill carries
    /// its relation so the rows colour themselves without string-matching a team name against the
    /// local player, and a kill without a killer drops the skill chip.
    /// </summary>
    public sealed class KillFeedView
    {
        public const string RootName = "kill-feed";
        public VisualElement Root { get; }
        /// <summary>
        /// Count stays zero until the first Bind and is three after it. RowAt uses the list
        /// indexer, so an index outside that range throws.
        /// </summary>
        public int Count => _rows.Count;
        public VisualElement RowAt(int index) => _rows[index].Root;

        private readonly List<Row> _rows = new List<Row>();

        public KillFeedView()
        {
            // Picking is ignored on the root and on every child, so the feed takes no pointer
            // events from the view beneath it.
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList(RootName);
        }

        public void Bind(IReadOnlyList<KillLine> lines)
        {
            while (_rows.Count < 3) _rows.Add(Build());
            // The loop runs over the pool rather than the lines, so lines past the third are not
            // shown. With two lines, row index 2 is hidden.
            for (int i = 0; i < _rows.Count; i++)
            {
                Row r = _rows[i];
                bool used = i < lines.Count;
                r.Root.style.display = used ? DisplayStyle.Flex : DisplayStyle.None;
                if (!used) continue;
                KillLine line = lines[i];
                r.Root.style.opacity = line.Alpha;
                // The assist text is only rewritten when there are assists, so a hidden label may
                // keep an older count.
                r.Assists.style.display = line.AssistCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                if (line.AssistCount > 0) r.Assists.text = Loc.T("killfeed.assists", ("n", line.AssistCount));
                // Relation classes are set on every bind because a pooled row keeps whatever
                // classes its previous line left on it.
                SetRelation(r.Victim, line.VictimRelation);
                if (line.HasKiller)
                {
                    r.Killer.style.display = DisplayStyle.Flex;
                    r.Fell.style.display = DisplayStyle.None;
                    r.Victim.text = line.Victim;
                    r.Killer.text = line.Killer;
                    SetRelation(r.Killer, line.KillerRelation);
                    // A skill id of "attack" shows the sword glyph. Any other non-empty id tries
                    // the catalog icon, and if no icon is found the text chip appears only when
                    // Skill is non-empty. For example, "attack" gives the sword alone, a found
                    // icon gives the icon alone, and a missing icon gives the chip plus the arrow.
                    bool basic = line.SkillId == "attack";
                    Sprite art = basic || string.IsNullOrEmpty(line.SkillId) ? null : SkillIconCatalog.Load(line.KillerClassId, line.SkillId);
                    r.Icon.style.display = art != null ? DisplayStyle.Flex : DisplayStyle.None;
                    if (art != null) r.Icon.style.backgroundImage = new StyleBackground(art);
                    r.Sword.style.display = basic ? DisplayStyle.Flex : DisplayStyle.None;
                    bool chip = !basic && art == null && !string.IsNullOrEmpty(line.Skill);
                    r.Skill.style.display = chip ? DisplayStyle.Flex : DisplayStyle.None;
                    // The text is set even when the chip is hidden, so the label always matches
                    // the current line.
                    r.Skill.text = line.Skill;
                    r.Arrow.style.display = basic || art != null ? DisplayStyle.None : DisplayStyle.Flex;
                }
                else
                {
                    r.Killer.style.display = DisplayStyle.None;
                    r.Skill.style.display = DisplayStyle.None;
                    r.Icon.style.display = DisplayStyle.None;
                    r.Sword.style.display = DisplayStyle.None;
                    r.Arrow.style.display = DisplayStyle.None;
                    r.Fell.style.display = DisplayStyle.Flex;
                    r.Victim.text = line.Victim;
                }
            }
        }

        private Row Build()
        {
            var row = new Row();
            row.Root = new VisualElement { name = "kill-row", pickingMode = PickingMode.Ignore };
            row.Root.AddToClassList("kill-row");
            row.Killer = MakeLabel("kill-killer");
            row.Skill = MakeLabel("kill-skill");
            row.Icon = new VisualElement { name = "kill-icon", pickingMode = PickingMode.Ignore };
            row.Icon.AddToClassList("kill-icon");
            row.Sword = new PingGlyphElement(PingKind.Attack) { name = "kill-sword" };
            row.Sword.AddToClassList("kill-icon");
            // The glyph kind and colours are set once here because Bind only toggles the sword's
            // display.
            row.Sword.Set(PingKind.Attack, PingGlyphs.Plum, Color.clear);
            row.Arrow = new TriangleElement { name = "kill-arrow" };
            row.Arrow.AddToClassList("kill-arrow");
            row.Arrow.Color = new Color(0.90f, 0.84f, 0.70f, 1f);
            row.Victim = MakeLabel("kill-victim");
            row.Fell = MakeLabel("kill-fell");
            row.Fell.text = Loc.T("killfeed.fell");
            row.Assists = MakeLabel("kill-assists");
            row.Assists.style.display = DisplayStyle.None;
            // Children are added in this fixed order, which sets their sequence within the row.
            row.Root.Add(row.Killer);
            row.Root.Add(row.Icon);
            row.Root.Add(row.Sword);
            row.Root.Add(row.Skill);
            row.Root.Add(row.Arrow);
            row.Root.Add(row.Victim);
            row.Root.Add(row.Fell);
            row.Root.Add(row.Assists);
            Root.Add(row.Root);
            return row;
        }

        private static void SetRelation(Label label, SideRelation relation)
        {
            // A relation that is neither side clears both classes, leaving the label with neither.
            label.EnableInClassList("rel-ally", relation == SideRelation.Ally || relation == SideRelation.TeamA);
            label.EnableInClassList("rel-enemy", relation == SideRelation.Enemy || relation == SideRelation.TeamB);
        }

        private static Label MakeLabel(string name)
        {
            var l = new Label { name = name, pickingMode = PickingMode.Ignore };
            // Rich text is off so that a name containing markup is drawn exactly as typed.
            l.enableRichText = false;
            l.AddToClassList(name);
            l.AddToClassList("font-body");
            return l;
        }

        /// <summary>
        /// Holds references to one row's children so that Bind can restyle them without searching
        /// the tree.
        /// </summary>
        private sealed class Row
        {
            public VisualElement Root;
            public Label Killer;
            public Label Skill;
            public VisualElement Icon;
            public PingGlyphElement Sword;
            public TriangleElement Arrow;
            public Label Victim;
            public Label Fell;
            public Label Assists;
        }
    }
}
