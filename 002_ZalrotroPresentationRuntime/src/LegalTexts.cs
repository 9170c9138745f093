using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>One structural block of a legal document — what the dialog's renderer draws.</summary>
    public readonly struct LegalBlock
    {
        public readonly LegalBlockKind Kind;
        public readonly string Text;

        public LegalBlock(LegalBlockKind kind, string text) { Kind = kind; Text = text; }
    }

    /// <summary>
    /// The agreed wording, exactly as the lawyer approved it — loaded from the
    /// markdown files the release pipeline writes into the build from the owner's
    /// agreement area. Nothing in this class paraphrases them and nothing in the
    /// client decides a rule (SPEC-account §16, §17).
    /// </summary>
    public static class LegalTexts
    {
        /// <summary>
        /// The version of the terms the build knows — the welcome is in its THIRD agreed
        /// wording, carrying the lawyer's reviewed rules (SPEC-account §16).
        /// </summary>
        public const int TosVersion = 3;

        /// <summary>
        /// Read the baked copy of one language's text — <c>empty</c> when that language's
        /// file is missing, which the release pipeline exists to prevent.
        /// </summary>
        public static string Load(LegalDoc doc, LegalLanguage language)
        {
            // Any doc other than Terms loads privacy, and any language other than Thai loads
            // English, e.g. Terms plus Thai gives Legal/terms.th.
            var file = (doc == LegalDoc.Terms ? "terms" : "privacy")
                       + (language == LegalLanguage.Thai ? ".th" : ".en");
            var asset = Resources.Load<TextAsset>("Legal/" + file);
            return asset != null ? asset.text : "";
        }

        /// <summary>True while the wording still carries lawyer-review markers.</summary>
        public static bool IsDraft(string text)
            => text.Contains("[DESIGNER]") || text.Contains("[LAWYER]");

        /// <summary>
        /// Split a document into the blocks the renderer draws — headings, rules,
        /// bullets, quotes, tables and paragraphs. The WHOLE document shows (brief
        /// §4); markdown links lose their address and keep their words.
        /// </summary>
        public static List<LegalBlock> Blocks(string markdown)
        {
            var blocks = new List<LegalBlock>();
            // Carriage returns are stripped first so Windows line endings do not leave a trailing
            // character on every line.
            foreach (var raw in (markdown ?? "").Replace("\r", "").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                // Line type is decided in order: rule, heading, table, quote, bullet, paragraph; a
                // line is only tested against the next kind when it fails the earlier ones.
                if (line == "---") blocks.Add(new LegalBlock(LegalBlockKind.Rule, ""));
                else if (line.StartsWith("#")) AddHeading(blocks, line);
                else if (line.StartsWith("|"))
                {
                    // Table separator rows such as |---|:--:| are dropped; every other row becomes
                    // one paragraph.
                    if (!TableRule.IsMatch(line)) blocks.Add(new LegalBlock(LegalBlockKind.Paragraph, Row(line)));
                }
                else if (line.StartsWith(">")) blocks.Add(new LegalBlock(LegalBlockKind.Quote, Plain(line.TrimStart('>', ' '))));
                else if (line.StartsWith("- ") || line.StartsWith("* ")) blocks.Add(new LegalBlock(LegalBlockKind.Bullet, Plain(line.Substring(2))));
                else blocks.Add(new LegalBlock(LegalBlockKind.Paragraph, Plain(line)));
            }
            return blocks;
        }

        private static string Row(string line)
        {
            // Outer pipes are trimmed before splitting so no empty first or last cell appears; "|
            // a | b |" becomes "a · b".
            var cells = line.Trim('|').Split('|');
            for (var i = 0; i < cells.Length; i++) cells[i] = Plain(cells[i]);
            return string.Join(" · ", cells);
        }

        private static void AddHeading(List<LegalBlock> blocks, string line)
        {
            var depth = 0;
            while (depth < line.Length && line[depth] == '#') depth++;
            // A single # becomes a heading and two or more a subheading; the text after the hashes is
            // kept.
            blocks.Add(new LegalBlock(depth <= 1 ? LegalBlockKind.Heading : LegalBlockKind.SubHeading,
                Plain(line.Substring(depth).Trim())));
        }

        /// <summary>
        /// Links are reduced to their words before the bold and code marks are stripped, so marks
        /// inside link text are removed too.
        /// </summary>
        private static string Plain(string text) => Marks.Replace(Link.Replace(text.Trim(), "$1"), "").Trim();

        private static readonly Regex Link = new Regex(@"\[([^\]]*)\]\([^)]*\)", RegexOptions.Compiled);
        private static readonly Regex Marks = new Regex(@"\*\*|`", RegexOptions.Compiled);
        private static readonly Regex TableRule = new Regex(@"^\|[\s:\-|]+\|$", RegexOptions.Compiled);
    }
}
