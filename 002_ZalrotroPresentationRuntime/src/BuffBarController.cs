using System;
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Small status icons above the selected entity - one icon per active buff skill
    /// (bench-vfx level C), a quick "this facet is up" read without hunting for the
    /// on-unit bar fill.
    ///
    /// Not the CC-status banner (StatusRouteController/StatusBanner) and not the
    /// cast-progress ring (ChannelBarController) - a buff icon is this skill's level-C
    /// "quick visual read, not a dedicated VFX", not a replacement for the on-unit HUD
    /// bar or the buff's floating number.
    ///
    /// Only skills in <see cref="handledSkillIds"/> get an icon - VfxGalleryController
    /// sets it from VfxBuffVisibility.BuffBarSkillIds.
    ///
    /// Per-viewer event stream + snapshot reconciliation: StatusAppliedEvent/
    /// StatusExpiredEvent can be missed, and a missed expiry must not leave a buff icon
    /// stuck on forever - <see cref="BuffAuraVisualsController.StatusGone"/> prunes the
    /// selected entity's active icons against the authoritative read side once
    /// LateUpdate sees them gone.
    /// </summary>
    public sealed class BuffBarController : MonoBehaviour
    {
        [Tooltip("Buff-bar-eligible (level C) skill ids — set from VfxBuffVisibility.BuffBarSkillIds by VfxGalleryController.LoadSheet.")]
        public List<string> handledSkillIds = new List<string>();

        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;
        public Vfx.IVfxEventSource galleryEventSource;

        [Tooltip("Assigned by the editor scene-builder script. The row billboards to face the camera, same as every other on-unit overlay.")]
        public CameraRigController cameraRig;

        public float barHeightCells = 1.75f;
        public float iconSizeCells = 0.2f;
        public float iconSpacingCells = 0.26f;

        // Dark border drawn just behind each icon (slightly larger, sorted just below the
        // fill) so an icon reads against bright terrain too.
        private const float IconOutlineScaleMultiplier = 1.3f;
        private static readonly Color IconOutlineColor = new Color(0.05f, 0.05f, 0.05f, 0.9f);

        // Active buffs per entity; the single icon row (for the selected entity) is
        // rebuilt wholesale whenever the rendered list changes (applies/expiries/entity
        // switch are all rare - not a hot path).
        private readonly Dictionary<EntityId, List<string>> _activeBuffs = new Dictionary<EntityId, List<string>>();
        private GameObject _root;
        private readonly List<SpriteRenderer> _iconPool = new List<SpriteRenderer>();
        private EntityId? _renderedEntity;
        private readonly List<string> _renderedBuffs = new List<string>();
        private IVfxEventSource _subscribedSource;

        /// <summary>
        /// The gallery source wins when assigned; otherwise the runner is cast to the source
        /// interface, so a null gallery and a null runner give a null source.
        /// </summary>
        private IVfxEventSource ResolveSource()
            => galleryEventSource != null ? galleryEventSource : (IVfxEventSource)simulationRunner;

        private void OnDestroy()
        {
            // LateUpdate may have swapped sources, so only the one currently subscribed is
            // unhooked; a source that was never resolved was never subscribed.
            if (_subscribedSource != null)
            {
                _subscribedSource.EventsDrained -= HandleEvents;
            }
        }

        /// <summary>
        /// Null means the default rule below; tests set it to force reconciliation on or off
        /// regardless of which source is wired.
        /// </summary>
        internal bool? ReconcileOverride;

        /// <summary>
        /// Snapshot pruning runs only when events come from the simulation runner, since StatusGone
        /// reads the authoritative side through that source.
        /// </summary>
        private bool ReconcileWithSnapshots => ReconcileOverride ?? galleryEventSource == null;

        internal void DebugHandleEvents(IReadOnlyList<ISimEvent> events) => HandleEvents(events);
        internal void Tick() => LateUpdate();
        internal int DebugBuffCount(EntityId id)
            => _activeBuffs.TryGetValue(id, out var list) ? list.Count : 0;

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            foreach (var ev in events)
            {
                switch (ev)
                {
                    // Statuses outside handledSkillIds are ignored in both directions, so changing
                    // the list at runtime leaves already-tracked ids until they expire, prune or
                    // reset.
                    case StatusAppliedEvent applied when handledSkillIds.Contains(applied.StatusId):
                        AddBuff(applied.TargetId, applied.StatusId);
                        break;
                    case StatusExpiredEvent expired when handledSkillIds.Contains(expired.StatusId):
                        RemoveBuff(expired.TargetId, expired.StatusId);
                        break;
                    // A world reset drops every tracked buff and icon at once, for all entities.
                    case WorldResetEvent:
                        ClearAll();
                        break;
                }
            }
        }

        private void AddBuff(EntityId targetId, string statusId)
        {
            if (!_activeBuffs.TryGetValue(targetId, out var list))
            {
                list = new List<string>();
                _activeBuffs[targetId] = list;
            }
            // A duplicate apply event for a buff already shown adds nothing, so one skill never
            // gets two icons.
            if (!list.Contains(statusId)) list.Add(statusId);
        }

        private void RemoveBuff(EntityId targetId, string statusId)
        {
            // An expiry for an entity with no tracked buffs is a no-op, which covers expiries that
            // arrive after a prune or reset.
            if (!_activeBuffs.TryGetValue(targetId, out var list)) return;
            list.Remove(statusId);
            // Emptied lists are removed so the dictionary holds only entities with at least one
            // buff.
            if (list.Count == 0) _activeBuffs.Remove(targetId);
        }

        private void LateUpdate()
        {
            var source = ResolveSource();
            // Subscription is re-evaluated every frame so a source assigned or replaced after
            // startup is picked up; handlers move from the old source to the new one.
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
            // The subscription is kept while the source is not ready, so events drained before
            // readiness are still recorded.
            if (source == null || !source.IsReady)
            {
                return;
            }

            bool hasSelected = source.TryGetSelectedEntity(out var selectedId);
            if (hasSelected && ReconcileWithSnapshots && _activeBuffs.TryGetValue(selectedId, out var reconcileList))
            {
                // Walks backward so RemoveAt does not shift the entries still to be checked.
                for (int i = reconcileList.Count - 1; i >= 0; i--)
                {
                    if (BuffAuraVisualsController.StatusGone(source, selectedId, reconcileList[i]))
                    {
                        reconcileList.RemoveAt(i);
                    }
                }
            }
            // Reconciliation can empty the list; the entry is dropped here to keep the
            // no-empty-list rule.
            if (hasSelected && _activeBuffs.TryGetValue(selectedId, out var pruned) && pruned.Count == 0)
            {
                _activeBuffs.Remove(selectedId);
            }

            // Null covers no selection, no tracked buffs and an empty list alike, and all three
            // hide the row.
            List<string> buffs = hasSelected && _activeBuffs.TryGetValue(selectedId, out var live) && live.Count > 0 ? live : null;
            if (buffs == null)
            {
                if (_root != null) _root.SetActive(false);
                _renderedEntity = null;
                _renderedBuffs.Clear();
                return;
            }

            EnsureRoot();
            _root.SetActive(true);

            // Rebuilds only on an entity switch or a change in the ordered id list, so steady
            // frames create no objects; order matters because colour follows index.
            if (_renderedEntity != selectedId || !_renderedBuffs.SequenceEqual(buffs))
            {
                Rebuild(buffs);
                _renderedEntity = selectedId;
                _renderedBuffs.Clear();
                _renderedBuffs.AddRange(buffs);
            }

            // Yaw only, so the row turns with the orbiting camera but never tilts with its pitch;
            // identity until the rig has loaded its config.
            Quaternion cameraYawRotation = cameraRig != null && cameraRig.IsReady
                ? Quaternion.Euler(0f, cameraRig.YawDegrees, 0f)
                : Quaternion.identity;

            // Prefers the render position (TryGetRenderPosition), falling back to the
            // entity snapshot's position.
            Vec2 cellPosition = source.TryGetRenderPosition(selectedId, out var renderCell)
                ? renderCell
                : source.TryGetEntitySnapshot(selectedId, out var renderTarget) ? renderTarget.Position : default;
            // The row height is terrain height under the entity plus barHeightCells, so it rides
            // over ridges and pits.
            _root.transform.position = GridWorldMapping.CellPositionToWorld(
                cellPosition, source.SampleTerrainHeight(cellPosition) + barHeightCells);
            _root.transform.rotation = cameraYawRotation;
        }

        private void EnsureRoot()
        {
            if (_root != null) return;
            _root = new GameObject("BuffBar");
            _root.transform.SetParent(transform, false);
        }

        private void Rebuild(List<string> buffs)
        {
            // Every outline and icon is destroyed and recreated; the pool holds two renderers per
            // buff.
            foreach (var icon in _iconPool)
            {
                Destroy(icon.gameObject);
            }
            _iconPool.Clear();

            // Alpha blending: each icon's fill comes from BuffBarColor.ForIndex, a function
            // of the icon's index in the list.
            var buffMaterial = VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha);
            int count = buffs.Count;
            // Centres the row on the root: with 3 icons at 0.26 spacing, x runs -0.26, 0, 0.26.
            float startX = -(count - 1) * iconSpacingCells * 0.5f;
            for (int i = 0; i < count; i++)
            {
                var outline = GroundFootprintMarker.CreateUnrotated("BuffIconOutline_" + buffs[i], _root.transform, IconOutlineColor, buffMaterial);
                outline.transform.localPosition = new Vector3(startX + i * iconSpacingCells, 0f, 0f);
                outline.transform.localScale = Vector3.one * (iconSizeCells * IconOutlineScaleMultiplier);
                // Sorted below the fill drawn at the same spot, so the enlarged dark outline shows
                // only as a border.
                outline.sortingOrder = -1;
                _iconPool.Add(outline);

                // Colour depends on position, not on the skill id, so a skill's icon can change
                // colour when an earlier buff expires.
                var icon = GroundFootprintMarker.CreateUnrotated("BuffIcon_" + buffs[i], _root.transform, BuffBarColor.ForIndex(i), buffMaterial);
                icon.transform.localPosition = new Vector3(startX + i * iconSpacingCells, 0f, 0f);
                icon.transform.localScale = Vector3.one * iconSizeCells;
                _iconPool.Add(icon);
            }
        }

        private void ClearAll()
        {
            _activeBuffs.Clear();
            foreach (var icon in _iconPool)
            {
                Destroy(icon.gameObject);
            }
            _iconPool.Clear();
            _renderedEntity = null;
            _renderedBuffs.Clear();
            // The root itself is kept for reuse; only its icons are destroyed.
            if (_root != null) _root.SetActive(false);
        }
    }
}
