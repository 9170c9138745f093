/*
 * Maps each Ascetic effect's art to a folder name plus file name, and turns a pair into a sprite
 * lookup. Each nested class holds one folder constant, the file-name constants for that folder,
 * and an All array listing those files. TryResolve adds the shared subpath to the file name and
 * asks VfxStatusArt for the sprite in the Redrawn art set. AllFiles walks the All arrays of the
 * seven nested classes in a fixed order and yields folder/file pairs, so a file counts there only
 * if its All array lists it.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>Resolution of every Ascetic effect art file (team: Temple of the
    /// Ascetic; styleguide: docs/styleguide/skills/spirit-gather-shatter-effects.md;
    /// the files were delivered under Assets/Art/VFXs/zalrotro/). "zalrotro" is the
    /// codename folder prefix of every file. A resolved texture is used; when the file
    /// is absent the caller draws its NoArtMarker fallback.</summary>
    public static class AsceticVfxArt
    {
        /// <summary>
        /// Every effect file lives under the zalrotro/ subpath inside its folder, so orb.png
        /// resolves as zalrotro/orb.png.
        /// </summary>
        public static string RelativePath(string fileName)
        {
            // The prefix is added here and nowhere else. Both TryResolve overloads pass file names
            // through it, so the constants below stay bare names; for example, GatherSpirit's
            // RuneCircle is looked up as folder "gather-spirit" with path
            // "zalrotro/rune_circle.png".
            return "zalrotro/" + fileName;
        }

        /// <summary>The missing-asset guardrail, one place: a resolved texture wins
        /// (isNoArtMarker=false), an absent file yields null so the caller draws its
        /// NoArtMarker fallback.</summary>
        public static Sprite TryResolve(string folder, string fileName, Vector2 pivot, out bool isNoArtMarker)
        {
            // The art set is fixed to Redrawn here, so callers choose only folder, file and pivot.
            // The NoArtMarker flag comes back from VfxStatusArt unchanged.
            return VfxStatusArt.TryResolveSprite(folder, RelativePath(fileName), VfxArtSet.Redrawn, pivot, out isNoArtMarker);
        }

        public static Sprite TryResolve(string folder, string fileName, out bool isNoArtMarker)
        {
            // A pivot of (0.5, 0.5) sits at the sprite's center, so an overlay placed with this
            // overload is centered on its position rather than standing on it.
            return TryResolve(folder, fileName, new Vector2(0.5f, 0.5f), out isNoArtMarker);
        }

        /// <summary>Every file this resolver knows, for the delivery-completeness test.</summary>
        public static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> AllFiles()
        {
            // This is an iterator: nothing runs until the sequence is enumerated, and each new
            // enumeration walks every group again from the start. Pairs come out in the order the
            // groups appear below, and within a group in All order.
            foreach (var file in Spirits.All)
            {
                yield return new System.Collections.Generic.KeyValuePair<string, string>(Spirits.Folder, file);
            }

            foreach (var file in GatherSpirit.All)
            {
                yield return new System.Collections.Generic.KeyValuePair<string, string>(GatherSpirit.Folder, file);
            }

            foreach (var file in SpiritConvergence.All)
            {
                yield return new System.Collections.Generic.KeyValuePair<string, string>(SpiritConvergence.Folder, file);
            }

            foreach (var file in SpiritShatter.All)
            {
                yield return new System.Collections.Generic.KeyValuePair<string, string>(SpiritShatter.Folder, file);
            }

            foreach (var file in Awakening.All)
            {
                yield return new System.Collections.Generic.KeyValuePair<string, string>(Awakening.Folder, file);
            }

            foreach (var file in Flash.All)
            {
                yield return new System.Collections.Generic.KeyValuePair<string, string>(Flash.Folder, file);
            }

            foreach (var file in NirvanasJudgment.All)
            {
                // NirvanasJudgment is the last of the seven groups, so its 22 files end the
                // sequence.
                yield return new System.Collections.Generic.KeyValuePair<string, string>(NirvanasJudgment.Folder, file);
            }
        }

        /// <summary>Shared spirit components.</summary>
        public static class Spirits
        {
            /// <summary>
            /// The folder name is the first half of every pair yielded for the files below, so
            /// renaming it moves all six files at once.
            /// </summary>
            public const string Folder = "spirits";

            public const string Orb = "orb.png";
            public const string OrbGlow = "orb_glow.png";
            public const string OrbGold = "orb_gold.png";
            public const string OrbTrail = "orb_trail.png";
            public const string OrbPop = "orb_pop.png";
            public const string LightStreak = "light_streak.png";

            /// <summary>
            /// A new file constant reaches AllFiles only once it is also added to this array. A
            /// constant missing from All can still be resolved, but it is never enumerated.
            /// </summary>
            public static readonly string[] All = new[] { Orb, OrbGlow, OrbGold, OrbTrail, OrbPop, LightStreak };
        }

        public static class GatherSpirit
        {
            public const string Folder = "gather-spirit";
            public const string RuneCircle = "rune_circle.png";

            /// <summary>
            /// Gather keeps only its rune circle here. The orb, glow, pop and streak it draws come
            /// from the shared Spirits folder.
            /// </summary>
            public static readonly string[] All = new[] { RuneCircle };
        }

        public static class SpiritConvergence
        {
            public const string Folder = "spirit-convergence";
            /// <summary>
            /// The same file backs both the convergence ring and its slightly larger team-colored
            /// rim, so one file serves two layers.
            /// </summary>
            public const string GoldRing = "gold_ring.png";

            public static readonly string[] All = new[] { GoldRing };
        }

        public static class SpiritShatter
        {
            public const string Folder = "spirit-shatter";
            public const string HexCircle = "hex_circle.png";
            public const string ZapBolt = "zap_bolt.png";
            public const string ZapGlow = "zap_glow.png";
            public const string ShatterSpark = "shatter_spark.png";

            /// <summary>
            /// ZapBolt and ZapGlow are listed alongside HexCircle and ShatterSpark, so AllFiles
            /// yields four pairs for this folder.
            /// </summary>
            public static readonly string[] All = new[] { HexCircle, ZapBolt, ZapGlow, ShatterSpark };
        }

        public static class Awakening
        {
            public const string Folder = "awakening";
            public const string RedCylinder = "red_cylinder.png";
            public const string RedCylinderGlow = "red_cylinder_glow.png";
            public const string BurstRing = "burst_ring.png";
            public const string RedShard0 = "red_shard_0.png";
            public const string RedShard1 = "red_shard_1.png";
            public const string RedShard2 = "red_shard_2.png";
            public const string Ember = "ember.png";
            public const string FeetSwoosh = "feet_swoosh.png";

            /// <summary>
            /// The eight Awakening files are enumerated in the order written here: the cylinder,
            /// its glow, the burst ring, the three shards, the ember, then the swoosh.
            /// </summary>
            public static readonly string[] All = new[]
            {
                RedCylinder, RedCylinderGlow, BurstRing,
                RedShard0, RedShard1, RedShard2, Ember, FeetSwoosh,
            };
        }

        /// <summary>Flash-step.</summary>
        public static class Flash
        {
            public const string Folder = "flash";
            public const string DepartStar = "depart_star.png";
            public const string DepartStarEdge = "depart_star_edge.png";
            public const string ArriveRing = "arrive_ring.png";
            public const string SpeedLines = "speed_lines.png";

            /// <summary>
            /// The four flash-step files are yielded with the "flash" folder, in the order given.
            /// </summary>
            public static readonly string[] All = new[] { DepartStar, DepartStarEdge, ArriveRing, SpeedLines };
        }

        public static class NirvanasJudgment
        {
            /// <summary>
            /// The crack sigil in this folder serves as both the ring and the rim of a nirvana cast
            /// at the caster's feet.
            /// </summary>
            public const string Folder = "nirvanas-judgment";

            // The Squeeze (at the caster's feet, flat): sigil, crack glow, and the aura.
            public const string CrackSigil = "crack_sigil.png";
            public const string CrackGlow = "crack_glow.png";
            public const string AuraFlameBack0 = "aura_flame_back_0.png";
            public const string AuraFlameBack1 = "aura_flame_back_1.png";
            public const string AuraFlameFront0 = "aura_flame_front_0.png";
            public const string AuraFlameFront1 = "aura_flame_front_1.png";

            // The Bead Ring (at the feet).
            public const string BeadRing = "bead_ring.png";

            // The Light Beacon (the pillar at the target).
            public const string LightPillar = "light_pillar.png";
            public const string LightPillarEdge = "light_pillar_edge.png";

            // The Divine Judgment (the throw cycle).
            public const string LightFist = "light_fist.png";
            public const string DashStreak = "dash_streak.png";
            public const string ImpactStar = "impact_star.png";

            // The Impact Explosion.
            public const string ExplosionColumn = "explosion_column.png";
            public const string ExplosionColumnEdge = "explosion_column_edge.png";
            public const string ShockwaveRing = "shockwave_ring.png";
            public const string FistShatter = "fist_shatter.png";
            public const string Rock0 = "rock_0.png";
            public const string Rock1 = "rock_1.png";
            public const string Rock2 = "rock_2.png";
            public const string Crater = "crater.png";
            public const string Dust0 = "dust_0.png";
            public const string Dust1 = "dust_1.png";

            /// <summary>
            /// The array lists the files in the same phase groups as the constants above: squeeze,
            /// bead ring, beacon, throw, then impact. Nineteen of the 22 names are declared on
            /// numbered constant lines in this class.
            /// </summary>
            public static readonly string[] All = new[]
            {
                CrackSigil, CrackGlow, AuraFlameBack0, AuraFlameBack1, AuraFlameFront0, AuraFlameFront1,
                BeadRing,
                LightPillar, LightPillarEdge, LightFist, DashStreak, ImpactStar,
                ExplosionColumn, ExplosionColumnEdge, ShockwaveRing, FistShatter,
                Rock0, Rock1, Rock2, Crater, Dust0, Dust1,
            };
        }
    }
}
