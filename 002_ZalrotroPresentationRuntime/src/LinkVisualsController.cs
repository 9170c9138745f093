/*
 * Turns drained simulation events into cover-link visuals, keeping one CoverLinkVisual per live
 * link id. Each frame Tick binds HandleEvents to whichever event source is current. It then
 * advances and draws active visuals and also ending ones, which are destroyed once finished. When
 * reconciliation is on and the source is ready, links whose owner or ally died, or whose ally lost
 * the "cover" status, are ended without waiting for an event. A WorldResetEvent destroys every
 * visual and resets the CoverLinkMap used for redirect detection.
 */
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Presentation-only cover-link visual lifecycle: reads drained sim
    /// events, drives one <see cref="CoverLinkVisual"/> per active link. No sim
    /// mutation; never added by the headless sim assembly.
    /// </summary>
	    public sealed class LinkVisualsController : MonoBehaviour
	    {
	        [Tooltip("Link-templated skill ids this instance reacts to — set from "
	               + "VfxBuffVisibility.LinkSkillIds by VfxGalleryController.LoadSheet.")]
	        public List<string> handledSkillIds = new List<string>();
	        [Tooltip("Assigned by the editor scene-builder script.")]
	        public SimulationRunner simulationRunner;
	        /// <summary>
	        /// When set, this takes precedence over simulationRunner in ResolveSource, and it also
	        /// switches snapshot reconciliation off unless ReconcileOverride says otherwise.
	        /// </summary>
	        public IVfxEventSource galleryEventSource;
	        /// <summary>
	        /// The source HandleEvents is attached to right now; Tick compares it by reference so a
	        /// swapped source is unsubscribed before the new one is subscribed.
	        /// </summary>
	        private IVfxEventSource _subscribedSource;
	        // The arc's chord height and the mesh's rib
	        // widths are no longer inspector knobs — they're the
	        // CoverLinkPhases constants, reached through the visual. heightCells
	        // and widthCells survive only so the serialized scenes stay loadable.
	        [Tooltip("Unused since A11 (the link height and widths are CoverLinkPhases "
	               + "constants); kept so the serialized scenes stay valid.")]
	        public float heightCells = 0.7f;
	        public float widthCells = 0.08f;

	        /// <summary>
	        /// Active links only, keyed by link id; a link leaves here as soon as its end begins.
	        /// </summary>
	        private readonly Dictionary<int, CoverLinkVisual> _links =
	            new Dictionary<int, CoverLinkVisual>();
	        /// <summary>
	        /// Visuals still playing their end animation; they can no longer be found by link id.
	        /// </summary>
	        private readonly List<CoverLinkVisual> _ending = new List<CoverLinkVisual>();
		        private readonly CoverLinkMap _map = new CoverLinkMap();
		        private readonly List<CoverRedirect> _redirects = new List<CoverRedirect>();
		        /// <summary>
		        /// Scratch list so links are collected first and removed from _links only after
		        /// enumerating it.
		        /// </summary>
		        private readonly List<int> _deadLinks = new List<int>();
		        private IVfxEventSource ResolveSource() =>
		            galleryEventSource != null ? galleryEventSource : (IVfxEventSource)simulationRunner;

	        private void OnDestroy()
	        {
	            if (_subscribedSource != null)
	                _subscribedSource.EventsDrained -= HandleEvents;
	        }

		        private void HandleEvents(IReadOnlyList<ISimEvent> events)
		        {
		            // Redirects are detected over the whole batch before the switch below updates
		            // the map, so detection sees the map as it stood after earlier batches.
		            _redirects.Clear();
		            CoverRedirectDetector.Find(events, _map, _redirects);
		            foreach (var redirect in _redirects)
		                StartRedirect(redirect);
		            foreach (var e in events)
		            {
	                switch (e)
	                {
	                    case LinkAppliedEvent applied when handledSkillIds.Contains(applied.SkillId):
	                        _map.Handle(e);
	                        ApplyLink(applied);
	                        break;
	                    // Applications for skills outside handledSkillIds land here and are
	                    // ignored, neither mapped nor visualised.
	                    case LinkAppliedEvent:
	                        break;
	                    // Endings for ids with no visual are skipped entirely, including the map
	                    // update.
	                    case LinkEndedEvent ended when _links.ContainsKey(ended.LinkId):
	                        _map.Handle(e);
	                        EndLink(ended.LinkId);
	                        break;
		                    case WorldResetEvent:
		                        ClearAll();
		                        break;
		                }
		            }
		        }

		        private void StartRedirect(CoverRedirect redirect)
		        {
		            foreach (var visual in _links.Values)
		            {
		                if (visual.OwnerId.Equals(redirect.Owner) && visual.AllyId.Equals(redirect.Ally))
		                    visual.StartRedirect(redirect.Attacker);
		            }
		        }

	        private void ApplyLink(LinkAppliedEvent applied)
	        {
	            // A repeated apply for a known id rewrites owner, team and ally in place, keeping
	            // the existing visual and its animation state.
	            if (_links.TryGetValue(applied.LinkId, out var existing))
	            {
	                existing.OwnerId = applied.OwnerId;
	                existing.OwnerTeam = applied.OwnerTeam;
	                existing.AllyId = applied.TargetId;
	                return;
	            }
	            _links[applied.LinkId] = new CoverLinkVisual(
	                transform, applied.LinkId, applied.OwnerId, applied.OwnerTeam,
	                applied.TargetId, startLasting: false);
	        }

	        private void EndLink(int linkId)
	        {
	            // Unknown ids are ignored, so a second end for the same id does nothing.
	            if (!_links.TryGetValue(linkId, out var visual)) return;
	            _links.Remove(linkId);
	            visual.BeginEnd();
	            _ending.Add(visual);
	        }

		        private void LateUpdate()
		        {
		            Tick(Time.deltaTime);
		        }

	        /// <summary>Per-frame advance + draw with an explicit dt (test seam).</summary>
		        internal void Tick(float dt)
		        {
		            var source = ResolveSource();
		            // Subscription happens only here, so batches drained before the first Tick
		            // after a source is assigned never reach HandleEvents.
		            if (!ReferenceEquals(source, _subscribedSource))
		            {
		                if (_subscribedSource != null)
		                    _subscribedSource.EventsDrained -= HandleEvents;
		                _subscribedSource = source;
		                if (_subscribedSource != null)
		                    _subscribedSource.EventsDrained += HandleEvents;
		            }

		            // The subscription step runs before this early exit, so events are still
		            // received while nothing is on screen.
		            if (source == null || (_links.Count == 0 && _ending.Count == 0)) return;

	            var cam = Camera.main;
	            // Without a main camera, a fixed 45-degree pitch is used for facing.
	            var camRotation = DebugCameraRotation
	                ?? (cam != null ? cam.transform.rotation : Quaternion.Euler(45f, 0f, 0f));

	            // Reconcile: a link whose owner or ally died, or whose
	            // ally no longer carries the cover status, is dropped even when no
	            // LinkEndedEvent arrived for it.
	            if (ReconcileWithSnapshots && source.IsReady)
	            {
	                _deadLinks.Clear();
	                foreach (var kv in _links)
	                {
		                    if (IsDeadInView(source, kv.Value.OwnerId)
		                        || IsDeadInView(source, kv.Value.AllyId)
		                        || CoverStatusGone(source, kv.Value.AllyId))
		                        _deadLinks.Add(kv.Key);
	                }
	                // Ending is done in a second pass because EndLink removes entries from _links.
	                foreach (var linkId in _deadLinks)
	                {
	                    // No real event exists here, so a synthesized ending with status "cover"
	                    // keeps the map consistent with the dropped visual.
	                    _map.End(new LinkEndedEvent(linkId, "cover"));
	                    EndLink(linkId);
	                }
	            }

	            foreach (var visual in _links.Values)
	                Draw(source, visual, dt, camRotation);
	            // Reverse iteration lets RemoveAt(i) drop a finished visual without skipping the
	            // next one.
	            for (int i = _ending.Count - 1; i >= 0; i--)
	            {
	                var visual = _ending[i];
	                Draw(source, visual, dt, camRotation);
	                if (visual.Finished)
	                {
	                    visual.Destroy();
	                    _ending.RemoveAt(i);
	                }
	            }
	        }

	        /// <summary>Advance → anchor check → draw. The visual keeps advancing
	        /// even when an anchor is missing; only the draw is skipped.</summary>
	        private static void Draw(IVfxEventSource source, CoverLinkVisual visual,
	            float dt, Quaternion camRotation)
	        {
	            visual.Advance(dt);
		            // A unit counts as present if it has either a render position or a snapshot.
		            if (!HasUnit(source, visual.OwnerId) || !HasUnit(source, visual.AllyId)) return;
		            visual.Apply(source, camRotation, source.ViewerContext);
		        }

		        /// <summary>
		        /// Defaults to true only when no gallery source is set; a non-null
		        /// ReconcileOverride wins.
		        /// </summary>
		        private bool ReconcileWithSnapshots =>
		            ReconcileOverride ?? galleryEventSource == null;

		        internal bool? ReconcileOverride;

		        private static bool CoverStatusGone(IVfxEventSource source, EntityId id)
		        {
		            // A missing snapshot counts as status still present, so an entity the source
		            // cannot see never drops its link here.
		            if (!source.TryGetEntitySnapshot(id, out var snap)) return false;
		            // With null GenericStatuses the loop never runs and the method returns true,
		            // treating the status as gone.
		            for (int i = 0; snap.GenericStatuses != null && i < snap.GenericStatuses.Count; i++)
		                if (snap.GenericStatuses[i].StatusId == "cover") return false;
		            return true;
		        }

		        /// <summary>
		        /// An entity without a snapshot is not treated as dead.
		        /// </summary>
		        private static bool IsDeadInView(IVfxEventSource source, EntityId id) =>
		            source.TryGetEntitySnapshot(id, out var snap) && snap.IsDead;

		        private static bool HasUnit(IVfxEventSource source, EntityId id) =>
		            source.TryGetRenderPosition(id, out _) || source.TryGetEntitySnapshot(id, out _);

		        private void ClearAll()
		        {
		            foreach (var v in _links.Values) v.Destroy();
	            _links.Clear();
	            foreach (var v in _ending) v.Destroy();
	            _ending.Clear();
	            // The map is reset together with the visuals so later redirect detection starts
	            // from an empty map.
	            _map.Reset();
	        }

	        #region Test seams

	        /// <summary>
	        /// When non-null, replaces the camera rotation used in Tick.
	        /// </summary>
	        internal Quaternion? DebugCameraRotation { get; set; }

	        internal void DebugHandleEvents(IReadOnlyList<ISimEvent> events) => HandleEvents(events);

	        internal int DebugLinkCount => _links.Count;
	        internal int DebugEndingCount => _ending.Count;

	        internal CoverLinkVisual DebugLink(int linkId) =>
	            _links.TryGetValue(linkId, out var v) ? v : null;

	        internal IEnumerable<CoverLinkVisual> DebugLinks => _links.Values;
	        /// <summary>
	        /// Indexes _ending directly, so an out-of-range index throws as List indexing does.
	        /// </summary>
	        internal CoverLinkVisual DebugEnding(int i) => _ending[i];

	        #endregion
	    }
	}
