/*
 * Turns Cinder Loom simulation events into GameObject visuals and animates them every frame.
 * HandleEvents sends each event to a seed, fizzle, warning, strike or reset path. The paths update
 * CinderStrikeVisualModel first, then mirror its state in dictionaries of visuals keyed by
 * ground-effect id or strike id. LateUpdate refreshes the event-source subscription and then calls
 * Advance. Advance adds the frame time to each live visual and redraws it through the
 * CinderVfxPhases curves. A seed ends by expiring, by fizzling, or by being used up by a
 * telegraph. A warning lasts until its impact, and the impact becomes a strike visual that removes
 * itself once every phase reports done.
 */
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Draws Cinder Loom from the simulation's own events, through one
    /// <see cref="CinderStrikeVisualModel"/>:
    /// <list type="bullet">
    /// <item><description>Planted seeds (<c>cinderLoomPlant</c> ground effects): a flickering
    /// prism over a pulsing glow and a team-coloured rim, fading over the seed's last second; a
    /// <see cref="CinderSeedFizzleEvent"/> dissolves one.</description></item>
    /// <item><description>A strike's telegraph: warning lanes on every ray cell (brighter where
    /// rays overlap) and a warning hex on the crossing, pulsing until the impact.</description></item>
    /// <item><description>The impact: a beam down each ray and the crossing burst — flash, glow,
    /// star, rings, glass shards and embers.</description></item>
    /// </list>
    /// It only reacts to emitted events and never touches simulation state.
    /// </summary>
    public sealed class CinderStrikeVisualsController : MonoBehaviour
    {
        /// <summary>
        /// Spawn and expiry events carrying any other skill id are ignored, so other ground effects
        /// never get cinder visuals.
        /// </summary>
        public const string PlantSkillId = "cinderLoomPlant";

        /// <summary>
        /// Back to front: the rim (-5), then the lane and glow layers (-4), then the hex, crack and
        /// ring layers (-3), then the upright art (5).
        /// </summary>
        private const int LaneSorting = -4;
        private const int HexSorting = -3;
        private const int RimSorting = -5;
        private const int Sorting = 5;

        /// <summary>Nominal warning lead the pulse runs over before an impact arrives.</summary>
        private const float WarningLeadSeconds = 1f;

        /// <summary>Resolved cinder-loom sprites by file; emptied with the other VFX art caches.</summary>
        private static readonly Dictionary<string, Sprite> ArtCache = new Dictionary<string, Sprite>();

        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// When this source is set, ResolveSource uses it instead of simulationRunner.
        /// </summary>
        public IVfxEventSource galleryEventSource;

        [Tooltip("Optional; the billboards fall back to Camera.main.")]
        public CameraRigController cameraRig;

        /// <summary>
        /// The model decides which seeds and warnings exist; the collections below only hold the
        /// objects that draw them.
        /// </summary>
        private readonly CinderStrikeVisualModel _model = new CinderStrikeVisualModel();
        /// <summary>
        /// Keyed by ground-effect id; holds only seeds that are live and not fizzling.
        /// </summary>
        private readonly Dictionary<int, SeedVisual> _seeds = new Dictionary<int, SeedVisual>();
        /// <summary>
        /// A fizzling seed is moved here out of _seeds, so later expiry or telegraph removals by id
        /// no longer find it and the dissolve can finish.
        /// </summary>
        private readonly List<SeedVisual> _fizzles = new List<SeedVisual>();
        /// <summary>
        /// Keyed by strike id; an entry is removed only by its impact or by a world reset.
        /// </summary>
        private readonly Dictionary<int, WarningVisual> _warnings = new Dictionary<int, WarningVisual>();
        private readonly List<StrikeVisual> _strikes = new List<StrikeVisual>();
        private readonly List<int> _scratch = new List<int>();
        /// <summary>
        /// The source that HandleEvents is attached to; GroundOf and TintTeam also read it. While
        /// it is null, cells sit at height 0 and the seed rim is not team-tinted.
        /// </summary>
        private IVfxEventSource _subscribedSource;

        private sealed class SeedVisual
        {
            public GameObject Root;
            public Cell Cell;
            public Team OwnerTeam;
            public float Duration;
            /// <summary>
            /// Set to the ground-effect id times 0.37, for example 1.11 for id 3, so seeds next to
            /// each other flicker out of step.
            /// </summary>
            public float PhaseSeed;
            public float Elapsed;
            /// <summary>
            /// -1 while the seed is live; the fizzle event sets it to 0 and Advance then ages it.
            /// </summary>
            public float FizzleAge = -1f;
            public WarlockVfxLayer[] Prism;
            public WarlockVfxLayer Glow;
            public WarlockVfxLayer Rim;
            public WarlockVfxLayer Chips;
        }

        private sealed class WarningVisual
        {
            public GameObject Root;
            public CinderStrikeVisualModel.Warning Warning;
            public float Elapsed;
            public readonly List<WarlockVfxLayer> Lanes = new List<WarlockVfxLayer>();
            public readonly List<Cell> LaneCells = new List<Cell>();
            /// <summary>
            /// Lanes, LaneCells and LaneBright are parallel lists: index i of each describes the
            /// same telegraph cell.
            /// </summary>
            public readonly List<bool> LaneBright = new List<bool>();
            public WarlockVfxLayer Hex;
        }

        private sealed class StrikeVisual
        {
            public GameObject Root;
            public Cell Crossing;
            public int RayCount;
            public float Elapsed;
            /// <summary>
            /// Each beam runs from the first cell of its ray to the crossing.
            /// </summary>
            public readonly List<(Cell From, WarlockVfxLayer Beam)> Beams = new List<(Cell, WarlockVfxLayer)>();
            public WarlockVfxLayer Crack;
            public WarlockVfxLayer Flash;
            public WarlockVfxLayer Glow;
            public WarlockVfxLayer[] Stars;
            public WarlockVfxLayer[] Rings;
            public WarlockVfxLayer[] Shards;
            public WarlockVfxLayer[] Embers;
        }

        /// <summary>Drops the cached sprite references (their textures belong to <see cref="VfxStatusArt"/>).</summary>
        public static void ClearArtCache()
        {
            ArtCache.Clear();
        }

        private IVfxEventSource ResolveSource()
        {
            if (galleryEventSource != null)
            {
                return galleryEventSource;
            }

            return simulationRunner;
        }

        private void LateUpdate()
        {
            // The source is resolved every frame, so a gallery source assigned later takes over
            // from the runner. The subscription is refreshed before Advance, so GroundOf and
            // TintTeam read the current source in the same frame.
            HitVisualsController.Resubscribe(ref _subscribedSource, ResolveSource(), HandleEvents);
            Advance(Time.deltaTime);
        }

        private void OnDestroy()
        {
            if (_subscribedSource != null)
            {
                // Detaches the handler so the source no longer calls into a destroyed component.
                _subscribedSource.EventsDrained -= HandleEvents;
            }
        }

        internal void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            foreach (ISimEvent evt in events)
            {
                switch (evt)
                {
                    case GroundEffectSpawnedEvent spawned when spawned.SkillId == PlantSkillId:
                        SpawnSeed(spawned);
                        break;
                    case GroundEffectExpiredEvent expired when expired.SkillId == PlantSkillId:
                        // Expiry destroys the seed visual at once, with no dissolve, unlike a
                        // fizzle.
                        _model.RemoveSeed(expired.GroundEffectId);
                        RemoveSeed(expired.GroundEffectId);
                        break;
                    // The visual moves to _fizzles and starts its dissolve from age 0. If the seed
                    // has no visual any more, only the model is updated.
                    case CinderSeedFizzleEvent fizzle:
                        _model.RemoveSeed(fizzle.GroundEffectId);
                        if (_seeds.TryGetValue(fizzle.GroundEffectId, out SeedVisual fizzling))
                        {
                            _seeds.Remove(fizzle.GroundEffectId);
                            fizzling.FizzleAge = 0f;
                            _fizzles.Add(fizzling);
                        }

                        break;
                    case CinderStrikeTelegraphEvent telegraph:
                        HandleTelegraph(telegraph);
                        break;
                    case CinderStrikeImpactEvent impact:
                        HandleImpact(impact);
                        break;
                    // A reset throws away every seed, fizzle, warning and strike, together with
                    // the model state.
                    case WorldResetEvent _:
                        ClearAll();
                        break;
                }
            }
        }

        internal void Advance(float dt)
        {
            // The camera rotation is read once and shared by every billboard drawn this frame.
            Quaternion cam = CameraRotation();
            foreach (SeedVisual seed in _seeds.Values)
            {
                seed.Elapsed += dt;
                PlaceSeed(seed, cam);
            }

            // The loop runs backwards so that RemoveAt does not skip the next entry.
            for (int i = _fizzles.Count - 1; i >= 0; i--)
            {
                SeedVisual seed = _fizzles[i];
                seed.FizzleAge += dt;
                if (!PlaceFizzle(seed, cam))
                {
                    DestroyRoot(seed.Root);
                    _fizzles.RemoveAt(i);
                }
            }

            // Warnings never expire here; they pulse until HandleImpact or ClearAll removes them.
            foreach (WarningVisual warning in _warnings.Values)
            {
                warning.Elapsed += dt;
                PlaceWarning(warning);
            }

            // Runs backwards for the same reason as the fizzle loop.
            for (int i = _strikes.Count - 1; i >= 0; i--)
            {
                StrikeVisual strike = _strikes[i];
                strike.Elapsed += dt;
                if (!PlaceStrike(strike, cam))
                {
                    DestroyRoot(strike.Root);
                    _strikes.RemoveAt(i);
                }
            }
        }

        // ---- seeds ----

        private void SpawnSeed(GroundEffectSpawnedEvent spawned)
        {
            // The model is told about every spawn, but a repeated spawn for the same id never
            // builds a second visual.
            _model.AddSeed(spawned.GroundEffectId);
            if (_seeds.ContainsKey(spawned.GroundEffectId))
            {
                return;
            }

            var root = new GameObject($"CinderSeed_{spawned.GroundEffectId}");
            // Passing false keeps the root's local transform, so world placement comes only from
            // the Place methods.
            root.transform.SetParent(transform, false);
            Transform t = root.transform;
            var seed = new SeedVisual
            {
                Root = root,
                Cell = spawned.CenterCell,
                OwnerTeam = spawned.OwnerTeam,
                Duration = (float)spawned.DurationSeconds,
                PhaseSeed = spawned.GroundEffectId * 0.37f,
                Prism = new[]
                {
                    Layer("SeedShard0", t, "seed_shard_0.png", WarlockVfxLayer.Blend.AlphaOnTop, false, Sorting),
                    Layer("SeedShard1", t, "seed_shard_1.png", WarlockVfxLayer.Blend.AlphaOnTop, false, Sorting),
                },
                Glow = Layer("SeedGlow", t, "seed_glow.png", WarlockVfxLayer.Blend.Additive, true, LaneSorting),
                Rim = Layer("SeedRim", t, "crossing_ring.png", WarlockVfxLayer.Blend.Alpha, true, RimSorting),
                Chips = Layer("FizzleChips", t, "fizzle_chips.png", WarlockVfxLayer.Blend.AlphaOnTop, false, Sorting),
            };
            // The seed is placed at once, so its new layers are in position this frame rather than
            // waiting for the next Advance.
            _seeds[spawned.GroundEffectId] = seed;
            PlaceSeed(seed, CameraRotation());
        }

        /// <summary>
        /// Does nothing when the id has no live visual, for example a seed that is already
        /// fizzling.
        /// </summary>
        private void RemoveSeed(int groundEffectId)
        {
            if (_seeds.TryGetValue(groundEffectId, out SeedVisual seed))
            {
                DestroyRoot(seed.Root);
                _seeds.Remove(groundEffectId);
            }
        }

        private void PlaceSeed(SeedVisual seed, Quaternion cam)
        {
            Vector3 ground = GroundOf(seed.Cell);
            float fade = CinderVfxPhases.SeedFade(seed.Elapsed, seed.Duration);
            int frame = CinderVfxPhases.SeedFrame(seed.Elapsed, seed.PhaseSeed);
            // Only the prism layer whose index matches SeedFrame is drawn and the other is hidden,
            // which makes the prism flicker between the two shard sprites.
            for (int i = 0; i < seed.Prism.Length; i++)
            {
                if (i == frame)
                {
                    seed.Prism[i].PlaceBillboard(ground + Vector3.up * 0.45f, cam,
                        CinderVfxPhases.SeedPrismSideCells, CinderVfxPhases.SeedPrismSideCells, fade, 0f);
                }
                else
                {
                    seed.Prism[i].Hide();
                }
            }

            seed.Glow.PlaceFlat(ground + Vector3.up * 0.04f, CinderVfxPhases.SeedGlowSideCells,
                CinderVfxPhases.SeedGlowAlpha(seed.Elapsed, seed.PhaseSeed, fade), 0f);
            // The rim's alpha comes from the same fade as the prism, and TintTeam colours it for
            // the owner as the viewer sees that owner.
            float rim = CinderVfxPhases.SeedRimAlpha(fade);
            seed.Rim.PlaceFlat(ground + Vector3.up * 0.03f, CinderVfxPhases.SeedGlowSideCells, rim, 0f);
            TintTeam(seed.Rim, seed.OwnerTeam, rim);
            // The chips layer is shown only during a fizzle.
            seed.Chips.Hide();
        }

        /// <summary>One fizzle frame; false once the dissolve is done.</summary>
        private bool PlaceFizzle(SeedVisual seed, Quaternion cam)
        {
            CinderVfxPhases.FizzleFrame f = CinderVfxPhases.Fizzle(seed.FizzleAge);
            if (f.Done)
            {
                return false;
            }

            Vector3 ground = GroundOf(seed.Cell);
            // While dissolving, only shard 0 is drawn, squashed by PrismScaleY. The glow layer is
            // reused as smoke and the rim is hidden.
            seed.Prism[1].Hide();
            seed.Prism[0].PlaceBillboard(ground + Vector3.up * 0.45f, cam, CinderVfxPhases.SeedPrismSideCells,
                CinderVfxPhases.SeedPrismSideCells * f.PrismScaleY, f.PrismAlpha, 0f);
            float chips = CinderVfxPhases.SeedPrismSideCells * f.ChipsScale;
            // The chips rise from 0.3 above the ground by SmokeRise as the dissolve goes on.
            seed.Chips.PlaceBillboard(ground + Vector3.up * (0.3f + f.SmokeRise), cam, chips, chips, f.ChipsAlpha, 0f);
            seed.Glow.PlaceFlat(ground + Vector3.up * 0.04f, CinderVfxPhases.SeedGlowSideCells, f.SmokeAlpha, 0f);
            seed.Rim.Hide();
            return true;
        }

        // ---- warnings ----

        private void HandleTelegraph(CinderStrikeTelegraphEvent telegraph)
        {
            // The model turns the telegraph into a warning. The seed visuals named by the rays are
            // removed even when no warning is returned or the strike already has one.
            CinderStrikeVisualModel.Warning warning = _model.OnTelegraph(telegraph);
            // The rays consume the seeds they name.
            foreach (CinderRay ray in telegraph.Rays)
            {
                RemoveSeed(ray.SeedGroundEffectId);
            }

            // A null warning, or a strike id that already has a visual, adds nothing.
            if (warning == null || _warnings.ContainsKey(warning.StrikeId))
            {
                return;
            }

            var root = new GameObject($"CinderWarning_{warning.StrikeId}");
            root.transform.SetParent(transform, false);
            var visual = new WarningVisual { Root = root, Warning = warning };
            // Each telegraph cell gets its own lane layer. Overlap cells are flagged bright and
            // drawn with the stronger alpha.
            foreach (CinderTelegraphCell cell in warning.Cells)
            {
                visual.Lanes.Add(Layer("WarningLane", root.transform, "warning_lane.png", WarlockVfxLayer.Blend.Additive, true, LaneSorting));
                visual.LaneCells.Add(cell.Cell);
                visual.LaneBright.Add(cell.IsOverlap);
            }

            visual.Hex = Layer("WarningHex", root.transform, "warning_hex.png", WarlockVfxLayer.Blend.Additive, true, HexSorting);
            _warnings[warning.StrikeId] = visual;
            PlaceWarning(visual);
        }

        private void PlaceWarning(WarningVisual visual)
        {
            // k climbs from 0 to 1 over WarningLeadSeconds and then stays at 1. For example, 0.25
            // s after the telegraph k is 0.25, so the shake is a quarter of WarningShakeCells and
            // sways at 60 rad/s.
            float k = Mathf.Clamp01(visual.Elapsed / WarningLeadSeconds);
            // A lateral shake grows as the impact nears.
            float shake = CinderVfxPhases.WarningShakeCells * k * Mathf.Sin(visual.Elapsed * 60f);
            var laneTint = new Color(CinderVfxPhases.WarningLaneRgb.R, CinderVfxPhases.WarningLaneRgb.G, CinderVfxPhases.WarningLaneRgb.B, 1f);
            for (int i = 0; i < visual.Lanes.Count; i++)
            {
                float alpha = CinderVfxPhases.WarningAlpha(k, visual.LaneBright[i]);
                WarlockVfxLayer lane = visual.Lanes[i];
                // The shake moves lanes along world X only, and all lanes move together.
                lane.PlaceFlat(GroundOf(visual.LaneCells[i]) + new Vector3(shake, 0.035f, 0f), CinderVfxPhases.WarningLaneSideCells, alpha, 0f);
                TemplarAuraAnchor.Tint(lane, laneTint);
            }

            var hexTint = new Color(CinderVfxPhases.WarningHexOutlineRgb.R, CinderVfxPhases.WarningHexOutlineRgb.G, CinderVfxPhases.WarningHexOutlineRgb.B, 1f);
            // The crossing hex always uses the bright alpha, the same as an overlap cell.
            visual.Hex.PlaceFlat(GroundOf(visual.Warning.Crossing) + Vector3.up * 0.04f, CinderVfxPhases.WarningHexSideCells,
                CinderVfxPhases.WarningAlpha(k, true), 0f);
            TemplarAuraAnchor.Tint(visual.Hex, hexTint);
        }

        // ---- impact ----

        private void HandleImpact(CinderStrikeImpactEvent impact)
        {
            // An impact the model does not accept draws nothing. When it is accepted, the warning
            // it clears supplies the rays for the beams.
            if (!_model.OnImpact(impact.StrikeId, out CinderStrikeVisualModel.Warning cleared))
            {
                return;
            }

            // The pulsing warning is replaced by the burst.
            if (_warnings.TryGetValue(impact.StrikeId, out WarningVisual warning))
            {
                DestroyRoot(warning.Root);
                _warnings.Remove(impact.StrikeId);
            }

            var root = new GameObject($"CinderStrike_{impact.StrikeId}");
            root.transform.SetParent(transform, false);
            Transform t = root.transform;
            var strike = new StrikeVisual
            {
                Root = root,
                Crossing = impact.Crossing,
                RayCount = cleared?.Rays?.Length ?? 0,
                Crack = Layer("HitCrack", t, "hit_crack.png", WarlockVfxLayer.Blend.Alpha, true, HexSorting),
                Flash = Layer("CrossingFlash", t, "crossing_flash.png", WarlockVfxLayer.Blend.AdditiveOnTop, false, Sorting),
                Glow = Layer("CrossingGlow", t, "seed_glow.png", WarlockVfxLayer.Blend.Additive, true, LaneSorting),
                Stars = new[]
                {
                    Layer("CrossingStar0", t, "crossing_star_0.png", WarlockVfxLayer.Blend.AdditiveOnTop, false, Sorting),
                    Layer("CrossingStar1", t, "crossing_star_1.png", WarlockVfxLayer.Blend.AdditiveOnTop, false, Sorting),
                },
                Rings = new WarlockVfxLayer[3],
                Shards = new WarlockVfxLayer[CinderVfxPhases.CrossingShardCount],
                Embers = new WarlockVfxLayer[CinderVfxPhases.CrossingEmberCount],
            };
            for (int i = 0; i < strike.Rings.Length; i++)
            {
                strike.Rings[i] = Layer("CrossingRing" + i, t, "crossing_ring.png", WarlockVfxLayer.Blend.Additive, true, HexSorting);
            }

            for (int i = 0; i < strike.Shards.Length; i++)
            {
                // Shards cycle through three sprites by index; for example, shard 4 uses
                // glass_shard_1.png.
                strike.Shards[i] = Layer("GlassShard" + i, t, "glass_shard_" + (i % 3) + ".png", WarlockVfxLayer.Blend.AlphaOnTop, false, Sorting);
            }

            for (int i = 0; i < strike.Embers.Length; i++)
            {
                // Embers use the shared soft disc sprite rather than cinder art, so they never
                // show the missing-art marker.
                strike.Embers[i] = WarlockVfxLayer.CreateFromSprite("Ember" + i, t, SoftDiscSprite.GetShared(),
                    WarlockVfxLayer.Blend.AdditiveOnTop, false, false, Sorting);
            }

            if (cleared?.Rays != null)
            {
                foreach (CinderRay ray in cleared.Rays)
                {
                    // A ray with no cells gets no beam, because the beam's start is the ray's
                    // first cell.
                    if (ray.Cells == null || ray.Cells.Length == 0)
                    {
                        continue;
                    }

                    strike.Beams.Add((ray.Cells[0], Layer("RayBeam", t, "ray_beam_0.png", WarlockVfxLayer.Blend.AdditiveOnTop, false, Sorting)));
                }
            }

            _strikes.Add(strike);
            PlaceStrike(strike, CameraRotation());
        }

        /// <summary>One strike frame; false once the crossing burst and every beam are done.</summary>
        private bool PlaceStrike(StrikeVisual strike, Quaternion cam)
        {
            float t = strike.Elapsed;
            Vector3 crossing = GroundOf(strike.Crossing);
            Vector3 chest = crossing + Vector3.up * 0.6f;

            CinderVfxPhases.BeamFrame beam = CinderVfxPhases.Beam(t);
            foreach ((Cell from, WarlockVfxLayer layer) in strike.Beams)
            {
                Vector3 start = GroundOf(from) + Vector3.up * 0.6f;
                // The beam head moves from the ray start toward chest height over the crossing.
                // Its length and angle are measured after projecting onto the camera's right and
                // up axes, so the billboard lies along the beam as seen on screen.
                Vector3 head = Vector3.Lerp(start, chest, beam.Head);
                Vector3 delta = head - start;
                float drawX = Vector3.Dot(delta, cam * Vector3.right);
                float drawY = Vector3.Dot(delta, cam * Vector3.up);
                float length = Mathf.Sqrt(drawX * drawX + drawY * drawY);
                // A finished beam, or one shorter than 0.02 on screen, is hidden rather than drawn
                // as a speck.
                if (beam.Done || length <= 0.02f)
                {
                    layer.Hide();
                    continue;
                }

                layer.PlaceBillboard((start + head) * 0.5f, cam, length, CinderVfxPhases.BeamPulseSideCells * beam.WidthScale,
                    beam.Alpha, Mathf.Atan2(drawY, drawX) * Mathf.Rad2Deg);
            }

            CinderVfxPhases.CrackFrame crack = CinderVfxPhases.Crack600(t);
            strike.Crack.PlaceFlat(crossing + Vector3.up * 0.03f, CinderVfxPhases.Crack600SideCells * crack.Scale, crack.Alpha, 0f);

            CinderVfxPhases.CrossingFrame f = CinderVfxPhases.Crossing(t);
            strike.Flash.PlaceBillboard(chest, cam, f.FlashSide, f.FlashSide, f.FlashAlpha, 0f);
            strike.Glow.PlaceFlat(crossing + Vector3.up * 0.04f, CinderVfxPhases.CrossingGlowSideCells, f.GlowAlpha, 0f);
            for (int i = 0; i < strike.Stars.Length; i++)
            {
                // As with the seed prism, only the star sprite picked by StarFrame is visible.
                if (i == f.StarFrame)
                {
                    strike.Stars[i].PlaceBillboard(chest, cam, f.StarSide, f.StarSide, f.StarAlpha, 0f);
                }
                else
                {
                    strike.Stars[i].Hide();
                }
            }

            // Three or more rays draw three rings; fewer draw two.
            int rings = strike.RayCount >= 3 ? 3 : 2;
            for (int i = 0; i < strike.Rings.Length; i++)
            {
                (float alpha, float side) = CinderVfxPhases.CrossingRing(t, i);
                // A ring beyond the ring count is still placed, with alpha 0, so all three layers
                // stay in step with the curve.
                strike.Rings[i].PlaceFlat(crossing + Vector3.up * 0.05f, side, i < rings ? alpha : 0f, 0f);
            }

            Vector3 right = cam * Vector3.right;
            for (int i = 0; i < strike.Shards.Length; i++)
            {
                // The shards are spaced evenly around a circle starting at 0.3 rad, with 6 shards
                // that is 60° apart. Each spins at 200° per second of strike age while the circle
                // widens by ShardSpread.
                float angle = i * 2f * Mathf.PI / strike.Shards.Length + 0.3f;
                Vector3 offset = right * (Mathf.Cos(angle) * f.ShardSpread) + Vector3.up * (Mathf.Sin(angle) * f.ShardSpread);
                strike.Shards[i].PlaceBillboard(chest + offset, cam, CinderVfxPhases.CrossingShardSideCells,
                    CinderVfxPhases.CrossingShardSideCells, f.ShardAlpha, angle * Mathf.Rad2Deg + 200f * t);
            }

            for (int i = 0; i < strike.Embers.Length; i++)
            {
                (float x, float y, float alpha) = CinderVfxPhases.CrossingEmber(i, t);
                strike.Embers[i].PlaceBillboard(chest + right * x + Vector3.up * y, cam, CinderVfxPhases.CrossingEmberSideCells,
                    CinderVfxPhases.CrossingEmberSideCells, alpha, 0f);
            }

            // A strike is kept alive until the crossing burst, the beams and the crack all report
            // done, whichever takes longest.
            return !(f.Done && beam.Done && crack.Done);
        }

        // ---- shared ----

        private void ClearAll()
        {
            _model.ClearAll();
            foreach (SeedVisual seed in _seeds.Values) DestroyRoot(seed.Root);
            _seeds.Clear();
            foreach (SeedVisual seed in _fizzles) DestroyRoot(seed.Root);
            _fizzles.Clear();
            foreach (WarningVisual warning in _warnings.Values) DestroyRoot(warning.Root);
            _warnings.Clear();
            foreach (StrikeVisual strike in _strikes) DestroyRoot(strike.Root);
            _strikes.Clear();
        }

        private Vector3 GroundOf(Cell cell)
        {
            // The height comes from the source's surface sample, or 0 when nothing is subscribed.
            float top = _subscribedSource != null ? _subscribedSource.SampleSurfaceTop(cell) : 0f;
            return GridWorldMapping.CellCenterToWorld(cell, top);
        }

        private Quaternion CameraRotation()
        {
            // The rig camera is preferred, then Camera.main. If neither exists, a fixed 45°
            // downward tilt is used so billboards still face somewhere sensible.
            Camera cam = cameraRig != null && cameraRig.rig != null ? cameraRig.rig : Camera.main;
            return cam != null ? cam.transform.rotation : Quaternion.Euler(45f, 0f, 0f);
        }

        private void TintTeam(WarlockVfxLayer layer, Team owner, float alpha)
        {
            // Tinting is skipped without a source, for procedural layers, and while the renderer
            // is disabled.
            if (_subscribedSource == null || layer.Procedural || !layer.Renderer.enabled)
            {
                return;
            }

            // The owner's team is turned into a colour role for the current viewer; the layer's
            // alpha is multiplied into that colour's own alpha.
            Color team = VfxTeamColorPalette.ForRole(VfxViewerColorResolver.Resolve(owner, _subscribedSource.ViewerContext));
            layer.Renderer.color = new Color(team.r, team.g, team.b, team.a * alpha);
        }

        /// <summary>A cinder-loom layer from the cached art; the missing-art marker when the file is absent.</summary>
        private static WarlockVfxLayer Layer(string name, Transform parent, string file, WarlockVfxLayer.Blend blend, bool flat, int sorting)
        {
            // On a cache miss, or when a cached sprite has been destroyed, the file is resolved
            // again. Only successful lookups are cached, so an absent file is looked up on every
            // call.
            if (!ArtCache.TryGetValue(file, out Sprite sprite) || sprite == null)
            {
                sprite = CinderArt.TryResolve(file, out _);
                if (sprite != null)
                {
                    ArtCache[file] = sprite;
                }
            }

            // Without a sprite, Create is given the folder and file name instead, which yields the
            // missing-art marker.
            return sprite != null
                ? WarlockVfxLayer.CreateFromSprite(name, parent, sprite, blend, flat, false, sorting)
                : WarlockVfxLayer.Create(name, parent, CinderArt.Folder, file, blend, flat, false, sorting);
        }

        private static void DestroyRoot(GameObject root) => GenericGroundEffectVisualsController.DestroyRoot(root);
    }
}
