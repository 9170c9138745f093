using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The live model for the water effects: which pools are still wet and
    /// which of their cells were erased, and the steam-vent markers with their
    /// committed and warning phases.
    /// Pure C#, no Unity objects; never serialized. Pool identity is the sim's
    /// ground-effect id.
    /// </summary>
    public sealed class StillwaterVisualModel
    {
        public const string PoolSkillId = "stillwater";
        public const string VentSkillId = "steamVent";
        public const string FrozenStatusId = "freeze";
        /// <summary>
        /// Default warning length of a vent before it erupts.
        /// </summary>
        public const float VentWarningSeconds = 0.6f;

        /// <summary>
        /// A committed vent that never gets its telegraph is removed past this
        /// age, so its marker cannot linger forever.
        /// </summary>
        public const float CommittedMaxSeconds = 20f;

        public enum VentPhase { Committed, Warning }

        private readonly Dictionary<int, Pool> _pools = new Dictionary<int, Pool>();
        /// <summary>
        /// Erupted ids are remembered after their pool is removed, so a late spawn or a repeated
        /// eruption for the same id is ignored.
        /// </summary>
        private readonly HashSet<int> _erupted = new HashSet<int>();
        private readonly Dictionary<int, Vent> _vents = new Dictionary<int, Vent>();
        /// <summary>
        /// Impacted vent ids persist so that a telegraph arriving after its impact cannot recreate
        /// the marker.
        /// </summary>
        private readonly HashSet<int> _impacted = new HashSet<int>();

        public IReadOnlyCollection<Pool> Pools => _pools.Values;
        public IReadOnlyCollection<Vent> Vents => _vents.Values;
        public bool TryGetVent(int ownerKey, out Vent vent) => _vents.TryGetValue(ownerKey, out vent);
        public bool TryGetPool(int id, out Pool pool) => _pools.TryGetValue(id, out pool);

        /// <summary>
        /// A pool spawn: registers the wet basin. Returns the new model, or null
        /// for a non-pool, an already-tracked pool or an already-erupted one.
        /// </summary>
        public Pool OnSpawned(GroundEffectSpawnedEvent sp, float elapsedSeconds = 0f)
        {
            if (sp.SkillId != PoolSkillId || sp.Shape != GroundEffectShape.EvenSquare
                || _pools.ContainsKey(sp.GroundEffectId) || _erupted.Contains(sp.GroundEffectId))
            {
                return null;
            }
            var p = new Pool
            {
                Id = sp.GroundEffectId, OwnerTeam = sp.OwnerTeam,
                Origin = sp.CenterCell, Duration = (float)sp.DurationSeconds,
                Elapsed = Math.Max(0f, elapsedSeconds),
            };
            // The cells erased at spawn come from the event, so a pool that joins late starts with
            // its dry cells already applied.
            foreach (Cell c in sp.ErasedCells) p.Erased.Add(c);
            _pools[p.Id] = p;
            return p;
        }

        /// <summary>Steam erases cells wet: applied to every live pool.</summary>
        public void Erase(IEnumerable<Cell> cells)
        {
            // A cell given twice is absorbed by the HashSet, and pools spawned later do not
            // inherit these erasures.
            foreach (var p in _pools.Values)
                foreach (Cell c in cells) p.Erased.Add(c);
        }

        /// <summary>Erase on ONE pool (false when untracked).</summary>
        public bool Erase(int groundEffectId, IEnumerable<Cell> cells)
        {
            if (!_pools.TryGetValue(groundEffectId, out Pool p)) return false;
            foreach (Cell c in cells) p.Erased.Add(c);
            return true;
        }

        public void RemovePool(int id) => _pools.Remove(id);

        /// <summary>
        /// An eruption: the basin leaves. False when this pool was ALREADY
        /// erupted (the duplicate-broadcast guard: its cells must pop once).
        /// </summary>
        public bool OnErupt(int groundEffectId)
        {
            if (!_erupted.Add(groundEffectId)) return false;
            _pools.Remove(groundEffectId);
            return true;
        }

        /// <summary>
        /// Advance every pool's and vent's age and retire stale vents: a
        /// committed vent past <see cref="CommittedMaxSeconds"/>, a warning vent
        /// one second past its warning. Only aging and retirement - never
        /// spawning.
        /// </summary>
        public void Advance(float dt)
        {
            foreach (var p in _pools.Values) p.Elapsed += dt;
            foreach (var v in _vents.Values) v.Age += dt;
            List<int> stale = null;
            // Stale keys are collected first because removing entries while enumerating the
            // dictionary would throw.
            foreach (var kv in _vents)
                if (kv.Value.Phase == VentPhase.Committed
                    ? kv.Value.Age > CommittedMaxSeconds
                    : kv.Value.Age > kv.Value.WarningSeconds + 1f)
                    (stale ?? (stale = new List<int>())).Add(kv.Key);
            if (stale != null) foreach (int k in stale) _vents.Remove(k);
        }

        /// <summary>A SteamVentCommittedEvent: the vent marker goes up.</summary>
        public Vent OnCommitted(SteamVentCommittedEvent e)
        {
            // Vents are keyed by owner, so a second commit from the same owner replaces the first
            // marker.
            var v = new Vent { OwnerKey = e.OwnerId.Value, OwnerTeam = e.OwnerTeam,
                               Cell = e.VentCell, TargetId = e.TargetId.Value,
                               Phase = VentPhase.Committed };
            _vents[v.OwnerKey] = v;
            return v;
        }

        /// <summary>
        /// A SteamVentTelegraphEvent (pins the vent id, with the impact tick as
        /// the fuse for the crack ramp).
        /// </summary>
        public Vent OnTelegraph(SteamVentTelegraphEvent e, double nowTick = double.NaN)
        {
            if (_impacted.Contains(e.VentId)) return null;
            var v = new Vent { OwnerKey = e.OwnerId.Value, VentId = e.VentId,
                               OwnerTeam = e.OwnerTeam, Cell = e.VentCell,
                               Phase = VentPhase.Warning };
            // The target id carries over from the committed vent, because the telegraph does not
            // supply one.
            if (_vents.TryGetValue(e.OwnerId.Value, out Vent prev)) v.TargetId = prev.TargetId;
            if (!double.IsNaN(nowTick))
                v.WarningSeconds = (float)Math.Max(0.05, (e.ImpactTick - nowTick) * 0.05);
            _vents[v.OwnerKey] = v;
            return v;
        }

        /// <summary>
        /// A SteamVentImpactEvent: the vent marker retires. False when this
        /// vent was ALREADY impacted.
        /// </summary>
        public bool OnImpact(SteamVentImpactEvent e)
        {
            // A vent with VentId 0 never received a telegraph, so any impact from its owner
            // retires it.
            if (_vents.TryGetValue(e.OwnerId.Value, out Vent v) && (v.VentId == e.VentId || v.VentId == 0))
                _vents.Remove(e.OwnerId.Value);
            // The impact id is recorded even when no marker matched, so the return value reports
            // only the first impact.
            return _impacted.Add(e.VentId);
        }

        /// <summary>
        /// A fizzled vent cast retires a committed vent.
        /// </summary>
        public void OnCastCompleted(CastCompletedEvent e)
        {
            if (e.Fizzled && e.SkillId == VentSkillId
                && _vents.TryGetValue(e.CasterId.Value, out Vent v)
                && v.Phase == VentPhase.Committed)
                _vents.Remove(e.CasterId.Value);
        }

        public void OnCastInterrupted(CastInterruptedEvent e)
        {
            if (e.SkillId == VentSkillId && _vents.TryGetValue(e.CasterId.Value, out Vent v)
                && v.Phase == VentPhase.Committed)
                _vents.Remove(e.CasterId.Value);
        }

        public void ClearAll()
        {
            _pools.Clear(); _vents.Clear(); _erupted.Clear(); _impacted.Clear();
        }

        public sealed class Pool
        {
            public int Id;
            public Team OwnerTeam;
            public Cell Origin;
            public readonly HashSet<Cell> Erased = new HashSet<Cell>();
            /// <summary>Seconds this INSTANCE has been alive (seeded at
            /// creation from its sim age).</summary>
            public float Elapsed;
            public float Duration;
            /// <summary>
            /// A non-positive Duration counts as fully progressed rather than dividing by zero.
            /// </summary>
            public float Progress => Duration > 0f ? Math.Min(1f, Math.Max(0f, Elapsed / Duration)) : 1f;
            public bool IsDry(Cell c) => Erased.Contains(c);
            /// <summary>
            /// The even-square radius is a fixed 2 around the pool's origin.
            /// </summary>
            public bool IsActive(Cell c) => !Erased.Contains(c)
                && GroundEffectShapeMath.Contains(c, Origin, 2, GroundEffectShape.EvenSquare);
        }

        public sealed class Vent
        {
            public int OwnerKey;
            public int VentId;
            public int TargetId;
            public Team OwnerTeam;
            public Cell Cell;
            public VentPhase Phase;
            /// <summary>Seconds this INSTANCE has been alive (see
            /// <see cref="Pool.Elapsed"/>): the crack ramp and the
            /// marker retirement both read it.</summary>
            public float Age;
            public float WarningSeconds = VentWarningSeconds;
            /// <summary>
            /// A warning vent ramps from VentWarningSeconds to that plus 0.4 over its warning, so
            /// with defaults it goes from 0.6 to 1.0.
            /// </summary>
            public float Intensity => Phase == VentPhase.Committed
                ? 0.35f
                : VentWarningSeconds + 0.4f * Math.Min(1f, Math.Max(0f, Age / Math.Max(0.05f, WarningSeconds)));
            /// <summary>
            /// Cracks show from halfway through the warning: 0.3 s of a 0.6 s warning.
            /// </summary>
            public bool Cracked => Phase == VentPhase.Warning && Age >= 0.5f * WarningSeconds;
        }
    }
}
