/*
 * Draws one ground circle under each living caster whose current cast skill is listed in
 * castCircleSkillIds, and keeps it on that caster until the cast ends. Each LateUpdate resolves
 * the event source, moves the reset handler onto it if the source changed, advances the
 * walking-cast trail, then removes circles whose caster has stopped casting a tracked skill. It
 * then creates or rebuilds circles keyed by EntityId, moves each one to the caster's smoothed
 * position on the terrain, pulses the team-colour rim and spins the body. The _active dictionary
 * holds every live circle, and a rebuild always destroys the old GameObject before creating the
 * new one.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The 3D runtime half of the cast-circle visual — a PERSISTENT,
    /// per-caster world object that exists for the entire cast and follows its own caster's
    /// moving position mid-cast. Polled every LateUpdate from
    /// <see cref="IVfxEventSource.AllEntities"/>.
    ///
    /// <para>Keyed on <c>EntitySnapshot.IsCasting</c> + the cast skill being listed in
    /// <see cref="castCircleSkillIds"/>; the skill's element comes from
    /// <see cref="castElementEntries"/>.</para>
    ///
    /// <para>Each circle is a smooth team-colour RING (<see cref="CastRimMesh"/>, gentle pulse)
    /// plus a body: the element-tinted glyph sprite for <see cref="glyphSkillId"/> under the
    /// Redrawn art set, otherwise the element's ring art as a cylinder (spinning when that art
    /// rotates), otherwise three no-art marker spokes.</para>
    ///
    /// <para>Also advances the walking-cast trail visuals and clears them on a world reset.</para>
    /// </summary>
    public sealed class CastCircleController : MonoBehaviour
    {
        /// <summary>
        /// Used only when galleryEventSource is unset; if both are null, LateUpdate returns early
        /// and nothing is drawn.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>Any <see cref="IVfxEventSource"/> — preferred over <see cref="simulationRunner"/> when set.</summary>
        public IVfxEventSource galleryEventSource;

        /// <summary>
        /// Added to SampleTerrainHeight at the caster's own position, so the circle follows uneven
        /// ground instead of sitting at a fixed world height.
        /// </summary>
        [Tooltip("Height above the ground (world units = Cells) the circle is drawn at — above GroundEffectVisualsController's own edge strips (0.03), so a cast that starts inside an already-live storm still reads clearly.")]
        public float heightAboveGround = 0.05f;

        /// <summary>
        /// Applied as the glyph decal's local X and Y scale, so the glyph is a square of this many
        /// Cells.
        /// </summary>
        [Tooltip("Side length (Cells) of the glyphSprite decal, when wired — chosen so the glyph's own outer ring reads a little past ringRadiusCells x2, matching the procedural ring's footprint.")]
        public float glyphSpriteSizeCells = 3.2f;

        /// <summary>
        /// Only the rim mesh uses this radius; the body's cylinder sizes itself from
        /// bodyRadiusCells, so changing one leaves the other alone.
        /// </summary>
        [Tooltip("Radius (Cells) of the smooth ring. Closed-test UI 03 review round 1 (C6): 1.4, up from 0.65, so the ring sits clearly OUTSIDE the permanent TeamRing footprint (0.45 Cell radius) and an enemy viewer actually reads the cast circle; the mock-up's is about 2.5.")]
        public float ringRadiusCells = 1.4f;

        /// <summary>
        /// Also multiplied by the element's TopSizeRatio and HeightRatio; for example, 0.65 with a
        /// ratio of 2 gives 1.3 Cells.
        /// </summary>
        [Tooltip("Round 2 (C6, vfx-direction 'effects never hide characters'): base radius (Cells) of the RO cast-body cylinder and its top/height ratios — kept at the pre-ticket 0.65 so only the smooth rim grew to ringRadiusCells; the aura must not out-size the vfx-base footprint.")]
        public float bodyRadiusCells = 0.65f;

        /// <summary>
        /// When null, CreateBody skips the glyph branch, and glyphSkillId then has no effect.
        /// </summary>
        [Tooltip("Storm Gust ticket 08: assigned by the editor scene-builder script (StormGustArtImporter) — the Codex placeholder cast-circle glyph art (Assets/Art/StormGust/cast_circle.png), Blizzard's own. vfx-base merge: this is glyphSkillId's BODY in the Redrawn art set (drawn by CreateBody in place of the Redrawn element ring, tinted with that element's own RO body tint — never the team colour, which stays on the smooth rim per the designer's edges-only rule); under RO Original the shared RO ring art still draws for every skill, Blizzard included. Null falls back to the shared look everywhere (e.g. a test host with no art wired).")]
        public Sprite glyphSprite;

        /// <summary>
        /// Compared to the cast skill id with an exact string match.
        /// </summary>
        [Tooltip("vfx-base merge: the one skill id glyphSprite belongs to (Storm Gust ticket 08 drew it for Blizzard) — every other castCircle skill keeps the shared element-ring body in both art sets. Assigned by the editor scene-builder script (Warlock ticket 01) alongside glyphSprite.")]
        public string glyphSkillId;

        /// <summary>
        /// Passed to CastRimMesh.GetOrBuild together with the radius and glow width when each
        /// circle is built.
        /// </summary>
        [Tooltip("Cast-rim redesign (concept A, designer 2026-10-09): width (Cells) of the smooth team-colour ring line.")]
        public float ringLineWidthCells = 0.07f;

        [Tooltip("Cast-rim redesign: how far (Cells) the soft outer glow reaches past the ring line (a faint inner glow reaches 0.6x of it inward).")]
        public float ringGlowWidthCells = 0.35f;

        /// <summary>
        /// The rim's X and Z scale is 1 + amount × sin(time × speed); 0.015 swings it between 0.985
        /// and 1.015. A value of 0 or less skips the pulse, so the rim keeps the scale it was built
        /// with.
        /// </summary>
        [Tooltip("Cast-rim redesign: gentle pulse of the rim, as a fraction of its scale (0 = steady).")]
        public float ringPulseAmount = 0.015f;

        /// <summary>
        /// Multiplies Time.time, so 3 rad/s gives one full pulse about every 2.1 seconds.
        /// </summary>
        [Tooltip("Cast-rim redesign: pulse speed, radians/second.")]
        public float ringPulseSpeed = 3f;

        /// <summary>
        /// Used only by the no-art fallback, as each spoke's local X scale.
        /// </summary>
        [Tooltip("Length (Cells) of one glyph spoke, through the circle's own centre — deliberately a lot LONGER than 2x ringRadiusCells so each spoke's own tip pokes well past the smooth ring (review round 1: the Warlock's own sprite sits over the centre and occludes the middle of every spoke, so only the poking-past-the-ring tips are ever actually visible in play). ~0.55 Cell of poke per side reads as a distinct 6-pointed snowflake glyph even with the centre occluded.")]
        public float glyphSpokeLengthCells = 2.4f;

        [Tooltip("Thickness (Cells) of one glyph spoke — widened from the original 0.1 (round 1: a hairline spoke's poking tip was too thin to read at typical zoom even once it cleared the ring).")]
        public float glyphSpokeThicknessCells = 0.16f;

        /// <summary>
        /// Checked with List.Contains for every entity on every frame, in both the removal pass and
        /// the creation pass.
        /// </summary>
        public List<string> castCircleSkillIds = new List<string>();
        /// <summary>
        /// Converted lazily into a skill-to-element dictionary by ResolveCastElement.
        /// </summary>
        public List<SkillElementEntry> castElementEntries = new List<SkillElementEntry>();

        /// <summary>
        /// Multiplied by Time.deltaTime once per frame; at 60 fps, 70 °/s turns a rotating body
        /// about 1.17° per frame.
        /// </summary>
        [Tooltip("Degrees/second the resolved ring texture spins in place when its own params.json layer says rotate:true (VfxCastBodyColor.ElementArt.Rotates) — RO's own real rotation speed/curve is out of scope for this ticket (logged, decisions-overnight.md); this is a placeholder constant, not derived data.")]
        public float bodyRotationDegreesPerSecond = 70f;

        internal const string CastingCirclesExtractionFolder = "casting-circles";
        /// <summary>
        /// Filled with element.TextureFileName; for example, "ring.bmp" becomes
        /// "textures/data/texture/effect/ring.bmp" inside the casting-circles folder.
        /// </summary>
        private const string RingTextureRelativePathFormat = "textures/data/texture/effect/{0}";
        /// <summary>
        /// Replaces the tint's own alpha, so the glyph keeps the element's RGB at a fixed opacity.
        /// </summary>
        private const float GlyphBodyAlpha = 0.9f;

        /// <summary>
        /// Holds one visual per caster; an entry exists exactly while its GameObject was created by
        /// this controller and not yet removed.
        /// </summary>
        private readonly Dictionary<EntityId, CircleVisual> _active = new Dictionary<EntityId, CircleVisual>();
        /// <summary>
        /// Ids to drop are gathered first, so that _active is never changed while its keys are
        /// being enumerated.
        /// </summary>
        private readonly List<EntityId> _toRemove = new List<EntityId>();
        private Dictionary<string, string> _castElementLookup = new Dictionary<string, string>();
        /// <summary>
        /// The lookup is rebuilt only when castElementEntries points to a different list object, so
        /// in-place edits to the same list keep the old dictionary.
        /// </summary>
        private List<SkillElementEntry> _lastCastElementEntries;
        private WalkingCastTrailVisuals _walkingCast;
        /// <summary>
        /// The source that HandleWalkingCastEvents is currently attached to, so the handler can be
        /// detached from exactly that source later.
        /// </summary>
        private IVfxEventSource _walkingCastSubscribed;

        private IVfxEventSource ResolveSource()
        {
            // The gallery source is preferred, which lets a non-simulation host drive the same
            // visuals.
            if (galleryEventSource != null) return galleryEventSource;
            if (simulationRunner == null) return null;
            return simulationRunner;
        }

        /// <summary>
        /// Created on first access and parented to this transform, so the trail objects are
        /// destroyed along with the controller.
        /// </summary>
        internal WalkingCastTrailVisuals WalkingCastVisuals =>
            _walkingCast ?? (_walkingCast = new WalkingCastTrailVisuals(transform));

        internal void AdvanceWalkingCast(float dt)
        {
            var source = ResolveSource();
            // Frames before the source is ready do not advance the trail at all.
            if (source == null || !source.IsReady) return;
            WalkingCastVisuals.Advance(source, dt);
        }

        /// <summary>
        /// Clears the trail once, on the first WorldResetEvent in the drained batch, and ignores
        /// whatever follows it in that batch.
        /// </summary>
        internal void HandleWalkingCastEvents(IReadOnlyList<ISimEvent> events)
        {
            foreach (var simEvent in events)
            {
                if (simEvent is WorldResetEvent)
                {
                    WalkingCastVisuals.Clear();
                    return;
                }
            }
        }

        /// <summary>
        /// Detaches the handler so the source stops calling into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (_walkingCastSubscribed != null)
            {
                _walkingCastSubscribed.EventsDrained -= HandleWalkingCastEvents;
            }

            _walkingCastSubscribed = null;
        }

        private void LateUpdate()
        {
            // Polled every LateUpdate, tolerable because the active-cast set is always tiny.
            var source = ResolveSource();
            // Runs before the readiness check, so the reset handler is attached even while the
            // source is still loading; switching to a null source only detaches.
            if (!ReferenceEquals(source, _walkingCastSubscribed))
            {
                if (_walkingCastSubscribed != null) _walkingCastSubscribed.EventsDrained -= HandleWalkingCastEvents;
                _walkingCastSubscribed = source;
                if (_walkingCastSubscribed != null) _walkingCastSubscribed.EventsDrained += HandleWalkingCastEvents;
            }

            if (source == null || !source.IsReady) return;

            AdvanceWalkingCast(Time.deltaTime);

            // Removal pass: a caster that vanished, died, stopped casting or switched to an
            // untracked skill loses its circle on this frame.
            _toRemove.Clear();
            foreach (var id in _active.Keys)
            {
                if (!source.TryGetEntitySnapshot(id, out var snapshot) || !IsCastingTrackedSkill(snapshot))
                {
                    _toRemove.Add(id);
                }
            }

            foreach (var id in _toRemove)
            {
                RemoveVisual(id);
            }

            // Computed once per frame and shared by every rotating body.
            var bodyRotationStep = bodyRotationDegreesPerSecond * Time.deltaTime;
            foreach (var snapshot in source.AllEntities)
            {
                if (!IsCastingTrackedSkill(snapshot)) continue;

                // Always visible; the rim colour resolves from the viewer's relation to the caster's team.
                var viewerRole = VfxViewerColorResolver.Resolve(snapshot.Team, source.ViewerContext);

                // The identity combines the skill, the viewer's relation to the caster's team and
                // the selected art set; a change in any of them can trigger a rebuild through
                // NeedsRebuild.
                var identity = new CastVisualIdentity(snapshot.CastingSkillId, viewerRole, VfxArtSetService.SelectedArtSet);
                if (_active.TryGetValue(snapshot.Id, out var existing))
                {
                    if (CastVisualIdentity.NeedsRebuild(existing.Identity, identity))
                    {
                        RemoveVisual(snapshot.Id);
                        CreateVisual(snapshot.Id, identity);
                    }
                }
                else
                {
                    CreateVisual(snapshot.Id, identity);
                }

                // Both branches above leave an entry for this id, so this lookup cannot miss.
                var visual = _active[snapshot.Id];

                var hasSmoothed = source.TryGetRenderPosition(snapshot.Id, out var smoothedCasterPosition);
                // The smoothed render position, when available, keeps the circle in step with the
                // interpolated sprite; otherwise the raw snapshot position is used.
                var casterPosition = hasSmoothed ? smoothedCasterPosition : snapshot.Position;

                visual.Root.transform.position = GridWorldMapping.CellPositionToWorld(
                    casterPosition,
                    source.SampleTerrainHeight(casterPosition) + heightAboveGround);

                if (visual.RimRoot != null && ringPulseAmount > 0f)
                {
                    // Based on Time.time, so every circle pulses in the same phase.
                    var pulse = 1f + ringPulseAmount * Mathf.Sin(Time.time * ringPulseSpeed);
                    visual.RimRoot.localScale = new Vector3(pulse, 1f, pulse);
                }

                if (visual.BodyRotates)
                {
                    // Turns about the body's local Y axis, so the spin stays flat on the ground.
                    visual.BodyRoot.Rotate(0f, bodyRotationStep, 0f, Space.Self);
                }
            }
        }

        private bool IsCastingTrackedSkill(EntitySnapshot snapshot)
        {
            return IsLiveCast(snapshot, castCircleSkillIds);
        }

        // The shared liveness predicate: alive, casting, and casting one of the tracked skills.
        internal static bool IsLiveCast(EntitySnapshot snapshot, System.Collections.Generic.ICollection<string> trackedSkillIds)
        {
            // A dead caster is excluded even if its snapshot still reports IsCasting.
            return !snapshot.IsDead && snapshot.IsCasting && trackedSkillIds.Contains(snapshot.CastingSkillId);
        }

        /// <summary>
        /// Builds Root with two children: Rim, which pulses, and Body, which may spin. It then
        /// registers the result in _active, replacing any entry already stored for the id.
        /// </summary>
        private void CreateVisual(EntityId id, CastVisualIdentity identity)
        {
            // The rim's OWN TEAM color, never the skill's own element.
            var ringColor = VfxTeamColorPalette.ForRole(identity.RimRole);

            // The glyph and the no-art spokes share this material; the ring-art body builds its
            // own through CastCylinderVisual.
            var sharedMaterial = GroundFootprintMarker.GetSharedDefaultMaterial();

            var go = new GameObject($"CastCircle_{id.Value}");
            go.transform.SetParent(transform, false);

            // The team-colour smooth ring: an anti-aliased annulus mesh, gently pulsed in LateUpdate.
            var rim = new GameObject("Rim");
            rim.transform.SetParent(go.transform, false);
            var rimMeshFilter = rim.AddComponent<MeshFilter>();
            // ringColor goes into the cached rim mesh rather than the material, so rims of
            // different team colours can share one material.
            rimMeshFilter.sharedMesh = CastRimMesh.GetOrBuild(
                ringRadiusCells,
                ringLineWidthCells,
                ringGlowWidthCells,
                ringColor,
                true);
            var rimRenderer = rim.AddComponent<MeshRenderer>();
            rimRenderer.shadowCastingMode = ShadowCastingMode.Off;
            rimRenderer.receiveShadows = false;
            rimRenderer.sharedMaterial = CastCylinderMaterial.GetForTexture(Texture2D.whiteTexture, true);

            var bodyRotates = CreateBody(
                go.transform,
                identity.SkillId,
                sharedMaterial,
                out var bodyRoot);

            _active[id] = new CircleVisual
            {
                Root = go,
                RimRoot = rim.transform,
                BodyRoot = bodyRoot,
                BodyRotates = bodyRotates,
                Identity = identity,
            };
        }

        // Body: every skillId resolves to an element -> a per-element (texture, tint, size/height
        // ratios) binding drawn as a cylinder. Returns whether the body spins.
        private bool CreateBody(
            Transform parent,
            string skillId,
            Material sharedMaterial,
            out Transform bodyRoot)
        {
            // A skill with no entry resolves to "neutral" through ResolveCastElement, so every
            // cast still gets some element binding.
            var element = VfxCastBodyColor.ForElement(ResolveCastElement(skillId));

            var bodyGo = new GameObject("Body");
            bodyGo.transform.SetParent(parent, false);
            bodyRoot = bodyGo.transform;

            // A per-skill glyph DECAL replaces the body only under the
            // REDRAWN art set; every other case keeps the shared element-ring body.
            if (glyphSprite != null && skillId == glyphSkillId
                && VfxArtSetService.ResolveEffectiveArtSet(VfxArtSetService.SelectedArtSet) == VfxArtSet.Redrawn)
            {
                // Element-tinted, flat at ground height, never spinning; the rim beside it still
                // carries the team color.
                var glyphColor = new Color(element.Tint.r, element.Tint.g, element.Tint.b, GlyphBodyAlpha);
                // Placed flat at the body's origin; the glyph replaces the cylinder entirely, and
                // the rim is still drawn beside it.
                var glyph = GroundFootprintMarker.Create("Glyph", bodyRoot, glyphColor, sharedMaterial);
                glyph.sprite = glyphSprite;
                glyph.transform.localScale = new Vector3(glyphSpriteSizeCells, glyphSpriteSizeCells, 1f);
                return false;
            }

            var relativeTextureName = string.Format(RingTextureRelativePathFormat, element.TextureFileName);

            // A null result means the art was not found, which falls through to the spoke marker
            // below.
            var ringTexture = VfxStatusArt.TryResolveSprite(CastingCirclesExtractionFolder, relativeTextureName, out _);
            if (ringTexture != null)
            {
                // Despite its name, this is the base radius times TopSizeRatio; for example, 0.65
                // × 1.5 = 0.975 Cells at the top.
                var bodyDiameter = bodyRadiusCells * element.TopSizeRatio;
                var bodyHeight = bodyRadiusCells * element.HeightRatio;

                CastCylinderVisual.Create(
                    "RingArt",
                    bodyRoot,
                    ringTexture,
                    element.Tint,
                    element.Additive,
                    bodyRadiusCells,
                    bodyDiameter,
                    bodyHeight);

                // Only a cylinder body can spin; the glyph and the spoke branches both return
                // false.
                return element.Rotates;
            }

            // No ring art resolved: three crossed spokes in the no-art marker colour.
            for (var i = 0; i < 3; i++)
            {
                var spoke = GroundFootprintMarker.Create($"Spoke_{i}", bodyRoot, VfxStatusArt.NoArtMarkerColor, sharedMaterial);
                spoke.transform.localPosition = Vector3.zero;
                // Rotations of 0°, 60° and 120° about Y; each spoke runs through the centre, so
                // the six tips are evenly spaced.
                spoke.transform.localRotation = Quaternion.Euler(90f, i * 60f, 0f);
                spoke.transform.localScale = new Vector3(glyphSpokeLengthCells, glyphSpokeThicknessCells, 1f);
            }

            return false;
        }

        private void RemoveVisual(EntityId id)
        {
            // Removing an id that has no visual does nothing, so repeated removal is harmless.
            if (!_active.TryGetValue(id, out var visual)) return;

            // Root can compare as null if Unity already destroyed it; destroying Root also takes
            // the Rim and Body children with it.
            if (visual.Root != null) Destroy(visual.Root);

            _active.Remove(id);
        }

        private string ResolveCastElement(string skillId)
        {
            // The reference check keeps the dictionary build off the per-frame path while the
            // inspector list object stays the same.
            if (!ReferenceEquals(castElementEntries, _lastCastElementEntries))
            {
                _lastCastElementEntries = castElementEntries;
                _castElementLookup = VfxSkillElementPairs.ToDictionary(castElementEntries);
            }

            return _castElementLookup.TryGetValue(skillId, out var element) ? element : "neutral";
        }

        private sealed class CircleVisual
        {
            /// <summary>
            /// The parent of Rim and Body; CastCircleController moves it each frame and destroys it
            /// when the cast ends.
            /// </summary>
            public GameObject Root;

            /// <summary>Cast-rim redesign: the team-colour ring's own sub-transform (gentle pulse only).</summary>
            public Transform RimRoot;

            /// <summary>The body's own sub-transform — carries this skill's own element tint and spins when <see cref="BodyRotates"/>.</summary>
            public Transform BodyRoot;

            /// <summary>Whether this cast's own resolved ring art spins (params.json's own rotate flag) — a cosmetic spin, not authoritative.</summary>
            public bool BodyRotates;

            /// <summary>The identity this visual was last built for — rebuilt when it changes.</summary>
            public CastVisualIdentity Identity;
        }
    }
}
