using System;
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Presentation aftertrail for the walking-cast animation. Not part of <see cref="VfxOnUnitRim"/>
    /// on purpose: a rim follows its unit, while these are still images left BEHIND it on the field — a second
    /// copy of the art stopped where the cast stopped.
    /// </summary>
    public sealed class WalkingCastTrail
    {
        /// <summary>Path distance between two copies, in cells.</summary>
        public const float StampSpacingCells = 0.55f;

        /// <summary>
        /// Hard ceiling on copies alive at once; past it the oldest goes first.
        /// </summary>
        public const int MaxAlive = 5;

        /// <summary>How long a copy lives, in seconds.</summary>
        public const float LifeSeconds = 1.1f;

        /// <summary>Copies grow from <see cref="ScaleFrom"/> to <see cref="ScaleTo"/> and fade from <see cref="AlphaFrom"/> to zero over their life.</summary>
        public const float ScaleFrom = 0.85f;
        public const float ScaleTo = 1.05f;
        public const float AlphaFrom = 0.75f;

        /// <summary>
        /// Sampling window for deciding whether the caster is moving; no copy is laid until a window has seen
        /// travel.
        /// </summary>
        public const float MoveWindowSeconds = 0.1f;

        /// <summary>A window that moves less than this is hover-chatter, not travel.</summary>
        public const float MoveThresholdCells = 0.05f;

        /// <summary>
        /// A single-frame step at least this long is a jump, not a walk: it drops the distance not yet walked
        /// and rearms the move window. Copies already laid stay.
        /// </summary>
        public const float TeleportCells = 3f;

        /// <summary>The landing flash's fade time.</summary>
        public const float GlintSeconds = 0.45f;

        public struct Stamp
        {
            public int Id;
            public float X;
            public float Y;
            public float Age;
        }

        /// <summary>
        /// The capacity is one over the cap, because AddStamp appends before trimming.
        /// </summary>
        private readonly List<Stamp> _alive = new List<Stamp>(MaxAlive + 1);
        private readonly List<Stamp> _born = new List<Stamp>(2);
        private int _nextId;
        private float _lastX;
        private float _lastY;
        private float _refX;
        private float _refY;
        private float _sinceSample;
        private float _accum;
        private bool _hasLast;
        private bool _moving;

        /// <summary>Copies on screen, oldest first.</summary>
        public IReadOnlyList<Stamp> Alive
        {
            get { return _alive; }
        }

        /// <summary>What the last <see cref="Step"/> laid (cleared at the start of the next).</summary>
        public IReadOnlyList<Stamp> Born
        {
            get { return _born; }
        }

        /// <summary>Whether the last move window saw travel.</summary>
        public bool IsMoving
        {
            get { return _moving; }
        }

        /// <summary>
        /// Scale of a copy at the given age: grows continuously from <see cref="ScaleFrom"/> to
        /// <see cref="ScaleTo"/> over <see cref="LifeSeconds"/>.
        /// </summary>
        public static float ScaleAt(float age)
        {
            return ScaleFrom + (ScaleTo - ScaleFrom) * Clamp01(age / LifeSeconds);
        }

        public static float AlphaAt(float age)
        {
            return AlphaFrom * (1f - Clamp01(age / LifeSeconds));
        }

        /// <summary>The landing flash's fade (1 fresh .. 0 spent).</summary>
        public static float GlintFadeAt(float age)
        {
            return 1f - Clamp01(age / GlintSeconds);
        }

        /// <summary>
        /// Nothing drawn, no walked distance pending and not moving.
        /// </summary>
        public bool IsIdle
        {
            get { return _alive.Count == 0 && _accum <= 0f && !_moving; }
        }

        /// <summary>
        /// Age EVERY copy out, then lay one stamp each <see cref="StampSpacingCells"/> of travel. Time first,
        /// stamping second.
        /// </summary>
        public void Step(float x, float y, float dt, bool casting)
        {
            _born.Clear();
            // Iterates backwards so that RemoveAt does not skip the following entry.
            for (int i = _alive.Count - 1; i >= 0; i--)
            {
                Stamp stamp = _alive[i];
                stamp.Age += dt;
                if (stamp.Age >= LifeSeconds)
                {
                    _alive.RemoveAt(i);
                }
                else
                {
                    _alive[i] = stamp;
                }
            }

            // The first casting frame only records the position. Movement is measured from the
            // next frame.
            if (!casting || !_hasLast)
            {
                _lastX = x;
                _lastY = y;
                _refX = x;
                _refY = y;
                _sinceSample = 0f;
                _hasLast = true;
                _moving = false;
                if (!casting)
                {
                    // Not casting: forget the walked distance so each cast measures its own walk.
                    _accum = 0f;
                }
                return;
            }

            float dx = x - _lastX;
            float dy = y - _lastY;
            float step = (float)Math.Sqrt(dx * dx + dy * dy);

            // A jump does not update the move window either, so the next window measures from the
            // landing point.
            if (step >= TeleportCells)
            {
                _lastX = x;
                _lastY = y;
                _refX = x;
                _refY = y;
                _sinceSample = 0f;
                // A jump: drop the distance not yet walked and rearm the move window.
                _accum = 0f;
                _moving = false;
                return;
            }

            _sinceSample += dt;
            if (_sinceSample >= MoveWindowSeconds)
            {
                float ddx = x - _refX;
                float ddy = y - _refY;
                _moving = ddx * ddx + ddy * ddy >= MoveThresholdCells * MoveThresholdCells;
                _refX = x;
                _refY = y;
                _sinceSample = 0f;
            }

            // Movement is judged per window but stamps use every frame's step. While a window is
            // still open, the previous verdict applies.
            if (_moving && step > 0f)
            {
                // Space by PATH DISTANCE, interpolating within the hop.
                float before = _accum;
                _accum += step;
                int n = 1;
                while (_accum >= StampSpacingCells)
                {
                    // Fraction of this hop where the nth spacing mark falls. Example: with before
                    // = 0.3, step = 1.0 and spacing 0.55, the marks land at 0.25 and 0.80 into the
                    // hop.
                    float into = (n * StampSpacingCells - before) / step;
                    if (into < 0f)
                    {
                        into = 0f;
                    }
                    else if (into > 1f)
                    {
                        into = 1f;
                    }

                    // A long hop can lay several stamps in one Step, all of which show up in Born.
                    AddStamp(_lastX + dx * into, _lastY + dy * into);
                    _accum -= StampSpacingCells;
                    n++;
                }
            }

            _lastX = x;
            _lastY = y;
        }

        /// <summary>
        /// Cancel / interrupt: drops every copy, the pending walk and the move state.
        /// </summary>
        public void Clear()
        {
            _alive.Clear();
            _born.Clear();
            // Clearing _hasLast makes the next Step re-seed its positions, so no stamp spans the
            // gap.
            _hasLast = false;
            _moving = false;
            _accum = 0f;
            _sinceSample = 0f;
        }

        private void AddStamp(float x, float y)
        {
            var stamp = new Stamp { Id = _nextId++, X = x, Y = y, Age = 0f };
            _alive.Add(stamp);
            _born.Add(stamp);
            while (_alive.Count > MaxAlive)
            {
                // Oldest out, before its life runs out.
                _alive.RemoveAt(0);
            }
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }
    }
}
