/*
 * Names the sprite files of eight Arcanist spells, one nested class per spell, each holding its
 * folder, its file-name constants and an All array, and resolves them through VfxStatusArt.
 * TryResolve prefixes the file name through RelativePath and asks for the Redrawn art set; the
 * shorter overload pivots at the centre. AllFiles walks the All arrays in a fixed order and yields
 * every folder and file pair, 46 in all. A spell class is enumerated only if AllFiles has a loop
 * for it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Sprite resolution for the Arcanist single-cast spells under the art
    /// root's <c>zalrotro/</c> subfolder. One folder + file map per spell.
    /// </summary>
    public static class ArcanistVfxArt
    {
        /// <summary>Null Ground art.</summary>
        public static class NullGround
        {
            /// <summary>
            /// The folder goes to the resolver as its own argument; the file constants below are
            /// bare names that RelativePath prefixes.
            /// </summary>
            public const string Folder = "null-ground";
            public const string Tile = "tile.png";
            public const string TileFlash = "tile_flash.png";
            public const string Mote = "mote.png";

            /// <summary>
            /// AllFiles reads only this array, so a file constant left out of it is not enumerated.
            /// </summary>
            public static readonly string[] All = { Tile, TileFlash, Mote };
        }

        /// <summary>Gravity Anchor art.</summary>
        public static class GravityAnchor
        {
            public const string Folder = "gravity-anchor";
            public const string WellSigil = "well_sigil.png";
            public const string Orb = "orb.png";
            public const string OrbGlow = "orb_glow.png";
            public const string OrbStreaks = "orb_streaks.png";
            public const string GravityRing = "gravity_ring.png";
            public const string Debris0 = "debris_0.png";
            public const string Debris1 = "debris_1.png";
            public const string Debris2 = "debris_2.png";

            /// <summary>
            /// Eight entries: every constant of this class except Folder.
            /// </summary>
            public static readonly string[] All =
            {
                WellSigil, Orb, OrbGlow, OrbStreaks, GravityRing,
                Debris0, Debris1, Debris2,
            };
        }

        /// <summary>Decoherence art.</summary>
        public static class Decoherence
        {
            public const string Folder = "decoherence";
            public const string PrismBolt = "prism_bolt.png";
            public const string PrismTrail = "prism_trail.png";
            public const string PrismBurst = "prism_burst.png";
            public const string BuffGlyph = "buff_glyph.png";
            public const string BuffGlyphCracked = "buff_glyph_cracked.png";
            public const string HaloRing = "halo_ring.png";
            public const string HaloRingCracked = "halo_ring_cracked.png";
            public const string GlyphShard0 = "glyph_shard_0.png";
            public const string GlyphShard1 = "glyph_shard_1.png";

            /// <summary>
            /// Nine entries: every constant of this class except Folder.
            /// </summary>
            public static readonly string[] All =
            {
                PrismBolt, PrismTrail, PrismBurst, BuffGlyph, BuffGlyphCracked,
                HaloRing, HaloRingCracked, GlyphShard0, GlyphShard1,
            };
        }

        /// <summary>Silencing Word art: the dart, its trail, the burst and
        /// the crystal shards.</summary>
        public static class SilencingWord
        {
            /// <summary>
            /// ArcanistSilencingWordVisual takes its dart, trail, burst and shard sprites from this
            /// class.
            /// </summary>
            public const string Folder = "silencing-word";
            public const string Dart = "dart.png";
            public const string DartTrail = "dart_trail.png";
            public const string ShatterBurst = "shatter_burst.png";
            public const string BreakCrack = "break_crack.png";
            public const string CrystalShard0 = "crystal_shard_0.png";
            public const string CrystalShard1 = "crystal_shard_1.png";

            public static readonly string[] All =
            {
                Dart, DartTrail, ShatterBurst, BreakCrack,
                CrystalShard0, CrystalShard1,
            };
        }

        /// <summary>Fossilize art.</summary>
        public static class Fossilize
        {
            public const string Folder = "fossilize";
            public const string StoneShard = "stone_shard.png";
            public const string StoneBurst0 = "stone_burst_0.png";
            public const string StoneBurst1 = "stone_burst_1.png";
            public const string DustPuff = "dust_puff.png";
            public const string StoneCrust = "stone_crust.png";
            public const string CrackRing = "crack_ring.png";
            public const string StoneChunk0 = "stone_chunk_0.png";
            public const string StoneChunk1 = "stone_chunk_1.png";
            public const string StoneChunk2 = "stone_chunk_2.png";

            public static readonly string[] All =
            {
                StoneShard, StoneBurst0, StoneBurst1, DustPuff, StoneCrust,
                CrackRing, StoneChunk0, StoneChunk1, StoneChunk2,
            };
        }

        /// <summary>Mana-Swap art: the strand band, the orbs and the flash.</summary>
        public static class ManaSwap
        {
            /// <summary>
            /// ArcanistManaSwapVisual uses SwapOrb for both its orbs and its motes, and Strand as
            /// the strands' band texture.
            /// </summary>
            public const string Folder = "mana-swap";
            public const string Strand = "strand.png";
            public const string SwapOrb = "swap_orb.png";
            public const string SwapFlash = "swap_flash.png";

            public static readonly string[] All = { Strand, SwapOrb, SwapFlash };
        }

        /// <summary>Mana-Burn art: the ripple portal, the streak, the burst,
        /// the mana crystals, the wisps and the fizzle puff.</summary>
        public static class ManaBurn
        {
            /// <summary>
            /// ArcanistManaBurnVisual alternates its six crystals between ManaCrystal0 and
            /// ManaCrystal1, and all three wisps use Wisp0.
            /// </summary>
            public const string Folder = "mana-burn";
            public const string RipplePortal = "ripple_portal.png";
            public const string BurnBeam = "burn_beam.png";
            public const string ManaBurst = "mana_burst.png";
            public const string Wisp0 = "wisp_0.png";
            public const string ManaCrystal0 = "mana_crystal_0.png";
            public const string ManaCrystal1 = "mana_crystal_1.png";
            public const string FizzlePuff = "fizzle_puff.png";

            public static readonly string[] All =
            {
                RipplePortal, BurnBeam, ManaBurst, Wisp0,
                ManaCrystal0, ManaCrystal1, FizzlePuff,
            };
        }

        /// <summary>Walking Cast art: one step sigil.</summary>
        public static class WalkingCast
        {
            public const string Folder = "walking-cast";
            public const string StepSigil = "step_sigil.png";

            public static readonly string[] All = { StepSigil };
        }

        /// <summary>Relative path under the art root for a per-spell file.</summary>
        public static string RelativePath(string fileName)
        {
            // Every file is prefixed with the zalrotro subfolder, so "dart.png" becomes
            // "zalrotro/dart.png"; the spell folder is passed to the resolver separately.
            return "zalrotro/" + fileName;
        }

        /// <summary>Resolve one per-spell sprite from the redrawn art set.</summary>
        public static Sprite? TryResolve(string folder, string fileName,
            Vector2 pivot, out bool isNoArtMarker)
        {
            // Resolution is handed to VfxStatusArt with the Redrawn art set fixed, and
            // isNoArtMarker passes back whatever that call reports.
            return VfxStatusArt.TryResolveSprite(folder, RelativePath(fileName),
                VfxArtSet.Redrawn, pivot, out isNoArtMarker);
        }

        /// <summary>Resolve at the center pivot.</summary>
        public static Sprite? TryResolve(string folder, string fileName, out bool isNoArtMarker)
        {
            // The centre pivot is (0.5, 0.5) in the sprite's normalized space.
            return TryResolve(folder, fileName, new Vector2(0.5f, 0.5f), out isNoArtMarker);
        }

        /// <summary>Every (folder, file) pair named here.</summary>
        public static IEnumerable<KeyValuePair<string, string>> AllFiles()
        {
            // An iterator: pairs are produced lazily, NullGround first and WalkingCast last, each
            // spell's files in its All order, and every enumeration walks the arrays again.
            foreach (var file in NullGround.All)
            {
                yield return new KeyValuePair<string, string>(NullGround.Folder, file);
            }
            foreach (var file in GravityAnchor.All)
            {
                yield return new KeyValuePair<string, string>(GravityAnchor.Folder, file);
            }
            foreach (var file in Decoherence.All)
            {
                yield return new KeyValuePair<string, string>(Decoherence.Folder, file);
            }
            foreach (var file in SilencingWord.All)
            {
                yield return new KeyValuePair<string, string>(SilencingWord.Folder, file);
            }
            foreach (var file in Fossilize.All)
            {
                yield return new KeyValuePair<string, string>(Fossilize.Folder, file);
            }
            foreach (var file in ManaSwap.All)
            {
                yield return new KeyValuePair<string, string>(ManaSwap.Folder, file);
            }
            foreach (var file in ManaBurn.All)
            {
                yield return new KeyValuePair<string, string>(ManaBurn.Folder, file);
            }
            foreach (var file in WalkingCast.All)
            {
                yield return new KeyValuePair<string, string>(WalkingCast.Folder, file);
            }
        }
    }
}
