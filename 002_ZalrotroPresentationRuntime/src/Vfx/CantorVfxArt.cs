/*
 * Names the sprite sheets for each of the Cantor's skills and turns a folder plus file name into a
 * sprite from the redrawn art set. Each nested class holds one skill's folder constant, its
 * file-name constants and an All array. AllFiles walks those arrays in a fixed order to produce
 * every folder/file pair. Resolution prefixes the file with the zalrotro subfolder through
 * RelativePath, then hands it, with the folder kept separate, to VfxStatusArt. No state is kept
 * beyond the constant strings and the All arrays.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The Cantor's VFX sheets, one nested class per skill with its folder and
    /// file names. Resolution goes through the `zalrotro` subfolder of the
    /// redrawn art set.
    /// </summary>
    public static class CantorVfxArt
    {
        /// <summary>
        /// Only the file name gets the prefix; TryResolve passes the folder on unchanged. For
        /// example, "heal_ring.png" becomes "zalrotro/heal_ring.png".
        /// </summary>
        public static string RelativePath(string fileName)
        {
            // The separator is a fixed forward slash and does not depend on the platform.
            return $"zalrotro/{fileName}";
        }

        /// <summary>
        /// One sheet's sprite by folder+file from the redrawn art set, plus the
        /// no-art marker flag.
        /// </summary>
        public static Sprite TryResolve(string folder, string fileName, Vector2 pivot, out bool isNoArtMarker)
        {
            // The art set is fixed to Redrawn, so callers cannot choose another set through this
            // class. The sprite and isNoArtMarker are exactly what VfxStatusArt.TryResolveSprite
            // reports for the prefixed path.
            return VfxStatusArt.TryResolveSprite(folder, RelativePath(fileName), VfxArtSet.Redrawn, pivot, out isNoArtMarker);
        }

        public static Sprite TryResolve(string folder, string fileName, out bool isNoArtMarker)
        {
            // The pivot defaults to the sprite centre, (0.5, 0.5), for callers that do not need
            // another anchor.
            return TryResolve(folder, fileName, new Vector2(0.5f, 0.5f), out isNoArtMarker);
        }

        /// <summary>
        /// Lazily yields one pair per listed file: Key is the skill's folder and Value the file
        /// name, so Key repeats across a skill's files. Pairs come skill by skill in the order
        /// written below, then in each All array's order. With the arrays as shown, that is 69
        /// pairs over 13 folders. A new skill class is only enumerated once it gets its own loop
        /// here.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> AllFiles()
        {
            // Reads the All array rather than the constants, so a file constant left out of All
            // never appears in this enumeration.
            foreach (var file in Heal.All)
            {
                // Each pair carries its class's Folder constant, so a file stays tied to its own
                // skill folder even if another skill used the same file name.
                yield return new KeyValuePair<string, string>(Heal.Folder, file);
            }

            foreach (var file in Deliverance.All)
            {
                yield return new KeyValuePair<string, string>(Deliverance.Folder, file);
            }

            foreach (var file in Windwall.All)
            {
                yield return new KeyValuePair<string, string>(Windwall.Folder, file);
            }

            foreach (var file in Halo.All)
            {
                yield return new KeyValuePair<string, string>(Halo.Folder, file);
            }

            foreach (var file in DivineHaste.All)
            {
                yield return new KeyValuePair<string, string>(DivineHaste.Folder, file);
            }

            foreach (var file in SanctifiedShield.All)
            {
                yield return new KeyValuePair<string, string>(SanctifiedShield.Folder, file);
            }

            foreach (var file in DoublePenance.All)
            {
                yield return new KeyValuePair<string, string>(DoublePenance.Folder, file);
            }

            foreach (var file in LexAeternaMark.All)
            {
                yield return new KeyValuePair<string, string>(LexAeternaMark.Folder, file);
            }

            foreach (var file in WeightOfSin.All)
            {
                yield return new KeyValuePair<string, string>(WeightOfSin.Folder, file);
            }

            foreach (var file in BlessedArms.All)
            {
                yield return new KeyValuePair<string, string>(BlessedArms.Folder, file);
            }

            foreach (var file in QuickeningRite.All)
            {
                yield return new KeyValuePair<string, string>(QuickeningRite.Folder, file);
            }

            foreach (var file in Canticle.All)
            {
                yield return new KeyValuePair<string, string>(Canticle.Folder, file);
            }

            foreach (var file in Requiem.All)
            {
                yield return new KeyValuePair<string, string>(Requiem.Folder, file);
            }
        }

        // ---- Heal --------------------------------------------------------------

        public static class Heal
        {
            public const string Folder = "heal";
            public const string HealRing = "heal_ring.png";
            public const string HealRibbonBack = "heal_ribbon_back.png";
            public const string HealRibbonFront = "heal_ribbon_front.png";
            public const string HealCross0 = "heal_cross_0.png";
            public const string HealCross1 = "heal_cross_1.png";
            public const string HealFlash = "heal_flash.png";
            public const string HealSparkle = "heal_sparkle.png";

            /// <summary>
            /// Seven entries, one per constant above, with the two numbered crosses listed
            /// separately. The readonly modifier only fixes the array reference, so overwriting an
            /// element would change what AllFiles yields.
            /// </summary>
            public static readonly string[] All = new[]{
                HealRing, HealRibbonBack, HealRibbonFront, HealCross0, HealCross1, HealFlash, HealSparkle };
        }

        // ---- Divine Deliverance ------------------------------------------------

        public static class Deliverance
        {
            public const string Folder = "deliverance";
            public const string DivineHand = "divine_hand.png";
            public const string DeliveranceRipple = "deliverance_ripple.png";
            public const string GoldDust = "gold_dust.png";
            public const string TouchFlash = "touch_flash.png";

            /// <summary>
            /// Four entries, matching the four constants above.
            /// </summary>
            public static readonly string[] All = new[]{ DivineHand, DeliveranceRipple, GoldDust, TouchFlash };
        }

        // ---- Windwall ------------------------------------------------------------

        public static class Windwall
        {
            public const string Folder = "windwall";
            public const string WindStreak0 = "wind_streak_0.png";
            public const string WindStreak1 = "wind_streak_1.png";
            public const string DeflectFlash = "deflect_flash.png";

            /// <summary>
            /// Both streak sheets and the deflect flash are listed; all three constants appear.
            /// </summary>
            public static readonly string[] All = new[]{ WindStreak0, WindStreak1, DeflectFlash };
        }

        // ---- Halo ----------------------------------------------------------------

        public static class Halo
        {
            public const string Folder = "halo";
            public const string HaloRays = "halo_rays.png";
            public const string HaloCore = "halo_core.png";

            /// <summary>
            /// Only two sheets for this skill: the rays and the core.
            /// </summary>
            public static readonly string[] All = new[]{ HaloRays, HaloCore };
        }

        // ---- Divine Haste --------------------------------------------------------

        public static class DivineHaste
        {
            /// <summary>
            /// The folder is hyphenated while the file constants use underscores; both are passed
            /// through verbatim.
            /// </summary>
            public const string Folder = "divine-haste";
            public const string HasteRuneRing = "haste_rune_ring.png";
            public const string HasteRibbonBack = "haste_ribbon_back.png";
            public const string HasteRibbonFront = "haste_ribbon_front.png";
            public const string HasteStreak = "haste_streak.png";
            public const string HasteHaloRing = "haste_halo_ring.png";
            public const string ChainBit0 = "chain_bit_0.png";
            public const string ChainBit1 = "chain_bit_1.png";

            /// <summary>
            /// Seven entries. The two chain bits are separate files, and both must stay listed for
            /// AllFiles to report them.
            /// </summary>
            public static readonly string[] All = new[]{ HasteRuneRing, HasteRibbonBack, HasteRibbonFront,
                HasteStreak, HasteHaloRing, ChainBit0, ChainBit1 };
        }

        // ---- Sanctified Shield -------------------------------------------------

        public static class SanctifiedShield
        {
            public const string Folder = "sanctified-shield";
            public const string BubbleFill = "bubble_fill.png";
            public const string BubbleRim = "bubble_rim.png";
            public const string BubbleCrack0 = "bubble_crack_0.png";
            public const string BubbleCrack1 = "bubble_crack_1.png";
            public const string BubbleShard0 = "bubble_shard_0.png";
            public const string BubbleShard1 = "bubble_shard_1.png";
            public const string BubbleShard2 = "bubble_shard_2.png";
            public const string ShieldPillarRing = "shield_pillar_ring.png";
            public const string GoldRibbon = "gold_ribbon.png";
            public const string ShieldHitSpark = "shield_hit_spark.png";

            /// <summary>
            /// Ten entries, the longest list here: fill, rim, two cracks, three shards, pillar
            /// ring, ribbon and hit spark.
            /// </summary>
            public static readonly string[] All = new[]{ BubbleFill, BubbleRim, BubbleCrack0, BubbleCrack1,
                BubbleShard0, BubbleShard1, BubbleShard2, ShieldPillarRing, GoldRibbon, ShieldHitSpark };
        }

        // ---- Double Penance ----------------------------------------------------

        public static class DoublePenance
        {
            public const string Folder = "double-penance";
            public const string JudgmentSigil = "judgment_sigil.png";
            public const string SigilSpike = "sigil_spike.png";
            public const string ChainStrand = "chain_strand.png";
            public const string ChainFragment0 = "chain_fragment_0.png";
            public const string ChainFragment1 = "chain_fragment_1.png";
            public const string JudgmentFlash = "judgment_flash.png";

            /// <summary>
            /// Six entries: the sigil, spike, strand, both fragments and the flash.
            /// </summary>
            public static readonly string[] All = new[]{ JudgmentSigil, SigilSpike, ChainStrand,
                ChainFragment0, ChainFragment1, JudgmentFlash };
        }

        // ---- Lex Aeterna -------------------------------------------------------

        public static class LexAeternaMark
        {
            public const string Folder = "lex-aeterna-mark";
            public const string BrandMark = "brand_mark.png";
            public const string BrandGlow = "brand_glow.png";

            /// <summary>
            /// Two entries, the brand mark and its glow.
            /// </summary>
            public static readonly string[] All = new[]{ BrandMark, BrandGlow };
        }

        // ---- Weight of Sin -----------------------------------------------------

        public static class WeightOfSin
        {
            public const string Folder = "weight-of-sin";
            public const string SinColumn = "sin_column.png";
            public const string SinRing = "sin_ring.png";
            public const string SinBurst = "sin_burst.png";
            public const string SinMote = "sin_mote.png";

            /// <summary>
            /// Four entries, one per constant above.
            /// </summary>
            public static readonly string[] All = new[]{ SinColumn, SinRing, SinBurst, SinMote };
        }

        // ---- Blessed Arms ------------------------------------------------------

        public static class BlessedArms
        {
            public const string Folder = "blessed-arms";
            public const string ArmsRays = "arms_rays.png";
            public const string BladeGlint = "blade_glint.png";
            public const string ArmsStar = "arms_star.png";

            /// <summary>
            /// Three entries, one per constant above.
            /// </summary>
            public static readonly string[] All = new[]{ ArmsRays, BladeGlint, ArmsStar };
        }

        // ---- Quickening Rite ---------------------------------------------------

        public static class QuickeningRite
        {
            public const string Folder = "quickening-rite";
            public const string CyanTrail = "cyan_trail.png";
            public const string CyanShard0 = "cyan_shard_0.png";
            public const string CyanShard1 = "cyan_shard_1.png";
            public const string CyanCrescent = "cyan_crescent.png";
            public const string WingEmblem = "wing_emblem.png";
            public const string CyanSparkle = "cyan_sparkle.png";

            /// <summary>
            /// Six entries, with the two numbered shards listed separately.
            /// </summary>
            public static readonly string[] All = new[]{ CyanTrail, CyanShard0, CyanShard1,
                CyanCrescent, WingEmblem, CyanSparkle };
        }

        // ---- Canticle ----------------------------------------------------------

        public static class Canticle
        {
            public const string Folder = "canticle";
            public const string CanticleFloor = "canticle_floor.png";
            public const string NoteRing = "note_ring.png";
            public const string Note0 = "note_0.png";
            public const string Note1 = "note_1.png";
            public const string Note2 = "note_2.png";
            public const string Note3 = "note_3.png";
            public const string LightRay = "light_ray.png";

            /// <summary>
            /// Seven entries, four of which are the numbered note variants 0 to 3.
            /// </summary>
            public static readonly string[] All = new[]{ CanticleFloor, NoteRing, Note0,
                Note1, Note2, Note3, LightRay };
        }

        // ---- Requiem -----------------------------------------------------------

        public static class Requiem
        {
            public const string Folder = "requiem";
            public const string RequiemFloor = "requiem_floor.png";
            public const string RequiemNoteRing = "requiem_note_ring.png";
            public const string Fleur = "fleur.png";
            public const string GreenNote0 = "green_note_0.png";
            public const string GreenNote1 = "green_note_1.png";
            public const string RequiemWisp0 = "requiem_wisp_0.png";
            public const string RequiemWisp1 = "requiem_wisp_1.png";
            public const string ContactSpark = "contact_spark.png";

            /// <summary>
            /// Eight entries, the most after Sanctified Shield; the green notes and the wisps each
            /// come as two numbered files.
            /// </summary>
            public static readonly string[] All = new[]{ RequiemFloor, RequiemNoteRing, Fleur,
                GreenNote0, GreenNote1, RequiemWisp0, RequiemWisp1, ContactSpark };
        }
    }
}
