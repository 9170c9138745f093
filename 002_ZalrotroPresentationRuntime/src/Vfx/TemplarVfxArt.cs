/*
 * Lists the Templar's effect sheets as string constants, one nested class per effect, each pairing
 * a folder name with its file names and an All array of those files. AllFiles walks the All arrays
 * in a fixed order and yields every file paired with its folder, so callers get the whole set
 * without naming each effect. The folder and file names are const, so other code can use them
 * where a constant is required.
 */
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The Templar's VFX sheets, one nested class per effect with its folder and file names, read
    /// through the <c>zalrotro/</c> subfolder of the redrawn art set like the other classes'.
    /// </summary>
    public static class TemplarVfxArt
    {
        /// <summary>
        /// Every (folder, file) pair in effect order. A new effect class has to be added here as
        /// well, or its files are left out of the prewarm.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> AllFiles()
        {
            // An iterator: nothing is read until the caller enumerates it, and each enumeration
            // walks the All arrays again. With the arrays as shown it yields 28 pairs
            // (2+2+2+8+2+1+2+6+3). The order of these loops, and of each All array, is the order
            // the pairs come out in.
            foreach (string f in Templar.All) yield return new KeyValuePair<string, string>(Templar.Folder, f);
            foreach (string f in MirrorShield.All) yield return new KeyValuePair<string, string>(MirrorShield.Folder, f);
            foreach (string f in Sharpen.All) yield return new KeyValuePair<string, string>(Sharpen.Folder, f);
            foreach (string f in Berserk.All) yield return new KeyValuePair<string, string>(Berserk.Folder, f);
            foreach (string f in ShieldBlock.All) yield return new KeyValuePair<string, string>(ShieldBlock.Folder, f);
            foreach (string f in Parry.All) yield return new KeyValuePair<string, string>(Parry.Folder, f);
            foreach (string f in Cover.All) yield return new KeyValuePair<string, string>(Cover.Folder, f);
            foreach (string f in SweepingBlow.All) yield return new KeyValuePair<string, string>(SweepingBlow.Folder, f);
            foreach (string f in TrashTalk.All) yield return new KeyValuePair<string, string>(TrashTalk.Folder, f);
        }

        /// <summary>Shared Templar pieces: the guard ring and the Shield Wall shell.</summary>
        public static class Templar
        {
            /// <summary>
            /// Folder names are lowercase and hyphenated, while file names use underscores and the
            /// .png extension.
            /// </summary>
            public const string Folder = "templar";
            public const string GuardRing = "guard_ring.png";
            public const string WallShell = "wall_shell.png";

            /// <summary>
            /// AllFiles reads only All, so a file constant declared in a class but left out of its
            /// All array is never yielded.
            /// </summary>
            public static readonly string[] All = { GuardRing, WallShell };
        }

        public static class MirrorShield
        {
            public const string Folder = "mirror-shield";
            public const string MirrorGlint = "mirror_glint.png";
            public const string ReflectBeam = "reflect_beam.png";

            public static readonly string[] All = { MirrorGlint, ReflectBeam };
        }

        public static class Sharpen
        {
            public const string Folder = "sharpen";
            public const string BladeFlare = "blade_flare.png";
            public const string BladeAura = "blade_aura.png";

            public static readonly string[] All = { BladeFlare, BladeAura };
        }

        public static class Berserk
        {
            public const string Folder = "berserk";
            public const string RedSwirl = "red_swirl.png";
            public const string BerserkBurst = "berserk_burst.png";
            public const string DarkShard0 = "dark_shard_0.png";
            public const string DarkShard1 = "dark_shard_1.png";
            public const string RedWisp0 = "red_wisp_0.png";
            public const string RedWisp1 = "red_wisp_1.png";
            public const string Ember = "ember.png";
            public const string SmokePuff = "smoke_puff.png";

            /// <summary>
            /// The numbered variants (_0 and _1) are separate sheets, and all eight constants are
            /// listed here.
            /// </summary>
            public static readonly string[] All =
                { RedSwirl, BerserkBurst, DarkShard0, DarkShard1, RedWisp0, RedWisp1, Ember, SmokePuff };
        }

        public static class ShieldBlock
        {
            public const string Folder = "shield-block";
            public const string DeflectStreaks = "deflect_streaks.png";
            public const string ShieldEmblem = "shield_emblem.png";

            public static readonly string[] All = { DeflectStreaks, ShieldEmblem };
        }

        public static class Parry
        {
            public const string Folder = "parry";
            public const string ParryCrescent = "parry_crescent.png";

            /// <summary>
            /// Parry has a single sheet, so AllFiles yields exactly one pair for it.
            /// </summary>
            public static readonly string[] All = { ParryCrescent };
        }

        public static class Cover
        {
            public const string Folder = "cover";
            public const string PhantomGuardian = "phantom_guardian.png";
            public const string RedirectFlash = "redirect_flash.png";

            public static readonly string[] All = { PhantomGuardian, RedirectFlash };
        }

        public static class SweepingBlow
        {
            public const string Folder = "sweeping-blow";
            public const string SlashCrescent = "slash_crescent.png";
            public const string ImpactStar = "impact_star.png";
            public const string KnockStreak = "knock_streak.png";
            public const string DustPuff = "dust_puff.png";
            public const string Rubble0 = "rubble_0.png";
            public const string Rubble1 = "rubble_1.png";

            /// <summary>
            /// The two rubble variants are listed last, so they are the final SweepingBlow pairs
            /// AllFiles yields.
            /// </summary>
            public static readonly string[] All = { SlashCrescent, ImpactStar, KnockStreak, DustPuff, Rubble0, Rubble1 };
        }

        public static class TrashTalk
        {
            public const string Folder = "trash-talk";
            public const string AngerMark = "anger_mark.png";
            public const string ShoutBubble = "shout_bubble.png";
            public const string ShoutWave = "shout_wave.png";

            /// <summary>
            /// TrashTalkShoutVisual places all three of these sheets, and reads its folder from
            /// Folder as a compile-time constant.
            /// </summary>
            public static readonly string[] All = { AngerMark, ShoutBubble, ShoutWave };
        }
    }
}
