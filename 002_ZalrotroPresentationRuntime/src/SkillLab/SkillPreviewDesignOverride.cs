using System.Text.RegularExpressions;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
    /// <summary>
    /// Pure transform of the vendored <c>design/skills.json</c> payload used
    /// by <c>SkillLabRemoteHost</c> (the same
    /// <c>DesignDataAuthority._requestTransform</c> seam that chokepoints
    /// HTTP + asset reads through it). Unity-free and host-constructed/unit-
    /// testable, exactly like <see cref="SkillLabViewer"/> — the
    /// <c>static</c>-delegate + closure instance patterns in
    /// <c>SkillTimingMultiplierTests</c>/<c>NetworkBuildCardTests</c> cover
    /// the same seam (<c>docs/superpowers/specs/2026-07-26-skill-lab-cast-
    /// viewer-design.md</c>).
    /// </summary>
    public static class SkillPreviewDesignOverride
    {
        // Unanchored (no "^$") so the regex works UNCHANGED against
        // packages/skill-compiler/src/design-json.ts prettyJson()'s
        // 2-space-indent output AND DesignDataAuthority.StableJson/SHA's
        // single-line output ("../skills.json" lands in the room StateView
        // design string, which both peers must hash identically):
        //   "key": {
        //     "value": <number>,
        // Group 2 = baseCastTimeMs.value, Group 4 = minCastTimeMs.value,
        // matched WITHIN the same object via a lazy [\s\S]*? between the two
        // value lines (fields are serialized baseCastTimeMs, maxCastTimeMs,
        // minCastTimeMs, skillDelayMs — alphabetical, per design-json.ts's
        // orderKeys) — NEVER a standalone cross-skill minCastTimeMs match
        // (the SF9-style over-match hazard, jsonParser.ts:89).
        private static readonly Regex BaseThenMin = new Regex(
            "(\"baseCastTimeMs\"\\s*:\\s*\\{\\s*\"value\"\\s*:\\s*)(\\d+(?:\\.\\d+)?)"
            + "([\\s\\S]*?\"minCastTimeMs\"\\s*:\\s*\\{\\s*\"value\"\\s*:\\s*)(\\d+(?:\\.\\d+)?)",
            RegexOptions.CultureInvariant);

        // 2500 = design-json.ts's declared skills.json[].outputs[].maxCastTimeMs
        // max (-> $defs.boundedMs maximum) — the longest preview ever needed.
        // A 5s max would overshoot the ledger's 2.5s policy ceiling and
        // actively discard every scheduled cast (see SkillLabScenario.cs:66's
        // worked 2.6s violation).
        public static string Apply(string skillsJson, double floorMs)
        {
            if (string.IsNullOrEmpty(skillsJson))
            {
                return skillsJson;
            }

            // Formatted once with the invariant culture so a comma-decimal locale cannot write 2,5
            // into the JSON; 2500 becomes "2500", 12.34567 becomes "12.346".
            var floor = floorMs.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            return BaseThenMin.Replace(skillsJson, m =>
            {
                // The captured group matches only digits with an optional fraction, so this parse
                // cannot see a sign, exponent or locale separator.
                var baseMs = double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                // Zero or negative base and any base at or above the floor keep the original text;
                // e.g. with floor 2500, base 300 is raised but base 2600 is not.
                if (baseMs <= 0d || baseMs >= floorMs)
                {
                    // Authored timing already meets/exceeds the floor —
                    // leave THIS skill's base AND min untouched
                    // (design-json.ts:89-90's skip-if-already->=-floor rule).
                    return m.Value;
                }

                // The SAME max(min, floor) raise for both fields (per spec).
                return m.Groups[1].Value + floor + m.Groups[3].Value + floor;
            });
        }

        /// <summary>
        /// <c>Func&lt;string,string&gt;</c>-shaped (same delegate the
        /// DesignDataAuthority._requestTransform seam default-constructs
        /// to): only design/skills.json is ever touched; every other design
        /// path (effects.json, statuses.json) is returned unchanged, so the
        /// room's networked design identity/load never diverges from the
        /// colocated runtime (§4(a) spec clause).
        /// </summary>
        public static string Transform(string relativePath, string text)
        {
            // Null paths and every file other than skills.json pass through untouched, including
            // null text.
            if (relativePath == null || !relativePath.EndsWith("design/skills.json"))
            {
                return text;
            }

            // Paths are matched by suffix, so any prefix before design/skills.json receives the
            // 2500 ms floor.
            return Apply(text, 2500d);
        }
    }
}
