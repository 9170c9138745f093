/*
 * Resolves which key each action uses per character class from three layers: user overrides,
 * per-class defaults built from design data, and global defaults, checked in that order. Rebinding
 * rejects reserved or unknown keys and reports clashes inside action sets instead of writing. Swap
 * exchanges two keys across every action drawn into the clash. LoadOverrides marks a one-shot
 * migration that the next ApplyDesign runs after rebuilding class defaults, turning slot-numbered
 * ids into action ids and settling duplicate keys. Writes bump Version; small helpers map a
 * pressed key to a skill, rank Escape handling and tidy display options.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Outcome of a rebind attempt; the conflict fields are filled only when the outcome asks for a
    /// swap.
    /// </summary>
    public readonly struct RebindResult
    {
        public readonly RebindOutcome Outcome;
        public readonly string ConflictingActionId;
        public readonly IReadOnlyList<string> ConflictingActionIds;
        public RebindResult(RebindOutcome outcome, string conflictingActionId = null,
            IReadOnlyList<string> conflictingActionIds = null)
        {
            Outcome = outcome;
            ConflictingActionId = conflictingActionId;
            // ConflictingActionIds is never null: the given list wins, otherwise a lone
            // conflicting id becomes a one-element array, and with neither it is empty.
            ConflictingActionIds = conflictingActionIds
                ?? (conflictingActionId == null ? Array.Empty<string>() : new[] { conflictingActionId });
        }
    }

    public sealed class KeybindingModel
    {
        public const string PotionHp = "potion.hp";
        public const string PotionSp = "potion.sp";
        public const string HeldItemSwitch = "heldItemSwitch";
        public const string Ping = "ping";
        public const string Scoreboard = "scoreboard";

        public const string DefaultPotionHpKey = "F1";
        public const string DefaultPotionSpKey = "F2";
        public const string DefaultPingKey = "LeftAlt";
        public const string DefaultScoreboardKey = "Tab";

        /// <summary>
        /// Builds slot-numbered ids such as "skillSlot.3" for i = 3; overrides stored under these
        /// ids are rewritten by MigrateAndNormalise.
        /// </summary>
        public static string SkillSlot(int i) => "skillSlot." + i;

        public static bool IsSkillSlot(string actionId) => actionId != null
            && actionId.StartsWith("skillSlot.", StringComparison.Ordinal);

        /// <summary>
        /// Compared case-insensitively, so "escape" is reserved too; reserved keys are refused by
        /// TryRebind and skipped by LoadOverrides and MoveDefaultsAside.
        /// </summary>
        private static readonly HashSet<string> Reserved = new HashSet<string>(
            new[] { "Escape", "Return", "KeypadEnter", "F10" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Without a caller-supplied check, any non-empty key name counts as known.
        /// </summary>
        private readonly Func<string, bool> _isKnownKey;
        /// <summary>
        /// Global defaults keyed by action id; the fallback when neither an override nor a class
        /// default exists.
        /// </summary>
        private readonly Dictionary<string, string> _defaults    = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// User bindings per class id, then per action id; only this layer is written by ToFile and
        /// cleared by ResetClass.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _overrides
            = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        /// <summary>
        /// Per-class defaults, rebuilt wholesale by ApplyDesign from the design data.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _classDefaults
            = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        /// <summary>
        /// Incremented on writes, reloads and changed class defaults.
        /// </summary>
        public int Version { get; private set; }

        public KeybindingModel(IEnumerable<KeyValuePair<string, string>> keymapDefaults,
            Func<string, bool> isKnownKey = null)
        {
            _isKnownKey = isKnownKey ?? (n => !string.IsNullOrEmpty(n));
            // The built-in defaults are written first so an entry in keymapDefaults with the same
            // action id replaces them.
            _defaults[PotionHp]    = DefaultPotionHpKey;
            _defaults[PotionSp]    = DefaultPotionSpKey;
            _defaults[Ping]        = DefaultPingKey;
            _defaults[Scoreboard]  = DefaultScoreboardKey;
            if (keymapDefaults != null)
                foreach (var kv in keymapDefaults) _defaults[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Adds or replaces global defaults; a later pair for the same action id wins.
        /// </summary>
        public void AddDefaults(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            if (pairs == null) return;
            foreach (var kv in pairs) _defaults[kv.Key] = kv.Value;
        }

        public static bool IsReservedKey(string keyName)
            => keyName != null && Reserved.Contains(keyName);

        /// <summary>
        /// A null action id is looked up as the empty string, so it finds a default only if one was
        /// stored under "".
        /// </summary>
        public bool TryGetDefault(string actionId, out string key)
            => _defaults.TryGetValue(actionId ?? "", out key);

        /// <summary>
        /// Returns the override if present, else DefaultFor; null means the action is unbound. A
        /// null classId skips both class layers and reads only global defaults.
        /// </summary>
        public string Effective(string classId, string actionId)
        {
            Dictionary<string, string> o;
            if (classId != null && _overrides.TryGetValue(classId, out o) && o.TryGetValue(actionId ?? "", out string k))
                return k;
            return DefaultFor(classId, actionId);
        }
        public string DefaultFor(string classId, string actionId)
        {
            Dictionary<string, string> d;
            if (classId != null && _classDefaults.TryGetValue(classId, out d) && d.TryGetValue(actionId ?? "", out string k))
                return k;
            return _defaults.TryGetValue(actionId ?? "", out k) ? k : null;
        }
        public bool IsOverridden(string classId, string actionId)
            => classId != null && _overrides.TryGetValue(classId, out var o) && o.ContainsKey(actionId ?? "");

        /// <summary>
        /// Scans classActionIds in order and returns the first other action whose effective key
        /// equals keyName ignoring case, or null when none does.
        /// </summary>
        public string FindConflict(string classId, string actionId, string keyName, IReadOnlyList<string> classActionIds)
        {
            foreach (string other in classActionIds)
            {
                if (other == actionId) continue;
                string k = Effective(classId, other);
                if (k != null && string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) return other;
            }
            return null;
        }

        /// <summary>
        /// Only sets that contain actionId are searched; an action shared by several such sets is
        /// listed once, in order of first discovery.
        /// </summary>
        public List<string> FindConflicts(string classId, string actionId, string keyName,
            IReadOnlyList<IReadOnlyList<string>> sets)
        {
            var found = new List<string>();
            foreach (var set in sets)
            {
                if (!Contains(set, actionId)) continue;
                foreach (string other in set)
                {
                    if (other == actionId || found.Contains(other)) continue;
                    string k = Effective(classId, other);
                    if (k != null && string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase)) found.Add(other);
                }
            }
            return found;
        }

        private static bool Contains(IReadOnlyList<string> set, string id)
        {
            for (int i = 0; i < set.Count; i++)
                if (set[i] == id) return true;
            return false;
        }

        /// <summary>
        /// Treats the single list as the only conflict set.
        /// </summary>
        public RebindResult TryRebind(string classId, string actionId, string keyName, IReadOnlyList<string> classActionIds)
            => TryRebind(classId, actionId, keyName, new[] { classActionIds });

        public RebindResult TryRebind(string classId, string actionId, string keyName, IReadOnlyList<IReadOnlyList<string>> sets)
        {
            // The reserved check comes before the known-key check, so a reserved name always
            // reports ReservedKey.
            if (IsReservedKey(keyName)) return new RebindResult(RebindOutcome.ReservedKey);
            if (!_isKnownKey(keyName))  return new RebindResult(RebindOutcome.UnknownKey);
            // Re-pressing the current key in different case counts as unchanged and writes
            // nothing.
            if (string.Equals(Effective(classId, actionId), keyName, StringComparison.OrdinalIgnoreCase))
                return new RebindResult(RebindOutcome.Unchanged);

            List<string> conflicts = FindConflicts(classId, actionId, keyName, sets);
            // Nothing is written on a clash; the first conflict also fills ConflictingActionId.
            if (conflicts.Count > 0)
                return new RebindResult(RebindOutcome.NeedsSwapConfirm, conflicts[0], conflicts);

            SetOverride(classId, actionId, keyName);
            return new RebindResult(RebindOutcome.Applied);
        }

        /// <summary>
        /// Without sets, the scope is just the two named actions.
        /// </summary>
        public void Swap(string classId, string actionId, string otherActionId)
            => Swap(classId, actionId, otherActionId, null);

        /// <summary>
        /// Collects every action a swap must touch. It starts with the two actions, adds those
        /// sharing a set with actionId that hold keyB, then repeats over all sets touching the
        /// scope, adding actions bound to keyA or keyB until a pass adds nothing. Example: A=Q,
        /// B=E, and C=Q shares a set with B, so C joins.
        /// </summary>
        public List<string> SwapScope(string classId, string actionId, string otherActionId,
            IReadOnlyList<IReadOnlyList<string>> sets)
        {
            string keyA = Effective(classId, actionId), keyB = Effective(classId, otherActionId);
            var scope = new List<string> { actionId, otherActionId };
            // With both keys unbound there is nothing to exchange, so only the two named actions
            // are returned.
            if (keyA == null && keyB == null) return scope;

            if (sets != null)
            {
                foreach (string extra in FindConflicts(classId, actionId, keyB, sets))
                    if (!scope.Contains(extra)) scope.Add(extra);
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    foreach (var set in sets)
                    {
                        bool hits = false;
                        foreach (string s in scope) if (Contains(set, s)) { hits = true; break; }
                        if (!hits) continue;
                        foreach (string id in set)
                        {
                            if (scope.Contains(id)) continue;
                            string k = Effective(classId, id);
                            if (k == null) continue;
                            if (string.Equals(k, keyA, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(k, keyB, StringComparison.OrdinalIgnoreCase))
                            { scope.Add(id); grew = true; }
                        }
                    }
                }
            }
            return scope;
        }

        public void Swap(string classId, string actionId, string otherActionId,
            IReadOnlyList<IReadOnlyList<string>> sets)
        {
            // Both keys are read before any write, so later assignments compare against the keys
            // as they were.
            string keyA = Effective(classId, actionId), keyB = Effective(classId, otherActionId);
            if (keyA == null && keyB == null) return;

            List<string> scope = SwapScope(classId, actionId, otherActionId, sets);
            var assign = new List<KeyValuePair<string, string>>();
            // All targets are computed before applying, because SetOverride changes what Effective
            // returns. Holders of keyA get keyB and every other scope member gets keyA: A=Q, B=E,
            // C=Q becomes A=E, B=Q, C=E.
            foreach (string id in scope)
                assign.Add(new KeyValuePair<string, string>(id,
                    string.Equals(Effective(classId, id), keyA, StringComparison.OrdinalIgnoreCase) ? keyB : keyA));
            foreach (var a in assign) SetOverride(classId, a.Key, a.Value);
        }

        public void ResetClass(string classId)
        {
            // Version changes only when the class actually had overrides to drop.
            if (classId != null && _overrides.Remove(classId)) Version++;
        }

        private void SetOverride(string classId, string actionId, string keyName)
        {
            Dictionary<string, string> o;
            // A binding equal to the current default, ignoring case, is removed rather than
            // stored, and an emptied class map is dropped, so only real deviations are kept and
            // saved.
            if (!_overrides.TryGetValue(classId, out o)) _overrides[classId] = o = new Dictionary<string, string>(StringComparer.Ordinal);
            string def = DefaultFor(classId, actionId);
            if (def != null && string.Equals(def, keyName, StringComparison.OrdinalIgnoreCase))
                o.Remove(actionId);
            else
                o[actionId] = keyName;
            if (o.Count == 0) _overrides.Remove(classId);
            // Bumped even when the stored state ends up as before.
            Version++;
        }

        /// <summary>
        /// Set by LoadOverrides and cleared by the next ApplyDesign, which then migrates and
        /// normalises the loaded bindings.
        /// </summary>
        private bool _needsMigration;
        /// <summary>
        /// The dictionary instance last applied, compared by reference to skip repeat calls.
        /// </summary>
        private IReadOnlyDictionary<string, ClassDefinition> _designClasses;

        /// <summary>
        /// Replaces all overrides. Entries with a missing class, action or key, or a reserved or
        /// unknown key, are skipped; a repeated action id keeps its last key.
        /// </summary>
        public void LoadOverrides(KeybindingsFile file)
        {
            _overrides.Clear();
            _needsMigration = true;
            if (file?.classes != null)
                foreach (var c in file.classes)
                {
                    if (c == null || string.IsNullOrEmpty(c.classId) || c.overrides == null) continue;
                    foreach (var o in c.overrides)
                    {
                        if (o == null || string.IsNullOrEmpty(o.actionId) || string.IsNullOrEmpty(o.key)) continue;
                        if (IsReservedKey(o.key) || !_isKnownKey(o.key)) continue;
                        if (!_overrides.TryGetValue(c.classId, out var map))
                            _overrides[c.classId] = map = new Dictionary<string, string>(StringComparer.Ordinal);
                        map[o.actionId] = o.key;
                    }
                }
            Version++;
        }

        public bool ApplyDesign(IReadOnlyDictionary<string, ClassDefinition> classes,
            IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            // Returns false without touching anything on null or empty input, or when this same
            // dictionary object was already applied and no migration is pending.
            if (classes == null || skills == null || classes.Count == 0) return false;
            if (ReferenceEquals(classes, _designClasses) && !_needsMigration) return false;
            _designClasses = classes;

            // differs starts true when the class count changed; once true, the per-class
            // comparison is skipped but defaults are still built.
            bool differs = _classDefaults.Count != classes.Count;
            var built = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            foreach (var kv in classes)
            {
                var d = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var pair in SkillKeyLayout.Defaults(kv.Value, skills)) d[pair.Key] = pair.Value;
                built[kv.Key] = d;
                if (differs) continue;
                if (!_classDefaults.TryGetValue(kv.Key, out var old) || old.Count != d.Count) { differs = true; continue; }
                foreach (var pair in d)
                    if (!old.TryGetValue(pair.Key, out var was) || was != pair.Value) { differs = true; break; }
            }
            // The old maps are replaced only after the comparison loop, which reads them.
            _classDefaults.Clear();
            foreach (var kv in built) _classDefaults[kv.Key] = kv.Value;

            bool migrated = false;
            // Migration runs after the new class defaults are installed because normalisation
            // resolves keys through Effective.
            if (_needsMigration)
            {
                _needsMigration = false;
                migrated = MigrateAndNormalise(classes, skills);
                differs = true;
            }
            if (differs) Version++;
            // The return value reports migration only; a change in class defaults alone bumps
            // Version but returns false.
            return migrated;
        }

        /// <summary>One-shot load normalisation, run once bindings and class defaults both exist.
        /// Returns true when any binding was migrated, moved or removed.</summary>
        private bool MigrateAndNormalise(IReadOnlyDictionary<string, ClassDefinition> classes,
            IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            bool migrated = false;
            foreach (var kv in classes)
            {
                string classId = kv.Key;
                if (!_overrides.TryGetValue(classId, out var o)) continue;

                // Old slot-numbered ids are carried over to the actions of each legacy row.
                var wrote = new HashSet<string>(StringComparer.Ordinal);
                List<string> loose = null;
                // Slot ids are copied to a list first, since removing them while enumerating Keys
                // would throw.
                foreach (string id in o.Keys)
                { if (!IsSkillSlot(id)) continue; (loose ?? (loose = new List<string>())).Add(id); }
                if (loose != null)
                {
                    // Snapshot of ids overridden before migration; their own bindings win over
                    // carried-over slot values.
                    var defined = new HashSet<string>(o.Keys, StringComparer.Ordinal);
                    // For the class id "Warlock" no values are carried over; its slot ids are just
                    // removed.
                    if (classId != "Warlock")
                        foreach (string entity in SkillKeyLayout.ItemsDefaultFirst(kv.Value))
                        {
                            List<string> row = SkillKeyLayout.LegacyRow(kv.Value, entity, skills);
                            // Row position pos takes the value of slot pos + 1, so row[0] receives
                            // "skillSlot.1". An action is filled at most once, by the first entity
                            // in ItemsDefaultFirst order.
                            for (int pos = 0; pos < row.Count; pos++)
                                if (o.TryGetValue(SkillSlot(pos + 1), out string k)
                                    && !defined.Contains(row[pos]) && !wrote.Contains(row[pos]))
                                { o[row[pos]] = k; wrote.Add(row[pos]); }
                        }
                    // Every slot id is removed whether or not its value found a target.
                    foreach (string id in loose) o.Remove(id);
                    migrated = true;
                }

                if (NormaliseClass(classId, kv.Value, skills, wrote)) migrated = true;
                if (o.Count == 0) _overrides.Remove(classId);
            }
            return migrated;
        }

        // Whether any binding was moved or removed.
        private bool NormaliseClass(string classId, ClassDefinition def,
            IReadOnlyDictionary<string, SkillDefinition> skills, HashSet<string> migrated)
        {
            // Within each set, actions are grouped by effective key ignoring case. For each group
            // of two or more, one overridden member is the keeper; groups made only of defaults
            // are left alone. Any change restarts the full pass until nothing moves.
            bool removed = false;
            var sets = SkillKeyLayout.Sets(def, skills);
            bool more = true;
            while (more)
            {
                more = false;
                foreach (var set in sets)
                {
                    var groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (string id in set)
                    {
                        string k = Effective(classId, id);
                        if (k == null) continue;
                        if (!groups.TryGetValue(k, out var g)) groups[k] = g = new List<string>();
                        g.Add(id);
                    }
                    foreach (List<string> group in groups.Values)
                    {
                        if (group.Count < 2) continue;
                        string keeper = null;
                        int best = int.MaxValue;
                        foreach (string id in group)
                        {
                            if (!IsOverridden(classId, id)) continue;
                            // Lower rank wins: migrated actions 1, other overrides 2, general
                            // actions 3 unless they are also migrated. With <=, a tie goes to the
                            // later member in set order.
                            int rank = SkillKeyLayout.IsGeneral(id) ? 3 : migrated.Contains(id) ? 1 : 2;
                            if (rank <= best) { best = rank; keeper = id; }
                        }
                        if (keeper == null) continue;

                        // The colliding defaults are moved aside when possible; otherwise the
                        // keeper's own binding is dropped.
                        bool moved = !SkillKeyLayout.IsGeneral(keeper)
                            && !migrated.Contains(keeper)
                            && MoveDefaultsAside(classId, sets, group, keeper);
                        if (!moved)
                            _overrides[classId].Remove(keeper);
                        removed = more = true;
                    }
                }
            }
            return removed;
        }

        private bool MoveDefaultsAside(string classId, List<IReadOnlyList<string>> sets,
            List<string> group, string keeper)
        {
            // Every key currently in effect across all of the class's sets, so a spare key
            // collides with none of them.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var set in sets)
                foreach (string id in set)
                {
                    string k = Effective(classId, id);
                    if (k != null) used.Add(k);
                }
            var vacated = new List<string>();
            foreach (string id in group)
                if (id != keeper && !IsOverridden(classId, id) && !SkillKeyLayout.IsGeneral(id)) vacated.Add(id);
            // Succeeds only when every other group member is a non-general action still on its
            // default.
            if (vacated.Count + 1 != group.Count) return false; // an override in the group: not a default pair
            var spare = new List<string>();
            // Spare keys are taken in SlotKeys order, skipping used, reserved and unknown names.
            foreach (string k in SkillKeyLayout.SlotKeys)
                if (!used.Contains(k) && !IsReservedKey(k) && _isKnownKey(k)) spare.Add(k);
            if (spare.Count < vacated.Count) return false;
            // Each vacated action gets an override to the next spare key. Example: keeper
            // overridden to Q while X defaults to Q; with W the first unused slot key, X is bound
            // to W and keeps nothing on Q.
            for (int i = 0; i < vacated.Count; i++) _overrides[classId][vacated[i]] = spare[i];
            return true;
        }

        /// <summary>
        /// Class ids and action ids are sorted ordinally, so the same bindings always serialise in
        /// the same order.
        /// </summary>
        public KeybindingsFile ToFile()
        {
            var file = new KeybindingsFile();
            var list = new List<ClassKeyOverrides>();
            var classIds = new List<string>(_overrides.Keys);
            classIds.Sort(StringComparer.Ordinal);
            foreach (string c in classIds)
            {
                var arr = new List<KeyOverride>();
                var actionIds = new List<string>(_overrides[c].Keys);
                actionIds.Sort(StringComparer.Ordinal);
                foreach (string a in actionIds)
                    arr.Add(new KeyOverride { actionId = a, key = _overrides[c][a] });
                list.Add(new ClassKeyOverrides { classId = c, overrides = arr.ToArray() });
            }
            file.classes = list.ToArray();
            return file;
        }
    }

    public static class SkillKeyResolver
    {
        /// <summary>
        /// Returns the first skill in kit order whose effective key equals keyName, or null. This
        /// comparison is case-sensitive, unlike the checks in rebinding.
        /// </summary>
        public static string SkillForKey(KeybindingModel model, string classId,
            IReadOnlyList<string> kitSkillIds, string keyName)
        {
            if (model == null || kitSkillIds == null || string.IsNullOrEmpty(keyName)) return null;
            foreach (string id in kitSkillIds)
            {
                string k = model.Effective(classId, id);
                if (k != null && string.Equals(k, keyName, StringComparison.Ordinal)) return id;
            }
            return null;
        }
    }

    public static class EscPriority
    {
        /// <summary>
        /// The first true flag, in this fixed order, decides; with none set Escape opens the menu.
        /// </summary>
        public static EscAction Resolve(bool skillArmed, bool chatTyping,
            bool pingGestureActive, bool overlayOpen)
        {
            if (skillArmed)       return EscAction.CancelArmedSkill;
            if (chatTyping)       return EscAction.CancelChatTyping;
            if (pingGestureActive) return EscAction.CancelPingGesture;
            if (overlayOpen)      return EscAction.CloseOverlay;
            return EscAction.OpenMenu;
        }
    }

    public static class DisplayOptions
    {
        /// <summary>
        /// Drops sizes with a non-positive side and exact duplicates, then sorts by width and then
        /// height.
        /// </summary>
        public static List<(int, int)> DedupeResolutions(IEnumerable<(int width, int height)> all)
        {
            var seen = new HashSet<(int, int)>();
            var list = new List<(int, int)>();
            foreach (var r in all)
                if (r.width > 0 && r.height > 0 && seen.Add(r)) list.Add(r);
            list.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
            return list;
        }
        /// <summary>
        /// NaN sensitivity counts as 1, and the value is clamped to 0.25–2; baseStep 0.1 with
        /// sensitivity 5 gives 0.2.
        /// </summary>
        public static float ScaledZoomStep(float baseStep, float sensitivity)
        {
            if (float.IsNaN(sensitivity)) sensitivity = 1f;
            if (sensitivity < 0.25f) sensitivity = 0.25f;
            if (sensitivity > 2f)    sensitivity = 2f;
            return baseStep * sensitivity;
        }
    }
}
