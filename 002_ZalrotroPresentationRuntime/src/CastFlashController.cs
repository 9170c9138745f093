using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// A one-shot ground "flash" burst at a caster's feet when one of a data-driven set of
    /// skills (<see cref="castFlashSkillIds"/>) BEGINS casting (<see cref="CastStartedEvent"/>).
    /// <para>
    /// <b>Why its own component.</b> It is not attached to the caster's visual rig object(s);
    /// it owns its own read-only event subscription and auto-destroys each flash's own
    /// GameObject after a fixed beat, which keeps the effect isolated from the rest of the
    /// presentation layer.
    /// </para>
    /// <para>
    /// <b>What it reads.</b> Subscribes to the resolved <see cref="IVfxEventSource"/>'s
    /// <c>EventsDrained</c> (<see cref="galleryEventSource"/> if set, otherwise
    /// <see cref="simulationRunner"/>), resolves the caster's CURRENT ground position via
    /// <c>TryGetRenderPosition</c> (falling back to its snapshot position), and colours the
    /// dashed rim by the caster's CURRENT team via
    /// <see cref="VfxViewerColorResolver"/>/<see cref="VfxTeamColorPalette"/>. Reuses
    /// <see cref="GroundFootprintMarker"/>'s shared marker code and places the flash at
    /// <c>SampleTerrainHeight + heightAboveGround</c>. The centre is the cast element's
    /// casting-circle art when it resolves, otherwise a plain marker disc.
    /// </para>
    /// </summary>
    public sealed class CastFlashController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// VFX Gallery only: injected instead of <see cref="simulationRunner"/>
        /// when this pipeline runs over the gallery's own looping scenario instead of a live
        /// <see cref="SimulationRunner"/> — takes precedence when set.
        /// </summary>
        public IVfxEventSource galleryEventSource;

        /// <summary>
        /// The source currently subscribed to; compared by reference each LateUpdate so a swapped
        /// source is unsubscribed before the new one is hooked.
        /// </summary>
        private IVfxEventSource _subscribedSource;

        /// <summary>
        /// Gallery source wins over the runner; null when neither is set, which leaves the
        /// controller unsubscribed.
        /// </summary>
        private IVfxEventSource ResolveSource()
        {
            if (galleryEventSource != null)
            {
                return galleryEventSource;
            }
            // Explicit null check before the implicit conversion so a destroyed or unassigned
            // runner resolves to null rather than a non-null interface reference.
            if (simulationRunner == null)
            {
                return null;
            }

            return simulationRunner;
        }

        [Tooltip("The data-driven set of skill ids this plays a one-shot flash for on CastStartedEvent — see VfxCastVisibility.CastFlashSkillIds. Empty by default; every real caller assigns it.")]
        public List<string> castFlashSkillIds = new List<string>();

        /// <summary>
        /// The <c>(skillId, element)</c> pairs the flash's element lookup is built
        /// from (see <see cref="ResolveCastElement"/>) — the element picks the casting-circle
        /// art and its tint.
        /// </summary>
        public List<SkillElementEntry> castElementEntries = new List<SkillElementEntry>();

        [Tooltip("Height above the ground (world units = Cells) the flash is drawn at — just above CastCircleController's own ring, so a flash on a caster who is ALSO mid a different, ring-bearing cast (never true today, but structurally possible) still reads as its own event.")]
        public float heightAboveGround = 0.07f;

        [Tooltip("Radius (Cells) of the flash's own dashed rim.")]
        public float ringRadiusCells = 0.55f;

        [Tooltip("Side length (Cells) of one rim dash.")]
        public float ringDashSizeCells = 0.15f;

        [Tooltip("How many dashes make up the rim.")]
        public int ringDashCount = 10;

        [Tooltip("Side length (Cells) of the centre body disc.")]
        public float bodySizeCells = 0.5f;

        [Tooltip("How long (seconds) the flash stays visible before it self-destroys — deliberately a beat longer than a single frame so a headless visual-smoke capture (a couple of frames after the triggering event) can still catch it, while staying clearly momentary next to CastCircleController's own sustained ring.")]
        public float flashDurationSeconds = 0.8f;

        private readonly List<ActiveFlash> _active = new List<ActiveFlash>();

        private Dictionary<string, string> _castElementLookup = new Dictionary<string, string>();

        private List<SkillElementEntry> _lastCastElementEntries;

        /// <summary>
        /// Unhooks the handler so a source that outlives this component never calls into a
        /// destroyed object.
        /// </summary>
        private void OnDestroy()
        {
            if (_subscribedSource != null)
            {
                _subscribedSource.EventsDrained -= HandleEvents;
            }
        }

        private void LateUpdate()
        {
            IVfxEventSource source = ResolveSource();
            // Subscription happens here rather than in Awake so a galleryEventSource injected
            // after startup still takes effect on the next frame.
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

            if (_active.Count == 0)
            {
                return;
            }

            // Iterates backwards so RemoveAt does not skip the element that slides into index i.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                _active[i].RemainingSeconds -= Time.deltaTime;
                if (_active[i].RemainingSeconds <= 0f)
                {
                    // The root may already be gone if the parent was destroyed; Destroy is skipped
                    // for it but the entry is still removed.
                    if (_active[i].Root != null)
                    {
                        Destroy(_active[i].Root);
                    }

                    _active.RemoveAt(i);
                }
            }
        }

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            foreach (ISimEvent simEvent in events)
            {
                if (!(simEvent is CastStartedEvent castStarted))
                {
                    continue;
                }

                // Case-sensitive List lookup; an empty castFlashSkillIds means no flash ever
                // spawns.
                if (!castFlashSkillIds.Contains(castStarted.SkillId))
                {
                    continue;
                }

                SpawnFlash(castStarted.CasterId, castStarted.SkillId);
            }
        }

        private void SpawnFlash(EntityId casterId, string skillId)
        {
            // No snapshot for the caster means no position or team, so the flash is skipped
            // entirely.
            if (_subscribedSource == null
                || !_subscribedSource.TryGetEntitySnapshot(casterId, out EntitySnapshot snapshot))
            {
                return;
            }
            // Prefers the interpolated render position so the flash lands under the drawn
            // character, not its last simulated cell.
            Vec2 cell = _subscribedSource.TryGetRenderPosition(casterId, out Vec2 renderPosition)
                ? renderPosition
                : snapshot.Position;

            Color color = VfxTeamColorPalette.ForRole(VfxViewerColorResolver.Resolve(snapshot.Team, _subscribedSource.ViewerContext));
            Material sharedMaterial = GroundFootprintMarker.GetSharedDefaultMaterial();

            // Several flashes for the same caster and skill can coexist, each with its own root
            // and timer.
            GameObject root = new GameObject($"CastFlash_{skillId}_{casterId.Value}");
            root.transform.SetParent(transform, false);
            root.transform.position = GridWorldMapping.CellPositionToWorld(
                cell,
                _subscribedSource.SampleTerrainHeight(cell) + heightAboveGround);

            // Dashes are spaced evenly from angle 0 on +Z (sin on X, cos on Z); with 10 dashes
            // each step is 36 degrees. A count of 0 draws no rim.
            for (int i = 0; i < ringDashCount; i++)
            {
                float angleRad = i * (360f / ringDashCount) * Mathf.Deg2Rad;
                SpriteRenderer dash = GroundFootprintMarker.Create(
                    $"Dash_{i}", root.transform, color, sharedMaterial);
                dash.transform.localPosition = new Vector3(
                    Mathf.Sin(angleRad) * ringRadiusCells,
                    0f,
                    Mathf.Cos(angleRad) * ringRadiusCells);
                dash.transform.localScale = new Vector3(ringDashSizeCells, ringDashSizeCells, 1f);
            }

            VfxCastBodyColor.ElementArt elementArt = VfxCastBodyColor.ForElement(ResolveCastElement(skillId));
            Sprite artSprite = VfxStatusArt.TryResolveSprite(
                "casting-circles",
                "textures/data/texture/effect/" + elementArt.TextureFileName,
                out _);
            if (artSprite != null)
            {
                // With ringRadiusCells 0.55 and a TopSizeRatio of 2, the top radius would be 1.1
                // cells.
                float topRadiusCells = ringRadiusCells * elementArt.TopSizeRatio;
                float topHeightCells = ringRadiusCells * elementArt.HeightRatio;
                CastCylinderVisual.Create(
                    "RingArt",
                    root.transform,
                    artSprite,
                    elementArt.Tint,
                    elementArt.Additive,
                    ringRadiusCells,
                    topRadiusCells,
                    topHeightCells);
            }
            else
            {
                // Fallback when the casting-circle art doesn't resolve: a plain disc in the no-art
                // marker colour.
                SpriteRenderer body = GroundFootprintMarker.Create(
                    "Body", root.transform, VfxStatusArt.NoArtMarkerColor, sharedMaterial);
                body.transform.localPosition = Vector3.zero;
                body.transform.localScale = new Vector3(bodySizeCells, bodySizeCells, 1f);
            }

            // Lifetime is counted down in LateUpdate with Time.deltaTime, so it pauses when
            // timeScale is 0.
            _active.Add(new ActiveFlash { Root = root, RemainingSeconds = flashDurationSeconds });
        }

        /// <summary>
        /// Resolves a cast's own element from <see cref="castElementEntries"/>;
        /// <c>"neutral"</c> when the skill has no entry.
        /// </summary>
        private string ResolveCastElement(string skillId)
        {
            // The lookup is rebuilt only when the entries list reference changes.
            if (!ReferenceEquals(_lastCastElementEntries, castElementEntries))
            {
                // Editing the list in place keeps the same reference, so the cached lookup is not
                // rebuilt; assign a new list to refresh it.
                _lastCastElementEntries = castElementEntries;
                _castElementLookup = VfxSkillElementPairs.ToDictionary(castElementEntries);
            }
            return _castElementLookup.TryGetValue(skillId, out string element) ? element : "neutral";
        }

        private sealed class ActiveFlash
        {
            public GameObject Root;
            public float RemainingSeconds;
        }
    }
}
