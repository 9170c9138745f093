/*
 * Queues, for one class id, the effect textures and sprite-touching jobs its battle will use, all
 * through VfxPrewarmQueue. The class's art list goes first, with each file under the zalrotro/
 * folder, followed by a shader warm-up job and the six casting ring textures that every id gets.
 * Warlock, Cantor and Arcanist then add their own extras: Warlock and Arcanist share the
 * frozen-block files, Arcanist adds four redrawn folders, and the Cantor and Warlock jobs only
 * read sprite members so that reading them happens during prewarm.
 */
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Which class's effect art a battle needs, queued at battle entry so the first cast of a skill
    /// does not pay its decode and upload mid-battle.
    /// </summary>
    public static class ClassVfxPrewarm
    {
        /// <summary>
        /// Prefixed to class art file names and redrawn-folder files, but not to the
        /// EnqueueSelected paths, which carry their own full path.
        /// </summary>
        private const string Dir = "zalrotro/";

        /// <summary>
        /// Nothing here removes duplicates, so calling twice for one class queues every entry
        /// again.
        /// </summary>
        public static void Enqueue(string classId)
        {
            foreach (var kv in ClassArt(classId))
            {
                // Each pair's key becomes the queue key, and its value is a bare file name made
                // relative to zalrotro/.
                VfxPrewarmQueue.Enqueue(kv.Key, ClassRelativePath(kv.Value));
            }
            // Queued for every class id, unknown ids included.
            VfxPrewarmQueue.Enqueue("MatchShaderWarmup", () => MatchShaderWarmup.Warm());
            // The casting rings, shared by every class.
            foreach (var ring in CastRings)
            {
                // "ring_blue", for example, becomes
                // "textures/data/texture/effect/ring_blue.tga.png".
                VfxPrewarmQueue.EnqueueSelected("casting-circles", "textures/data/texture/effect/" + ring + ".tga.png");
            }

            // These are ordinal, case-sensitive comparisons; an id such as "warlock" gets only the
            // class art and the shared jobs.
            if (classId == "Warlock")
            {
                EnqueueFilesAndFrozen();
                VfxPrewarmQueue.EnqueueSelected("barrier", "textures/data/texture/effect/alpha_down.tga.png");
                // The Barrier dome shells and glow sprites.
                VfxPrewarmQueue.Enqueue("Barrier.Shells", () => { var _ = BarrierDomeSprites.Back; var __ = BarrierDomeSprites.Front; });
                // The jobs discard the values they read; the member reads themselves are the work
                // being queued.
                VfxPrewarmQueue.Enqueue("Barrier.Glow", () =>
                {
                    var _ = BarrierDomeSprites.RimGlow;
                    var __ = BarrierDomeSprites.Streak;
                    var ___ = BarrierDomeSprites.Ripple;
                });
                VfxPrewarmQueue.EnqueueSelected("mudsnare", "textures/data/texture/effect/bubble_b.bmp.png");
            }
            else if (classId == "Cantor")
            {
                // Kyrie's sprites and its three shard frames, so its entrance does not decode them mid-cast.
                VfxPrewarmQueue.Enqueue("Kyrie.Fill", () => { var _ = KyrieBubbleSprites.Fill; });
                VfxPrewarmQueue.Enqueue("Kyrie.Rim", () => { var _ = KyrieBubbleSprites.RimCore; var __ = KyrieBubbleSprites.RimGlow; });
                VfxPrewarmQueue.Enqueue("Kyrie.Cracks", () => { var _ = KyrieBubbleSprites.Crack1; var __ = KyrieBubbleSprites.Crack2; });
                VfxPrewarmQueue.Enqueue("Kyrie.Beams", () => { var _ = KyrieBubbleSprites.PillarBeam; var __ = KyrieBubbleSprites.BeamCoreSprite; var ___ = KyrieBubbleSprites.ThreadSprite; });
                // Touches shard frames 0, 1 and 2.
                VfxPrewarmQueue.Enqueue("Kyrie.Shards", () => { for (int i = 0; i < 3; i++) { KyrieBubbleSprites.Shard(i); } });
            }
            else if (classId == "Arcanist")
            {
                EnqueueFilesAndFrozen();
                EnqueueRedrawn("blizzard", Blizzard);
                EnqueueRedrawn("water-fire", WaterFire);
                EnqueueRedrawn("cinder-loom", CinderLoom);
                EnqueueRedrawn("starfall", Starfall);
                VfxPrewarmQueue.EnqueueSelected("null-ground", "textures/data/texture/effect/aaa copy.bmp.png");
            }
        }

        /// <summary>
        /// Example: "x.png" becomes "zalrotro/x.png".
        /// </summary>
        private static string ClassRelativePath(string fileName)
        {
            return Dir + fileName;
        }

        /// <summary>
        /// Templar and Ascetic get only their art plus the shared jobs; any other id gets an empty
        /// list.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> ClassArt(string classId)
        {
            switch (classId)
            {
                case "Warlock":
                    return WarlockVfxArt.AllFiles();
                case "Arcanist":
                    return ArcanistVfxArt.AllFiles();
                case "Templar":
                    return TemplarVfxArt.AllFiles();
                case "Cantor":
                    return CantorVfxArt.AllFiles();
                case "Ascetic":
                    return AsceticVfxArt.AllFiles();
                default:
                    return new KeyValuePair<string, string>[0];
            }
        }

        /// <summary>
        /// Every file in the array shares the one folder key.
        /// </summary>
        private static void EnqueueRedrawn(string folder, string[] files)
        {
            foreach (var file in files)
            {
                // Redrawn folders are queued under the folder name as key, with paths under the
                // shared zalrotro/ folder.
                VfxPrewarmQueue.Enqueue(folder, Dir + file);
            }
        }

        /// <summary>
        /// Both frozen-block lists go under the same "frozen-block" key, followed by one sprite
        /// frame under "frozen".
        /// </summary>
        private static void EnqueueFilesAndFrozen()
        {
            EnqueueRedrawn("frozen-block", FrozenBlockA);
            EnqueueRedrawn("frozen-block", FrozenBlockExtra);
            VfxPrewarmQueue.EnqueueSelected("frozen", "sprites/1a097c05-얼음땡/frame-000.png");
        }

        private static readonly string[] FrozenBlockExtra = {
            "ring.png", "ring_under.png", "shard_0.png", "shard_1.png", "shard_2.png", "shard_3.png",
            "shard_4.png", "shard_5.png", "shard_6.png", "shard_7.png", "sparkle_0.png", "sparkle_1.png",
            "sparkle_2.png", "sparkle_3.png"
        };

        private static readonly string[] FrozenBlockA = { "block_a.png", "block_a_light.png", "block_a_heavy.png", "block_a_under.png", "block_a_tint.png", "block_a_outline.png" };

        // The redrawn folders' file lists.
        private static readonly string[] Blizzard = { "arms.png", "body.png", "disc_soft.png", "glint.png", "mist.png", "ring_line.png", "ring_soft.png", "shard.png", "spark.png", "wisp.png" };
        private static readonly string[] WaterFire = { "deep_edge.png", "frost_ring.png", "geyser_column_0.png", "geyser_column_1.png", "ice_shards.png", "ice_shatter_burst.png", "pool_edge.png", "pool_surface.png", "splash_crown.png", "splash_ring.png", "steam_cloud.png", "steam_jet_0.png", "steam_jet_1.png", "steam_jet_2.png", "steam_wisp.png", "vent_crack_hot.png", "vent_crack.png", "vent_ring.png", "water_droplets.png" };
        private static readonly string[] CinderLoom = { "crossing_flash.png", "crossing_ring.png", "crossing_star_0.png", "crossing_star_1.png", "fizzle_chips.png", "glass_shard_0.png", "glass_shard_1.png", "glass_shard_2.png", "glass_shards.png", "hit_crack.png", "ray_beam_0.png", "ray_beam_1.png", "seed_glow.png", "seed_shard_0.png", "seed_shard_1.png", "seed_shard_hot.png", "warning_hex.png", "warning_lane.png" };
        private static readonly string[] Starfall = { "crater.png", "embers.png", "explosion_0.png", "explosion_1.png", "explosion_2.png", "explosion_3.png", "explosion_4.png", "explosion_5.png", "flash.png", "lava_cracks.png", "meteor_0.png", "meteor_1.png", "shockwave_ring.png", "smoke_0.png", "smoke_1.png", "smoke_2.png", "warning_ring.png" };
        /// <summary>
        /// Bare ring names; the Enqueue loop adds the effect folder and the ".tga.png" suffix.
        /// </summary>
        private static readonly string[] CastRings = { "ring_black", "ring_blue", "ring_purple", "ring_red", "ring_white", "ring_yellow" };
    }
}
