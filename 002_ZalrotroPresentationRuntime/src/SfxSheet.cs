// SfxSheet — parse runtime/public/data/sfx.json and pick sounds for the skill
// lifecycle, statuses and the basic attack.
//
//   skill : per-skill moments from "skills", preceded for castLoop/release/
//           impact by the element motif keyed by the sim's `castElement`
//           (never re-derived from damageType). A skill's "noElement" list
//           drops that motif for the named moments. A moment a skill omits
//           falls back to the shared fizzle/interrupt cues; an explicit empty
//           list is silence.
//   status: "statuses" by status id, then "statusDefaults" by polarity, then
//           the "any" defaults; a moment other than applied/expired that finds
//           nothing falls back to the expired slice.
//   basic : the basicAttack cue ids by key.
// Resolved skill cue lists are cached per (skill, moment, castElement).
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Json;

namespace Zalrotro.Presentation.Runtime
{
    // ---- SFX cues: runtime/public/data/sfx.json -------------------------------

    public sealed class SfxSheet
    {
        /// <summary>
        /// Fields named in the "defaults" section overwrite this instance one at a time, and fields
        /// the section omits keep their initial values. The *Of accessors fall back to it when a
        /// cue's own value is negative.
        /// </summary>
        public SfxDefaults Defaults = new SfxDefaults();
        /// <summary>
        /// Keyed by cue id. ReadCue copies the same key into SfxCue.Id, so error messages and
        /// lookups agree.
        /// </summary>
        public readonly Dictionary<string, SfxCue> Cues = new Dictionary<string, SfxCue>();
        /// <summary>castElement value ("fire") -> purpose key -> cue ids. The
        /// cast motif — keyed by the SIM's cast attribute, never by
        /// damageType.</summary>
        public readonly Dictionary<string, Dictionary<string, string[]>> Elements = new Dictionary<string, Dictionary<string, string[]>>();
        /// <summary>
        /// Status id, then moment, then cue ids. This is the first tier TryStatus searches.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, string[]>> Statuses = new Dictionary<string, Dictionary<string, string[]>>();
        /// <summary>
        /// Keyed by polarity value or by the literal "any". TryStatus searches it as its second and
        /// third tiers.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, string[]>> StatusDefaults = new Dictionary<string, Dictionary<string, string[]>>();
        /// <summary>
        /// Parse accepts only fizzle, interrupt and heal here. ResolveSkill consults fizzle and
        /// interrupt as fallbacks. ResolveShared reads any key.
        /// </summary>
        public readonly Dictionary<string, string[]> Shared = new Dictionary<string, string[]>();
        /// <summary>
        /// Keyed by skill id. Each entry holds its explicit moment lists and its noElement moments.
        /// </summary>
        public readonly Dictionary<string, SfxSkillEntry> Skills = new Dictionary<string, SfxSkillEntry>();
        /// <summary>
        /// Unlike the other maps, each key maps to a single cue id, because Parse requires a string
        /// rather than a list.
        /// </summary>
        public readonly Dictionary<string, string> BasicAttack = new Dictionary<string, string>();

        /// <summary>
        /// One shared empty array is returned for every "nothing found" result, so no resolver
        /// returns null.
        /// </summary>
        private static readonly string[] None = new string[0];
        /// <summary>
        /// Entries are added on the first resolve and are never removed. Results therefore reflect
        /// the sheet's contents at that moment.
        /// </summary>
        private readonly Dictionary<(string, string, string), string[]> _skillCache = new Dictionary<(string, string, string), string[]>();

        /// <summary>
        /// Resolves the cue ids for one skill moment. Example: the skill lists release ["a"],
        /// castElement is "fire" and elements.fire.release is ["f"], so the result is ["f","a"]. If
        /// the skill omits fizzle, the result is shared.fizzle. If the skill lists release as [],
        /// the result is empty and the fire motif is dropped too.
        /// </summary>
        public string[] ResolveSkill(string skillId, string moment, string castElement)
        {
            // A null skill id and a null castElement are normalised to "", so null and "" share
            // one cache entry.
            var k = (skillId ?? "", moment, castElement ?? "");
            if (_skillCache.TryGetValue(k, out string[] cached)) return cached;
            // If the skill is unknown, s stays null. The motif and shared fallbacks below still
            // apply.
            SfxSkillEntry s; Skills.TryGetValue(skillId ?? "", out s);
            string[] own = null;
            // own is meaningful only when hasOwn is true, and the later branches test hasOwn
            // before touching it.
            bool hasOwn = s != null && s.Moments.TryGetValue(moment, out own);
            string[] result;
            // Taking this branch bypasses the motif step. An explicit [] therefore silences the
            // element motif as well as the skill's own cues.
            if (hasOwn && own.Length == 0) result = None; // entry: explicit silence
            else
            {
                // The motif ids go into the list first, so in the result they always precede the
                // skill's own ids.
                var ids = new List<string>();
                // The cast motif is castElement-first, no fallback:
                // an absent/unknown value -> NO motif id, never damageType.
                if ((moment == "castLoop" || moment == "release" || moment == "impact")
                    && castElement != null && (s == null || !s.NoElement.Contains(moment))
                    && Elements.TryGetValue(castElement, out Dictionary<string, string[]> em)
                    && em.TryGetValue(moment, out string[] em2)) ids.AddRange(em2);
                // When the skill lists the moment, the shared fallback is skipped even if fizzle
                // or interrupt would qualify. When it does not list the moment, any moment other
                // than fizzle or interrupt yields at most the motif.
                if (hasOwn) ids.AddRange(own);
                else if (moment == "fizzle" || moment == "interrupt")
                {
                    // This also runs for skills with no entry at all. An unknown skill that
                    // fizzles still gets shared.fizzle.
                    if (Shared.TryGetValue(moment, out string[] sh)) ids.AddRange(sh);
                }
                // An empty collection maps to None rather than a fresh zero-length array.
                result = ids.Count == 0 ? None : ids.ToArray();
            }
            // Empty results are cached too, so a later lookup of a silent moment does not rebuild
            // the list.
            _skillCache[k] = result;
            return result;
        }

        /// <summary>
        /// Searches status, then polarity, then "any" for the requested moment. Example: for moment
        /// "tick", with no tick entry in any tier, it retries the same three tiers with "expired"
        /// and returns those cues.
        /// </summary>
        public string[] ResolveStatus(string statusId, string moment, string polarity)
        {
            string[] cues;
            if (TryStatus(statusId, moment, polarity, out cues)) return cues;
            // applied and expired never take this retry, so an unmatched applied stays silent
            // rather than borrowing the expired cues.
            if (moment != "expired" && moment != "applied" && TryStatus(statusId, "expired", polarity, out cues)) return cues;
            return None;
        }

        /// <summary>
        /// Returns true at the first tier that has the moment. A present but empty list counts as
        /// found, so [] under statuses silences the moment instead of falling through to the
        /// defaults.
        /// </summary>
        private bool TryStatus(string statusId, string moment, string polarity, out string[] cues)
        {
            Dictionary<string, string[]> e;
            // A null statusId skips the first tier. A null polarity likewise skips the second,
            // leaving only "any".
            if (statusId != null && Statuses.TryGetValue(statusId, out e) && e.TryGetValue(moment, out cues)) return true;
            Dictionary<string, string[]> d;
            if (polarity != null && StatusDefaults.TryGetValue(polarity, out d) && d.TryGetValue(moment, out cues)) return true;
            // "any" sits in the same map as real polarities and is tried last for every status.
            if (StatusDefaults.TryGetValue("any", out d) && d.TryGetValue(moment, out cues)) return true;
            // On failure the out value is None rather than null.
            cues = None;
            return false;
        }

        /// <summary>
        /// Returns None for any moment not present in Shared.
        /// </summary>
        public string[] ResolveShared(string moment) { string[] a; return Shared.TryGetValue(moment, out a) ? a : (string[])None; }
        /// <summary>
        /// A null id returns null instead of reaching the dictionary, which would throw on a null
        /// key.
        /// </summary>
        public SfxCue Cue(string id) { SfxCue c; return id != null && Cues.TryGetValue(id, out c) ? c : null; }

        /// <summary>
        /// A negative per-cue value means "use the default", while zero is a real setting. With
        /// CooldownMs -1 and Defaults.CooldownMs 80 this returns 80; with CooldownMs 0 it returns
        /// 0. c must not be null.
        /// </summary>
        public float CooldownMsOf(SfxCue c) { return c.CooldownMs >= 0f ? c.CooldownMs : Defaults.CooldownMs; }
        /// <summary>
        /// Same rule as CooldownMsOf: a negative value defers to Defaults.MaxInstances, and zero is
        /// kept.
        /// </summary>
        public int MaxInstancesOf(SfxCue c) { return c.MaxInstances >= 0 ? c.MaxInstances : Defaults.MaxInstances; }
        /// <summary>
        /// Same rule: a negative jitter defers to Defaults.PitchJitter.
        /// </summary>
        public float PitchJitterOf(SfxCue c) { return c.PitchJitter >= 0f ? c.PitchJitter : Defaults.PitchJitter; }

        // ---- parsing & validation ---------------------------------------------

        public static SfxSheet Parse(string json, string sourceName = "sfx.json")
        {
            // The root must be a JSON object. Only rejects any top-level key outside the list, and
            // "note" is accepted as prose and ignored.
            var root = JsonParser.Parse(json, sourceName).RequireObjectMembers(sourceName);
            Only(root.Keys, sourceName, "note", "defaults", "cues", "elements", "statuses", "statusDefaults", "shared", "skills", "basicAttack");
            // Parse does structural checks only. Cross-references such as cue ids and design ids
            // are left to Validate, which the caller must run separately.
            var sheet = new SfxSheet();
            JsonValue section;
            // Each section is optional, and an absent one leaves its map empty.
            if (root.TryGetValue("defaults", out section)) ReadDefaults(sheet.Defaults, section, sourceName + ".defaults");
            if (root.TryGetValue("cues", out section))
                foreach (var kv in section.RequireObjectMembers(sourceName + ".cues"))
                    sheet.Cues[kv.Key] = ReadCue(kv.Key, kv.Value, sourceName + ".cues." + kv.Key);
            // elements / statuses / statusDefaults: values are purpose->ids maps;
            // the value domain (castElement values / status ids / polarities)
            // cannot be closed at parse time — Validate(...) does it.
            ReadMomentMap(root, "elements", sheet.Elements, SfxMoment.SkillMoments, sourceName);
            // Element maps are checked against SfxMoment.SkillMoments, while both status maps are
            // checked against SfxMoment.StatusMoments.
            ReadMomentMap(root, "statuses", sheet.Statuses, SfxMoment.StatusMoments, sourceName);
            ReadMomentMap(root, "statusDefaults", sheet.StatusDefaults, SfxMoment.StatusMoments, sourceName);
            if (root.TryGetValue("shared", out section))
                foreach (var kv in section.RequireObjectMembers(sourceName + ".shared"))
                {
                    // Any other shared key throws at parse time, even though ResolveShared would
                    // look it up.
                    if (kv.Key != "fizzle" && kv.Key != "interrupt" && kv.Key != "heal")
                        throw new DesignDataException(sourceName + ".shared: unknown key \"" + kv.Key + "\".");
                    sheet.Shared[kv.Key] = ReadIds(kv.Value, sourceName + ".shared." + kv.Key);
                }
            // Each value must be a single string. A list here throws.
            if (root.TryGetValue("basicAttack", out section))
                foreach (var kv in section.RequireObjectMembers(sourceName + ".basicAttack"))
                    sheet.BasicAttack[kv.Key] = kv.Value.RequireString(sourceName + ".basicAttack." + kv.Key);
            if (root.TryGetValue("skills", out section))
                foreach (var kv in section.RequireObjectMembers(sourceName + ".skills"))
                    sheet.Skills[kv.Key] = ReadSkill(kv.Value, sourceName + ".skills." + kv.Key);
            return sheet;
        }

        /// <summary>
        /// Integer fields are read with RequireInt. All other fields are read as JSON numbers and
        /// narrowed to float. An unknown key throws with its context path.
        /// </summary>
        private static void ReadDefaults(SfxDefaults d, JsonValue v, string ctx)
        {
            foreach (var kv in v.RequireObjectMembers(ctx))
            {
                string c = ctx + "." + kv.Key;
                switch (kv.Key)
                {
                    case "maxVoices": d.MaxVoices = kv.Value.RequireInt(c); break;
                    case "maxInstances": d.MaxInstances = kv.Value.RequireInt(c); break;
                    case "maxLoops": d.MaxLoops = kv.Value.RequireInt(c); break;
                    case "cooldownMs": d.CooldownMs = (float)kv.Value.RequireNumber(c); break;
                    case "pitchJitter": d.PitchJitter = (float)kv.Value.RequireNumber(c); break;
                    case "nearCells": d.NearCells = (float)kv.Value.RequireNumber(c); break;
                    case "farCells": d.FarCells = (float)kv.Value.RequireNumber(c); break;
                    case "farDb": d.FarDb = (float)kv.Value.RequireNumber(c); break;
                    case "cutCells": d.CutCells = (float)kv.Value.RequireNumber(c); break;
                    case "panWidth": d.PanWidth = (float)kv.Value.RequireNumber(c); break;
                    case "duckDb": d.DuckDb = (float)kv.Value.RequireNumber(c); break;
                    case "duckMs": d.DuckMs = (float)kv.Value.RequireNumber(c); break;
                    case "basicAttackGapMs": d.BasicAttackGapMs = (float)kv.Value.RequireNumber(c); break;
                    default: throw new DesignDataException(ctx + ": unknown field \"" + kv.Key + "\".");
                }
            }
        }

        /// <summary>
        /// Only "clips" is required. Omitted optional fields keep SfxCue's initial values, which
        /// the *Of accessors treat as unset when negative.
        /// </summary>
        private static SfxCue ReadCue(string id, JsonValue v, string ctx)
        {
            var c = new SfxCue { Id = id };
            bool sawClips = false;
            foreach (var kv in v.RequireObjectMembers(ctx))
            {
                string cx = ctx + "." + kv.Key;
                switch (kv.Key)
                {
                    // "clips": [] still sets sawClips. A cue with an empty clip list passes here
                    // and gives Validate no clips to check.
                    case "clips": c.Clips = ReadIds(kv.Value, cx); sawClips = true; break;
                    case "volumeDb": c.VolumeDb = (float)kv.Value.RequireNumber(cx); break;
                    case "priority": c.Priority = kv.Value.RequireInt(cx); break;
                    case "cooldownMs": c.CooldownMs = (float)kv.Value.RequireNumber(cx); break;
                    case "maxInstances": c.MaxInstances = kv.Value.RequireInt(cx); break;
                    case "delayMs": c.DelayMs = (float)kv.Value.RequireNumber(cx); break;
                    case "loop": c.Loop = kv.Value.RequireBool(cx); break;
                    case "pitchJitter": c.PitchJitter = (float)kv.Value.RequireNumber(cx); break;
                    default: throw new DesignDataException(ctx + ": unknown field \"" + kv.Key + "\".");
                }
            }
            if (!sawClips) throw new DesignDataException(ctx + ": missing required field \"clips\".");
            return c;
        }

        /// <summary>
        /// Keys that are skill moments become Moments lists. noElement, impactPer and impactOn are
        /// stored as given. Any other key throws.
        /// </summary>
        private static SfxSkillEntry ReadSkill(JsonValue v, string ctx)
        {
            var e = new SfxSkillEntry();
            foreach (var kv in v.RequireObjectMembers(ctx))
            {
                string cx = ctx + "." + kv.Key;
                // The moment check runs first, so a key that is both a moment and a special field
                // would be read as a moment.
                if (SfxMoment.SkillMoments.Contains(kv.Key)) { e.Moments[kv.Key] = ReadIds(kv.Value, cx); continue; }
                if (kv.Key == "noElement")
                {
                    // The listed moments are added as plain strings. ResolveSkill only consults
                    // them for castLoop, release and impact.
                    foreach (string m in ReadIds(kv.Value, cx)) e.NoElement.Add(m);
                    continue;
                }
                if (kv.Key == "impactPer") { e.ImpactPer = kv.Value.RequireString(cx); continue; }
                if (kv.Key == "impactOn") { e.ImpactOn = kv.Value.RequireString(cx); continue; }
                throw new DesignDataException(ctx + ": unknown field \"" + kv.Key + "\".");
            }
            return e;
        }

        /// <summary>
        /// Reads one section whose values are moment maps. Each inner moment key must be in
        /// allowed, and the failing path is named in the exception, e.g. "sfx.json.statuses.burn".
        /// </summary>
        private static void ReadMomentMap(IReadOnlyDictionary<string, JsonValue> root, string section,
            Dictionary<string, Dictionary<string, string[]>> into, HashSet<string> allowed, string source)
        {
            JsonValue s;
            if (!root.TryGetValue(section, out s)) return;
            foreach (var kv in s.RequireObjectMembers(source + "." + section))
            {
                var m = new Dictionary<string, string[]>();
                foreach (var mv in kv.Value.RequireObjectMembers(source + "." + section + "." + kv.Key))
                {
                    if (!allowed.Contains(mv.Key))
                        throw new DesignDataException(source + "." + section + "." + kv.Key + ": unknown moment \"" + mv.Key + "\".");
                    m[mv.Key] = ReadIds(mv.Value, source + "." + section + "." + kv.Key + "." + mv.Key);
                }
                into[kv.Key] = m;
            }
        }

        /// <summary>
        /// A bare string becomes a one-element array, so "x" and ["x"] are equivalent. A non-string
        /// array item throws with its index in the context, e.g. "...clips[2]".
        /// </summary>
        private static string[] ReadIds(JsonValue v, string ctx)
        {
            if (v.Type == JsonType.String) return new[] { v.RequireString(ctx) };
            var items = v.RequireArray(ctx);
            var ids = new string[items.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = items[i].RequireString(ctx + "[" + i + "]");
            return ids;
        }

        /// <summary>
        /// Throws on the first key outside allowed, naming that key.
        /// </summary>
        private static void Only(IEnumerable<string> keys, string ctx, params string[] allowed)
        {
            var set = new HashSet<string>(allowed);
            foreach (string key in keys) if (!set.Contains(key)) throw new DesignDataException(ctx + ": unknown field \"" + key + "\".");
        }

        /// <summary>The element motifs are castElement-keyed — the 10
        /// element tokens. A key outside this set is reported by
        /// Validate(...).</summary>
        public static readonly HashSet<string> ElementVocabulary = new HashSet<string>
        {
            "neutral", "water", "earth", "fire", "wind", "poison", "holy", "dark", "ghost", "undead"
        };

        /// Semantic checks given the external value domains (design/skills.json
        /// and design/statuses.json ids), plus cue priorities, clip existence
        /// and every referenced cue id.
        public List<string> Validate(SfxLookups lookups, Func<string, bool> clipExists)
        {
            // Collects every problem instead of stopping at the first one. An empty list means the
            // sheet passed all checks.
            var errors = new List<string>();
            foreach (var c in Cues.Values)
            {
                // Priority must be within 0..5 inclusive. A value of 6 or -1 is reported.
                if (c.Priority < 0 || c.Priority > 5) errors.Add(string.Format("cue {0}: priority {1} out of 0..5.", c.Id, c.Priority));
                // clipExists is supplied by the caller. Each clip of each cue is checked against
                // it.
                foreach (string clip in c.Clips) if (!clipExists(clip)) errors.Add("cue " + c.Id + ": clip \"" + clip + "\" not found.");
            }
            foreach (var kv in Elements)
            {
                // The key is checked against ElementVocabulary. The moments inside are still
                // checked for cue ids even when the key is reported.
                if (!ElementVocabulary.Contains(kv.Key)) errors.Add("elements." + kv.Key + ": not a castElement value.");
                foreach (var m in kv.Value) CheckCues(m.Value, "elements." + kv.Key + "." + m.Key);
            }
            foreach (var kv in Statuses)
            {
                if (!lookups.StatusIds.Contains(kv.Key)) errors.Add("statuses." + kv.Key + ": not a design/statuses.json id.");
                foreach (var m in kv.Value) CheckCues(m.Value, "statuses." + kv.Key + "." + m.Key);
            }
            // statusDefaults keys are not matched against any polarity list here. Only their cue
            // ids are checked.
            foreach (var kv in StatusDefaults)
                foreach (var m in kv.Value) CheckCues(m.Value, "statusDefaults." + kv.Key + "." + m.Key);
            foreach (var kv in Shared) CheckCues(kv.Value, "shared." + kv.Key);
            // The single id is wrapped in an array so that CheckCues can treat it like a list.
            foreach (var kv in BasicAttack) CheckCues(new[] { kv.Value }, "basicAttack." + kv.Key);
            foreach (var kv in Skills)
            {
                // Only Moments lists are checked for cue ids. noElement holds moment names, not
                // cues.
                if (!lookups.SkillIds.Contains(kv.Key)) errors.Add("skills." + kv.Key + ": not a design/skills.json id.");
                foreach (var m in kv.Value.Moments) CheckCues(m.Value, "skills." + kv.Key + "." + m.Key);
            }
            return errors;

            // A local function that appends to the enclosing errors list.
            void CheckCues(IEnumerable<string> ids, string where)
            {
                foreach (string id in ids) if (!Cues.ContainsKey(id)) errors.Add(where + ": unknown cue \"" + id + "\".");
            }
        }
    }

    /// The ids-only reader: the design keys sfx.json may reference, and the
    /// status polarity + skill cast element the runtime cue binder needs —
    /// read-only off design/skills.json, runtime/public/data/vfx.json (the
    /// per-skill castElement) and design/statuses.json (the polarity field).
    public sealed class SfxLookups
    {
        /// <summary>
        /// Filled by Parse from the top-level keys of the skills document, skipping "note".
        /// </summary>
        public readonly HashSet<string> SkillIds = new HashSet<string>();
        public readonly HashSet<string> StatusIds = new HashSet<string>();
        /// <summary>
        /// Holds only statuses whose polarity.value is a string. Any other status has no entry
        /// here.
        /// </summary>
        public readonly Dictionary<string, string> PolarityByStatus = new Dictionary<string, string>();
        /// <summary>
        /// Read from the vfx document's skills section, not from skills.json. A skill present there
        /// but absent from skills.json still gets an entry.
        /// </summary>
        public readonly Dictionary<string, string> CastElementBySkill = new Dictionary<string, string>();
        /// skill id -> the skill's tick interval in SECONDS
        /// (design/skills.json skill.tickIntervalMs.value / 1000).
        /// Absent = 0 = no tick.
        public readonly Dictionary<string, double> TickSecondsBySkill = new Dictionary<string, double>();
        /// <summary>
        /// Returns null for a null or unknown skill. Passed to ResolveSkill, that null yields no
        /// element motif.
        /// </summary>
        public string ElementOf(string skillId) { string e; return skillId != null && CastElementBySkill.TryGetValue(skillId, out e) ? e : null; }
        /// <summary>
        /// Returns 0 for a null or unlisted skill, which the field's contract reads as no tick.
        /// </summary>
        public double TickSecondsOf(string skillId) { double r; return skillId != null && TickSecondsBySkill.TryGetValue(skillId, out r) ? r : 0d; }
        /// <summary>
        /// A null result makes TryStatus skip the polarity tier and go straight to "any".
        /// </summary>
        public string PolarityOf(string statusId) { string p; return statusId != null && PolarityByStatus.TryGetValue(statusId, out p) ? p : null; }

        /// <summary>
        /// Parses the three documents independently into ids, tick intervals, polarities and cast
        /// elements. Parse errors from any of them propagate.
        /// </summary>
        public static SfxLookups Parse(string skillsJson, string statusesJson, string vfxJson)
        {
            var lookups = new SfxLookups();
            foreach (var kv in JsonParser.Parse(skillsJson, "skills.json").RequireObjectMembers("skills.json"))
            {
                if (kv.Key == "note") continue; // the file's own prose
                lookups.SkillIds.Add(kv.Key);
                JsonValue info;
                // Only a numeric tickIntervalMs.value is kept. For example 250 is stored as 0.25
                // seconds; a string or missing value leaves the skill unlisted.
                if (kv.Value.TryGetField("tickIntervalMs", out info) && info.TryGetField("value", out JsonValue v) && v.Type == JsonType.Number)
                    lookups.TickSecondsBySkill[kv.Key] = v.RequireNumber("tickIntervalMs") / 1000.0;
            }
            foreach (var kv in JsonParser.Parse(statusesJson, "statuses.json").RequireObjectMembers("statuses.json"))
            {
                if (kv.Key == "note") continue;
                lookups.StatusIds.Add(kv.Key);
                JsonValue info;
                // A non-string polarity value is ignored and leaves the status without a polarity.
                if (kv.Value.TryGetField("polarity", out info) && info.TryGetField("value", out JsonValue v) && v.Type == JsonType.String)
                    lookups.PolarityByStatus[kv.Key] = v.RequireString("polarity");
            }
            JsonValue skills;
            // A vfx document without a skills section leaves CastElementBySkill empty.
            if (JsonParser.Parse(vfxJson, "vfx.json").TryGetField("skills", out skills))
                foreach (var kv in skills.RequireObjectMembers("vfx.json.skills"))
                {
                    JsonValue el;
                    // A non-string castElement is skipped rather than reported.
                    if (kv.Value.TryGetField("castElement", out el) && el.Type == JsonType.String)
                        lookups.CastElementBySkill[kv.Key] = el.RequireString("castElement");
                }
            return lookups;
        }
    }

    /// One fired SfxCue for the dev sound log: the cue that played, its clip,
    /// gain, pan, voice and result.
    public readonly struct SkillSoundLogEntry
    {
        public readonly double At;
        public readonly string Cue;
        public readonly string Clip;
        public readonly float Gain;
        public readonly float Pan;
        public readonly int Voice;
        public readonly string Result;

        public SkillSoundLogEntry(double at, string cue, string clip, float gain, float pan, int voice, string result)
        { At = at; Cue = cue; Clip = clip; Gain = gain; Pan = pan; Voice = voice; Result = result; }

        /// <summary>
        /// At is not included in the text. Gain and pan are printed to two decimals, so gain 0.756
        /// prints as "0.76", using the current culture's decimal separator.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} clip={1} gain={2:0.00} pan={3:0.00} voice={4} {5}", Cue, Clip, Gain, Pan, Voice, Result);
        }
    }
}
