/*
 * Builds and poses the fourteen sprite layers of the Nirvana windup: a ground crack glow,
 * two-frame back and front flame auras, a bead ring split into back and front halves, five
 * orbiting rocks, and a light pillar with its edge. The constructor creates every layer under one
 * parent and crops the bead halves once. Render is then called each frame with the cast progress,
 * clock and fades, and it shows or hides each layer from the AsceticCastPhases curves. Bead half
 * sprites live in a static cache, keyed by source texture and shared by all instances, which
 * ClearCache destroys and empties. The counts and layer accessors report what the last Render or
 * HideAll left enabled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public sealed class NirvanaWindupLayers
    {
        /// <summary>
        /// Layers at FrontOrder draw over those at BackOrder, which draw over the glow at
        /// GlowOrder; rocks switch between Front and Back as they orbit.
        /// </summary>
        private const int FrontOrder = 5;
        private const int BackOrder = -1;
        private const int GlowOrder = -4;

        private readonly WarlockVfxLayer _glow;
        private readonly WarlockVfxLayer _pillar;
        private readonly WarlockVfxLayer _pillarEdge;
        /// <summary>
        /// Index is the flame animation frame, 0 or 1; Render draws at most one frame of each pair
        /// at a time.
        /// </summary>
        private readonly WarlockVfxLayer[] _flameBack = new WarlockVfxLayer[2];
        private readonly WarlockVfxLayer[] _flameFront = new WarlockVfxLayer[2];
        private readonly WarlockVfxLayer _beadBack;
        private readonly WarlockVfxLayer _beadFront;
        private readonly WarlockVfxLayer[] _rocks = new WarlockVfxLayer[5];

        /// <summary>
        /// Each source texture maps to its { upper half, lower half } sprites, so every windup
        /// instance reuses the same two crops.
        /// </summary>
        private static readonly Dictionary<Texture, Sprite[]> HalfSprites = new Dictionary<Texture, Sprite[]>();

        /// <summary>
        /// Destroys both cached halves of every texture before clearing; renderers still holding
        /// those sprites keep references to the destroyed objects.
        /// </summary>
        public static void ClearCache()
        {
            foreach (var pair in HalfSprites)
            {
                VfxStatusArt.DestroyAny(pair.Value[0]);
                VfxStatusArt.DestroyAny(pair.Value[1]);
            }

            HalfSprites.Clear();
        }

        /// <summary>
        /// Counts enabled renderers over the fourteen layers in All(); the null check skips a layer
        /// whose renderer is missing or destroyed.
        /// </summary>
        public int VisibleCount
        {
            get
            {
                var n = 0;
                foreach (var layer in All())
                {
                    if (layer.Renderer != null && layer.Renderer.enabled)
                    {
                        n++;
                    }
                }

                return n;
            }
        }

        /// <summary>
        /// Index of the first enabled back-flame frame, or -1 when neither frame is drawn.
        /// </summary>
        public int VisibleFlameBackFrame
        {
            get
            {
                for (var i = 0; i < 2; i++)
                {
                    if (_flameBack[i].Renderer.enabled)
                    {
                        return i;
                    }
                }

                return -1;
            }
        }

        public int RocksVisible
        {
            get
            {
                var n = 0;
                foreach (var rock in _rocks)
                {
                    if (rock.Renderer.enabled)
                    {
                        n++;
                    }
                }

                return n;
            }
        }

        public bool PillarVisible => _pillar.Renderer.enabled;

        /// <summary>Last drawn beam height in cells — the profile max and its revealed part.</summary>
        public float PillarHeightDrawn { get; private set; }

        public bool BeadsVisible => _beadBack.Renderer.enabled || _beadFront.Renderer.enabled;

        /// <summary>
        /// Checks only the back pair; the front pair is shown or hidden by its own alpha in Render.
        /// </summary>
        public bool FlamesVisible => _flameBack[0].Renderer.enabled || _flameBack[1].Renderer.enabled;

        public bool GlowVisible => _glow.Renderer.enabled;

        /// <summary>
        /// Orders follow All(): glow, pillar, pillar edge, bead back, bead front, back flames 0–1,
        /// front flames 0–1, then rocks 0–4.
        /// </summary>
        public int[] SortingOrders()
        {
            var sortingOrders = new List<int>();
            foreach (var layer in All())
            {
                sortingOrders.Add(layer.Renderer.sortingOrder);
            }

            return sortingOrders.ToArray();
        }

        public WarlockVfxLayer GlowLayer => _glow;

        /// <summary>
        /// frame must be 0 or 1; any other value throws from the array index.
        /// </summary>
        public WarlockVfxLayer FlameBackLayer(int frame)
        {
            return _flameBack[frame];
        }

        public WarlockVfxLayer FlameFrontLayer(int frame)
        {
            return _flameFront[frame];
        }

        public WarlockVfxLayer PillarLayer => _pillar;

        public WarlockVfxLayer PillarEdgeLayer => _pillarEdge;

        public WarlockVfxLayer BeadFrontLayer => _beadFront;

        public WarlockVfxLayer BeadBackLayer => _beadBack;

        /// <summary>
        /// The two bead layers load the same bead_ring art and are then cropped to opposite halves;
        /// each rock picks one of three rock arts through AsceticCastPhases.RockArt.
        /// </summary>
        public NirvanaWindupLayers(Transform parent)
        {
            _glow = WarlockVfxLayer.Create("crack_glow", parent, "nirvanas-judgment", "crack_glow.png",
                WarlockVfxLayer.Blend.Additive, true, false, GlowOrder);

            var backs = new[] { "aura_flame_back_0.png", "aura_flame_back_1.png" };
            var fronts = new[] { "aura_flame_front_0.png", "aura_flame_front_1.png" };
            for (int f = 0; f < 2; f++)
            {
                _flameBack[f] = WarlockVfxLayer.Create("aura_flame_back_" + f, parent, "nirvanas-judgment",
                    backs[f], WarlockVfxLayer.Blend.AlphaOnTop, false, true, BackOrder, pivotY: 0.012f);
                _flameFront[f] = WarlockVfxLayer.Create("aura_flame_front_" + f, parent, "nirvanas-judgment",
                    fronts[f], WarlockVfxLayer.Blend.AlphaOnTop, false, true, FrontOrder);
            }

            _beadBack = WarlockVfxLayer.Create("bead_ring_back", parent, "nirvanas-judgment", "bead_ring.png",
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, BackOrder);
            _beadFront = WarlockVfxLayer.Create("bead_ring_front", parent, "nirvanas-judgment", "bead_ring.png",
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, FrontOrder);
            // Back takes the upper half and front the lower, so the ring's top arc draws behind
            // and its bottom arc in front.
            CropHalf(_beadBack, upper: true);
            CropHalf(_beadFront, upper: false);

            var rockArt = new[] { "rock_0.png", "rock_1.png", "rock_2.png" };
            for (int i = 0; i < _rocks.Length; i++)
            {
                _rocks[i] = WarlockVfxLayer.Create("rock_" + i, parent, "nirvanas-judgment",
                    rockArt[AsceticCastPhases.RockArt(i)], WarlockVfxLayer.Blend.AlphaOnTop,
                    false, false, FrontOrder);
            }

            _pillar = WarlockVfxLayer.Create("light_pillar", parent, "nirvanas-judgment", "light_pillar.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, false, true, BackOrder, pivotY: 0.012f);
            _pillarEdge = WarlockVfxLayer.Create("light_pillar_edge", parent, "nirvanas-judgment",
                "light_pillar_edge.png", WarlockVfxLayer.Blend.AlphaOnTop, false, true, BackOrder, pivotY: 0.014f);
        }

        /// <summary>
        /// Fixed enumeration order used by VisibleCount, SortingOrders and HideAll; a new layer
        /// must be yielded here to be counted, reported and hidden.
        /// </summary>
        private IEnumerable<WarlockVfxLayer> All()
        {
            yield return _glow;
            yield return _pillar;
            yield return _pillarEdge;
            yield return _beadBack;
            yield return _beadFront;
            foreach (var layer in _flameBack)
            {
                yield return layer;
            }

            foreach (var layer in _flameFront)
            {
                yield return layer;
            }

            foreach (var layer in _rocks)
            {
                yield return layer;
            }
        }

        /// <summary>
        /// The bead ring's two halves (Battle/CastCircles.md), same crop as the pull bead — cached per source texture
        /// and replaced if destroyed (Unity null-check), the pull's lesson.
        /// </summary>
        private static void CropHalf(WarlockVfxLayer layer, bool upper)
        {
            // A procedural layer, or one without loaded art, keeps its sprite uncropped.
            if (layer.Procedural || layer.Renderer.sprite == null)
            {
                return;
            }

            var source = layer.Renderer.sprite.texture;
            // Rebuilds when either cached half compares null, which Unity's == also reports for a
            // destroyed sprite.
            if (!HalfSprites.TryGetValue(source, out var halves) || halves[0] == null || halves[1] == null)
            {
                // Integer halving: a 256-pixel-high texture gives two 128-pixel halves, while 255
                // gives a lower half of 127 and an upper half of 128.
                var h = source.height;
                var half = h / 2;
                // Pixels-per-unit is the full texture height, so each half is about half a unit
                // tall. The lower crop pivots at its top-centre and the upper crop at its
                // bottom-centre, so both halves meet at the transform position.
                var front = Sprite.Create(source, new Rect(0f, 0f, source.width, half),
                    new Vector2(0.5f, 1f), h);
                var back = Sprite.Create(source, new Rect(0f, half, source.width, h - half),
                    new Vector2(0.5f, 0f), h);
                front.name = source.name + "_front";
                back.name = source.name + "_back";
                // Stored as { upper, lower }: index 0 is the sprite named _back.
                halves = new[] { back, front };
                HalfSprites[source] = halves;
            }

            layer.Renderer.sprite = upper ? halves[0] : halves[1];
        }

        /// <summary>
        /// Also zeroes PillarHeightDrawn so it stops reporting the last drawn height.
        /// </summary>
        public void HideAll()
        {
            foreach (var layer in All())
            {
                layer.Hide();
            }

            PillarHeightDrawn = 0f;
        }

        /// <summary>width / height of the loaded art; falls back to the prototype's canvas aspect.</summary>
        private static float AspectOf(WarlockVfxLayer layer, float fallback)
        {
            // Render passes 2 as the fallback for the bead and front flames and 1 for rocks, so
            // sizing stays defined for procedural or missing art.
            if (layer.Procedural || layer.Renderer.sprite == null)
            {
                return fallback;
            }

            var tex = layer.Renderer.sprite.texture;
            // A texture of zero height also takes the fallback rather than dividing by zero.
            return tex != null && tex.height > 0 ? (float)tex.width / tex.height : fallback;
        }

        /// <summary>
        /// ground = the sigil's world base (already lifted); cam = the view rotation; clock = seconds since the cast
        /// began; sigilSide = +1/-1, the alternating CCW/CW sigil's apparent handedness. Every world size is cell
        /// size × the spec's 0–1-canvas value / the canvas content fraction (commitment 4).
        /// </summary>
        public void Render(Vector3 ground, Quaternion cam, float p, float clock,
            float bodyFade, float circleFade, float sigilSide)
        {
            // Camera-space right, used to spread the rocks' orbit across the view.
            var right = cam * Vector3.right;

            // Crack glow: phase-1 cyclic pulse, standing while the dead sigil burns out (commitment 8).
            var glow = AsceticCastPhases.NirvanaGlowAlpha(p, clock) * Mathf.Clamp01(circleFade);
            // circleFade is clamped to 0–1; a glow of exactly 0 hides the layer instead of drawing
            // it fully transparent.
            if (glow > 0f)
            {
                // Laid flat 0.05 above the ground; the sign of sigilSide mirrors the glow to match
                // the sigil's handedness.
                _glow.PlaceFlat(ground + Vector3.up * 0.05f, sigilSide * 1.0287027f, glow, 0f);
            }
            else
            {
                _glow.Hide();
            }

            // Flame cross-fade: only the current frame of each pair draws.
            var flameFrame = AsceticCastPhases.FlameFrame(clock);
            // A frame other than FlameFrame(clock) gets alpha 0 for both back and front, so it
            // takes the Hide branches below.
            for (int f = 0; f < 2; f++)
            {
                var backAlpha = f == flameFrame ? AsceticCastPhases.FlameBackAlpha(p) * bodyFade : 0f;
                var frontAlpha = f == flameFrame ? AsceticCastPhases.FlameFrontAlpha(p) * bodyFade : 0f;

                if (backAlpha > 0f)
                {
                    var content = AsceticCastPhases.FlameBackContent[f];
                    // Back flames size from their measured content box: a content fraction of 0.9
                    // by 0.8 gives a canvas 2.0 wide by 3.5 tall.
                    CounterVisualsController.PlaceTinted(_flameBack[f], ground, cam,
                        1.8f / content.x,
                        2.8f / content.y, backAlpha, Color.white, 0f, BackOrder);
                }
                else
                {
                    _flameBack[f].Hide();
                }

                if (frontAlpha > 0f)
                {
                    var content = AsceticCastPhases.FlameFrontContent[f];
                    // Front flames take their width from the content box but their height from the
                    // art: w = 2.0 with a texture of aspect 0.5 gives height 4.0, and the fallback
                    // aspect 2 gives 1.0.
                    var w = 1.8f / content.x;

                    // Height by the art's own aspect (not the measured content box).
                    CounterVisualsController.PlaceTinted(_flameFront[f], ground, cam, w, w / AspectOf(_flameFront[f], 2f),
                        frontAlpha, Color.white, 0f, FrontOrder);
                }
                else
                {
                    _flameFront[f].Hide();
                }
            }

            // Bead ring, half-split about the sigil-centre horizontal (commitment 1). Sigil base = ground.
            var beadAlpha = AsceticCastPhases.BeadAlpha(p) * bodyFade;
            if (beadAlpha > 0f)
            {
                const float beadCells = 2.6647966f;
                var beadHeight = beadCells / AspectOf(_beadBack, 2f);
                // The ring centre sits one cell above ground and bobs with BeadBob; both halves
                // share this centre and roll, so they stay joined.
                var centre = ground + Vector3.up * (1f + AsceticCastPhases.BeadBob(clock));
                var roll = AsceticCastPhases.BeadRollDegrees(clock);
                // Size, centre and roll are identical for both halves; only the sorting order
                // differs, which puts the upper arc behind and the lower arc in front.
                PlaceHalf(_beadBack, centre, cam, beadCells, beadHeight, beadAlpha, roll, BackOrder);
                PlaceHalf(_beadFront, centre, cam, beadCells, beadHeight, beadAlpha, roll, FrontOrder);
            }
            else
            {
                _beadBack.Hide();
                _beadFront.Hide();
            }

            // Orbiting rocks (commitment 7): ring, ellipse rules, heights, the roll; front while on the sigil's south half.
            var rockAlpha = AsceticCastPhases.RockAlpha(p) * bodyFade;
            // rockAlpha is the same for every rock, so at 0 all five hide.
            for (int i = 0; i < _rocks.Length; i++)
            {
                if (rockAlpha <= 0f)
                {
                    _rocks[i].Hide();
                    continue;
                }

                var angle = AsceticCastPhases.RockAngleDegrees(i, clock) * Mathf.Deg2Rad;
                var radius = AsceticCastPhases.RockRadiusCells(i);
                var height = 0.1f + AsceticCastPhases.RockHeight(i, p) * bodyFade;
                // The orbit is projected onto the camera's right axis only, x = cos(angle)·radius,
                // with no depth offset; sin(angle) instead picks the draw order below.
                var centre = ground + right * (Mathf.Cos(angle) * radius) + Vector3.up * height;
                // At 270° a rock is centred and drawn in front; at 90° it is centred and drawn
                // behind.
                var front = Mathf.Sin(angle) < 0f;
                // Dividing by RockContent turns the content height into a canvas height; the width then
                // follows the art's aspect.
                var rockFrontCells = AsceticCastPhases.RockCells[i] / AsceticCastPhases.RockContent;
                // With the fallback aspect 1 a rock is square; art with aspect 2 is drawn twice as
                // wide as tall.
                var rockAspect = AspectOf(_rocks[i], 1f);
                CounterVisualsController.PlaceTinted(_rocks[i], centre, cam, rockFrontCells * rockAspect, rockFrontCells,
                    rockAlpha, Color.white, AsceticCastPhases.RockRollDegrees(i, clock), front ? FrontOrder : BackOrder);
            }

            // Light pillars: the build/cleanse height envelopes (commitment 2). Additive cores, full canvas height.
            var pillarH = AsceticCastPhases.PillarHeight(p, bodyFade);
            // Recorded before the threshold check, so it also reports small heights while the
            // pillar is hidden.
            PillarHeightDrawn = pillarH;
            // At or below 0.02 both pillar layers hide instead of drawing a sliver.
            if (pillarH > 0.02f)
            {
                var flicker = AsceticCastPhases.PillarFlicker(clock);
                var w = 1.8292683f;
                // Core and edge share ground, flicker and bodyFade but differ in width, height
                // divisor and peak alpha: pillarH = 1 gives heights of about 1.748 and 1.783, and
                // alphas of 0.7 and 0.55 at full flicker and fade.
                CounterVisualsController.PlaceTinted(_pillar, ground, cam, w,
                    pillarH / 0.572f,
                    0.7f * flicker * bodyFade, Color.white, 0f, BackOrder);

                var ec = 1.6703786f;
                CounterVisualsController.PlaceTinted(_pillarEdge, ground, cam, ec,
                    pillarH / 0.561f,
                    0.55f * flicker * bodyFade, Color.white, 0f, BackOrder);
            }
            else
            {
                _pillar.Hide();
                _pillarEdge.Hide();
            }
        }

        /// <summary>
        /// The bead layers: explicit billboard geometry (Transform.rotation carries the bead roll, commitment 5),
        /// the visible half clipped by the sprite crop; the art's aspect preserved.
        /// </summary>
        private static void PlaceHalf(WarlockVfxLayer layer, Vector3 centre, Quaternion cam,
            float width, float fullHeight, float fade, float roll, int order)
        {
            // The sorting order is set before the procedural check, so both paths draw at the
            // requested order.
            layer.Renderer.sortingOrder = order;
            if (layer.Procedural || layer.Renderer.sprite == null)
            {
                // Without a cropped sprite, the height is halved here instead.
                layer.PlaceBillboard(centre, cam, width, fullHeight * 0.5f, fade, roll);
                return;
            }

            var tex = layer.Renderer.sprite.texture;
            // tex is the full source texture, and the half sprite is w/h units wide at h pixels
            // per unit, so the value passed is width divided by that sprite width. For 512×256 and
            // 2.665 cells this gives 1.332, the same as fullHeight.
            layer.PlaceBillboard(centre, cam, width * tex.height / tex.width, fullHeight, fade, roll);
        }
    }
}
