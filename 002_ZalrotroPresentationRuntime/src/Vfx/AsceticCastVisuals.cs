using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The presentation of the Temple of the Ascetic cast mechanics (styleguide:
    /// docs/styleguide/skills/ascetic-cast-mechanics.md), always at the caster's feet:
    ///   - Spirit Gather: a rune circle draws in while the caster reclaims the escaped
    ///     spirits; light streaks converge into the upright pickup pose where the orb
    ///     forms; the sim's counter change (Reclaimed) is the release.
    ///   - Spirit Convergence: a gold ring draws in while motes orbit toward the caster;
    ///     the sim's counter change (Channeled) is the release.
    ///   - Spirit Shatter: a hex ring at the feet with gold sparks; the sim's cast
    ///     completion is the release, a fizzle is the collapse.
    ///   - Nirvana's Judgment: a crack sigil with the wind-up layers; the finisher's
    ///     completion is the release.
    /// Visuals poll actors: the sim clears a spent cast the instant it completes, so a
    /// cast that no longer exists is a spent cast.
    /// </summary>
    public sealed class AsceticCastVisuals
    {
        /// <summary>One cast's layer group at the caster's feet. The flat ring is drawn
        /// white and its rim in the caster's team color; the streaks, orb, motes and
        /// sparks are "spirit light" drawn untinted.</summary>
        private sealed class View
        {
            public GameObject Root;
            public AsceticCastKind Kind;
            public WarlockVfxLayer Ring;  // flat ring (sigil circle for nirvana)
            public WarlockVfxLayer Rim;  // flat team-COLORED duplicate, slightly larger
            public WarlockVfxLayer Orb;  // gather: the reclaimed orb
            public WarlockVfxLayer Glow;  // gather: its soft glow
            public WarlockVfxLayer Pop;  // gather: the pop
            public SpriteRenderer OrbRim;  // gather: the reclaimed orb's unit-colored rim
            public NirvanaWindupLayers Nirvana;  // nirvana: the aura / bead ring / fist layers
            public readonly WarlockVfxLayer[] Streaks = new WarlockVfxLayer[AsceticCastPhases.StreakCount];
            public readonly WarlockVfxLayer[] Sparks = new WarlockVfxLayer[2];  // shatter
            public readonly WarlockVfxLayer[] Motes = new WarlockVfxLayer[AsceticCastPhases.MoteCount];  // convergence
        }

        private sealed class State
        {
            public View View;
            public AsceticCastKind Kind;
            public AsceticCastStage Stage;
            public float P;                // cast progress [0,1] (the big-ring fill input)
            public float T;                // P * total cast seconds (the decay clocks)
            public float Clock;            // visual seconds, always advancing
            public float Age;              // seconds in the current release/collapse stage
            public float StartAlpha;       // the ring alpha at collapse start (it only decays)
            public bool ReleaseSeen;       // the matching release event was observed this visual window
            public bool InterruptSeen;     // a matching cast-interrupted or fizzled event was observed
            public int StoppedFrames;      // consecutive snapshot polls where the cast was absent
            public bool Polled;            // the actor was cast-active in a snapshot this advance
            public Team Team;
            public Vector3 Ground;
            public bool HasGround;
            public float LastRingAlpha;    // the ring's world alpha this frame
            public bool OrbDrawn;          // gather: was the pickup orb drawn this frame
        }

        private readonly Transform _parent;
        private readonly Dictionary<EntityId, State> _states = new Dictionary<EntityId, State>();
        private readonly List<EntityId> _scratch = new List<EntityId>();

        /// <summary>The "VFX off" gate: hidden instances draw nothing.
        /// Tests leave it false.</summary>
        public bool Hidden { get; set; }

        public AsceticCastVisuals(Transform parent)
        {
            _parent = parent;
        }

        public int Count => _states.Count;

        // --- repaint observation -------------------------------------------------

        public AsceticCastStage? StageOf(EntityId id)
        {
            return _states.TryGetValue(id, out var s) ? s.Stage : (AsceticCastStage?)null;
        }

        public AsceticCastKind? KindOf(EntityId id)
        {
            return _states.TryGetValue(id, out var s) ? s.Kind : (AsceticCastKind?)null;
        }

        public float RingAlphaOf(EntityId id)
        {
            return _states.TryGetValue(id, out var s) ? s.LastRingAlpha : 0f;
        }

        public bool FormingOrbVisibleOf(EntityId id)
        {
            return _states.TryGetValue(id, out var s) && s.OrbDrawn;
        }

        /// <summary>The nirvana wind-up layers of a nirvana cast at the feet.
        /// Null for any other cast.</summary>
        public NirvanaWindupLayers NirvanaOf(EntityId id)
        {
            return _states.TryGetValue(id, out var s) ? s.View?.Nirvana : null;
        }

        /// <summary>Is the duplicate rim showing for this cast's ring.</summary>
        public bool RimVisibleOf(EntityId id)
        {
            return _states.TryGetValue(id, out var s) && s.View != null && s.View.Rim.Renderer.enabled;
        }

        public Color RimColorOf(EntityId id)
        {
            return _states.TryGetValue(id, out var s) && s.View != null ? s.View.Rim.Renderer.color : default;
        }

        public GameObject RootOf(EntityId id)
        {
            return _states.TryGetValue(id, out var s) ? s.View != null ? s.View.Root : null : null;
        }

        // --- event stream ----------------------------------------------------------

        /// <summary>Passive reactions. WorldReset clears every cast effect (new episode).
        /// A release (the counter-changed event, the shatter completion, the nirvana
        /// finisher) ends a cast via the poll; a pre-release end — the cast torn down,
        /// interrupted or fizzled — collapses it in Advance (see the
        /// Polled/ReleaseSeen/InterruptSeen bookkeeping there).</summary>
        public void HandleEvent(ISimEvent evt)
        {
            switch (evt)
            {
                case CounterChangedEvent cc:
                    // The orb's release — gather's "reclaimed" or converge's "channeled"
                    // (Shatter never touches the counter).
                    if (cc.CounterId == "spirits" &&
                        (cc.Reason == SpiritChangeReason.Converged || cc.Reason == SpiritChangeReason.Gathered) &&
                        _states.TryGetValue(cc.TargetId, out var counterState) &&
                        counterState.Stage == AsceticCastStage.Casting &&
                        (cc.Reason == SpiritChangeReason.Converged) != (counterState.Kind == AsceticCastKind.Gather))
                    {
                        counterState.ReleaseSeen = true;
                    }

                    break;
                case CastInterruptedEvent ci:
                    if (_states.TryGetValue(ci.CasterId, out var interruptedState) &&
                        interruptedState.Stage == AsceticCastStage.Casting &&
                        AsceticCastPhases.TryKind(ci.SkillId, out var interruptedKind) &&
                        interruptedKind == interruptedState.Kind)
                    {
                        interruptedState.InterruptSeen = true;
                    }

                    break;
                // Switch cases are tried in order: the two non-fizzled completions for named
                // skills come first, and any fizzled completion falls through to the fizzle case
                // below.
                case CastCompletedEvent cast when !cast.Fizzled && cast.SkillId == "spiritShatter":
                    // The shatter release: a completion that did not fizzle.
                    if (_states.TryGetValue(cast.CasterId, out var shatterState) &&
                        shatterState.Stage == AsceticCastStage.Casting &&
                        shatterState.Kind == AsceticCastKind.Shatter)
                    {
                        shatterState.ReleaseSeen = true;
                    }

                    break;
                case CastCompletedEvent n when !n.Fizzled && n.SkillId == "nirvanasJudgment":
                    // The nirvana release: the finisher's completion.
                    if (_states.TryGetValue(n.CasterId, out var nirvanaState) &&
                        nirvanaState.Stage == AsceticCastStage.Casting &&
                        nirvanaState.Kind == AsceticCastKind.Nirvana)
                    {
                        nirvanaState.ReleaseSeen = true;
                    }

                    break;
                // The fizzle case requires the skill to map to the same kind as the tracked cast,
                // so a fizzle of a different skill leaves this cast alone.
                case CastCompletedEvent f when f.Fizzled && _states.TryGetValue(f.CasterId, out var fizzleState) &&
                                               fizzleState.Stage == AsceticCastStage.Casting &&
                                               AsceticCastPhases.TryKind(f.SkillId, out var fizzledKind) &&
                                               fizzledKind == fizzleState.Kind:
                    // A completion event that fizzled collapses the cast.
                    fizzleState.InterruptSeen = true;
                    break;
                // Destroys every view immediately, including ones still releasing or collapsing.
                case WorldResetEvent _:
                    Clear();
                    break;
            }
        }

        // --- per frame -------------------------------------------------------------

        public void Advance(float dt, IVfxEventSource source, Quaternion camRotation, Quaternion yaw)
        {
            if (source != null)
            {
                Poll(source);
            }

            if (_states.Count == 0)
            {
                return;
            }

            _scratch.Clear();
            foreach (var kvp in _states)
            {
                var state = kvp.Value;
                state.Clock += dt;
                // A cast stays in Casting until a poll misses it; what ends it is decided only
                // once it is absent, so a release event that arrives while the actor still casts
                // is held in ReleaseSeen until then.
                if (state.Stage == AsceticCastStage.Casting)
                {
                    // The cast is absent from this poll: a seen release -> the release
                    // stage; interrupted, or absent for more than one poll -> the collapse.
                    if (!state.Polled)
                    {
                        // StoppedFrames counts consecutive absent advances; Poll resets it to 0
                        // whenever the actor is seen casting again.
                        state.StoppedFrames++;
                        if (state.ReleaseSeen)
                        {
                            state.Stage = AsceticCastStage.Release;
                            state.Age = 0f;
                        }
                        else if (state.InterruptSeen || state.StoppedFrames > 1)
                        {
                            BeginCollapse(state);
                        }
                    }
                }
                else
                {
                    // Age restarts at 0 on entering Release or Collapse, so the Done checks
                    // measure time in the current end stage only.
                    state.Age += dt;
                    bool done = state.Stage == AsceticCastStage.Release
                        ? AsceticCastPhases.ReleaseDone(state.Kind, state.Age)
                        : AsceticCastPhases.CollapseDone(state.Kind, state.Age);
                    if (done)
                    {
                        // Finished casts are queued in _scratch and removed after the loop,
                        // because removing from _states while enumerating it would throw.
                        _scratch.Add(kvp.Key);
                        continue;
                    }
                }

                // Cleared after use so the next Poll must set it again; an actor that stops
                // appearing in snapshots reads as absent on the next advance.
                state.Polled = false;
                if (source != null)
                {
                    // Without a source, states still age and change stage but nothing is placed or
                    // shown.
                    Render(state, kvp.Key, source, camRotation, yaw);
                }
            }

            foreach (var id in _scratch)
            {
                // Every state in _states got a View from CreateView in Poll, so View is not null
                // here.
                DestroyObject(_states[id].View.Root);
                _states.Remove(id);
            }
        }

        public void Clear()
        {
            foreach (var s in _states.Values)
            {
                if (s.View != null)
                {
                    DestroyObject(s.View.Root);
                }
            }

            _states.Clear();
        }

        private static void BeginCollapse(State s)
        {
            s.Stage = AsceticCastStage.Collapse;
            s.Age = 0f;
            // The collapse fades from whatever alpha the ring last drew, so a cast cut short early
            // starts its collapse fade dimmer.
            s.StartAlpha = s.LastRingAlpha;
        }

        private void Poll(IVfxEventSource source)
        {
            foreach (var snap in source.AllEntities)
            {
                if (snap.IsDead || !snap.IsCasting || !AsceticCastPhases.TryKind(snap.CastingSkillId, out var kind))
                {
                    continue;
                }

                // A cast of another kind, or a new cast starting while the old one is still
                // releasing or collapsing, replaces the old state and its objects at once instead
                // of waiting for the end animation.
                if (_states.TryGetValue(snap.Id, out var existing) &&
                    (existing.Kind != kind || existing.Stage != AsceticCastStage.Casting))
                {
                    DestroyObject(existing.View.Root);
                    _states.Remove(snap.Id);
                    existing = null;
                }

                if (existing == null)
                {
                    existing = new State
                    {
                        Kind = kind,
                        Stage = AsceticCastStage.Casting,
                    };
                    existing.View = CreateView(_parent, snap.Id, kind);
                    _states[snap.Id] = existing;
                }

                // Progress is clamped to [0,1]; T scales it by the total cast time, e.g. P 0.5 of
                // a 2 s cast gives T 1.0 s.
                existing.P = Mathf.Clamp01(snap.CastProgress);
                existing.T = existing.P * (float)snap.CastTotalSeconds;
                existing.Team = snap.Team;
                existing.Polled = true;
                existing.StoppedFrames = 0;
            }
        }

        // --- the flat ring, per cast ---------------------------------------------------

        private static View CreateView(Transform parent, EntityId id, AsceticCastKind kind)
        {
            // The root name carries both kind and entity id so each cast's hierarchy can be told
            // apart.
            var root = new GameObject($"AsceticCast_{kind}_{id.Value}");
            root.transform.SetParent(parent, false);
            var layerParent = root.transform;
            var view = new View { Root = root, Kind = kind };
            // Every flat ring draws over the world, and the duplicate rim behind it.
            if (kind == AsceticCastKind.Gather)
            {
                view.Ring = WarlockVfxLayer.Create("rune_circle", layerParent, AsceticVfxArt.GatherSpirit.Folder,
                    AsceticVfxArt.GatherSpirit.RuneCircle, WarlockVfxLayer.Blend.Alpha, flat: true, bottomAnchored: false, sortingOrder: -5);
                view.Rim = WarlockVfxLayer.Create("rune_circle_rim", layerParent, AsceticVfxArt.GatherSpirit.Folder,
                    AsceticVfxArt.GatherSpirit.RuneCircle, WarlockVfxLayer.Blend.Alpha, flat: true, bottomAnchored: false, sortingOrder: -6);
                // Orb, glow, pop and streaks use the shared spirit art, not the gather folder.
                const string spiritFolder = AsceticVfxArt.Spirits.Folder;
                // Order: orb and pop over the glow.
                view.Orb = WarlockVfxLayer.Create("orb", layerParent, spiritFolder, AsceticVfxArt.Spirits.Orb,
                    WarlockVfxLayer.Blend.AlphaOnTop, false, bottomAnchored: false, sortingOrder: 5);
                view.Glow = WarlockVfxLayer.Create("orb_glow", layerParent, spiritFolder, AsceticVfxArt.Spirits.OrbGlow,
                    WarlockVfxLayer.Blend.AdditiveOnTop, false, bottomAnchored: false, sortingOrder: 4);
                view.Pop = WarlockVfxLayer.Create("orb_pop", layerParent, spiritFolder, AsceticVfxArt.Spirits.OrbPop,
                    WarlockVfxLayer.Blend.AdditiveOnTop, false, bottomAnchored: false, sortingOrder: 5);
                // The orb rim starts disabled and is only enabled through SyncRim once an orb is
                // actually drawn.
                view.OrbRim = VfxOnUnitRim.Create(view.Orb.Renderer, VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha));
                view.OrbRim.enabled = false;
                for (int i = 0; i < view.Streaks.Length; i++)
                {
                    view.Streaks[i] = WarlockVfxLayer.Create("light_streak_" + i, layerParent, spiritFolder,
                        AsceticVfxArt.Spirits.LightStreak, WarlockVfxLayer.Blend.AdditiveOnTop, false, bottomAnchored: false, sortingOrder: 5);
                }
            }
            else if (kind == AsceticCastKind.Nirvana)
            {
                // The nirvana sigil circle is a crack-sigil ring; the rim outlines it in
                // the caster's team color. The wind-up layers (aura / bead ring / fist)
                // are created by their own object.
                const string sigilFolder = AsceticVfxArt.NirvanasJudgment.Folder;
                // Unlike the other kinds, the nirvana ring and its rim share sorting order -6.
                view.Ring = WarlockVfxLayer.Create("crack_sigil", layerParent, sigilFolder,
                    AsceticVfxArt.NirvanasJudgment.CrackSigil, WarlockVfxLayer.Blend.Alpha, flat: true,
                    bottomAnchored: false, sortingOrder: -6);
                view.Rim = WarlockVfxLayer.Create("crack_sigil_rim", layerParent, sigilFolder,
                    AsceticVfxArt.NirvanasJudgment.CrackSigil, WarlockVfxLayer.Blend.Alpha, flat: true,
                    bottomAnchored: false, sortingOrder: -6);
                view.Nirvana = new NirvanaWindupLayers(layerParent);
            }
            else if (kind == AsceticCastKind.Shatter)
            {
                const string hexFolder = AsceticVfxArt.SpiritShatter.Folder;
                view.Ring = WarlockVfxLayer.Create("hex_circle", layerParent, hexFolder, AsceticVfxArt.SpiritShatter.HexCircle,
                    WarlockVfxLayer.Blend.Alpha, flat: true, bottomAnchored: false, sortingOrder: -5);
                view.Rim = WarlockVfxLayer.Create("hex_circle_rim", layerParent, hexFolder, AsceticVfxArt.SpiritShatter.HexCircle,
                    WarlockVfxLayer.Blend.Alpha, flat: true, bottomAnchored: false, sortingOrder: -6);
                for (int i = 0; i < view.Sparks.Length; i++)
                {
                    view.Sparks[i] = WarlockVfxLayer.Create("shatter_spark_" + i, layerParent, hexFolder, AsceticVfxArt.SpiritShatter.ShatterSpark,
                        WarlockVfxLayer.Blend.AdditiveOnTop, false, bottomAnchored: false, sortingOrder: 5);
                }
            }
            else
            {
                const string convergeFolder = AsceticVfxArt.SpiritConvergence.Folder;
                view.Ring = WarlockVfxLayer.Create("gold_ring", layerParent, convergeFolder, AsceticVfxArt.SpiritConvergence.GoldRing,
                    WarlockVfxLayer.Blend.Alpha, flat: true, bottomAnchored: false, sortingOrder: -5);
                view.Rim = WarlockVfxLayer.Create("gold_ring_rim", layerParent, convergeFolder, AsceticVfxArt.SpiritConvergence.GoldRing,
                    WarlockVfxLayer.Blend.Alpha, flat: true, bottomAnchored: false, sortingOrder: -6);
                for (int i = 0; i < view.Motes.Length; i++)
                {
                    // Motes reuse the orb-pop sprite from the shared spirit folder.
                    view.Motes[i] = WarlockVfxLayer.Create("mote_" + i, layerParent, AsceticVfxArt.Spirits.Folder, AsceticVfxArt.Spirits.OrbPop,
                        WarlockVfxLayer.Blend.AdditiveOnTop, false, bottomAnchored: false, sortingOrder: 5);
                }
            }

            return view;
        }

        private void Render(State s, EntityId id, IVfxEventSource source, Quaternion camRotation, Quaternion yaw)
        {
            var view = s.View;
            if (source.TryGetRenderPosition(id, out var rp))
            {
                s.HasGround = true;
                // The render position is rounded to the nearest cell only to sample the surface
                // height; the fractional position is kept for placement.
                s.Ground = GridWorldMapping.CellPositionToWorld(rp, source.SampleSurfaceTop(new Cell(Mathf.RoundToInt(rp.X), Mathf.RoundToInt(rp.Y))));
            }
            else if (source.TryGetEntitySnapshot(id, out var snap))
            {
                s.HasGround = true;
                s.Ground = GridWorldMapping.CellPositionToWorld(snap.Position,
                    source.SampleSurfaceTop(new Cell(Mathf.RoundToInt(snap.Position.X), Mathf.RoundToInt(snap.Position.Y))));
            }

            // Deactivating the root hides all layers together; a Hidden instance also skips Render
            // so no stage alpha is computed.
            view.Root.SetActive(s.HasGround && !Hidden);
            if (!s.HasGround || Hidden)
            {
                return;
            }

            float ringAlpha;
            float ringScale;
            switch (s.Stage)
            {
                case AsceticCastStage.Release:
                    ringAlpha = AsceticCastPhases.ReleaseAlpha(s.Kind, s.Age);
                    ringScale = AsceticCastPhases.ReleaseScale(s.Kind, s.Age);
                    break;
                case AsceticCastStage.Collapse:
                    ringAlpha = AsceticCastPhases.CollapseAlpha(s.Kind, s.StartAlpha, s.Age);
                    // During the collapse the ring keeps the scale of the progress it reached;
                    // only the alpha decays from StartAlpha.
                    ringScale = AsceticCastPhases.CircleScale(s.Kind, s.P);
                    break;
                default:
                    ringAlpha = AsceticCastPhases.CircleAlpha(s.Kind, s.P, s.T);
                    ringScale = AsceticCastPhases.CircleScale(s.Kind, s.P);
                    break;
            }

            // Stored before anything is drawn so BeginCollapse can read it next frame and
            // RingAlphaOf reports it.
            s.LastRingAlpha = ringAlpha;
            // The art is sized so the drawn content covers CircleCells; dividing by
            // ContentFraction enlarges the quad for the texture's transparent margin. For example,
            // 2 cells at scale 1 with fraction 0.8 gives a 2.5 quad.
            float diameter = AsceticCastPhases.CircleCells(s.Kind) * ringScale / AsceticCastPhases.ContentFraction(s.Kind);
            float spin = AsceticCastPhases.CircleSpinDegrees(s.Kind, s.T);

            // Ring + team rim: the ring draws white and the rim layer draws the
            // caster's team color, slightly larger.
            view.Ring.PlaceFlat(s.Ground + Vector3.up * 0.045f, diameter, ringAlpha, spin);
            if (ringAlpha > 0f)
            {
                var rimColor = VfxTeamColorPalette.ForRole(VfxViewerColorResolver.Resolve(s.Team, source.ViewerContext));
                // A 7% larger rim leaves a thin team-colored edge outside the white ring.
                view.Rim.PlaceFlat(s.Ground + Vector3.up * 0.040f, diameter * 1.07f, ringAlpha, spin);
                // A procedural rim has no sprite color to tint, so only non-procedural rims take
                // the team color.
                if (!view.Rim.Procedural)
                {
                    view.Rim.Renderer.color = new Color(rimColor.r, rimColor.g, rimColor.b, rimColor.a * ringAlpha);
                }
            }
            else
            {
                // At zero ring alpha the rim is hidden outright rather than drawn transparent.
                view.Rim.Hide();
            }

            // The sparks and motes show only while casting: cut to 0 the instant the
            // cast releases or collapses.
            float castAlpha = s.Stage == AsceticCastStage.Casting ? 1f : 0f;
            if (s.Kind == AsceticCastKind.Nirvana)
            {
                // The nirvana wind-up (aura + bead ring + fist) rides with the ring.
                view.Nirvana.Render(s.Ground, camRotation, s.P, s.Clock,
                    AsceticCastPhases.NirvanaBodyFade(s.Stage, s.Age), ringAlpha, diameter);
            }
            else if (s.Kind == AsceticCastKind.Gather)
            {
                RenderGather(s, view, source, camRotation, yaw);
            }
            else if (s.Kind == AsceticCastKind.Shatter)
            {
                RenderShatter(s, view, camRotation, castAlpha);
            }
            else
            {
                RenderConverge(s, view, camRotation, yaw, castAlpha);
            }
        }

        /// <summary>The gather streaks and the reclaimed orb (with its unit-colored rim)
        /// at the fixed upright pickup pose.</summary>
        private static void RenderGather(State s, View view, IVfxEventSource source, Quaternion camRotation, Quaternion yaw)
        {
            // The release leaves no streak; the collapse fades them out quickly.
            float cast = s.Stage == AsceticCastStage.Release ? 0f
                : s.Stage == AsceticCastStage.Collapse ? 1f - Mathf.Clamp01(s.Age / 0.25f) : 1f;
            // Each streak is placed camera-facing.
            for (int i = 0; i < view.Streaks.Length; i++)
            {
                float alpha = AsceticCastPhases.StreakAlpha(i, s.T, s.P) * cast;
                if (alpha <= 0f)
                {
                    view.Streaks[i].Hide();
                    continue;
                }

                // Orbit in the terrain basis; streaks on the far side sort behind.
                float theta = AsceticCastPhases.StreakAngleDegrees(i) * Mathf.Deg2Rad;
                var position = s.Ground + yaw * new Vector3(Mathf.Cos(theta) * AsceticCastPhases.StreakRadiusCells, 0f,
                    Mathf.Sin(theta) * AsceticCastPhases.StreakRadiusCells) + Vector3.up * (AsceticCastPhases.StreakHeight(i, s.T) + 0.45f);
                // A streak on the far half of the orbit (sin θ ≤ 0) uses sorting order -1 so it
                // draws behind the caster, and otherwise 5.
                view.Streaks[i].Renderer.sortingOrder = Mathf.Sin(theta) > 0f ? 5 : -1;
                CounterVisualsController.PlaceTinted(view.Streaks[i], position, camRotation, 0.12f, 0.9f,
                    alpha, Color.white, 0f, view.Streaks[i].Renderer.sortingOrder);
            }

            // The orb, its glow and its pop share one stage factor: 0 in release, a collapse curve
            // in collapse, 1 while casting.
            float orbScale = AsceticCastPhases.OrbScale(s.P) * (s.Stage == AsceticCastStage.Release ? 0f
                : s.Stage == AsceticCastStage.Collapse ? AsceticCastPhases.OrbCollapseFactor(s.Age) : 1f);
            float orbAlpha = AsceticCastPhases.OrbAlpha(s.P) * (s.Stage == AsceticCastStage.Release ? 0f
                : s.Stage == AsceticCastStage.Collapse ? AsceticCastPhases.OrbCollapseFactor(s.Age) : 1f);
            // OrbDrawn backs FormingOrbVisibleOf and reflects only the last rendered frame.
            s.OrbDrawn = orbAlpha > 0f && orbScale > 0f;
            if (!s.OrbDrawn)
            {
                view.Orb.Hide();
                view.Glow.Hide();
                view.Pop.Hide();
                view.OrbRim.enabled = false;
                return;
            }

            var local = SpiritOrbitLayout.GatherHandoff;
            var orbPosition = s.Ground + yaw * new Vector3(local.x, 0f, local.z) + Vector3.up * local.y;
            CounterVisualsController.PlaceTinted(view.Orb, orbPosition, camRotation, 0.575f * orbScale,
                0.575f * orbScale, orbAlpha, Color.white, 0f, 5);
            CounterVisualsController.SyncRim(view.OrbRim, view.Orb, s.Team, source, orbAlpha, 5);
            CounterVisualsController.PlaceTinted(view.Glow, orbPosition, camRotation,
                0.9f * orbScale, 0.9f * orbScale,
                0.8f * orbAlpha, Color.white, 0f,
                SpiritOrbitLayout.GlowSortingOrder(5));
            // The pop keeps a fixed size and only its alpha follows progress, unlike the orb and
            // glow, which scale with orbScale.
            float popAlpha = AsceticCastPhases.OrbPopAlpha(s.P) * (s.Stage == AsceticCastStage.Release ? 0f
                : s.Stage == AsceticCastStage.Collapse ? AsceticCastPhases.OrbCollapseFactor(s.Age) : 1f);
            CounterVisualsController.PlaceTinted(view.Pop, orbPosition, camRotation, 0.574f, 0.574f,
                popAlpha, Color.white, 0f, 5);
        }

        /// <summary>The shatter sparks, offset along the camera's right axis and
        /// rotated per spark.</summary>
        private static void RenderShatter(State s, View view, Quaternion camRotation, float castAlpha)
        {
            var cameraRight = camRotation * Vector3.right;
            for (int i = 0; i < view.Sparks.Length; i++)
            {
                float alpha = AsceticCastPhases.SparkAlpha(i, s.P, s.T) * castAlpha;
                if (alpha <= 0f)
                {
                    view.Sparks[i].Hide();
                    continue;
                }

                var offset = AsceticCastPhases.SparkOffset(i, s.T);
                // Sparks offset along the camera's right axis so they stay side by side on screen
                // whatever the view.
                var position = s.Ground + cameraRight * offset.x + Vector3.up * offset.y;
                const float sparkScale = 0.62893087f;
                CounterVisualsController.PlaceTinted(view.Sparks[i], position, camRotation, sparkScale, sparkScale,
                    alpha, Color.white, 37f * i, 5);
            }
        }

        /// <summary>The convergence motes, placed and sorted in the terrain frame.</summary>
        private static void RenderConverge(State s, View view, Quaternion camRotation, Quaternion yaw, float castAlpha)
        {
            for (int i = 0; i < view.Motes.Length; i++)
            {
                float alpha = AsceticCastPhases.MoteAlpha(i, s.T, s.P) * castAlpha;
                if (alpha <= 0f)
                {
                    view.Motes[i].Hide();
                    continue;
                }

                float theta = AsceticCastPhases.MoteAngleDegrees(i, s.T) * Mathf.Deg2Rad;
                float radius = AsceticCastPhases.MoteRadius(i, s.T);
                // Motes orbit one unit above the ground in the yaw-rotated terrain plane; their
                // radius and angle change with T.
                var position = s.Ground + yaw * new Vector3(Mathf.Cos(theta) * radius, 0f, Mathf.Sin(theta) * radius) + Vector3.up * 1f;
                int sorting = Mathf.Sin(theta) > 0f ? 5 : -1;
                const float moteScale = 0.41f; // 0.41 cells
                CounterVisualsController.PlaceTinted(view.Motes[i], position, camRotation, moteScale, moteScale,
                    alpha, Color.white, 0f, sorting);
            }
        }

        private static void DestroyObject(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // Destroy is deferred and only valid in play mode; edit-mode tools and tests need
            // DestroyImmediate.
            if (Application.isPlaying)
            {
                Object.Destroy(go);
            }
            else
            {
                Object.DestroyImmediate(go);
            }
        }
    }
}
