/*
 * Shows a marker on the ground Cell a caster is targeting, for as long as that cast lasts. Start
 * loads two design sheets in order, castElement colours and then skill definitions; until they
 * arrive, markers tint neutral and use the small size. LateUpdate keeps HandleEvents attached to
 * whichever event source is current, and HandleEvents creates markers on target events and removes
 * them on completion or reset. LateUpdate also animates waves and decal fades every frame, revokes
 * markers whose caster died or can no longer be seen, and rebuilds markers whose visual identity
 * changed. Markers live in _active keyed by caster, so a caster has at most one at a time.
 */
using System.Collections;
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    // A persistent ground marker on a ground cast's target Cell:
    //   - Created by the cast's GroundCastTargetCellEvent, removed by the caster's own
    //     CastCompletedEvent (or a WorldResetEvent).
    //   - Skills whose footprint is an even square get the authored pool decal; every other
    //     skill gets a filled area with an edge ring and a pulsing wave ring, sized by
    //     GroundCastTargetMarkerSize and filled with the skill's castElement colour from
    //     "design/vfx.json".
    //   - The team tint follows VfxViewerColorResolver against the LIVE ViewerContext,
    //     re-checked every frame; a marker whose identity changes is rebuilt.
    //   - Removed the moment the caster is no longer visible to the current viewer
    //     (GroundCastTargetVisibility.ViewerMaySee) or is dead in the snapshot.
    public sealed class GroundCastTargetMarkerController : MonoBehaviour
    {
        /// <summary>
        /// BuildMarker adds this offset to the sampled surface top of the target Cell, and the
        /// decal's per-Cell height callback adds it as well.
        /// </summary>
        [Tooltip("Height above the ground (world units = Cells) the marker is drawn at — above " +
                 "GroundEffectVisualsController's own edge strips (0.03) and CastCircleController's " +
                 "own ring (0.05), since a ground cast's landing Cell can sit right next to (or under) " +
                 "the caster's own cast circle.")]
        public float heightAboveGround = 0.06f;

        /// <summary>
        /// ApplyWave clamps this to at least 0.1 seconds before dividing, so zero or a negative
        /// value cannot stall or reverse the wave.
        /// </summary>
        [Tooltip("Seconds the wave takes from the area edge to the centre (one wave at a time).")]
        public float wavePeriodSeconds = 1.3f;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        // Gallery injection path: an injected event source and castElement table. Leave both
        // null for the normal SimulationRunner path.
        public IVfxEventSource galleryEventSource;
        /// <summary>
        /// When this is non-null it is the only table consulted, even for skills it lacks, and
        /// those skills then fall back to neutral.
        /// </summary>
        public IReadOnlyDictionary<string, string> castElementOverride;

        /// <summary>
        /// This is the source HandleEvents is attached to; LateUpdate compares it by reference to
        /// detect a change, and CreateMarker reads its ViewerContext.
        /// </summary>
        private IVfxEventSource _subscribedSource;
        /// <summary>
        /// The map is keyed by caster, and BuildMarker removes any existing entry first, so each
        /// caster owns at most one marker GameObject.
        /// </summary>
        private readonly Dictionary<EntityId, Marker> _active = new Dictionary<EntityId, Marker>();
        /// <summary>
        /// Scratch lists are reused every frame so LateUpdate can collect keys while enumerating
        /// _active and mutate _active only afterwards.
        /// </summary>
        private readonly List<EntityId> _toRebuild = new List<EntityId>();
        private readonly List<EntityId> _toRevoke = new List<EntityId>();
        private IReadOnlyDictionary<string, SkillDefinition> _skills;
        /// <summary>
        /// This table starts empty, so ElementColor resolves to neutral until vfx.json parses; it
        /// is replaced wholesale and never partially filled.
        /// </summary>
        private Dictionary<string, string> _elements = new Dictionary<string, string>();

        /// <summary>
        /// Cached shader property id for the wave tint, written through each marker's own
        /// MaterialPropertyBlock.
        /// </summary>
        private static readonly int TintId = Shader.PropertyToID("_Tint");
        /// <summary>
        /// Only one group of fields is filled: Decal and Born for even-square skills, or Wave,
        /// WaveRenderer, WaveBlock, WaveColor and Radius for all other skills.
        /// </summary>
        private sealed class Marker
        {
            public GameObject Root;
            public Team CasterTeam;
            public Cell TargetCell;
            public CastVisualIdentity Identity;
            public Transform Wave;           // the pulsing wave ring (non-decal markers only)
            public MeshRenderer WaveRenderer;
            public MaterialPropertyBlock WaveBlock;
            public Color WaveColor;
            public float Radius;             // area extent, in Cells from the target centre
            public StillwaterPoolDecal Decal; // even-square footprints: the authored pool decal
            public float Born;                // Time.time when the decal was created
        }

        /// <summary>
        /// Runs as a coroutine, and each yield waits for DesignDataService to deliver text or an
        /// error; a vfx.json failure only logs and still lets skills.json load.
        /// </summary>
        private IEnumerator Start()
        {
            string vfxJson = null;
            string vfxError = null;
            yield return DesignDataService.LoadText("design/vfx.json",
                t => vfxJson = t,
                e => vfxError = e);
            if (vfxError != null)
            {
                Debug.LogWarning("GroundCastTargetMarkerController: vfx.json failed to " +
                                 "load, markers tint neutral: " + vfxError);
            }
            else
            {
                try
                {
                    VfxSheet vfxSheet = DesignDataLoader.LoadVfxSheet(vfxJson, "vfx.json");
                    var elements = new Dictionary<string, string>();
                    foreach (VfxSheetEntry entry in vfxSheet.Skills.Values)
                    {
                        // A repeated Id keeps the last entry.
                        elements[entry.Id] = entry.CastElement;
                    }
                    // Assigned only after the loop finishes, so a sheet that throws midway leaves
                    // the previous table in place.
                    _elements = elements;
                }
                catch (DesignDataException ex)
                {
                    Debug.LogWarning("GroundCastTargetMarkerController: vfx.json invalid, " +
                                     "markers tint neutral: " + ex.Message);
                }
            }

            string json = null;
            string loadError = null;
            yield return DesignDataService.LoadText("design/skills.json",
                t => json = t,
                e => loadError = e);
            if (loadError != null)
            {
                Debug.LogWarning("GroundCastTargetMarkerController: skills.json failed to " +
                                 "load, markers stay small: " + loadError);
                // Stops here with _skills unchanged, which is null unless SetSkills supplied a
                // table.
                yield break;
            }
            try
            {
                // A successful load overwrites any table that SetSkills supplied earlier.
                _skills = DesignDataLoader.LoadSkills(json, "skills.json");
            }
            catch (DesignDataException e)
            {
                Debug.LogWarning("GroundCastTargetMarkerController: skills.json invalid, " +
                                 "markers stay small: " + e.Message);
            }
        }

        /// <summary>
        /// Lets a caller provide skill definitions directly; if Start loads skills.json
        /// successfully later, that table replaces this one.
        /// </summary>
        public void SetSkills(IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            _skills = skills;
        }

        // The fill colour for a skill's castElement. castElementOverride, when set (gallery
        // injection), takes precedence over vfx.json's own table.
        private Color ElementColor(string skillId)
        {
            string element = null;
            if (castElementOverride != null)
            {
                castElementOverride.TryGetValue(skillId, out element);
            }
            else
            {
                _elements.TryGetValue(skillId, out element);
            }
            // A missing or empty element maps to "neutral"; alpha is then forced to 1 so the fill
            // is opaque whatever the palette holds.
            Color tint = VfxCastBodyColor.ForElement(string.IsNullOrEmpty(element) ? "neutral" : element).Tint;
            return new Color(tint.r, tint.g, tint.b, 1f);
        }

        // The marker size for this cast, from the skill definition and the item the caster
        // currently holds; an unresolvable skill (sheet not yet loaded) gets the small marker.
        private GroundCastTargetMarkerSize.Size ResolveSize(EntityId casterId, string skillId)
        {
            // An absent sheet, a null id or an unknown skill all get the radius-0 size, which is
            // the small marker.
            if (_skills == null || skillId == null
                || !_skills.TryGetValue(skillId, out SkillDefinition definition))
            {
                return GroundCastTargetMarkerSize.ForRadius(0);
            }
            string heldItemId = null;
            IVfxEventSource source = ResolveSource();
            // With no source or no snapshot, heldItemId stays null and the size depends only on
            // the definition.
            if (source != null && source.TryGetEntitySnapshot(casterId, out EntitySnapshot caster))
            {
                heldItemId = caster.CurrentHeldItemId;
            }
            return GroundCastTargetMarkerSize.For(definition, heldItemId);
        }

        private IVfxEventSource ResolveSource()
        {
            if (galleryEventSource != null)
            {
                return galleryEventSource;
            }
            return simulationRunner == null ? null : simulationRunner;
        }

        private void OnDestroy()
        {
            if (_subscribedSource != null)
            {
                // Detaches the handler so the source stops calling into a destroyed component.
                _subscribedSource.EventsDrained -= HandleEvents;
            }
        }

        // Re-subscribes whenever the resolved source changes, animates the live markers, and
        // re-checks each marker's caster visibility, death and team tint against the CURRENT
        // ViewerContext every frame.
        private void LateUpdate()
        {
            IVfxEventSource source = ResolveSource();
            // Swapping galleryEventSource in or out moves the subscription at the next LateUpdate;
            // HandleEvents only receives events drained after that.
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
            // Nothing is animated or checked until the source is ready and at least one marker
            // exists.
            if (source == null || !source.IsReady || _active.Count == 0)
            {
                return;
            }
            AnimateWaves();
            _toRevoke.Clear();
            _toRebuild.Clear();
            foreach (KeyValuePair<EntityId, Marker> entry in _active)
            {
                // Death is checked first; a caster with no snapshot is not treated as dead and
                // goes on to the visibility check.
                if (source.TryGetEntitySnapshot(entry.Key, out EntitySnapshot snapshot) && snapshot.IsDead)
                {
                    _toRevoke.Add(entry.Key);
                }
                else if (!GroundCastTargetVisibility.ViewerMaySee(entry.Value.CasterTeam, source.ViewerContext))
                {
                    _toRevoke.Add(entry.Key);
                }
                else
                {
                    // Keeps the skill but recomputes the colour role against the current
                    // ViewerContext and reads the current art set; NeedsRebuild compares this with
                    // the stored identity.
                    CastVisualIdentity current = new CastVisualIdentity(
                        entry.Value.Identity.SkillId,
                        VfxViewerColorResolver.Resolve(entry.Value.CasterTeam, source.ViewerContext),
                        VfxArtSetService.SelectedArtSet);
                    if (CastVisualIdentity.NeedsRebuild(entry.Value.Identity, current))
                    {
                        _toRebuild.Add(entry.Key);
                    }
                }
            }
            // The branches are exclusive, so no key is in both lists; revocations run first, then
            // rebuilds.
            foreach (EntityId casterId in _toRevoke)
            {
                RemoveMarker(casterId);
            }
            foreach (EntityId casterId in _toRebuild)
            {
                RebuildMarker(casterId);
            }
        }

        /// <summary>
        /// Feeds events straight in without a subscription, through the same path the source's
        /// EventsDrained uses.
        /// </summary>
        internal void HandleEventsForCapture(IReadOnlyList<ISimEvent> events)
        {
            HandleEvents(events);
        }
        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            foreach (ISimEvent evt in events)
            {
                // Events are handled in list order, so a target event followed by its
                // CastCompletedEvent in the same batch leaves no marker.
                if (evt is GroundCastTargetCellEvent groundCast)
                {
                    CreateMarker(groundCast);
                }
                else if (evt is CastCompletedEvent completed)
                {
                    RemoveMarker(completed.CasterId);
                }
                else if (evt is WorldResetEvent)
                {
                    ClearAll();
                }
            }
        }

        private void CreateMarker(GroundCastTargetCellEvent groundCast)
        {
            // The colour role is taken from the subscribed source's ViewerContext at creation
            // time; LateUpdate corrects it later if it changes.
            VfxViewerColorRole role = VfxViewerColorResolver.Resolve(groundCast.CasterTeam, _subscribedSource.ViewerContext);
            CastVisualIdentity identity = new CastVisualIdentity(
                groundCast.SkillId, role, VfxArtSetService.SelectedArtSet);
            BuildMarker(groundCast.CasterId, groundCast.CasterTeam, groundCast.TargetCell, identity);
        }

        private void RebuildMarker(EntityId casterId)
        {
            if (!_active.TryGetValue(casterId, out Marker marker))
            {
                return;
            }
            IVfxEventSource source = ResolveSource();
            if (source == null)
            {
                return;
            }
            VfxViewerColorRole role = VfxViewerColorResolver.Resolve(marker.CasterTeam, source.ViewerContext);
            CastVisualIdentity identity = new CastVisualIdentity(
                marker.Identity.SkillId, role, VfxArtSetService.SelectedArtSet);
            BuildMarker(casterId, marker.CasterTeam, marker.TargetCell, identity);
        }

        private void BuildMarker(EntityId casterId, Team casterTeam, Cell targetCell, CastVisualIdentity identity)
        {
            // Removing first means a new cast or a rebuild replaces the caster's old marker
            // instead of leaving its GameObject behind.
            RemoveMarker(casterId);
            Color ringColor = VfxTeamColorPalette.ForRole(identity.RimRole);
            var root = new GameObject($"GroundCastTargetMarker_{casterId.Value}");
            root.transform.SetParent(transform, false);
            // Without a source the surface height counts as 0, so the marker sits at
            // heightAboveGround.
            root.transform.position = GridWorldMapping.CellCenterToWorld(
                targetCell, (_subscribedSource?.SampleSurfaceTop(targetCell) ?? 0f) + heightAboveGround);

            if (_skills != null
                && _skills.TryGetValue(identity.SkillId, out SkillDefinition sd)
                && StillwaterFootprint.IsEvenSquare(sd))
            {
                // A footprint radius of 0 or less falls back to 2; for example, a radius of 3
                // passes through unchanged and a radius of 0 becomes 2.
                int radiusCells = sd.FootprintRadiusCells > 0 ? sd.FootprintRadiusCells : 2;
                StillwaterPoolDecal decal = BuildEvenSquare(root.transform, targetCell, radiusCells, ringColor);
                _active[casterId] = new Marker
                {
                    Root = root, CasterTeam = casterTeam, TargetCell = targetCell,
                    Identity = identity, Decal = decal, Born = Time.time
                };
                // Applied right away so the decal's first rendered frame already has its age-0
                // alpha.
                ApplyEvenSquare(_active[casterId], Time.time);
                return;
            }

            // Stacks fill, wave and edge at local heights 0, 0.004 and 0.008, so each layer draws
            // over the one below without sharing a height.
            var size = ResolveSize(casterId, identity.SkillId);
            float radius = size.RimRadiusCells;
            AddMeshLayer("AreaFill", root.transform,
                GroundAreaMarker.FillMesh(radius, ElementColor(identity.SkillId)), 0f, additive: false);
            // The wave ring mesh has no radius argument; ApplyWave scales it by the marker's
            // Radius every frame.
            Transform wave = AddMeshLayer("Wave", root.transform, GroundAreaMarker.WaveRingMesh(), 0.004f, additive: true);
            AddMeshLayer("AreaEdge", root.transform, GroundAreaMarker.EdgeRingMesh(radius, ringColor), 0.008f, additive: true);
            var waveRenderer = wave.GetComponent<MeshRenderer>();
            // Each marker gets its own property block so wave tints can differ while the layers
            // share the material from CastCylinderMaterial.
            var waveBlock = new MaterialPropertyBlock();
            _active[casterId] = new Marker
            {
                Root = root, CasterTeam = casterTeam, TargetCell = targetCell, Identity = identity,
                Wave = wave, WaveRenderer = waveRenderer, WaveBlock = waveBlock, WaveColor = ringColor, Radius = radius
            };
            ApplyWave(_active[casterId], Time.time);
        }

        // The authored pool decal for an even-square footprint, following the ground surface.
        private StillwaterPoolDecal BuildEvenSquare(Transform parent, Cell target, int radius, UnityEngine.Color team)
        {
            // The height callback is evaluated per Cell, so the decal follows uneven ground rather
            // than one flat height.
            return StillwaterPoolDecal.Build(
                parent, target,
                c => (_subscribedSource?.SampleSurfaceTop(c) ?? 0f) + heightAboveGround,
                team, radius);
        }

        // Fades the decal by its age since creation; a marker without a decal is left alone.
        private static void ApplyEvenSquare(
            Marker m, float timeSeconds)
        {
            // The fade depends on age (now minus Born); wave markers have a null Decal, so the
            // call is skipped for them.
            m.Decal?.Apply(
                WaterFireVfxPhases.TelegraphAlpha(timeSeconds - m.Born), 1f, 0.5f, null);
        }

        /// <summary>
        /// Creates a child at local height y with shadows off, using a white-textured material that
        /// is additive or not as requested.
        /// </summary>
        private static Transform AddMeshLayer(
            string name, Transform parent, Mesh mesh, float y, bool additive)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new UnityEngine.Vector3(0f, y, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sharedMaterial = CastCylinderMaterial.GetForTexture(Texture2D.whiteTexture, additive);
            return go.transform;
        }

        // Every frame, not just at creation: the wave's scale/tint and the decal's fade are
        // derived from Time.time.
        private void AnimateWaves()
        {
            // All markers are evaluated with a single time sample in the same frame.
            float now = Time.time;
            foreach (KeyValuePair<EntityId, Marker> entry in _active)
            {
                ApplyWave(entry.Value, now);
                // Every marker goes through both calls; ApplyWave returns early for decal markers
                // and ApplyEvenSquare does nothing for wave markers.
                ApplyEvenSquare(entry.Value, now);
            }
        }

        private void ApplyWave(Marker m, float timeSeconds)
        {
            if (m.Wave == null || m.WaveRenderer == null)
            {
                return;
            }
            // Phase in [0,1) from absolute time: with a period of 1.3, at time 3.9 the value is
            // 3.0 % 1 = 0, and at time 4.55 it is 3.5 % 1 = 0.5.
            float elapsed = (timeSeconds / Mathf.Max(0.1f, wavePeriodSeconds)) % 1f;
            // The wave scales only in the ground plane (X and Z) and stays at scale 1 in height.
            float scale = GroundAreaMarker.WaveScale(elapsed) * m.Radius;
            m.Wave.localScale = new UnityEngine.Vector3(scale, 1f, scale);
            m.WaveBlock.SetColor(TintId, GroundAreaMarker.WaveTint(m.WaveColor, elapsed));
            m.WaveRenderer.SetPropertyBlock(m.WaveBlock);
        }

        private void RemoveMarker(EntityId casterId)
        {
            if (!_active.TryGetValue(casterId, out Marker marker))
            {
                return;
            }
            if (marker.Root != null)
            {
                // In play mode Destroy is deferred to the end of the frame; outside play mode
                // DestroyImmediate is used instead.
                if (Application.isPlaying)
                {
                    Destroy(marker.Root);
                }
                else
                {
                    DestroyImmediate(marker.Root);
                }
            }
            // The entry is dropped even when Root was already destroyed, so the map never keeps a
            // dead marker.
            _active.Remove(casterId);
        }

        private void ClearAll()
        {
            // Iterates over a copy of the keys because RemoveMarker removes entries from _active.
            foreach (EntityId casterId in new List<EntityId>(_active.Keys))
            {
                RemoveMarker(casterId);
            }
        }
    }
}
