/*
 * Shows a fading "Skill!!" label over each caster's head for instant casts. Drained events go
 * through HandleEvents into a SkillShoutTracker, together with the instant-cast test and the
 * current clock. Each LateUpdate, Refresh first re-subscribes if the event source changed. It then
 * takes the tracker's current views and places, recolours and fades one world-space label per
 * caster. Labels are built lazily and kept in _labels for reuse; any label not shown in a pass is
 * deactivated rather than destroyed.
 */
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using UnityEngine;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// A short fading shout ("Skill!!") over the caster's head for instant casts only,
    /// which never produce a cast bar. Built on a world-space Canvas like the cast bar;
    /// a hidden caster is shown only when revealed or to the viewer's own team.
    /// </summary>
    public sealed class SkillShoutController : MonoBehaviour
    {
        /// <summary>
        /// IsInstant reads cast times from this runner unless IsInstantSkillHook is set, even when
        /// galleryEventSource supplies the events.
        /// </summary>
        public SimulationRunner simulationRunner;
        /// <summary>Optional event source (gallery replay): when assigned, used instead of the runner.</summary>
        public IVfxEventSource galleryEventSource;
        public CameraRigController cameraRig;
        public float heightAboveGround = 3.3f;
        public Font labelFont;
        /// <summary>Optional per-caster height reference — the label rises with taller rigs.</summary>
        public UnitRigLookup rigLookup;

        /// <summary>
        /// Time source — Time.timeAsDouble when unset; tests substitute their own.
        /// </summary>
        public System.Func<double> ClockHook;

        /// <summary>
        /// Overrides the instant-cast check; otherwise a skill with no base cast time
        /// counts as instant.
        /// </summary>
        public System.Func<string, bool> IsInstantSkillHook;

        /// <summary>
        /// The source HandleEvents is attached to; Refresh compares it by reference to switch
        /// subscriptions, and OnDestroy detaches from it.
        /// </summary>
        private IVfxEventSource _subscribed;

        private double Now => ClockHook != null ? ClockHook() : Time.timeAsDouble;

        private readonly SkillShoutTracker _tracker = new SkillShoutTracker();

        /// <summary>
        /// Counts the labels left active by the last Refresh, i.e. shouts currently on screen.
        /// </summary>
        public int VisibleCount
        {
            get
            {
                int c = 0;
                foreach (var kv in _labels) if (kv.Value.Go.activeSelf) c++;
                return c;
            }
        }

        public bool TryGetShout(Simulation.EntityId id, out string text, out float alpha)
        {
            text = null; alpha = 0f;
            // An inactive label still holds its last text, so only active labels count as a shout.
            if (!_labels.TryGetValue(id, out var l) || !l.Go.activeSelf) return false;
            text = l.Bar.text;
            alpha = l.Bar.color.a;
            return true;
        }

        private IVfxEventSource ResolveSource() => galleryEventSource != null ? galleryEventSource : (IVfxEventSource)simulationRunner;

        private bool IsInstant(string skillId)
        {
            if (IsInstantSkillHook != null) return IsInstantSkillHook(skillId);
            // Without a runner, or for a skill missing from the table, the skill is not instant
            // and gets no shout; a base cast time of 0 ms or less is instant.
            return simulationRunner != null && simulationRunner.Skills != null
                && simulationRunner.Skills.TryGetValue(skillId, out var def)
                && def.BaseCastTimeMs <= 0d;
        }

        internal void HandleEvents(IReadOnlyList<Simulation.Events.ISimEvent> events) => _tracker.OnEvents(events, IsInstant, Now);

        private void OnDestroy()
        {
            if (_subscribed != null) _subscribed.EventsDrained -= HandleEvents;
            _subscribed = null;
        }

        private void LateUpdate() => Refresh();

        private readonly List<SkillShoutView> _views = new List<SkillShoutView>();
        private readonly Dictionary<Simulation.EntityId, (GameObject Go, Text Bar)> _labels = new Dictionary<Simulation.EntityId, (GameObject, Text)>();
        private readonly HashSet<Simulation.EntityId> _shown = new HashSet<Simulation.EntityId>();

        public void Refresh()
        {
            var source = ResolveSource();
            // Checking every frame lets galleryEventSource be assigned or cleared at runtime; the
            // handler leaves the old source before joining the new one, so it is never attached
            // twice.
            if (!ReferenceEquals(source, _subscribed))
            {
                if (_subscribed != null) _subscribed.EventsDrained -= HandleEvents;
                _subscribed = source;
                if (_subscribed != null) _subscribed.EventsDrained += HandleEvents;
            }
            // While the source is not ready, labels keep whatever state the last pass left.
            if (source == null || !source.IsReady) return;

            // Refills _views with the shouts still live at Now, each carrying its caster, skill
            // and alpha.
            _tracker.Collect(Now, _views);
            _shown.Clear();
            float yaw = cameraRig != null && cameraRig.IsReady ? cameraRig.YawDegrees : 0f;
            foreach (var view in _views)
            {
                if (!source.TryGetEntitySnapshot(view.CasterId, out var snap)) continue;
                if (snap.IsDead) continue;
                if (snap.IsHidden && !snap.IsRevealed && snap.Team != source.ViewerContext.ViewerTeam) continue;
                // The render position is preferred; the snapshot cell position is the fallback.
                var position = source.TryGetRenderPosition(view.CasterId, out var renderPosition) ? renderPosition : snap.Position;
                if (!_labels.TryGetValue(view.CasterId, out var l)) { l = Build(view.CasterId); _labels[view.CasterId] = l; }
                _shown.Add(view.CasterId);
                if (!l.Go.activeSelf) l.Go.SetActive(true);
                // The rig scale is clamped to at least 1, so only taller rigs raise the label:
                // with height 3.3, a scale of 1.5 gives 4.95 above terrain, while a scale of 0.8
                // stays at 3.3.
                l.Go.transform.position = GridWorldMapping.CellPositionToWorld(position, source.SampleTerrainHeight(position) + heightAboveGround * (rigLookup != null ? Mathf.Max(1f, rigLookup.HeightScaleOf(view.CasterId)) : 1f));
                // Turning to the camera yaw makes the label face the view; the yaw is 0 until the
                // rig is ready.
                l.Go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                var text = CastOverheadLabel.TextFor(view.SkillId) + "!!";
                // Assigning the text only when it differs avoids touching the Text every frame.
                if (l.Bar.text != text) l.Bar.text = text;
                var color = CastBarController.KindColor(CastOverheadLabel.KindClassFor(view.SkillId));
                color.a = view.Alpha;
                l.Bar.color = color;
                // The outline alpha follows the shout alpha, so the outline fades with the text.
                l.Bar.GetComponent<Outline>().effectColor = new Color(0f, 0f, 0f, view.Alpha);
            }

            // Labels are deactivated rather than destroyed, so a caster that shouts again reuses
            // its label.
            foreach (var kv in _labels)
                if (!_shown.Contains(kv.Key) && kv.Value.Go.activeSelf) kv.Value.Go.SetActive(false);
        }

        private (GameObject Go, Text Bar) Build(Simulation.EntityId id)
        {
            var go = new GameObject($"SkillShout_{id.Value}", typeof(RectTransform), typeof(Canvas));
            go.transform.SetParent(transform, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 6;
            (go.transform as RectTransform).sizeDelta = new Vector2(200f, 18f);
            // A 200 by 18 rect at 0.013 scale is about 2.6 by 0.23 world units.
            go.transform.localScale = Vector3.one * 0.013f;
            var bar = CastBarController.BuildLabel(go.transform, labelFont);
            return (go, bar);
        }
    }
}
