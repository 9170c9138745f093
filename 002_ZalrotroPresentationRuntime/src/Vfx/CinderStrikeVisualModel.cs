using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Presentation-time model of one Cinder Loom strike's visual state. Both Unity surfaces
    /// (CinderStrikeEventRenderer and CinderStrikeVisualViewer) drive this one class with the
    /// identical event sequence, rather than each mirroring the other.
    /// </summary>
    /// <remarks>
    /// Owns, per strike:
    /// <list type="bullet">
    /// <item>The warning set: one entry per strike, from the Telegraph that creates it until the
    /// matching Impact does. Cells the renderer turns into per-segment telegraph children -- one
    /// per overlapping ray, so overlap writes stack -- and that <see cref="OnImpact"/> reports
    /// back as the before-state the renderer erases.</item>
    /// <item>The pylon seeds: the solid GroundEffect ids awaiting detonation. Recorded by
    /// <see cref="CinderStrikeCustomData"/> and cleared the moment a Telegraph's rays reference
    /// one -- so a seed survives an interruption, and nothing tracks interruption explicitly.</item>
    /// </list>
    /// A strike never yields both a seed and a warning: the warning does not exist until the
    /// Telegraph, which is the seed's last reference.
    /// </remarks>
    public sealed partial class CinderStrikeVisualModel
    {
        private readonly Dictionary<int, Warning> _warnings = new Dictionary<int, Warning>();
        // Warnings whose planned cells are already past their cue deadline, remembered so the
        // later Impact cannot surface them as a leftover sheet: it never had visuals.
        private readonly HashSet<int> _expired = new HashSet<int>();
        private readonly HashSet<int> _finished = new HashSet<int>();
        private readonly HashSet<int> _windUpPlayed = new HashSet<int>();
        // Per pylon ground effect: the cells the null it left there currently claims.
        private readonly Dictionary<int, HashSet<Cell>> _nullGround = new Dictionary<int, HashSet<Cell>>();
        private readonly HashSet<int> _seeds = new HashSet<int>();

        /// <summary>
        /// How many ticks past its LastCue a warning survives before it is treated as already over.
        /// The simulation resolves a due Telegraph in the same update that ends the cue -- the
        /// after-state the renderer needs is in that very batch, and one-element batches corrupt
        /// the sparkling-sea substrate -- so a warning legitimately outlives its cue while its one
        /// elder is still drawing. Anything beyond this is a retargeted elder's husk: the bottom
        /// death rule wove its cell and ends the incantation, but the twin's Telegraph rides a
        /// fresh 6-tick timer nothing cancels.
        /// </summary>
        public const double ExpireGraceTicks = 1d;

        /// <summary>The live warnings, ordered by strike dealing: strike id is deal order.</summary>
        public IReadOnlyCollection<Warning> Warnings => _warnings.Values;

        public bool HasWarning(int strikeId) => _warnings.ContainsKey(strikeId);

        public bool IsLiveSeed(int groundEffectId) => _seeds.Contains(groundEffectId);

        public void AddSeed(int groundEffectId) => _seeds.Add(groundEffectId);

        public bool RemoveSeed(int groundEffectId) => _seeds.Remove(groundEffectId);

        /// <summary>
        /// Registers a pylon's whole null footprint in one step. Only
        /// <see cref="CinderStrikeCustomData.OnSnapshot"/> may build a pylon null: a live
        /// <see cref="GroundCreatedEvent"/> reaching the renderer is always the solid firing, even
        /// while the simulation runs on the second-canvas core that still plants its nulls.
        /// </summary>
        public void AddNullGround(int groundEffectId, IEnumerable<Cell> cells)
        {
            // Replaces any earlier footprint for the same ground effect rather than merging with
            // it.
            _nullGround[groundEffectId] = new HashSet<Cell>(cells);
        }

        /// <summary>
        /// Builds a pylon's null footprint as written cells minus the gaps written earlier. Null
        /// cells are walkable, so re-planting the erased square rewrites plain Null over it
        /// without a strip -- a soft wall -- and rewrites the two Cinder nulls over the ring:
        /// every detonation burns the seams where squares overlap in the ripple and what it nulls.
        /// Minus the cells an impact already erased: rebuilding under a detonation that a
        /// pylon-dies-first snapshot order replayed early must not paint a gap back.
        /// </summary>
        public void SpawnNullGround(int groundEffectId, Cell center, int radius,
            IReadOnlyCollection<Cell> alreadyErased, bool carveOthers)
        {
            HashSet<Cell> square = CellBoundaryBuilder.SquareFootprint(center, radius);
            if (carveOthers)
            {
                // A rewrite reaches the mortar outside every cell under any standing null: drawing
                // the square's own mortar stitches it back into another pylon -- the outer ring --
                // or back into the plant ground under a gap.
                HashSet<Cell> carve = CellBoundaryBuilder.SquareFootprint(center, radius + 1);
                foreach (KeyValuePair<int, HashSet<Cell>> other in _nullGround)
                {
                    if (other.Key != groundEffectId)
                    {
                        // A pylon that touches the new square loses the wider ring-one carve,
                        // cutting the shared seam; one that does not only loses the cells the
                        // square itself covers.
                        other.Value.ExceptWith(other.Value.Overlaps(square) ? carve : square);
                    }
                }
            }

            if (alreadyErased != null)
            {
                // Cells an earlier impact erased are removed last, after carving, so a replayed
                // rebuild cannot restore them.
                square.ExceptWith(alreadyErased);
            }

            // Stored after carving, so the pylon just planted is never carved by its own square.
            _nullGround[groundEffectId] = square;
        }

        /// <summary>
        /// Swallows a detonation into the null its ground effect left behind; false when that
        /// null is not there, which is already the whole answer in a live reading.
        /// </summary>
        public bool EraseNullGround(int groundEffectId, IEnumerable<Cell> erased)
        {
            if (!_nullGround.TryGetValue(groundEffectId, out HashSet<Cell> cells))
            {
                return false;
            }

            // Erasing cells this pylon never claimed is a no-op; the return is true whenever the
            // pylon is tracked.
            cells.ExceptWith(erased);
            return true;
        }

        public void RemoveNullGround(int groundEffectId)
        {
            _nullGround.Remove(groundEffectId);
        }

        /// <summary>
        /// Retires the whole footprints of pylons that are gone: expiry and dissolution write no
        /// cell events, so the caller names the cells and the model decides which gaps they carve.
        /// </summary>
        public void EraseNullGround(IReadOnlyCollection<Cell> erased)
        {
            // Applies to every standing footprint, since the caller cannot say which pylon owned
            // each cell.
            foreach (HashSet<Cell> standing in _nullGround.Values)
            {
                standing.ExceptWith(erased);
            }
        }

        /// <summary>
        /// Rebuilds a warning's planned cells from its rays: every ray cell but the crossing and
        /// the written gaps, in ray order, each with the number of rays aiming at it.
        /// </summary>
        private void Recompute(Warning warning)
        {
            var counts = new Dictionary<Cell, int>();
            var order = new List<Cell>();
            foreach (CinderRay ray in warning.Rays)
            {
                foreach (Cell cell in ray.Cells)
                {
                    if (cell.Equals(warning.Crossing) || IsGap(cell))
                    {
                        continue;
                    }

                    if (counts.TryGetValue(cell, out int n))
                    {
                        counts[cell] = n + 1;
                    }
                    else
                    {
                        counts[cell] = 1;
                        order.Add(cell);
                    }
                }
            }

            warning.Cells = new List<CinderTelegraphCell>(order.Count);
            foreach (Cell cell in order)
            {
                warning.Cells.Add(new CinderTelegraphCell(cell, counts[cell]));
            }
        }

        /// <summary>True when <paramref name="cell"/> is a written gap under any standing pylon.</summary>
        private bool IsGap(Cell cell)
        {
            foreach (HashSet<Cell> standing in _nullGround.Values)
            {
                if (standing.Contains(cell))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Records a strike's warning, or declines to because the strike is already over. A
        /// supplied <paramref name="nowTick"/> that is already past E+1 means a saved intent
        /// restored the simulation onto a recorded packet this model was never fed. A resume that
        /// lands inside E+1 is allowed, so the observer can still draw the final 0.2-scaled cue;
        /// OnImpact's finished-set still keeps a restore-after-last-cue reading packetless.
        /// </summary>
        public Warning OnTelegraph(CinderStrikeTelegraphEvent evt, double nowTick = double.NaN)
        {
            // Duplicate, already-impacted and already-expired strikes are all refused, so a
            // telegraph replay never plants a second warning.
            if (_warnings.ContainsKey(evt.StrikeId) || _finished.Contains(evt.StrikeId)
                || _expired.Contains(evt.StrikeId))
            {
                return null;
            }

            // Seeds are cleared before the deadline check, so even an expired telegraph consumes
            // the seeds it names.
            foreach (CinderRay ray in evt.Rays)
            {
                _seeds.Remove(ray.SeedGroundEffectId);
            }

            // A telegraph arriving too late is remembered as expired, so its later Impact reports
            // no visuals instead of a leftover sheet.
            if (IsPastDeadline(evt.ImpactTick, nowTick))
            {
                _expired.Add(evt.StrikeId);
                return null;
            }

            var warning = new Warning
            {
                StrikeId = evt.StrikeId,
                OwnerTeam = evt.OwnerTeam,
                Crossing = evt.Crossing,
                Rays = evt.Rays,
                ImpactTick = evt.ImpactTick,
                // NaN = no now bound; the warning never expires (renderer mirror tests).
                InitialRemainingTicks = double.IsNaN(nowTick)
                    ? double.NaN
                    : Math.Max(1d, evt.ImpactTick - nowTick),
            };
            Recompute(warning);
            _warnings[evt.StrikeId] = warning;
            return warning;
        }

        private static bool IsPastDeadline(long impactTick, double nowTick)
        {
            // Strictly later than one grace tick: with impact tick 10, tick 11 still draws and
            // tick 11.5 has expired. NaN never expires.
            return !double.IsNaN(nowTick) && nowTick > impactTick + ExpireGraceTicks;
        }

        /// <summary>
        /// Retires warnings whose every planned cell is already past its cue deadline at
        /// <paramref name="nowTick"/>, reporting the strike ids to retire. NaN retires nothing.
        /// </summary>
        /// <remarks>
        /// Why time instead of an ordering the simulation owes: when one update resolves a due
        /// Element Mutation rewrite and a due Telegraph on the same strike, the rewrite's snapshot
        /// rebuilds the target cells from before-events that already carry the finished strike's
        /// blocker -- since the Loop-2.2 retarget rule nothing clears an incantation the strike's
        /// own Impact walls over. The crossing cell lies outside every planned cell, so the absent
        /// warning's guard passes and a one-cell rim warning -- with its cone child -- is planted
        /// as a leftover. The simulation cannot suppress the after-state either: the renderer's
        /// v0.14.11 arc depends on receiving that very batch, and one-element sea batches corrupt
        /// the substrate. The strike has no visuals left by definition once its whole cue window
        /// has passed, so dropping the stale entry is the whole repair.
        /// </remarks>
        public List<int> Expire(double nowTick)
        {
            var expired = new List<int>();
            if (double.IsNaN(nowTick))
            {
                return expired;
            }

            // Collected first and removed afterwards, because removing from a dictionary while
            // enumerating it throws.
            foreach (Warning warning in _warnings.Values)
            {
                if (IsPastDeadline(warning.ImpactTick, nowTick))
                {
                    expired.Add(warning.StrikeId);
                }
            }

            foreach (int strikeId in expired)
            {
                _warnings.Remove(strikeId);
                // Remember the strike: its impact is still ahead and must not surface these cells
                // as sheets that had no visuals to clear.
                _expired.Add(strikeId);
            }

            return expired;
        }

        /// <summary>
        /// True the first time a strike's wind-up cue should play this tick, false thereafter,
        /// and false for a strike whose Impact already ran. Per strike, not per visual: the twin
        /// pairs draw two caster-anchored warnings over jobs that cue in the same lock tick, and
        /// one twinkling sea is what the sparkle is for.
        /// </summary>
        public bool ClaimWindUpCue(int strikeId)
        {
            // Checking finished first keeps a late cue from being claimed after impact; Add
            // returns false on the second claim of the same strike.
            return !_finished.Contains(strikeId) && _windUpPlayed.Add(strikeId);
        }

        /// <summary>
        /// Clears a strike's warning and reports it, once. A false return means the strike
        /// already impacted; a true return with a null warning means its telegraph created no
        /// visuals (<see cref="OnTelegraph"/> returned null).
        /// </summary>
        public bool OnImpact(int strikeId, out Warning cleared)
        {
            cleared = null;
            // The finished set makes impact handling idempotent: a repeated Impact returns false
            // and clears nothing.
            if (!_finished.Add(strikeId))
            {
                return false;
            }

            // A strike with no live warning still counts as finished here, matching an expired or
            // never-created telegraph.
            if (_warnings.TryGetValue(strikeId, out cleared))
            {
                _warnings.Remove(strikeId);
            }

            return true;
        }

        public void ClearAll()
        {
            // Resets every set together so no stale finished or expired id blocks a strike id
            // reused after the reset.
            _warnings.Clear();
            _seeds.Clear();
            _nullGround.Clear();
            _finished.Clear();
            _expired.Clear();
            _windUpPlayed.Clear();
        }

        public sealed class Warning
        {
            public int StrikeId;
            public Team OwnerTeam;
            public Cell Crossing;
            public CinderRay[] Rays;
            public List<CinderTelegraphCell> Cells;
            /// <summary>The impact's baked tick T; its cue ends at T+1.</summary>
            public long ImpactTick;
            /// <summary>Lock ticks left when the telegraph is due: the wind-up cue's scale ramp end.</summary>
            public double InitialRemainingTicks = double.NaN;
        }
    }

    /// <summary>
    /// One planned cell of a warning as the renderer will write it: the cell and how many rays
    /// aim at it. The renderer may split a multi-ray cell into one telegraph child per ray, so
    /// overlap writes stack and BEGIN,END closes in the same update leave nothing behind.
    /// </summary>
    public readonly struct CinderTelegraphCell
    {
        public readonly Cell Cell;
        public readonly int RayCount;

        public CinderTelegraphCell(Cell cell, int rayCount)
        {
            Cell = cell;
            RayCount = rayCount;
        }

        /// <summary>
        /// A cell aimed at by two or more rays counts as an overlap.
        /// </summary>
        public bool IsOverlap => RayCount >= 2;
    }
}
