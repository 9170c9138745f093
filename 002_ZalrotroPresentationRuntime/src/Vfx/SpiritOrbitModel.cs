/*
 * Keeps the orbit band as plain state that a caller drives by calls: `Apply` and
 * `SetNirvanaWindup` change the orb count or the gold target, `Advance` moves every clock forward,
 * and `Evaluate` turns the current state into `SpiritOrbPose` values without changing it. Orbs on
 * the ring live in `_active` and orbs playing an exit live in `_leaving`. `Advance` drops a
 * leaving orb once its delay and exit have both run out. Ring orbs share one global spin and one
 * gold blend, so they turn together. A leaving orb freezes its own angle and radius when it exits
 * and then drifts at a fixed 60 degrees per second.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.Events;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// The orbit band as a pure value model: orbs on the ring, orbs entering, and orbs leaving,
    /// advanced by time and sampled into poses.
    ///
    /// Layering is NOT authored per slot — each orb's depth comes from its live curve offset
    /// (`SpiritOrbitLayout.IsFront(angle)`), so gather, place, disperse, or a Nirvana despawn can
    /// never flip it discontinuously. No MonoBehaviour, no GL, no UnityEditor; the model holds no
    /// render objects.
    public sealed class SpiritOrbitModel
    {
        /// <summary>
        /// Each orb's clocks advance by the same dt in `Tick`. `Age` times its entry or exit,
        /// `SlotT` times its respace, and `PopClock` times its arrival pop.
        /// </summary>
        private sealed class Orb
        {
            public int Id;
            public float Phase;
            /// <summary>
            /// The slot is a base angle in degrees before the global spin is added. A respace eases
            /// it from `SlotFrom` to `SlotTo` over `SlotDur` seconds.
            /// </summary>
            public float SlotFrom, SlotTo, SlotT, SlotDur;
            public Entry Entry;
            public float EntryDur;
            public Exit Exit;
            /// <summary>
            /// `ExitDelay` is non-zero only for shatters. The exit counts as finished once `Age`
            /// reaches `ExitDelay + ExitDur`.
            /// </summary>
            public float ExitDelay, ExitDur;
            public float Age;
            /// <summary>
            /// These hold the absolute angle and radius captured when the exit starts, so the orb
            /// stops following `_spin` and `_gold`.
            /// </summary>
            public float ExitAngle0, ExitRadius0;
            /// <summary>
            /// Smoothstep between the two slots. With `SlotDur` 0 or a finished respace it returns
            /// `SlotTo` at once, which is how `Bootstrap` places orbs with no motion.
            /// </summary>
            public float Slot()
            {
                if (SlotDur <= 0f || SlotT >= SlotDur) { return SlotTo; }
                float u = Mathf.Clamp01(SlotT / SlotDur);
                u = u * u * (3f - 2f * u);
                return SlotFrom + (SlotTo - SlotFrom) * u;
            }
            /// <summary>
            /// The respace starts from the current interpolated slot rather than the old target, so
            /// a respace that interrupts another does not jump. `SlotTo` may leave [0, 360): going
            /// from 350 to 10 gives a delta of 20, so `SlotTo` becomes 370.
            /// </summary>
            public void RespaceTo(float target, float seconds)
            {
                float from = Slot();
                SlotFrom = from;
                SlotTo = from + SpiritOrbitLayout.ShortestDelta(from, target);
                SlotT = 0f;
                SlotDur = seconds;
            }
            /// <summary>
            /// Infinity means no pop is scheduled. A negative start delays the pop, which plays
            /// while the clock runs from 0 up to `PopSeconds`.
            /// </summary>
            public float PopClock = float.PositiveInfinity;
        }

        private enum Entry { None, Fade, Gathered, Converged }
        private enum Exit { None, Fade, Awakening, Flash, Nirvana, Shatter }

        public const int MaxOrbs = 8;

        private readonly List<Orb> _active = new List<Orb>();
        private readonly List<Orb> _leaving = new List<Orb>();
        private int _nextId = 1;
        /// <summary>
        /// `_gold` blends 0 to 1 toward the cast-gold ring: smaller radius, faster spin, larger
        /// scale. `_spin` is the accumulated ring rotation in degrees.
        /// </summary>
        private float _time, _gold, _spin;
        private bool _windup;
        private float _windupProgress;
        /// <summary>
        /// Counts shatter exits already started since the last `Advance`, so several shattering
        /// `Apply` calls within one frame continue a single stagger.
        /// </summary>
        private int _shatterSequence;
        private float? _shatterHoldOverride;

        public int Count => _active.Count;
        public int LeavingCount => _leaving.Count;
        public bool IsEmpty => _active.Count == 0 && _leaving.Count == 0;
        public float Gold => _gold;
        public float SpinDegrees => _spin;

        /// <summary>
        /// Empties both lists and drops the gold and windup. The clocks, the spin and the id
        /// counter keep their values.
        /// </summary>
        public void Clear()
        {
            _active.Clear();
            _leaving.Clear();
            _gold = 0f;
            _windup = false;
        }

        /// First placement, no motion (headless/seed-in scenes already full).
        public void Bootstrap(int count)
        {
            Clear();
            // Counts above `MaxOrbs` are cut to 8 and negative counts become 0.
            count = Mathf.Clamp(count, 0, MaxOrbs);
            for (int i = 0; i < count; i++)
            {
                _active.Add(NewOrb(SpiritOrbitLayout.SlotAngleDegrees(i, count)));
            }
        }

        /// <summary>
        /// `_nextId` has already been incremented when `Phase` is read, so `Phase` equals `Id *
        /// 1.3` radians. Orb 3, for example, gets 3.9, which staggers the idle bobs.
        /// </summary>
        private Orb NewOrb(float slot)
            => new Orb { Id = _nextId++, Phase = (_nextId - 1) * 1.3f, SlotFrom = slot, SlotTo = slot, SlotDur = 0f };

        /// The seal windup: while active, the gold ramps with the windup progress and never
        /// decreases; once released, it reverts over `GoldRevertSeconds`.
        public void SetNirvanaWindup(bool active, float progress)
        {
            _windup = active;
            _windupProgress = progress;
            // The target is progress over `GoldRampProgress`, clamped to 1. Progress 0.15 gives
            // 0.5. `Max` stops the gold from dropping while the windup stays active.
            if (active) { _gold = Mathf.Max(_gold, Mathf.Clamp01(progress / SpiritOrbitLayout.GoldRampProgress)); }
        }

        /// Applies a count change with an explicit shatter hold in place of the layout default.
        public void Apply(int newCount, SpiritChangeReason reason,
                          float shatterHoldSeconds)
        {
            // `finally` clears the override even if the inner `Apply` throws, so the hold applies
            // only to shatters started by this call.
            _shatterHoldOverride = shatterHoldSeconds;
            try { Apply(newCount, reason); }
            finally { _shatterHoldOverride = null; }
        }

        public void Apply(int newCount, SpiritChangeReason reason)
        {
            // A change to the current count, after clamping, does nothing.
            newCount = Mathf.Clamp(newCount, 0, MaxOrbs);
            int from = _active.Count;
            if (newCount == from) { return; }
            if (newCount > from)
            {
                float seconds = reason == SpiritChangeReason.Converged
                    ? SpiritOrbitLayout.ConvergeRespaceSeconds : SpiritOrbitLayout.RespaceSeconds;
                for (int i = 0; i < from; i++)
                {
                    // Growth: surviving orbs glide to the slots of the new count, and new orbs
                    // take the remaining indices. On a converge each survivor pops when its
                    // respace ends.
                    _active[i].RespaceTo(SpiritOrbitLayout.SlotAngleDegrees(i, newCount), seconds);
                    if (reason == SpiritChangeReason.Converged) { _active[i].PopClock = -SpiritOrbitLayout.ConvergeRespaceSeconds; }
                }
                for (int i = from; i < newCount; i++)
                {
                    var orb = NewOrb(SpiritOrbitLayout.SlotAngleDegrees(i, newCount));
                    if (reason == SpiritChangeReason.Gathered)
                    {
                        orb.Entry = Entry.Gathered;
                        orb.EntryDur = SpiritOrbitLayout.GatherFlySeconds;
                        // The pop clock starts at minus the fly time, so the pop begins at the
                        // moment the orb lands.
                        orb.PopClock = -SpiritOrbitLayout.GatherFlySeconds;
                    }
                    else if (reason == SpiritChangeReason.Converged)
                    {
                        orb.Entry = Entry.Converged;
                        orb.EntryDur = SpiritOrbitLayout.ConvergeSeconds;
                        orb.PopClock = -SpiritOrbitLayout.ConvergeSeconds;
                    }
                    else
                    {
                        orb.Entry = Entry.Fade;
                        orb.EntryDur = SpiritOrbitLayout.FadeInSeconds;
                    }
                    _active.Add(orb);
                }
                return;
            }
            // DISPERSE: reverse order, one slot at a time, each carried by its reason; leavers are
            // EXCLUDED from remaining slots — the survivors respace around themselves.
            int order = 0;
            // Shrinking removes orbs from the end, so the last orb gets order 0. For a shatter,
            // order sets the stagger.
            for (int i = from - 1; i >= newCount; i--)
            {
                var orb = _active[i];
                _active.RemoveAt(i);
                StartExit(orb, reason, order);
                _leaving.Add(orb);
                order++;
            }
            // If the whole shrink is applied in this call, 5 to 3 gives orders 0 and 1, with
            // delays hold + 0 and hold + 0.06. If a later 3 to 2 shatter in the same frame
            // follows, its orb gets (0 + 2) × 0.06 = 0.12.
            if (reason == SpiritChangeReason.Shattered) { _shatterSequence += order; }
            for (int i = 0; i < newCount; i++)
            {
                _active[i].RespaceTo(SpiritOrbitLayout.SlotAngleDegrees(i, newCount), SpiritOrbitLayout.RespaceSeconds);
            }
        }

        private void StartExit(Orb orb, SpiritChangeReason reason, int order)
        {
            float radius = Radius();
            // The angle is captured as slot plus current spin, the place the orb was last drawn,
            // so the exit continues from there.
            orb.ExitAngle0 = orb.Slot() + _spin;
            orb.ExitRadius0 = radius;
            orb.Age = 0f;
            // Clearing the entry stops a fade-in or fly-in that is still running from overriding
            // the exit pose.
            orb.Entry = Entry.None;
            switch (reason)
            {
                case SpiritChangeReason.SpentByAwakening:
                    orb.Exit = Exit.Awakening;
                    orb.ExitDur = SpiritOrbitLayout.AwakeningSeconds;
                    break;
                case SpiritChangeReason.SpentByFlash:
                    orb.Exit = Exit.Flash;
                    orb.ExitDur = SpiritOrbitLayout.FlashSeconds;
                    break;
                case SpiritChangeReason.SpentByNirvanasJudgment:
                    orb.Exit = Exit.Nirvana;
                    orb.ExitDur = SpiritOrbitLayout.NirvanaDartSeconds;
                    break;
                case SpiritChangeReason.Shattered:
                    orb.Exit = Exit.Shatter;
                    orb.ExitDelay = (_shatterHoldOverride ?? SpiritOrbitLayout.ShatterHoldSeconds)
                                    + (order + _shatterSequence) * SpiritOrbitLayout.ShatterStaggerSeconds;
                    orb.ExitDur = SpiritOrbitLayout.ShatterPopSeconds;
                    break;
                default:
                    orb.Exit = Exit.Fade;
                    orb.ExitDur = SpiritOrbitLayout.QuietFadeSeconds;
                    break;
            }
        }

        /// <summary>
        /// At gold 0 this gives 1.3 cells, at gold 1 it gives 1.15, and at 0.5 it gives 1.225.
        /// </summary>
        private float Radius() => Mathf.Lerp(SpiritOrbitLayout.OrbitRadiusCells,
                                             SpiritOrbitLayout.GoldRadiusCells, _gold);

        public void Advance(float dt)
        {
            // Zero or negative dt changes nothing, so the shatter sequence is not reset either.
            if (dt <= 0f) { return; }
            _shatterSequence = 0;
            // Once released, the gold falls at 1 / `GoldRevertSeconds` per second, so full gold is
            // gone after 0.2 s.
            if (_windup) { _gold = Mathf.Max(_gold, Mathf.Clamp01(_windupProgress / SpiritOrbitLayout.GoldRampProgress)); }
            else { _gold = Mathf.Max(0f, _gold - dt / SpiritOrbitLayout.GoldRevertSeconds); }
            _time += dt;
            // The spin rate blends from 60 to 220 degrees per second with the gold.
            _spin += Mathf.Lerp(SpiritOrbitLayout.SpinDegreesPerSecond, SpiritOrbitLayout.GoldSpinDegreesPerSecond, _gold) * dt;
            foreach (var orb in _active) { Tick(orb, dt); }
            // The loop walks backwards so `RemoveAt` does not skip the next orb.
            for (int i = _leaving.Count - 1; i >= 0; i--)
            {
                var orb = _leaving[i];
                Tick(orb, dt);
                if (orb.Age >= orb.ExitDelay + orb.ExitDur) { _leaving.RemoveAt(i); }
            }
        }

        private static void Tick(Orb orb, float dt)
        {
            orb.Age += dt;
            orb.SlotT += dt;
            if (orb.PopClock != float.PositiveInfinity) { orb.PopClock += dt; }
        }

        /// Clones for rendering: `into` is cleared first.
        public void Evaluate(List<SpiritOrbPose> into)
        {
            into.Clear();
            foreach (var orb in _active) { into.Add(PoseOf(orb)); }
            // Active orbs come first, then leaving ones. The lists and orbs are only read.
            foreach (var orb in _leaving) { into.Add(PoseOf(orb)); }
        }

        private SpiritOrbPose PoseOf(Orb orb)
        {
            float radius = Radius();
            float scale = Mathf.Lerp(1f, SpiritOrbitLayout.GoldScale, _gold);
            float angle = orb.Slot() + _spin;
            float height = SpiritOrbitLayout.HeightCells + SpiritOrbitLayout.Bob(_time, orb.Phase);
            var pose = new SpiritOrbPose { Id = orb.Id, Scale = scale, Alpha = 1f, Gold = _gold,
                                           TrailAlpha = SpiritOrbitLayout.TrailBaseAlpha, TrailStretch = 1f };
            bool exiting = orb.Exit != Exit.None;
            float localAge = orb.Age - orb.ExitDelay;
            if (exiting && localAge > 0f)
            {
                float u = Mathf.Clamp01(localAge / Mathf.Max(1e-4f, orb.ExitDur));
                switch (orb.Exit)
                {
                    case Exit.Awakening:
                        // This is the integral of a spin rate that rises linearly from 60 to 400
                        // degrees per second over `ExitDur`. Meanwhile the orb shrinks toward the
                        // center, reddens fully by u ≈ 0.67 and fades only in the last 20%.
                        angle = orb.ExitAngle0 + 60f * localAge + (400f - 60f) * localAge * localAge / (2f * orb.ExitDur);
                        radius = Mathf.Lerp(orb.ExitRadius0, 0f, u);
                        height = Mathf.Lerp(SpiritOrbitLayout.HeightCells, SpiritOrbitLayout.AwakeningEndHeightCells, u);
                        pose.Scale = scale * Mathf.Lerp(1f, SpiritOrbitLayout.AwakeningEndScale, u);
                        pose.Red = Mathf.Clamp01(u * 1.5f);
                        pose.Alpha = 1f - Mathf.Clamp01((u - 0.8f) / 0.2f);
                        pose.TrailAlpha *= (1f - u);
                        break;
                    case Exit.Flash:
                        angle = orb.ExitAngle0 + 60f * localAge;
                        pose.White = 1f; pose.Scale = scale * (1f - u); pose.TrailAlpha = 0f;
                        break;
                    case Exit.Nirvana:
                        angle = orb.ExitAngle0 + 60f * localAge;
                        pose.Alpha = 1f - u * u; pose.TrailAlpha *= (1f - u);
                        break;
                    case Exit.Shatter:
                        // A shatter uses the full `Age`, not the local age, so the angle stays
                        // continuous with the drift during the hold.
                        angle = orb.ExitAngle0 + 60f * orb.Age;
                        pose.Scale = scale * Mathf.Lerp(1f, SpiritOrbitLayout.ShatterPopScale, u);
                        pose.Alpha = 1f - u; pose.PopAlpha = 1f - u;
                        pose.PopScale = Mathf.Lerp(0.6f, 1f, u);
                        pose.TrailAlpha = 0f;
                        break;
                    default:
                        angle = orb.ExitAngle0 + 60f * localAge;
                        pose.Alpha = 1f - u; pose.TrailAlpha *= (1f - u);
                        break;
                }
            }
            else if (exiting) { angle = orb.ExitAngle0 + 60f * Mathf.Max(0f, orb.Age); }
            pose.Angle = angle;
            // Depth follows the live angle on every frame, so an orb changes layer only where its
            // path crosses the plane.
            pose.Front = SpiritOrbitLayout.IsFront(angle);
            pose.Offset = SpiritOrbitLayout.OrbitOffset(angle, radius, height);
            pose.Leaving = exiting;

            // Nirvana: a final dart toward the dart point.
            if (exiting && orb.Exit == Exit.Nirvana && localAge > 0f)
            {
                // `ExitDur` is `NirvanaDartSeconds` for this exit, so the dart's progress matches
                // the fade's u.
                float dart = Mathf.Clamp01(localAge / SpiritOrbitLayout.NirvanaDartSeconds);
                pose.Offset = Vector3.Lerp(pose.Offset, SpiritOrbitLayout.NirvanaDartPoint, SpiritOrbitLayout.EaseOut(dart));
            }
            // Entrances layer ABOVE whatever orbit motion is in flight.
            if (orb.Entry != Entry.None)
            {
                // The entry times from `Age`, which starts at 0 for new orbs.
                float u = Mathf.Clamp01(orb.Age / Mathf.Max(1e-4f, orb.EntryDur));
                if (u < 1f)
                {
                    if (orb.Entry == Entry.Fade)
                    {
                        pose.Alpha = u;
                    }
                    else if (orb.Entry == Entry.Gathered)
                    {
                        pose.Offset = Vector3.Lerp(SpiritOrbitLayout.GatherHandoff, pose.Offset, SpiritOrbitLayout.EaseOut(u));
                        pose.TrailStretch = Mathf.Lerp(1.6f, 1f, u);
                        pose.TrailAlpha = Mathf.Lerp(0.7f, SpiritOrbitLayout.TrailBaseAlpha, u);
                        // The blended offset's z sign gives depth here, which matches `IsFront` on
                        // the ring because `OrbitOffset` puts z at −sin(angle) × radius.
                        pose.Front = pose.Offset.z < 0f;
                    }
                    else
                    {
                        // Converge: fly from 2.2 cells out to the ring, with a decaying radial streak.
                        float radialRadius = Mathf.Lerp(SpiritOrbitLayout.ConvergeStartRadiusCells, radius, SpiritOrbitLayout.EaseOut(u));
                        // The radius eases in from 2.2 cells while the angle still follows the
                        // spin, so the orb flies in along its radial line.
                        pose.Offset = SpiritOrbitLayout.OrbitOffset(angle, radialRadius, height);
                        pose.StreakAlpha = 1f - u;
                        pose.StreakRoll = SpiritOrbitLayout.RadialRollDegrees(angle);
                        pose.TrailStretch = Mathf.Lerp(1.6f, 1f, u);
                    }
                }
            }
            // Arrival pop after a gather/converge landing (exits own the motion; no pop there).
            if (orb.Exit == Exit.None && orb.PopClock >= 0f && orb.PopClock < SpiritOrbitLayout.PopSeconds)
            {
                float popU = orb.PopClock / SpiritOrbitLayout.PopSeconds;
                pose.PopAlpha = 1f - popU;
                pose.PopScale = Mathf.Lerp(0.6f, 1f, popU);
            }
            return pose;
        }
    }
}
