using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zalrotro.Presentation.Runtime
{
    /// Overlay visuals for "persistent area on the ground" skills. Each spawn event for
    /// a handled skill id builds a storm over its footprint: ground layers (frost tint,
    /// rim glow, telegraph ring, team rim ring, eye wall), spinning arm meshes, drifting
    /// sparks and shards, and bearing glints around the rim. Erosion events cut cells out
    /// of the footprint; an expiry turns the storm into a fading residual. Owner team
    /// (friendly/hostile/neutral) shows on the team rim ring only (see VfxTeamColorPalette).
    ///
    /// `handledSkillIds` is a list rather than a single id so that several
    /// persistent-area skills can render this way. Add further ids here to opt more
    /// skills in.
    public sealed class GroundEffectVisualsController : MonoBehaviour
    {
        /// Heights within a footprint that differ by no more than a hair keep
        /// the shared full-quad shape; anything taller takes the per-cell path.
        private const float TierHeightEpsilon = 0.01f;

        public List<string> handledSkillIds = new List<string>();

        /// Assigned by the editor scene-builder script.
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// When set, events are taken from this source instead of simulationRunner.
        public IVfxEventSource galleryEventSource;

        /// Assigned by the editor scene-builder script. The storm's billboards face with
        /// the camera; this is the fallback yaw when there is no main camera.
        [Tooltip("Assigned by the editor scene-builder script. Billboards face the main camera; this is the yaw fallback when there is none.")]
        public CameraRigController cameraRig;

        /// Unused by the storm; kept for scene wiring.
        [Tooltip("Unused by Blizzard since blizzard-l; kept for scene wiring (StormGustArtImporter).")]
        public Sprite frostEdgeTileSprite;

        /// Unused by the storm; kept for scene wiring.
        [Tooltip("Unused by Blizzard since blizzard-l; kept for scene wiring (StormGustArtImporter).")]
        public Sprite[] snowParticleSprites;

        private static readonly Color FrostTint = new Color(0.812f, 0.902f, 0.98f, 1f);
        private static readonly Color TelegraphTint = new Color(0.902f, 0.957f, 1f, 1f);

        /// Rim-glow ring tint: a soft white-blue accent of its own.
        private static readonly Color RimGlowTint = new Color(0.7f, 0.88f, 1f, 1f);
        private static readonly Color EyeTint = new Color(0.969f, 0.984f, 1f, 1f);
        private static readonly Color FallbackFill = new Color(0.62f, 0.8f, 0.98f, 0.16f);

        private IVfxEventSource _subscribedSource;

        private readonly Dictionary<int, StormVisual> _active =
            new Dictionary<int, StormVisual>();

        private readonly List<StormVisual> _residual = new List<StormVisual>();

        /// Cached per-cell slice sprites of the ground-layer textures, keyed by texture
        /// instance id + slice rect + sprite pivot + ppu. Destroyed in OnDestroy.
        private readonly Dictionary<(int textureId, Rect rect, Vector2 pivot, float ppu), Sprite> _sliceCache =
            new Dictionary<(int textureId, Rect rect, Vector2 pivot, float ppu), Sprite>();

        private static void DestroyStorm(StormVisual v)
        {
            DestroyLayers(v);
            // The ground and air art are all children of Root. DestroyLayers frees only the arm
            // meshes, which destroying Root would not remove.
            DestroyObject(v.Root);
        }

        /// Destroys the arm layers and their meshes, leaving the root and the rest
        /// of the storm (ground, glints, sparks, eye) untouched.
        private static void DestroyLayers(StormVisual v)
        {
            foreach (var layer in v.Layers)
            {
                DestroyObject(layer.Mesh);
            }
            v.Layers.Clear();
            v.ArmsMesh = null;
            v.ArmsRenderer = null;
        }

        private static void DestroyObject(UnityEngine.Object o)
        {
            if (o == null)
            {
                return;
            }

            // In edit mode Destroy is not allowed, so DestroyImmediate is used there.
            if (Application.isPlaying)
            {
                Destroy(o);
            }
            else
            {
                DestroyImmediate(o);
            }
        }

        private IVfxEventSource ResolveSource()
        {
            if (galleryEventSource != null)
            {
                return galleryEventSource;
            }

            if (simulationRunner == null)
            {
                return null;
            }

            return simulationRunner;
        }

        private void OnDestroy()
        {
            if (_subscribedSource != null)
            {
                _subscribedSource.EventsDrained -= HandleEvents;
            }
            // Only arm meshes are freed here. The storm GameObjects are children of this
            // component's GameObject and are destroyed along with it.
            foreach (var v in _active.Values)
            {
                DestroyLayers(v);
            }
            foreach (var v in _residual)
            {
                DestroyLayers(v);
            }
            // The cached slice sprites are destroyed last, after everything that could
            // still add to the cache is gone.
            foreach (var sprite in _sliceCache.Values)
            {
                DestroyObject(sprite);
            }
            _sliceCache.Clear();
        }

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            foreach (var evt in events)
            {
                // Erosion runs before the type switch, so an event can both cut cells and be
                // handled below. Every active storm is clipped, not only the storm that sent the
                // event.
                var erasingCells = GroundEffectClipping.ErasingCellsFor(evt);
                if (erasingCells != null)
                {
                    ApplyErosion(erasingCells);
                }

                switch (evt)
                {
                    case GroundEffectSpawnedEvent spawned:
                        if (!handledSkillIds.Contains(spawned.SkillId))
                        {
                            // Inside the switch, `continue` moves on to the next event in the
                            // foreach. This is the same outcome as `break` here, since nothing
                            // follows the switch.
                            continue;
                        }
                        BuildStormVisual(spawned);
                        break;
                    case GroundEffectExpiredEvent expired:
                        {
                            // Route into the residual list instead of destroying immediately;
                            // Advance fades the residual out and tears it down when finished.
                            if (!_active.TryGetValue(expired.GroundEffectId, out var expiring))
                            {
                                break;
                            }
                            // The storm leaves _active before it joins the residual list. An id
                            // must never be in both, or Advance would tick it twice in one frame.
                            _active.Remove(expired.GroundEffectId);
                            BeginResidual(expiring);
                            break;
                        }
                    case GroundEffectHitEvent hit:
                        {
                            // An eye pulse per registered hit; ShouldRegisterHit is the gate.
                            if (!_active.TryGetValue(hit.GroundEffectId, out var pulsing) ||
                                !BlizzardSpiral.ShouldRegisterHit(pulsing.LastHitAt, pulsing.Elapsed))
                            {
                                break;
                            }
                            pulsing.LastHitAt = pulsing.Elapsed;
                            break;
                        }
                    case WorldResetEvent:
                        // Both live storms and fading residuals are torn down, so no afterimage
                        // survives a world reset.
                        ClearAll();
                        break;
                }
            }
        }

        private void ApplyErosion(HashSet<Cell> erasingCells)
        {
            foreach (var storm in _active.Values)
            {
                // Erased cells only ever grow; no path here gives a cell back. Each erosion
                // rebuilds the storm's whole ground and arm set.
                storm.ErasedCells.UnionWith(erasingCells);
                RebuildDecals(storm);
            }
        }

        private void ApplyErosionToId(int groundEffectId, IReadOnlyCollection<Cell> cells)
        {
            if (!_active.TryGetValue(groundEffectId, out var storm))
            {
                return;
            }
            storm.ErasedCells.UnionWith(cells);
            RebuildDecals(storm);
        }

        /// Test seam: applies a late erased-cell seed to one storm through the same
        /// path LateUpdate uses for seeds drained from the runner.
        internal void DebugApplyLateErasedCellSeed(int groundEffectId, IReadOnlyList<Cell> cells)
        {
            ApplyErosionToId(groundEffectId, cells);
        }

        private void ClearAll()
        {
            foreach (var v in _active.Values)
            {
                DestroyStorm(v);
            }
            _active.Clear();

            foreach (var v in _residual)
            {
                DestroyStorm(v);
            }
            _residual.Clear();
        }

        private void BeginResidual(StormVisual visual)
        {
            visual.ExpiredAtT = visual.Elapsed;
            visual.LastFrame = BlizzardSpiral.Evaluate(visual.Elapsed, visual.DurationSeconds, visual.ExpiredAtT);
            _residual.Add(visual);
        }

        private void LateUpdate()
        {
            var source = ResolveSource();
            // Compared by reference, so that switching between the gallery source and the runner
            // moves the single subscription. OnDestroy undoes whatever is subscribed last.
            if (!ReferenceEquals(source, _subscribedSource))
            {
                if (_subscribedSource != null)
                {
                    _subscribedSource.EventsDrained -= HandleEvents;
                }
                _subscribedSource = source;
                if (_subscribedSource != null)
                {
                    _subscribedSource.EventsDrained += HandleEvents;
                }
            }

            // Late arrivals, erased-cell seeds and removals the runner queued are
            // applied here, in presentation.
            if (simulationRunner != null)
            {
                foreach (var (spawned, elapsedSecondsAtSpawn) in simulationRunner.DrainLateGroundEffectArrivals())
                {
                    HandleSpawnedWithElapsed(spawned, elapsedSecondsAtSpawn);
                }
                foreach (var (id, cells) in simulationRunner.DrainLateGroundEffectErasedCellSeeds())
                {
                    ApplyErosionToId(id, cells);
                }
                foreach (var lateExpiredId in simulationRunner.DrainLateGroundEffectRemovals())
                {
                    // A late removal destroys the storm at once with no residual fade, unlike
                    // GroundEffectExpiredEvent. The residual list is searched as well, because the
                    // id may already be fading.
                    if (_active.TryGetValue(lateExpiredId, out var expiringNow))
                    {
                        DestroyStorm(expiringNow);
                        _active.Remove(lateExpiredId);
                    }
                    // The walk goes backwards so RemoveAt does not shift entries that have not
                    // been checked yet.
                    for (int i = _residual.Count - 1; i >= 0; i--)
                    {
                        if (_residual[i].Id == lateExpiredId)
                        {
                            DestroyStorm(_residual[i]);
                            _residual.RemoveAt(i);
                        }
                    }
                }
            }

            Advance(Time.deltaTime);
        }

        internal void Advance(float deltaSeconds)
        {
            // This returns early so the camera lookups below are skipped when nothing is shown.
            if (_active.Count == 0 && _residual.Count == 0) return;

            // Residuals first: fade the afterimage and destroy finished ones.
            for (int i = _residual.Count - 1; i >= 0; i--)
            {
                var v = _residual[i];
                v.Elapsed += deltaSeconds;
                // Passing ExpiredAtT makes Evaluate produce the fade-out curve. Live storms below
                // are evaluated without it.
                v.LastFrame = BlizzardSpiral.Evaluate(v.Elapsed, v.DurationSeconds, v.ExpiredAtT);
                // The overlap cap eases back down once overlapping residuals finish.
                v.CapWeight = BlizzardOverlapCap.EaseWeight(v.CapWeight, 0f, deltaSeconds);
                if (v.LastFrame.IsFinished)
                {
                    DestroyStorm(v);
                    _residual.RemoveAt(i);
                }
            }

            // Finished ids are collected first and removed after the loop, because a Dictionary
            // must not change while it is being enumerated. The list is allocated only when
            // something finishes.
            List<int> finished = null;
            foreach (var e in _active)
            {
                var v = e.Value;
                v.Elapsed += deltaSeconds;
                v.LastFrame = BlizzardSpiral.Evaluate(v.Elapsed, v.DurationSeconds);
                // Ease cap membership in while the arms have height, out otherwise.
                v.CapWeight = BlizzardOverlapCap.EaseWeight(
                    v.CapWeight,
                    v.LastFrame.Arms > TierHeightEpsilon ? 1f : 0f,
                    deltaSeconds);
                if (v.LastFrame.IsFinished)
                {
                    (finished ??= new List<int>()).Add(e.Key);
                }
            }

            if (finished != null)
            {
                foreach (var id in finished)
                {
                    DestroyStorm(_active[id]);
                    _active.Remove(id);
                }
            }

            // Everything may have been removed above, so the check is repeated before the camera
            // lookups.
            if (_active.Count == 0 && _residual.Count == 0) return;

            // Camera-facing world directions: the billboard rotation and the flattened
            // camera forward axis used for near/far sorting.
            Quaternion billboard = cameraRig != null && cameraRig.IsReady
                ? Quaternion.Euler(0f, cameraRig.YawDegrees, 0f)
                : Quaternion.identity;
            Camera cam = Camera.main;
            // With a main camera, billboards take its full rotation, pitch included. Without one
            // they fall back to a yaw-only rotation from the rig, or to identity when the rig is
            // missing or not ready.
            Quaternion faceRotation = cam != null ? cam.transform.rotation : billboard;
            Vector3 camForwardFlat = BlizzardVortexLayout.FlattenForward(
                cam != null ? cam.transform.forward : billboard * Vector3.forward);

            foreach (var v in _residual)
            {
                ApplyStorm(v, cam, faceRotation, camForwardFlat);
            }
            foreach (var v in _active.Values)
            {
                ApplyStorm(v, cam, faceRotation, camForwardFlat);
            }
        }

        /// One storm's per-frame art (shared by live and residual visuals): ground alphas,
        /// eye, arms, sparks, shards, and the bearing glints rolled along their direction
        /// of travel on screen.
        private void ApplyStorm(StormVisual v, Camera cam, Quaternion billboard, Vector3 camForwardFlat)
        {
            var f = v.LastFrame;
            v.ArmAngle = BlizzardSpiral.SpinAngle(v.Elapsed, v.Id, 1f);
            // Frost is dimmed by the summed cap weight of every storm covering this storm's
            // centre, so stacked storms do not add up to an over-bright tint.
            ApplyGround(v, f, BlizzardOverlapCap.Scale(WeightedCoveringStorms(v.CenterWorld)));
            UpdateEye(v, f);
            UpdateArms(v, f);
            float r = v.StormRadiusCells;

            PlaceSparks(v, f, billboard, camForwardFlat);
            PlaceShards(v, f, billboard, camForwardFlat);

            for (int i = 0; i < v.Glints.Length; i++)
            {
                var glint = v.Glints[i];
                if (glint == null) continue;
                Vector3 offset = BlizzardSpiral.GlintOffset(i, r, v.ArmAngle, f.GlintTravel);
                Vector3 pos = v.CenterWorld + offset;
                // Roll toward a slightly advanced point on the glint's path, so it
                // points along its direction of travel on screen.
                Quaternion rotation = billboard;
                if (cam != null)
                {
                    Vector3 trailing = v.CenterWorld
                        + BlizzardSpiral.GlintOffset(i, r, v.ArmAngle + 4f, f.GlintTravel);
                    float roll = BlizzardVortexLayout.ScreenRollDegrees(
                        cam.WorldToScreenPoint(pos), cam.WorldToScreenPoint(trailing));
                    rotation = billboard * Quaternion.Euler(0f, 0f, roll);
                }
                PlaceAir(v, glint, pos, rotation, offset, camForwardFlat, f.Glint);
            }
        }

        private static void UpdateEye(StormVisual v, BlizzardSpiral.Frame f)
        {
            if (v.EyeWall == null)
            {
                return;
            }
            float pulse = BlizzardSpiral.Pulse(v.Elapsed, v.LastHitAt);
            float a = BlizzardSpiral.EyeAlpha(f.EyeBase, pulse);
            // The renderer is hidden once alpha reaches 0.001 or below, so faded eyes cost no
            // draw.
            v.EyeWall.enabled = a > 0.001f;
            v.EyeWall.color = new Color(EyeTint.r, EyeTint.g, EyeTint.b, a);
            // Centre-only expansion from the same pulse.
            float scale = v.EyeBaseScale * BlizzardSpiral.EyeScale(pulse);
            v.EyeWall.transform.localScale = new Vector3(scale, scale, 1f);
        }

        /// Rewrites each arm layer's per-vertex UVs for this frame's spin angle and its
        /// per-vertex colours (vertex alpha scaled by the overlap cap and the layer's
        /// AlphaK), and hides the layer renderers while the arms have no height.
        private void UpdateArms(StormVisual v, BlizzardSpiral.Frame f)
        {
            if (v.Layers.Count == 0) return;
            float spawnR = v.StormRadiusCells;
            float elapsed = (float)v.Elapsed;

            // Per-layer spin angle, hoisted out of the per-vertex loop below.
            var layerAngles = new float[v.Layers.Count];
            for (int li = 0; li < layerAngles.Length; li++)
            {
                layerAngles[li] = BlizzardSpiral.SpinAngle(v.Elapsed, v.Id, v.Layers[li].SpinFactor);
            }

            for (int k = 0; k < v.ArmsOffset.Length; k++)
            {
                Vector2 off = v.ArmsOffset[k];
                // ArmVertexAlpha is evaluated once per vertex and shared by all layers. Each layer
                // then scales it by its own AlphaK.
                float alphaK = BlizzardSpiral.ArmVertexAlpha(
                    v.ArmsDist[k], spawnR, elapsed, f.Arms);
                // Fold the overlap cap into the vertex alpha.
                if (alphaK > 0f)
                {
                    var capTag = new Vector3(
                        v.CenterWorld.x + off.x, 0f, v.CenterWorld.z + off.y);
                    alphaK *= BlizzardOverlapCap.Scale(WeightedCoveringStorms(capTag));
                }

                for (int li = 0; li < v.Layers.Count; li++)
                {
                    var layer = v.Layers[li];
                    layer.Uv[k] = BlizzardSpiral.ArmUv(off.x, off.y, spawnR, layerAngles[li], f.UvScale);
                    layer.Color[k] = new Color(1f, 1f, 1f, alphaK * layer.AlphaK);
                }
            }

            foreach (var layer in v.Layers)
            {
                // Uv and Color are reused per-layer arrays, so SetUVs and SetColors upload the
                // values written above to the GPU.
                layer.Mesh.SetUVs(0, layer.Uv);
                layer.Mesh.SetColors(layer.Color);
                // This hides the layer on the Arms strength alone, regardless of the per-vertex
                // alphas.
                layer.Renderer.enabled = f.Arms > 0.001f;
            }
        }

        private static void PlaceSparks(StormVisual v, BlizzardSpiral.Frame f, Quaternion billboard, Vector3 camForwardFlat)
        {
            float r = v.StormRadiusCells;
            for (int i = 0; i < v.Sparks.Length; i++)
            {
                var spark = v.Sparks[i];
                if (spark == null) continue;
                Vector3 offset = BlizzardSpiral.SparkOffset(i, v.Elapsed, r, v.ArmAngle, out float rise);
                // Wisps run dimmer than crisp snow.
                float tierFactor = BlizzardSpiral.IsWisp(i) && v.HasWisps ? BlizzardSpiral.WispPeakAlpha : BlizzardSpiral.SparkPeakAlpha;
                // Dividing by 0.9 treats a glint value of 0.9 as full brightness. Example: Glint
                // 0.45 with rise 1 gives alpha 0.5 for a spark, and 0.425 for a wisp.
                float alpha = (f.Glint / BlizzardSpiral.GlintPeakAlpha) * tierFactor * rise;
                PlaceAir(v, spark, v.CenterWorld + offset, billboard, offset, camForwardFlat, alpha);
            }
        }

        /// Each shard carries its own tumble (a turn plus a side-to-side flip) on top of
        /// the storm's motion.
        private static void PlaceShards(StormVisual v, BlizzardSpiral.Frame f, Quaternion billboard, Vector3 camForwardFlat)
        {
            for (int i = 0; i < v.Shards.Length; i++)
            {
                var shard = v.Shards[i];
                if (shard == null) continue;
                Vector3 offset = BlizzardSpiral.ShardOffset(i, v.Elapsed, v.StormRadiusCells, v.ArmAngle);
                BlizzardSpiral.ShardTumble(i, v.Elapsed, out float turn, out float flip);
                // A negative flip mirrors the sprite on x; this is how the side-to-side flip is
                // drawn.
                shard.transform.localScale = new Vector3(BlizzardSpiral.ShardSizeCells * flip, BlizzardSpiral.ShardSizeCells, 1f);
                PlaceAir(v, shard, v.CenterWorld + offset, billboard * Quaternion.Euler(0f, 0f, turn), offset,
                    camForwardFlat, f.Glint / BlizzardSpiral.GlintPeakAlpha * BlizzardSpiral.ShardAlpha);
            }
        }

        /// The summed overlap-cap weight of all storms whose footprint covers
        /// `point`; storms with weight 0 are skipped (see BlizzardOverlapCap).
        private float WeightedCoveringStorms(Vector3 point)
        {
            float weight = 0f;
            foreach (var other in _active.Values)
            {
                // Storms with zero weight are skipped before the cover test. A storm whose arms
                // never had height adds nothing to the cap.
                if (other.CapWeight <= 0f) continue;
                if (BlizzardOverlapCap.Covers(other.CenterWorld, other.StormRadiusCells, point))
                {
                    weight += other.CapWeight;
                }
            }
            foreach (var other in _residual)
            {
                if (other.CapWeight <= 0f) continue;
                if (BlizzardOverlapCap.Covers(other.CenterWorld, other.StormRadiusCells, point))
                {
                    weight += other.CapWeight;
                }
            }
            return weight;
        }

        /// The shared placement path for glints, sparks and shards: sets position and
        /// rotation, sorts near/far by the centre-relative offset against the flattened
        /// camera direction, writes the alpha into the renderer colour, and hides the
        /// renderer over erased cells.
        private static void PlaceAir(StormVisual visual, SpriteRenderer renderer, Vector3 position,
                                     Quaternion rotation, Vector3 offset, Vector3 camForwardFlat, float alpha)
        {
            var tr = renderer.transform;
            tr.position = position;
            tr.rotation = rotation;
            bool near = BlizzardVortexLayout.IsNearSide(offset, camForwardFlat);
            // Particles on the camera side of the centre sort above the arm layers (orders -9 to
            // -5); those behind sort at -1. This makes the cloud read as wrapping around the
            // storm.
            renderer.sortingOrder = near ? 5 : -1;
            Color c = renderer.color;
            renderer.color = new Color(c.r, c.g, c.b, alpha);
            renderer.enabled = alpha > 0.001f
                               && !visual.ErasedCells.Contains(GridWorldMapping.WorldToCell(position));
        }

        /// Feeds one GroundEffectSpawnedEvent through the spawn path with a seeded
        /// elapsed clock, as LateUpdate does for drained late arrivals, so Advance
        /// catches the storm up to where it should be.
        public void HandleSpawnedWithElapsed(GroundEffectSpawnedEvent spawned, double elapsedSecondsAtSpawn)
        {
            if (!handledSkillIds.Contains(spawned.SkillId))
            {
                return;
            }
            BuildStormVisual(spawned, elapsedSecondsAtSpawn);
        }

        internal float DebugGetSpinAngleDegrees(int groundEffectId)
        {
            if (!_active.TryGetValue(groundEffectId, out var v))
            {
                return float.NaN;
            }
            return v.ArmAngle;
        }

        internal HashSet<Cell> DebugGetFullFootprint(int groundEffectId)
        {
            return _active.TryGetValue(groundEffectId, out var v) ? v.FullFootprint : null;
        }

        internal HashSet<Cell> DebugGetErasedCells(int groundEffectId)
        {
            return _active.TryGetValue(groundEffectId, out var v)
                ? new HashSet<Cell>(v.ErasedCells)
                : null;
        }

        private void BuildStormVisual(
            GroundEffectSpawnedEvent spawned,
            double elapsedSecondsAtSpawn = 0.0)
        {
            // A repeated spawn for a live id is ignored. This keeps an event and a late arrival
            // for the same storm from building it twice.
            if (_active.ContainsKey(spawned.GroundEffectId))
            {
                return;
            }

            var fullFootprintSet = Zalrotro.Simulation.Grid.GroundEffectShapeMath.BuildCellSet(
                spawned.CenterCell,
                spawned.FootprintRadiusCells,
                spawned.Shape);

            // Before LateUpdate has subscribed, resolve the source directly.
            var viewer = _subscribedSource ?? ResolveSource();
            var edgeColor = ResolveEdgeColor(spawned.OwnerTeam, viewer?.ViewerContext);
            var root = new GameObject($"Storm_{spawned.GroundEffectId}");
            root.transform.SetParent(transform, false);
            var groundRoot = new GameObject("Ground").transform;
            groundRoot.SetParent(root.transform, false);
            var airRoot = new GameObject("Air").transform;
            airRoot.SetParent(root.transform, false);

            var visual = new StormVisual
            {
                Root = root,
                GroundRoot = groundRoot,
                AirRoot = airRoot,
                Id = spawned.GroundEffectId,
                CenterCell = spawned.CenterCell,
                FootprintRadius = spawned.FootprintRadiusCells,
                Elapsed = elapsedSecondsAtSpawn,
                DurationSeconds = spawned.DurationSeconds,
                StormRadiusCells = spawned.FootprintRadiusCells + 0.5f,
                CenterWorld = GridWorldMapping.CellCenterToWorld(spawned.CenterCell, SurfaceTopOf(spawned.CenterCell)),
                FullFootprint = fullFootprintSet,
                CoveredCells = fullFootprintSet,
                EdgeColor = edgeColor,
            };

            visual.ArmAngle = BlizzardSpiral.SpinAngle(elapsedSecondsAtSpawn, visual.Id, 1f);

            // Cells already eroded when the effect was spawned are applied before the first build,
            // so they never appear.
            var startingErasedCells = GroundEffectClipping.InitialErasedCellsFor(spawned);
            if (startingErasedCells != null)
            {
                visual.ErasedCells.UnionWith(startingErasedCells);
            }

            // ResolveGroundArt must run before RebuildDecals, which reads the sprites and canvas
            // sizes it sets.
            ResolveGroundArt(visual);
            // LastFrame is set before RebuildDecals, because that method applies it straight away.
            visual.LastFrame = BlizzardSpiral.Evaluate(visual.Elapsed, visual.DurationSeconds);
            BuildGlints(visual);
            BuildSparks(visual);
            BuildShards(visual);
            RebuildDecals(visual);

            _active[spawned.GroundEffectId] = visual;
        }

        /// The bearing glints around the rim, using glint.png when it resolves and a
        /// flat no-art marker otherwise. Their rotation is set per frame in ApplyStorm.
        private static void BuildGlints(StormVisual visual)
        {
            var material = VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha);
            var glintSprite = BlizzardArt.TryResolve(
                "glint.png", new Vector2(BlizzardSpiral.GlintPivotX, BlizzardSpiral.GlintPivotY), out _);
            for (int i = 0; i < visual.Glints.Length; i++)
            {
                var glint = GroundFootprintMarker
                    .CreateUnrotated($"Glint_{i}", visual.AirRoot, Color.white, material);
                if (glintSprite != null)
                {
                    glint.sprite = glintSprite;
                    // Only the fallback marker below is stretched to a flat bar; the glint art
                    // keeps an even 0.36 scale.
                    glint.transform.localScale = new Vector3(BlizzardSpiral.GlintScale, BlizzardSpiral.GlintScale, 1f);   // steady, no pulse
                }
                else
                {
                    glint.color = VfxStatusArt.NoArtMarkerColor;
                    glint.transform.localScale = new Vector3(0.4f, 0.12f, 1f);
                }

                visual.Glints[i] = glint;
            }
        }

        /// The ice shards floating over the footprint (shard.png).
        private static void BuildShards(StormVisual visual)
        {
            var sprite = BlizzardArt.TryResolve("shard.png", out _);
            if (sprite == null)
            {
                return;   // no art imported yet: the storm draws without shards
            }
            var material = VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha);
            for (int i = 0; i < visual.Shards.Length; i++)
            {
                var shard = GroundFootprintMarker
                    .CreateUnrotated($"Shard_{i}", visual.AirRoot, Color.white, material);
                shard.sprite = sprite;
                visual.Shards[i] = shard;
            }
        }

        /// The snow cloud: spark.png specks, with wisp.png (stretched to twice the height)
        /// on the wisp slots when that art is present.
        private static void BuildSparks(StormVisual visual)
        {
            var spark = BlizzardArt.TryResolve("spark.png", out _);
            if (spark == null)
            {
                return;   // no art imported yet: the storm draws without sparks
            }
            var wisp = BlizzardArt.TryResolve("wisp.png", out _);
            visual.HasWisps = wisp != null;
            var material = VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha);
            for (int i = 0; i < visual.Sparks.Length; i++)
            {
                bool isWisp = BlizzardSpiral.IsWisp(i) && wisp != null;
                var particle = GroundFootprintMarker
                    .CreateUnrotated($"Spark_{i}", visual.AirRoot, Color.white, material);
                particle.sprite = isWisp ? wisp : spark;
                float s = BlizzardSpiral.SparkSizeCells(i);
                // Wisps are twice as tall as they are wide; specks are square.
                particle.transform.localScale = new Vector3(s, isWisp ? s * BlizzardSpiral.WispAspect : s, 1f);
                visual.Sparks[i] = particle;
            }
        }

        /// The ground height at a cell's centre from the event source; 0 when there
        /// is no source.
        private float SurfaceTopOf(Cell cell)
        {
            var viewer = _subscribedSource ?? ResolveSource();
            return viewer == null ? 0f : viewer.SampleSurfaceTop(cell);
        }

        /// The ground-layer heights a footprint is built with: each cell's own surface
        /// height via the supplied lookup, so cells on unequal terrain get unequal heights.
        internal static Dictionary<Cell, float> SampleFootprintHeights(
            IEnumerable<Cell> coveredCells,
            System.Func<Cell, float> surfaceTop)
        {
            var heights = new Dictionary<Cell, float>();
            foreach (var cell in coveredCells)
            {
                heights[cell] = surfaceTop(cell);
            }
            return heights;
        }

        private void RebuildDecals(StormVisual v)
        {
            // Children are destroyed from the back, because removing them shifts the indices of
            // the later ones. In edit mode DestroyImmediate detaches the child at once, and a
            // forward walk would then skip every other one.
            for (int i = v.GroundRoot.childCount - 1; i >= 0; i--)
            {
                DestroyObject(v.GroundRoot.GetChild(i).gameObject);
            }
            // The arm meshes are not GroundRoot children, so the loop above never frees them; they
            // are destroyed here. The arm GameObjects are children and have already been destroyed
            // by the loop.
            DestroyLayers(v);
            v.EyeWall = null;
            v.TeamRimObject = null;
            v.Frost.Clear();
            v.Telegraph.Clear();
            v.TeamRim.Clear();
            v.RimGlow.Clear();

            // CoveredCells is the shape minus erased cells. fullRenderedCells below is the square
            // minus erased cells. Both are refreshed on every erosion.
            var renderedCells = GroundEffectClipping.Erase(v.FullFootprint, v.ErasedCells);
            v.CoveredCells = renderedCells;

            var fullRenderedCells = new HashSet<Cell>();
            // This loop walks the whole square around the centre, not only the shape's cells.
            // Ground layers are clipped by their own textures, so only erased cells are taken out.
            // The frost fallback further down uses renderedCells instead, which are shape cells.
            for (int y = -v.FootprintRadius; y <= v.FootprintRadius; y++)
            {
                for (int x = -v.FootprintRadius; x <= v.FootprintRadius; x++)
                {
                    var cell = new Cell(v.CenterCell.X + x, v.CenterCell.Y + y);
                    if (!v.ErasedCells.Contains(cell))
                    {
                        fullRenderedCells.Add(cell);
                    }
                }
            }
            // Per-cell heights straight from the cell's own ground height, so a
            // footprint across terrain tiers follows each tier.
            var cellHeights = SampleFootprintHeights(fullRenderedCells, SurfaceTopOf);

            // Frost field: plain fill quads per rendered cell when the frost art is
            // missing, the sliced frost layer otherwise.
            if (v.FrostIsFallback)
            {
                var fillMaterial = GroundFootprintMarker.GetSharedDefaultMaterial();
                foreach (var cell in renderedCells)
                {
                    Color noArt = VfxStatusArt.NoArtMarkerColor;
                    var fill = GroundFootprintMarker.Create(
                        $"Fill_{cell.X}_{cell.Y}", v.GroundRoot,
                        new Color(noArt.r, noArt.g, noArt.b, FallbackFill.a), fillMaterial);
                    fill.transform.position = GridWorldMapping.CellCenterToWorld(cell, cellHeights[cell] + BlizzardSpiral.FrostHeightAboveGround);
                    fill.transform.localScale = new Vector3(1f, 1f, 1f);
                    fill.sortingOrder = BlizzardSpiral.FrostSortingOrder;
                    v.Frost.Add(fill);
                }
            }
            else
            {
                BuildGroundLayer(v, "FrostTint", v.GroundRoot, v.FrostSprite, v.FrostCanvasCells,
                    fullRenderedCells, cellHeights, BlizzardSpiral.FrostHeightAboveGround, BlizzardSpiral.FrostSortingOrder, v.Frost);
            }
            if (v.RimGlowSprite != null)
            {
                BuildGroundLayer(v, "RimGlow", v.GroundRoot, v.RimGlowSprite, v.RimGlowCanvasCells,
                    fullRenderedCells, cellHeights, 0.02f, BlizzardSpiral.RimGlowSortingOrder, v.RimGlow);
            }
            if (v.TelegraphSprite != null)
            {
                BuildGroundLayer(v, "Telegraph", v.GroundRoot, v.TelegraphSprite, v.TelegraphCanvasCells,
                    fullRenderedCells, cellHeights, BlizzardSpiral.TelegraphHeightAboveGround, BlizzardSpiral.TelegraphSortingOrder, v.Telegraph);
            }
            var teamRimRoot = new GameObject(BlizzardSpiral.TeamRimName);
            teamRimRoot.transform.SetParent(v.GroundRoot, false);
            v.TeamRimObject = teamRimRoot;
            if (v.TelegraphSprite != null)
            {
                BuildGroundLayer(v, "TeamRimRing", teamRimRoot.transform, v.TelegraphSprite, v.TeamRimCanvasCells,
                    fullRenderedCells, cellHeights, 0.026f, BlizzardSpiral.TeamRimSortingOrder, v.TeamRim);
            }

            // Eye wall at the centre, hidden once the centre cell has eroded.
            if (v.EyeSprite != null && !v.ErasedCells.Contains(v.CenterCell))
            {
                var eyeWall = GroundFootprintMarker.CreateWithSprite(
                    "EyeWall", v.GroundRoot, v.EyeSprite, Color.white,
                    GroundFootprintMarker.GetSharedDefaultMaterial());
                eyeWall.transform.position = v.CenterWorld + Vector3.up * BlizzardSpiral.EyeHeightAboveGround;
                eyeWall.sortingOrder = BlizzardSpiral.EyeSortingOrder;
                v.EyeWall = eyeWall;
                v.EyeBaseScale = v.EyeCanvasCells;   // EyeScale multiplies this at runtime
            }

            BuildArms(v);

            // Apply the current frame right away so a rebuild shows no jump.
            ApplyGround(v, v.LastFrame);
            UpdateEye(v, v.LastFrame);
            UpdateArms(v, v.LastFrame);
        }

        /// Builds the arm layers (ArmsBody, ArmsMist, Arms) over the unerased footprint
        /// cells: one world-space quad per cell, sharing vertices and triangles across
        /// layers. Each layer has its own texture, sorting order, spin factor and alpha
        /// factor; UVs and colours are written per frame in UpdateArms.
        private void BuildArms(StormVisual v)
        {
            if (v.ArmsTexture == null)
            {
                return;
            }
            int radius = v.FootprintRadius;
            float half = 0.5f;
            var nodesOffset = new List<Vector2>();
            var armsHeight = new List<float>();
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    var cell = new Cell(v.CenterCell.X + dx, v.CenterCell.Y + dy);
                    if (v.ErasedCells.Contains(cell))
                    {
                        continue;
                    }
                    var world = GridWorldMapping.CellCenterToWorld(cell, 0f);
                    float h = SurfaceTopOf(cell) + BlizzardSpiral.ArmsHeightAboveGround;   // lifted slightly above the ground
                    // These are the four corners of each cell's unit quad, relative to the storm
                    // centre, in the order (-,-), (-,+), (+,+), (+,-). The triangles below rely on
                    // this order.
                    nodesOffset.Add(new Vector2(world.x - half - v.CenterWorld.x, world.z - half - v.CenterWorld.z));
                    armsHeight.Add(h);
                    nodesOffset.Add(new Vector2(world.x - half - v.CenterWorld.x, world.z + half - v.CenterWorld.z));
                    armsHeight.Add(h);
                    nodesOffset.Add(new Vector2(world.x + half - v.CenterWorld.x, world.z + half - v.CenterWorld.z));
                    armsHeight.Add(h);
                    nodesOffset.Add(new Vector2(world.x + half - v.CenterWorld.x, world.z - half - v.CenterWorld.z));
                    armsHeight.Add(h);
                }
            }

            // Every cell of the square may be erased, leaving no vertices. The storm then has no
            // arm layers and UpdateArms returns early.
            int n = nodesOffset.Count;
            if (n == 0)
            {
                return;
            }

            var verts = new Vector3[n];
            // Each cell has 4 vertices and 2 triangles (6 indices). Example: radius 1 with nothing
            // erased has 9 cells, giving 36 vertices and 54 indices.
            var tris = new int[(n / 4) * 6];

            v.ArmsOffset = nodesOffset.ToArray();
            v.ArmsHeight = armsHeight.ToArray();
            v.ArmsDist = new float[n];
            for (int k = 0; k < n; k++)
            {
                verts[k] = new Vector3(
                    v.CenterWorld.x + v.ArmsOffset[k].x,
                    v.ArmsHeight[k],
                    v.CenterWorld.z + v.ArmsOffset[k].y);
                v.ArmsDist[k] = v.ArmsOffset[k].magnitude;
            }
            for (int c = 0; c < n / 4; c++)
            {
                int vi = c * 4;
                int ti = c * 6;
                tris[ti] = vi;
                tris[ti + 1] = vi + 1;
                tris[ti + 2] = vi + 2;
                tris[ti + 3] = vi;
                tris[ti + 4] = vi + 2;
                tris[ti + 5] = vi + 3;
            }

            AddArmLayer(v, "ArmsBody", v.BodyTexture, BlizzardSpiral.BodySortingOrder, BlizzardSpiral.BodySpinFactor, BlizzardSpiral.BodyAlpha, verts, tris);
            AddArmLayer(v, "ArmsMist", v.MistTexture, BlizzardSpiral.MistSortingOrder, BlizzardSpiral.MistSpinFactor, BlizzardSpiral.MistAlpha, verts, tris);
            AddArmLayer(v, "Arms", v.ArmsTexture, BlizzardSpiral.ArmsSortingOrder, 1f, 1f, verts, tris);

            // The Arms layer is added last, and its texture was checked non-null above. The last
            // entry in Layers is therefore always that layer.
            var topLayer = v.Layers[v.Layers.Count - 1];
            v.ArmsMesh = topLayer.Mesh;
            v.ArmsRenderer = topLayer.Renderer;
        }

        /// Creates one arm layer: its own GameObject and mesh over the shared vertices and
        /// triangles, with the texture set through a MaterialPropertyBlock. No-op when the
        /// texture is missing.
        private static void AddArmLayer(
            StormVisual v, string name, Texture2D texture, int sortingOrder,
            float spin, float alphaK, Vector3[] verts, int[] tris)
        {
            if (texture == null)
            {
                return;
            }

            int n = verts.Length;
            var layer = new ArmLayer
            {
                Uv = new Vector2[n],
                Color = new Color[n],
                SpinFactor = spin,
                AlphaK = alphaK,
            };
            var mesh = new Mesh { name = "Blizzard" + name };
            mesh.MarkDynamic();
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.SetUVs(0, layer.Uv);
            mesh.SetColors(layer.Color);
            // Bounds are computed once from the fixed vertices; later frames change only UVs and
            // colours.
            mesh.RecalculateBounds();

            var armsGo = new GameObject(name);
            armsGo.transform.SetParent(v.GroundRoot, false);
            // The vertices are already in world coordinates, so the object sits at the world
            // origin.
            armsGo.transform.position = Vector3.zero;
            armsGo.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = armsGo.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = GroundFootprintMarker.GetSharedDefaultMaterial();
            renderer.sortingOrder = sortingOrder;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var block = new MaterialPropertyBlock();
            // A property block gives each layer its own texture while sharing one material.
            block.SetTexture("_MainTex", texture);
            renderer.SetPropertyBlock(block);

            layer.Mesh = mesh;
            layer.Renderer = renderer;
            v.Layers.Add(layer);
        }

        /// Resolves this visual's ground sprites and arm textures and fixes each ground
        /// layer's canvas size in grid cells. A missing texture leaves that layer null
        /// and nothing is drawn for it.
        private static void ResolveGroundArt(StormVisual v)
        {
            float spawnR = v.StormRadiusCells;   // this storm's real footprint
            v.FrostSprite = BlizzardArt.TryResolve("disc_soft.png", out _);
            v.TelegraphSprite = BlizzardArt.TryResolve("ring_line.png", out _);
            v.EyeSprite = BlizzardArt.TryResolve("ring_soft.png", out _);
            v.RimGlowSprite = v.EyeSprite;                // the same soft ring, drawn as the rim glow
            // Canvas sizes divide the storm radius by the art's own radius fraction. Example:
            // spawnR 2.5 gives a frost canvas of 2.5 / 0.48 ≈ 5.21 cells and a rim glow of (2.5 -
            // 0.4) / 0.4 = 5.25.
            v.RimGlowCanvasCells = (spawnR - BlizzardSpiral.RimGlowInsetCells) / BlizzardSpiral.RingSoftContentFraction;
            v.BodyTexture = BlizzardArt.TryResolve("body.png", out _)?.texture;
            v.MistTexture = BlizzardArt.TryResolve("mist.png", out _)?.texture;
            // Clamp stops arm UVs outside 0..1 from tiling the art across the footprint.
            if (v.BodyTexture != null) v.BodyTexture.wrapMode = TextureWrapMode.Clamp;
            if (v.MistTexture != null) v.MistTexture.wrapMode = TextureWrapMode.Clamp;
            var armsSprite = BlizzardArt.TryResolve("arms.png", out _);
            v.ArmsTexture = armsSprite != null ? armsSprite.texture : null;
            if (v.ArmsTexture != null) v.ArmsTexture.wrapMode = TextureWrapMode.Clamp;
            v.FrostIsFallback = v.FrostSprite == null;
            v.FrostCanvasCells = spawnR / BlizzardSpiral.DiscSoftContentFraction;
            v.TelegraphCanvasCells = (spawnR - BlizzardSpiral.TelegraphInsetCells) / BlizzardSpiral.RingLineContentFraction;
            v.TeamRimCanvasCells = (spawnR - BlizzardSpiral.TeamRimInsetCells) / BlizzardSpiral.RingLineContentFraction;
            v.EyeCanvasCells = BlizzardSpiral.EyeRingRadiusFraction * spawnR / BlizzardSpiral.RingSoftContentFraction;   // eye-wall ring reaches 0.21R
        }

        /// Builds one ground layer: a single full quad when every footprint cell is
        /// rendered at one height, otherwise one sliced sprite per rendered cell at that
        /// cell's own height. Slices come from GetSlice's cache. `into` collects the
        /// created renderers for the caller.
        private void BuildGroundLayer(StormVisual v, string name, Transform parent, Sprite sprite,
                                      float canvasCells, HashSet<Cell> renderedCells,
                                      Dictionary<Cell, float> cellHeights, float lift, int sortingOrder,
                                      List<SpriteRenderer> into)
        {
            if (sprite == null) return;
            var sharedMaterial = GroundFootprintMarker.GetSharedDefaultMaterial();
            int side = 2 * v.FootprintRadius + 1;
            // A full quad at one height is only right on flat ground; any height
            // spread on the footprint routes to the per-cell path below.
            if (renderedCells.Count >= side * side && !NeedsPerCellHeight(cellHeights))
            {
                var full = GroundFootprintMarker.CreateWithSprite(
                    name, parent, sprite, Color.white, sharedMaterial);
                full.transform.position = v.CenterWorld + Vector3.up * lift;
                full.transform.localScale = new Vector3(canvasCells, canvasCells, 1f);
                full.sortingOrder = sortingOrder;
                into.Add(full);
                return;
            }
            var texture = sprite.texture;
            // Pixels per cell come from the whole texture width spread across the canvas. Example:
            // a 512-pixel texture on a 10.4-cell canvas gives about 49.2 pixels per cell.
            float ppu = texture.width / canvasCells;
            foreach (var cell in renderedCells)
            {
                var delta = new Vector2Int(cell.X - v.CenterCell.X, cell.Y - v.CenterCell.Y);
                var rect = BlizzardGroundSlices.RectFor(delta, canvasCells, texture.width, 1f);
                // A slice that lies entirely outside the texture has zero width. Nothing is drawn
                // for that cell, which also keeps the pivot division below from dividing by zero.
                if (rect.width <= 0f) continue;
                // This is the pixel centre of this cell within the texture, measured from the
                // texture's middle. The pivot below puts that point on the cell's world centre, so
                // the per-cell slices line up with where the full quad would have drawn.
                float footCenterX = texture.width * 0.5f + delta.x * ppu;
                float footCenterY = texture.height * 0.5f + delta.y * ppu;
                Vector2 pivot = new Vector2(
                    (footCenterX - rect.x) / rect.width,
                    (footCenterY - rect.y) / rect.height);
                var slice = GetSlice(texture, rect, pivot, ppu);
                var renderer = GroundFootprintMarker.CreateWithSprite(
                    $"{name}_{cell.X}_{cell.Y}", parent, slice, Color.white, sharedMaterial);
                renderer.transform.position = GridWorldMapping.CellCenterToWorld(cell, cellHeights[cell] + lift);
                renderer.transform.localScale = new Vector3(1f, 1f, 1f);
                renderer.sortingOrder = sortingOrder;
                into.Add(renderer);
            }
        }

        internal static bool NeedsPerCellHeight(Dictionary<Cell, float> cellHeights)
        {
            float lowest = float.MaxValue;
            float highest = float.MinValue;
            foreach (float height in cellHeights.Values)
            {
                if (height < lowest) lowest = height;
                if (height > highest) highest = height;
            }
            // An empty dictionary never asks for per-cell heights, because the Count check runs
            // after the loop and the MaxValue/MinValue seeds would otherwise give a huge negative
            // spread. Example: heights 1.00 and 1.005 differ by 0.005, which is within
            // TierHeightEpsilon, so the full quad is kept; 1.0 and 1.5 take the per-cell path.
            return cellHeights.Count > 0 && highest - lowest > TierHeightEpsilon;
        }

        private Sprite GetSlice(Texture2D texture, Rect rect, Vector2 pivot, float ppu)
        {
            // The key includes the pivot and ppu as well as the rect, because the same pixel rect
            // is drawn differently for storms with other radii. Floats are compared exactly, so
            // only identical layouts share a sprite.
            var key = (texture.GetInstanceID(), rect, pivot, ppu);
            // A cached sprite that Unity has already destroyed compares equal to null. It is
            // rebuilt and overwrites the stale entry.
            if (_sliceCache.TryGetValue(key, out var cached) && cached != null)
            {
                return cached;
            }
            var sprite = Sprite.Create(texture, rect, pivot, ppu, 0, SpriteMeshType.FullRect);
            sprite.name = $"BlizzardSlice_{rect.x:0}_{rect.y:0}";
            _sliceCache[key] = sprite;
            return sprite;
        }

        /// Push this frame's alphas into the ground layers. The team rim is the storm's
        /// only team-coloured element; telegraph and rim glow are neutral ice-blue, and
        /// the frost tint is scaled by the overlap cap.
        private static void ApplyGround(StormVisual v, BlizzardSpiral.Frame f, float frostScale = 1f)
        {
            if (!v.FrostIsFallback)
            {
                // Fallback fill quads keep the colour they were created with and are never faded
                // by the frame.
                SetAlpha(v.Frost, FrostTint, f.Frost * frostScale);
            }
            SetAlpha(v.Telegraph, TelegraphTint, f.Telegraph);
            SetAlpha(v.RimGlow, RimGlowTint, f.Telegraph * BlizzardSpiral.RimGlowAlphaK);
            SetAlpha(v.TeamRim, v.EdgeColor, f.TeamRim);
        }

        private static void SetAlpha(List<SpriteRenderer> renderers, Color tint, float alpha)
        {
            foreach (var r in renderers)
            {
                if (r == null) continue;
                // At an alpha of exactly 0 the renderer is disabled, so it costs no draw while the
                // colour is still stored.
                r.enabled = alpha > 0f;
                r.color = new Color(tint.r, tint.g, tint.b, alpha);
            }
        }

        internal void HandleEventsForTests(IReadOnlyList<ISimEvent> events)
        {
            HandleEvents(events);
        }

        internal bool DebugIsActive(int id)
        {
            return _active.ContainsKey(id);
        }

        internal int DebugResidualCount => _residual.Count;
        internal int DebugActiveCount => _active.Count;

        /// Live entries in <see cref="_sliceCache"/>.
        internal int DebugSliceCacheCount => _sliceCache.Count;

        private StormVisual FindVisual(int id)
        {
            if (_active.TryGetValue(id, out var visual)) return visual;
            foreach (var residual in _residual)
            {
                if (residual.Id == id) return residual;
            }
            return null;
        }

        /// Test seam: the storm's frost-field renderers, by storm id.
        internal IReadOnlyList<SpriteRenderer> DebugFrostTint(int id) => FindVisual(id)?.Frost;

        /// Test seam: the live storm's telegraph renderers, by storm id.
        internal IReadOnlyList<SpriteRenderer> DebugTelegraph(int id) => FindVisual(id)?.Telegraph;

        /// Test seam: the live storm's team-rim container, by storm id. Null when
        /// no storm was built.
        internal GameObject DebugTeamRim(int id) => FindVisual(id)?.TeamRimObject;

        /// Test seam: the live storm's team-rim renderers, by storm id.
        internal IReadOnlyList<SpriteRenderer> DebugTeamRimRenderers(int id) => FindVisual(id)?.TeamRim;

        /// Test seam: the top arm layer's MeshRenderer, by storm id.
        internal MeshRenderer DebugArms(int id) => FindVisual(id)?.ArmsRenderer;

        /// Test seam: the top arm layer's Mesh, by storm id.
        internal Mesh DebugArmsMesh(int id) => FindVisual(id)?.ArmsMesh;

        /// Test seam: the live storm's bearing glint at a ring slot, by storm id.
        internal SpriteRenderer DebugGlint(int id, int index) => FindVisual(id)?.Glints[index];

        /// Test seam: the live storm's eye-wall renderer, by storm id.
        internal SpriteRenderer DebugEyeWall(int id) => FindVisual(id)?.EyeWall;

        /// Test seam: the live storm's latest lifecycle frame, by storm id.
        internal BlizzardSpiral.Frame? DebugFrame(int id) => FindVisual(id)?.LastFrame;

        /// Test seam: the live storm's last eye-hit time, by storm id.
        internal double? DebugLastHitAt(int id) => FindVisual(id)?.LastHitAt;

        private static Color ResolveEdgeColor(Team ownerTeam, IVfxViewerContext viewer)
        {
            var role = viewer != null
                ? VfxViewerColorResolver.Resolve(ownerTeam, viewer)
                : VfxViewerColorResolver.Resolve(ownerTeam, false, Team.A);
            return VfxTeamColorPalette.ForRole(role);
        }

        private sealed class StormVisual
        {
            public GameObject Root;
            public Transform GroundRoot;   // ground decals + arm mesh live here
            public Transform AirRoot;      // glints, sparks and shards live here
            public int Id;
            public Cell CenterCell;
            public int FootprintRadius;
            public Vector3 CenterWorld;
            public float StormRadiusCells;
            public HashSet<Cell> FullFootprint;
            public HashSet<Cell> CoveredCells;
            public readonly HashSet<Cell> ErasedCells = new HashSet<Cell>();
            public double Elapsed;
            public double DurationSeconds;
            public double? ExpiredAtT;
            public double? LastHitAt;   // the last honoured eye-pulse time
            public BlizzardSpiral.Frame LastFrame;
            public float ArmAngle;              // the storm's shared spin angle, stepped per frame
            public float CapWeight;             // 0..1 overlap-cap membership, eased per frame
            public Color EdgeColor;
            public Sprite FrostSprite;
            public Sprite TelegraphSprite;
            public Sprite EyeSprite;
            public Texture2D ArmsTexture;
            public Texture2D BodyTexture;       // the cloud body layer, null when its art is missing
            public Texture2D MistTexture;       // the mist layer, null when its art is missing
            public Sprite RimGlowSprite;        // same soft ring as the eye wall, with its own tint
            public bool FrostIsFallback;        // frost art missing: the footprint draws plain fill quads
            public float RimGlowCanvasCells;    // = (spawnR - 0.4f) / 0.4f
            public float FrostCanvasCells;
            public float TelegraphCanvasCells;
            public float TeamRimCanvasCells;
            public float EyeCanvasCells;        // 0.21f * spawnR / 0.4f
            public GameObject TeamRimObject;    // the whole container, test-visible
            public readonly List<SpriteRenderer> RimGlow = new List<SpriteRenderer>();
            public readonly List<SpriteRenderer> Frost = new List<SpriteRenderer>();
            public readonly List<SpriteRenderer> Telegraph = new List<SpriteRenderer>();
            public readonly List<SpriteRenderer> TeamRim = new List<SpriteRenderer>();
            public SpriteRenderer EyeWall;
            public float EyeBaseScale;   // EyeWall's base scale, set at rebuild
            public readonly List<ArmLayer> Layers = new List<ArmLayer>();
            public Mesh ArmsMesh;            // the top layer's Mesh (test seams only)
            public MeshRenderer ArmsRenderer; // the top layer's Renderer (test seams only)
            public Vector2[] ArmsOffset;
            public float[] ArmsHeight;
            public float[] ArmsDist;
            public readonly SpriteRenderer[] Sparks = new SpriteRenderer[BlizzardSpiral.SparkCount];
            public readonly SpriteRenderer[] Shards = new SpriteRenderer[BlizzardSpiral.ShardCount];   // the ice shards floating over the storm
            public readonly SpriteRenderer[] Glints = new SpriteRenderer[BlizzardSpiral.ArmCount];    // the bearing glints around the rim
            public bool HasWisps;   // whether wisp art was resolved for the wisp slots
        }

        /// One arm layer's per-frame mesh state: its MeshRenderer/mesh pair (created by
        /// AddArmLayer), its spin factor, and its alpha factor.
        private sealed class ArmLayer
        {
            public Mesh Mesh;
            public MeshRenderer Renderer;
            public Vector2[] Uv;
            public Color[] Color;
            public float SpinFactor;
            public float AlphaK;
        }

    }
}
