/*
 * Maps each UI sound event to its clip variants and an optional fallback, then picks a playable
 * clip and a pitch for one play. Resolve keeps only the variants the caller's presence check
 * accepts, indexes them with a caller-supplied random value, and turns to the fallback only when
 * no variant is present. PitchFor adds jitter only for events with more than one variant. The
 * table is built once at type initialization; an event missing from it makes EntryOf, Resolve and
 * PitchFor throw KeyNotFoundException.
 */
using System;
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime
{
    public static class UiSoundCatalog
    {
        /// <summary>
        /// Half-width of the pitch spread, so jittered pitches fall in [0.97, 1.03].
        /// </summary>
        public const float PitchJitter = 0.03f;

        public readonly struct Entry
        {
            public readonly string[] Clips;
            public readonly string Fallback;
            public Entry(string[] clips, string fallback = null)
            {
                Clips = clips;
                Fallback = fallback;
            }
            /// <summary>
            /// A single clip counts as no variants, which turns pitch jitter off for that event.
            /// </summary>
            public bool HasVariants => Clips.Length > 1;
        }

        private static readonly Dictionary<UiSoundEvent, Entry> s_entries =
            new Dictionary<UiSoundEvent, Entry>
            {
                { UiSoundEvent.Click,        new Entry(new[] { "ui_click", "ui_click_b" }) },
                { UiSoundEvent.Confirm,      new Entry(new[] { "ui_click", "ui_click_b" }) },
                { UiSoundEvent.Cancel,       new Entry(new[] { "ui_cancel" }) },
                { UiSoundEvent.Error,        new Entry(new[] { "ui_error" }) },
                { UiSoundEvent.WindowOpen,   new Entry(new[] { "win_open" }) },
                { UiSoundEvent.WindowClose,  new Entry(new[] { "win_close" }) },
                { UiSoundEvent.TabSwitch,    new Entry(new[] { "tab_switch" }) },
                { UiSoundEvent.StatUp,       new Entry(new[] { "stat_up" }) },
                { UiSoundEvent.StatDown,     new Entry(new[] { "stat_down" }) },
                { UiSoundEvent.PresetPick,   new Entry(new[] { "preset_pick" }) },
                { UiSoundEvent.ClassPick,    new Entry(new[] { "class_pick" }) },
                { UiSoundEvent.PlayerJoin,   new Entry(new[] { "player_join" }) },
                { UiSoundEvent.PlayerLeave,  new Entry(new[] { "player_leave" }) },
                { UiSoundEvent.OwnerStart,   new Entry(new[] { "owner_start" }) },
                { UiSoundEvent.CopyCode,     new Entry(new[] { "copy_code" }) },
                { UiSoundEvent.ChatIn,       new Entry(new[] { "chat_in" }) },
                { UiSoundEvent.Ping,         new Entry(new[] { "ping" }) },
                { UiSoundEvent.CountdownTick,new Entry(new[] { "countdown_tick" }) },
                { UiSoundEvent.CountdownGo,  new Entry(new[] { "countdown_go" }) },
                { UiSoundEvent.RoundWon,     new Entry(new[] { "round_won" }) },
                { UiSoundEvent.RoundLost,    new Entry(new[] { "round_lost" }) },
                { UiSoundEvent.SuddenDeath,  new Entry(new[] { "sudden_death" }) },
                { UiSoundEvent.Bo3End,       new Entry(new[] { "bo3_end" }) },
            };

        public static Entry EntryOf(UiSoundEvent e) => s_entries[e];

        /// <summary>
        /// All distinct clip ids in the catalog (variants and fallbacks), in a stable order.
        /// </summary>
        public static IEnumerable<string> AllClipIds()
        {
            // Ids shared between events, such as the click pair used by both Click and Confirm,
            // are yielded only once.
            var seen = new HashSet<string>();
            foreach (var kv in s_entries)
            {
                foreach (var id in kv.Value.Clips)
                    if (seen.Add(id)) yield return id;
                if (kv.Value.Fallback != null && seen.Add(kv.Value.Fallback))
                    yield return kv.Value.Fallback;
            }
        }

        /// <summary>
        /// Variant resolution. <paramref name="hasClip"/> is an explicit predicate, never a
        /// wrapper catching exceptions. The caller supplies <paramref name="random01"/>:
        /// this static keeps no Random instance or static state of its own.
        /// </summary>
        public static string Resolve(UiSoundEvent e, Func<string, bool> hasClip, float random01)
        {
            var entry = s_entries[e];
            // Presence is checked on every call, so clips that appear or disappear at runtime
            // change the pick without touching the table.
            var available = new List<string>(entry.Clips.Length);
            foreach (var id in entry.Clips)
                if (hasClip(id)) available.Add(id);

            if (available.Count > 0)
            {
                // With two available clips, random01 = 0.6 gives (int)1.2 = 1, the second clip;
                // random01 = 1 gives 2, which the next line clamps to 1.
                int index = (int)(random01 * available.Count);
                if (index >= available.Count) index = available.Count - 1;
                // Negative input is clamped too: random01 = -0.6 with two clips gives (int)(-1.2)
                // = -1, so the first clip plays.
                if (index < 0) index = 0;
                return available[index];
            }

            // The fallback is tried only when no variant is present and must also pass hasClip;
            // null tells the caller to stay silent.
            if (entry.Fallback != null && hasClip(entry.Fallback))
                return entry.Fallback;
            return null;
        }

        public static float PitchFor(UiSoundEvent e, float random01)
        {
            // Events with a single clip always play at pitch 1, whatever random01 is.
            if (!s_entries[e].HasVariants) return 1f;
            // random01 is clamped to [0,1] and mapped to [-1,1], so 0.25 gives 1 + (-0.5 × 0.03) =
            // 0.985, and 1 gives 1.03.
            return 1f + (Math.Max(0f, Math.Min(1f, random01)) * 2f - 1f) * PitchJitter;
        }
    }
}
