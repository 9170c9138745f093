using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>The two-beat read of a Decoherence landing on its ARRIVAL tick.
    /// A prism bolt rides the flight lane caster→target. On arrival, every removed status ejects its OWN ward glyph above the target.
    /// Each glyph cracks apart into shards, with a gold sparkle.
    /// One instance PER EFFECT arrival; seconds-based lifecycle like ArcanistFossilizeShotVisual.
    /// Destroy() removes only the instance's own root; the art it shows is never destroyed here.</summary>
    public sealed class ArcanistDecoherenceVisual
    {
        private const int Sorting = 5;

        private readonly GameObject _root;
        private readonly WarlockVfxLayer _bolt;
        private readonly WarlockVfxLayer _trail;
        private readonly WarlockVfxLayer _burst;
        private readonly List<Glyph> _glyphs = new List<Glyph>();
        private readonly Vector3 _launch;
        private Vector3 _arrival;
        private Vector3 _head;
        private readonly float _travel;
        private float _elapsed;

        public float Elapsed => _elapsed;
        public float TravelSeconds => _travel;
        public int GlyphCount => _glyphs.Count;

        /// <summary>Total life: flight + the glyph timeline for the current glyph count.</summary>
        public float TotalSeconds => _travel + DecoherenceGlyphPhases.EndSinceArrival(_glyphs.Count);

        public bool Finished => _elapsed >= TotalSeconds;

        public GameObject Root => _root;

        private sealed class Glyph
        {
            public string StatusId;
            public Color Color;
            public bool Halo;
            public WarlockVfxLayer Whole;
            public WarlockVfxLayer Cracked;
            public WarlockVfxLayer[] Shards;
            public WarlockVfxLayer[] Sparkles;
        }

        /// <summary>Spawns the whole effect under <paramref name="parent"/>: bolt, trail and burst, plus one glyph (whole, cracked, shards,
        /// sparkles) per removed status id, at most five.</summary>
        public ArcanistDecoherenceVisual(Transform parent, Vector3 casterFoot, Vector3 targetFoot, IReadOnlyList<string> statusIds, Quaternion cam)
        {
            _root = new GameObject("DecoherenceVisual");
            _root.transform.SetParent(parent, false);
            _launch = ArcanistShotPhases.Launch(casterFoot);
            _arrival = ArcanistShotPhases.Arrival(targetFoot);
            _head = targetFoot;
            _travel = ArcanistShotPhases.TravelSeconds(Vector3.Distance(_launch, _arrival));

            string section = "decoherence";
            Transform t = _root.transform;
            _bolt = WarlockVfxLayer.Create("Bolt", t, section, "prism_bolt.png", WarlockVfxLayer.Blend.AlphaOnTop, false, false, Sorting);
            _trail = WarlockVfxLayer.Create("Trail", t, section, "prism_trail.png", WarlockVfxLayer.Blend.AdditiveOnTop, false, false, Sorting);
            _burst = WarlockVfxLayer.Create("Burst", t, section, "prism_burst.png", WarlockVfxLayer.Blend.AdditiveOnTop, false, false, Sorting);
            if (statusIds != null)
            {
                // Only the first five removed ids get a glyph; further ids are dropped, and a null
                // list yields a bolt and burst with no glyphs, so TotalSeconds then uses the
                // zero-glyph timeline.
                for (int i = 0; i < statusIds.Count && i < ArcanistBatchCorrelation.MaxGlyphs; i++)
                {
                    string id = statusIds[i];
                    bool halo = ArcanistDispelGlyphs.UsesHaloArt(id);
                    Glyph g = new Glyph { StatusId = id, Color = ArcanistDispelGlyphs.ColorFor(id), Halo = halo };
                    string prefix = "Glyph" + i;
                    g.Whole = WarlockVfxLayer.Create(prefix, t, section, halo ? "halo_ring.png" : "buff_glyph.png", WarlockVfxLayer.Blend.AlphaOnTop, false, false, Sorting);
                    g.Cracked = WarlockVfxLayer.Create(prefix + "Cracked", t, section, halo ? "halo_ring_cracked.png" : "buff_glyph_cracked.png", WarlockVfxLayer.Blend.AlphaOnTop, false, false, Sorting);
                    g.Shards = new WarlockVfxLayer[2];
                    for (int k = 0; k < g.Shards.Length; k++)
                        g.Shards[k] = WarlockVfxLayer.Create(prefix + "Shard" + k, t, section, k % 2 == 0 ? "glyph_shard_0.png" : "glyph_shard_1.png", WarlockVfxLayer.Blend.AlphaOnTop, false, false, Sorting);
                    g.Sparkles = new WarlockVfxLayer[3];
                    for (int k = 0; k < g.Sparkles.Length; k++)
                        g.Sparkles[k] = WarlockVfxLayer.Create(prefix + "Sparkle" + k, t, "truesight", "gold_sparkle.png", WarlockVfxLayer.Blend.AdditiveOnTop, false, false, Sorting);
                    _glyphs.Add(g);
                }
            }

            // Placing once at construction sets every layer for the current frame.
            Place(cam);
        }

        /// <summary>Retargets the live effect to a new target foot (target died or moved before the ARRIVAL tick); the glyphs then
        /// centre on the new foot.</summary>
        public void SetTargetFoot(Vector3 targetFoot)
        {
            // _head and _arrival move together so bolt end, burst and glyphs all follow the new
            // foot; _launch stays fixed, so the bolt bends its path from its current lerp
            // fraction.
            _head = targetFoot;
            _arrival = ArcanistShotPhases.Arrival(targetFoot);
        }

        public void Advance(float dt, Quaternion cam)
        {
            // Time only moves through Advance, so Finished and every curve follow the caller's dt,
            // not wall time.
            _elapsed += dt;
            Place(cam);
        }

        /// <summary>Destroys our own root only.</summary>
        public void Destroy()
        {
            if (_root == null) return;
            // Edit-mode teardown needs DestroyImmediate because Destroy is only valid while
            // playing.
            if (Application.isPlaying) Object.Destroy(_root);
            else Object.DestroyImmediate(_root);
        }

        private static void Tint(WarlockVfxLayer layer, Color color, float fade)
        {
            // Hidden, disabled or procedural layers are left untinted.
            if (layer.Renderer == null || !layer.Renderer.enabled || layer.Procedural) return;
            // Additive layers fade by scaling RGB with alpha held at 1, because darker additive
            // colour adds less light; e.g. fade 0.5 turns (0.6, 0.4, 1.0) into (0.3, 0.2, 0.5).
            fade = Mathf.Clamp01(fade);
            layer.Renderer.color = layer.Additive
                ? new Color(color.r * fade, color.g * fade, color.b * fade, 1f) // additive layers fade by darkening the colour instead of alpha
                : new Color(color.r, color.g, color.b, fade);
        }

        private void Place(Quaternion cam)
        {
            float t = _elapsed;

            // ── BOLT + TRAIL: continuous through the whole flight; hidden once the flight ends.
            if (t < _travel)
            {
                float u = ArcanistShotPhases.Progress(t, _travel);
                Vector3 bolt = Vector3.Lerp(_launch, _arrival, u);
                Vector3 flight = _arrival - _launch;
                float roll = SpellboltVolleyLayout.RollDegrees(flight, cam);
                float bw = DecoherenceGlyphPhases.Canvas(0.7f, 0.89f);
                // The bolt is drawn half as tall as wide, at full alpha, and rolled to the flight
                // direction.
                _bolt.PlaceBillboardFitted(bolt, cam, bw, bw * 0.5f, 1f, roll);
                // The trail rides BEHIND the bolt along the direction it travels.
                float tw = DecoherenceGlyphPhases.Canvas(1f, 0.66f);
                // A zero-length flight, caster and target on one point, falls back to screen-world
                // right so normalizing never divides by zero.
                Vector3 along = flight.sqrMagnitude > 1e-6f ? flight.normalized : Vector3.right;
                // The trail sits 0.65 units back along the flight, behind the bolt head.
                _trail.PlaceBillboardFitted(bolt - along * 0.65f, cam, tw, tw * 0.25f, 0.8f, roll);
            }
            else
            {
                _bolt.Hide();
                _trail.Hide();
            }

            // ── BURST: the flash at the ARRIVAL point.
            float since = t - _travel;
            float burstA = DecoherenceGlyphPhases.BurstAlpha(since);
            float burstW = DecoherenceGlyphPhases.Canvas(DecoherenceGlyphPhases.BurstContentCellsAt(since), 0.78f);
            _burst.PlaceBillboard(_arrival, cam, burstW, burstW, burstA);

            // ── GLYPHS + SHARDS + SPARKLES: one per removed status, fanned above the target foot; each glyph shows whole, then cracked,
            // then its colour-keyed shards and the sparkle. Every slot's timeline starts GlyphStart(index) after arrival.
            Vector3 right = cam * Vector3.right;
            for (int i = 0; i < _glyphs.Count; i++)
            {
                Glyph g = _glyphs[i];
                // Each slot starts GlyphStart(i) after arrival, so later glyphs are offset from
                // earlier ones; glyphSince is negative until that slot's start, and the phase curves
                // decide what shows before it.
                float glyphSince = since - DecoherenceGlyphPhases.GlyphStart(i);
                Vector2 fan = DecoherenceGlyphPhases.GlyphOffset(i, _glyphs.Count);
                // The fan is built from the camera's right vector, so the glyph row stays level on
                // screen whatever the camera yaw.
                Vector3 anchor = _head + Vector3.up * fan.y + right * fan.x;
                float glyphA = DecoherenceGlyphPhases.GlyphAlpha(glyphSince);
                bool cracked = DecoherenceGlyphPhases.ShowCracked(glyphSince);
                float gw = DecoherenceGlyphPhases.Canvas(DecoherenceGlyphPhases.GlyphSizeCells(g.Halo) * DecoherenceGlyphPhases.GlyphScale(glyphSince), 0.85f);
                // Whole and cracked share one anchor and size, and exactly one of them carries
                // glyphA at a time, so the swap to cracked has no overlap.
                g.Whole.PlaceBillboard(anchor, cam, gw, gw, cracked ? 0f : glyphA);
                g.Cracked.PlaceBillboard(anchor, cam, gw, gw, cracked ? glyphA : 0f);
                // Tint runs after PlaceBillboard so its colour, carrying the same alpha, is the
                // one that shows.
                Tint(g.Whole, g.Color, cracked ? 0f : glyphA);
                Tint(g.Cracked, g.Color, cracked ? glyphA : 0f);
                float shardW = DecoherenceGlyphPhases.Canvas(0.2f, 0.8f);
                float shardA = DecoherenceGlyphPhases.ShardAlpha(glyphSince);
                for (int k = 0; k < g.Shards.Length; k++)
                {
                    Vector2 so = DecoherenceGlyphPhases.ShardOffset(k, glyphSince);
                    g.Shards[k].PlaceBillboard(anchor + right * so.x + Vector3.up * so.y, cam, shardW, shardW, shardA, k * 40f + glyphSince * 120f);
                    Tint(g.Shards[k], g.Color, shardA);
                }
                float sparkW = DecoherenceGlyphPhases.Canvas(0.16f, 0.8f);
                float sparkA = DecoherenceGlyphPhases.SparkleAlpha(glyphSince);
                for (int k = 0; k < g.Sparkles.Length; k++)
                {
                    Vector2 so = DecoherenceGlyphPhases.SparkleOffset(k, glyphSince);
                    g.Sparkles[k].PlaceBillboard(anchor + right * so.x + Vector3.up * so.y, cam, sparkW, sparkW, sparkA);
                }
            }
        }
    }

    /// <summary>The dispel colour table: one colour per status id — positive effects in their own colour, debuffs in a uniform
    /// shatter red. Unknown ids fall back to a neutral lavender.</summary>
    public static class ArcanistDispelGlyphs
    {
        /// <summary>Neutral fallback for a status id this table does not know (fail soft with a real colour, never a null/black tint).</summary>
        public static readonly Color Fallback = new Color(0.82f, 0.78f, 0.95f, 1f);

        private static readonly Color Crimson = new Color(0.62f, 0.10f, 0.20f, 1f);

        private static readonly Dictionary<string, Color> Table = new Dictionary<string, Color>
        {
            { "overcharge", new Color(0.62f, 0.32f, 0.95f, 1f) },
            { "divineHaste", new Color(1f, 0.82f, 0.25f, 1f) },
            { "blessedArms", new Color(0.96f, 0.72f, 0.30f, 1f) },
            { "quickeningRite", new Color(0.30f, 0.85f, 0.95f, 1f) },        // turquoise
            { "sanctifiedShield", new Color(1f, 0.95f, 0.72f, 1f) },
            { "halo", new Color(1f, 0.92f, 0.60f, 1f) },
            { "awakening", new Color(1f, 0.55f, 0.22f, 1f) },
            // whole-unit buff ids
            { "cover", new Color(0.45f, 0.70f, 1f, 1f) },
            { "shieldBlock", new Color(0.55f, 0.75f, 1f, 1f) },
            { "shieldWall", new Color(0.40f, 0.62f, 0.95f, 1f) },
            { "parry", new Color(0.85f, 0.88f, 0.95f, 1f) },
            { "mirrorShield", new Color(0.70f, 0.90f, 1f, 1f) },
            { "sharpen", new Color(0.90f, 0.92f, 1f, 1f) },
            { "flurry", new Color(1f, 0.60f, 0.35f, 1f) },                   // red-orange
            { "ironWill", new Color(0.78f, 0.70f, 0.55f, 1f) },
            { "speedBuffTestOnly", new Color(1f, 0.82f, 0.25f, 1f) },
            // the benign mark
            { "revealed", new Color(1f, 0.90f, 0.45f, 1f) },                 // amber
            { "spirits", new Color(0.95f, 0.78f, 0.35f, 1f) },

            // ── Debuff and control ids: the uniform shatter red.
            { "freeze", Crimson }, { "stun", Crimson }, { "stone", Crimson }, { "stonePetrifying", Crimson },
            { "slowMove", Crimson }, { "slowCast", Crimson }, { "slowAttack", Crimson }, { "weightOfSin", Crimson },
            { "requiemLinger", Crimson },
            { "stillwaterSlow", Crimson },
            { "doublePenanceMark", Crimson },
        };

        /// <summary>Every status id the table knows.</summary>
        public static IEnumerable<string> KnownIds => Table.Keys;

        /// <summary>The glyph/shard colour for a removed status id; <see cref="Fallback"/> for an unknown one.</summary>
        public static Color ColorFor(string statusId)
        {
            // A null id skips the lookup, since Dictionary.TryGetValue throws on a null key, and
            // gets the fallback colour.
            return statusId != null && Table.TryGetValue(statusId, out Color c) ? c : Fallback;
        }

        /// <summary>True when the removed id uses the halo ring art instead of the token glyph.</summary>
        public static bool UsesHaloArt(string statusId) => statusId == "halo";
    }
}
