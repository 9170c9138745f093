/*
 * Drives the match state machine from two entry points: command handlers called by the world, and
 * Advance, called once per step after the tick resolves. Every phase change goes through
 * EnterPhase, which stores an absolute end time in seconds and queues a MatchPhaseChangedEvent on
 * the shared context. Advance compares the current elapsed time against that end time and,
 * depending on mode, checks wipes, HP shares or kill counts. Resets between rounds and FreeForAll
 * respawns are delegated to the host, so this class only decides when they happen and in what
 * order.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Systems;

namespace Zalrotro.Simulation.Match
{
    /// <summary>
    /// Match rules over the roster players: Prep, then Round, then SuddenDeath when the round
    /// timer runs out; a team that wins <see cref="SimulationConfig.RoundsToWin"/> rounds wins the
    /// match. In FreeForAll the one round lasts the mode's match time, dead players come back after
    /// the respawn delay with spawn protection, and the first player to the kill target (or the
    /// top killers when the clock runs out) win. The clock stands still until a StartMatch or
    /// EndPrep command, so a practice world stays in Prep.
    /// </summary>
    internal sealed class MatchFlow : IMatchPhaseView
    {
        /// <summary>
        /// Shared world context supplying the tick, config, entity table, credit scores, RNG and
        /// the pending-event list this class appends to.
        /// </summary>
        private readonly WorldContext _ctx;
        /// <summary>
        /// Performs the actual respawns, loadout refills and ground-effect and escalating-chance
        /// clears on request.
        /// </summary>
        private readonly IMatchFlowHost _host;
        /// <summary>
        /// Players in registration order; this order decides iteration in every check and which
        /// FreeForAll winner's team becomes MatchWinner.
        /// </summary>
        private readonly List<KeyValuePair<EntityId, Team>> _roster = new List<KeyValuePair<EntityId, Team>>();
        /// <summary>Living enemy cells captured when a FreeForAll player died, read at its respawn.</summary>
        private readonly Dictionary<EntityId, List<Cell>> _enemyCellsAtDeath = new Dictionary<EntityId, List<Cell>>();
        /// <summary>
        /// Prep length reused for every prep phase, including those between rounds.
        /// </summary>
        private double _prepSeconds;
        /// <summary>
        /// Absolute elapsed-seconds time when the current phase ends, not a remaining duration.
        /// </summary>
        private double _phaseEndsAtSeconds;
        /// <summary>
        /// Set only by the command; it changes IsSuddenDeath but not Phase, so Advance's
        /// sudden-death timeout rules do not run because of it.
        /// </summary>
        private bool _suddenDeathForced;
        /// <summary>
        /// Replaced with a fresh list when a FreeForAll match ends; empty until then.
        /// </summary>
        private List<EntityId> _ffaWinnerIds = new List<EntityId>();

        internal MatchFlow(WorldContext ctx, IMatchFlowHost host)
        {
            _ctx = ctx;
            _host = host;
        }

        /// <summary>
        /// Starts as Prep, and InitializeAfterRoster sets Prep again without raising an event.
        /// </summary>
        public MatchPhase Phase { get; private set; } = MatchPhase.Prep;

        /// <summary>Forced on by <see cref="SetSuddenDeathCommand"/> as well as by the phase.</summary>
        public bool IsSuddenDeath => Phase == MatchPhase.SuddenDeath || _suddenDeathForced;

        /// <summary>
        /// Advances only on a decided round, so tied rounds keep the same number.
        /// </summary>
        internal int RoundNumber { get; private set; } = 1;
        internal int RoundWinsTeamA { get; private set; }
        internal int RoundWinsTeamB { get; private set; }
        internal Team? MatchWinner { get; private set; }
        internal RoundEndReason? LastRoundEndReason { get; private set; }
        /// <summary>
        /// Stays false until StartMatch or EndPrep; while false Advance does nothing and no phase
        /// event can be built.
        /// </summary>
        internal bool MatchClockStarted { get; private set; }
        /// <summary>
        /// Holds every player tied on the top kill count, in roster order.
        /// </summary>
        internal IReadOnlyList<EntityId> FfaWinnerIds => _ffaWinnerIds;

        internal double PhaseRemainingSeconds
        {
            get
            {
                // Before the clock starts the full prep length is reported, since no end time
                // exists yet.
                if (!MatchClockStarted)
                {
                    return _prepSeconds;
                }

                // Clamped at zero and forced to zero once decided; e.g. a phase ending at 30 s
                // with Now at 27.5 s reports 2.5.
                return MatchWinner.HasValue ? 0d : Math.Max(0d, _phaseEndsAtSeconds - Now);
            }
        }

        private SimulationConfig Config => _ctx.Config;
        private bool IsFfa => Config.Mode == MatchMode.FreeForAll;
        /// <summary>
        /// Derived from the tick count, e.g. tick 600 at 0.05 s per tick is 30 s.
        /// </summary>
        private double Now => _ctx.Tick * Config.TickDurationSeconds;

        internal void RegisterRosterPlayer(EntityId id, Team team)
        {
            _roster.Add(new KeyValuePair<EntityId, Team>(id, team));
        }

        /// <summary>
        /// Stores the prep length without starting the clock or raising an event; win counts are
        /// left as they are.
        /// </summary>
        internal void InitializeAfterRoster(double prepPhaseSeconds)
        {
            _prepSeconds = prepPhaseSeconds;
            Phase = MatchPhase.Prep;
            RoundNumber = 1;
        }

        internal void HandleSetSuddenDeath(SetSuddenDeathCommand command)
        {
            _suddenDeathForced = command.Enabled;
        }

        /// <summary>Starts the prep countdown; ignored once the clock runs.</summary>
        internal void HandleStartMatch()
        {
            if (MatchClockStarted)
            {
                return;
            }

            MatchClockStarted = true;
            // Prep runs from now, so its countdown starts only when the command arrives.
            EnterPhase(MatchPhase.Prep, _prepSeconds, Now);
        }

        /// <summary>Ends prep early (everyone ready) and starts the round now.</summary>
        internal void HandleEndPrep()
        {
            if (Phase != MatchPhase.Prep || MatchWinner.HasValue)
            {
                return;
            }

            // Marks the clock started directly, so a later StartMatch is ignored.
            MatchClockStarted = true;
            BeginRound(Now);
        }

        internal MatchPhaseChangedEvent? BuildCurrentMatchPhaseEvent()
        {
            if (!MatchClockStarted)
            {
                return null;
            }

            // A decided match reports the current tick; otherwise the end time is rounded up to a
            // whole tick, and the 1e-9 keeps a quotient a hair above a whole number from floating
            // error, e.g. 600.0000000001, at 600 rather than 601.
            long endsAtTick = MatchWinner.HasValue
                ? _ctx.Tick
                : (long)Math.Ceiling(_phaseEndsAtSeconds / Config.TickDurationSeconds - 1e-9);
            return new MatchPhaseChangedEvent(Phase, RoundNumber, RoundWinsTeamA, RoundWinsTeamB, endsAtTick, MatchWinner);
        }

        /// <summary>Runs last in each Step, on the tick's resolved state.</summary>
        internal void Advance(double elapsedSeconds)
        {
            if (!MatchClockStarted || MatchWinner.HasValue)
            {
                return;
            }

            // The 1e-9 tolerance lets a phase end on the tick whose time equals the end time
            // despite rounding.
            bool timeUp = elapsedSeconds + 1e-9 >= _phaseEndsAtSeconds;
            if (Phase == MatchPhase.Prep)
            {
                if (timeUp)
                {
                    BeginRound(elapsedSeconds);
                }

                return;
            }

            if (IsFfa)
            {
                AdvanceFfa(elapsedSeconds, timeUp);
                return;
            }

            // Wipes are checked before the timer, so a wipe on the same tick the clock runs out is
            // scored as a wipe.
            bool wipedA = IsWiped(Team.A);
            bool wipedB = IsWiped(Team.B);
            if (wipedA && wipedB)
            {
                // Both teams dead at once counts as a tie and replays the round.
                EndRound(null, RoundEndReason.ExactTieReplay, elapsedSeconds);
            }
            else if (wipedA || wipedB)
            {
                EndRound(wipedA ? Team.B : Team.A,
                    Phase == MatchPhase.SuddenDeath ? RoundEndReason.SuddenDeathElimination : RoundEndReason.TeamWipe,
                    elapsedSeconds);
            }
            else if (timeUp && Phase == MatchPhase.Round)
            {
                // A round that runs out of time has no winner and goes on as sudden death.
                LastRoundEndReason = RoundEndReason.Timer;
                // Only a Round phase times out into sudden death; the reason is recorded although
                // no round is scored yet.
                EnterPhase(MatchPhase.SuddenDeath, Config.SuddenDeathSeconds, elapsedSeconds);
            }
            else if (timeUp)
            {
                // Sudden death timed out: the team holding the larger share of its total max HP
                // wins.
                HpPercent(Team.A, out long hpA, out long maxA);
                HpPercent(Team.B, out long hpB, out long maxB);
                // Cross-multiplied so equal fractions compare exactly.
                long a = hpA * Math.Max(1L, maxB);
                long b = hpB * Math.Max(1L, maxA);
                if (a == b)
                {
                    EndRound(null, RoundEndReason.ExactTieReplay, elapsedSeconds);
                }
                else
                {
                    EndRound(a > b ? Team.A : Team.B, RoundEndReason.SuddenDeathHpPercent, elapsedSeconds);
                }
            }
        }

        private void BeginRound(double elapsedSeconds)
        {
            // Loadouts are refilled before the round phase and its event are entered.
            _host.RefillLoadouts(RosterEntities());
            // FreeForAll uses the mode's match length for its single round instead of the
            // per-round length.
            EnterPhase(MatchPhase.Round, IsFfa ? Config.ModeRules.MatchSeconds : Config.RoundSeconds, elapsedSeconds);
        }

        /// <summary>
        /// Scores the round; the match ends at the rounds-to-win total, else everyone is reset
        /// and the next round's prep begins. A tie replays the same round number.
        /// </summary>
        private void EndRound(Team? winner, RoundEndReason reason, double elapsedSeconds)
        {
            LastRoundEndReason = reason;
            if (winner == Team.A)
            {
                RoundWinsTeamA++;
            }
            else if (winner == Team.B)
            {
                RoundWinsTeamB++;
            }

            // Only one team's count can rise per call, so at most one side reaches the threshold
            // here.
            if (RoundWinsTeamA >= Config.RoundsToWin || RoundWinsTeamB >= Config.RoundsToWin)
            {
                MatchWinner = RoundWinsTeamA >= Config.RoundsToWin ? Team.A : Team.B;
                // A decided match returns before any reset, leaving entities and ground effects as
                // they ended.
                RaisePhaseEvent();
                return;
            }

            if (winner.HasValue)
            {
                RoundNumber++;
            }

            // Reset order is respawn, clear ground effects, clear escalating chance, refill
            // loadouts, then enter prep, which raises the phase event last.
            _host.RespawnEntities(RosterEntities(), elapsedSeconds);
            _host.ClearAllGroundEffects();
            _host.ClearEscalatingChance();
            _host.RefillLoadouts(RosterEntities());
            EnterPhase(MatchPhase.Prep, _prepSeconds, elapsedSeconds);
        }

        private void AdvanceFfa(double elapsedSeconds, bool timeUp)
        {
            ModeRules rules = Config.ModeRules;
            int topKills = 0;
            foreach (Entity entity in RosterEntities())
            {
                // Starts from zero, so with nobody scoring the top is 0 and every roster player
                // ties for it.
                topKills = Math.Max(topKills, _ctx.Credit.GetScore(entity.Id).Kills);
            }

            // A KillTarget of zero or less turns the kill limit off, leaving only the timer to end
            // the match.
            bool killTargetReached = rules.KillTarget > 0 && topKills >= rules.KillTarget;
            if (killTargetReached || timeUp)
            {
                _ffaWinnerIds = new List<EntityId>();
                foreach (Entity entity in RosterEntities())
                {
                    if (_ctx.Credit.GetScore(entity.Id).Kills == topKills)
                    {
                        _ffaWinnerIds.Add(entity.Id);
                    }
                }

                LastRoundEndReason = killTargetReached ? RoundEndReason.FfaKillTarget : RoundEndReason.FfaTimer;
                // All tied players are listed as winners, but the team reported is that of the
                // first one in roster order.
                MatchWinner = _ctx.Entities[_ffaWinnerIds[0]].Team;
                RaisePhaseEvent();
                return;
            }

            foreach (Entity entity in RosterEntities())
            {
                // A death is noticed on one call, which records the respawn time and enemy
                // positions; the respawn itself happens on a later call because of the else
                // branch.
                if (entity.IsDead && entity.RespawnAtSeconds == null)
                {
                    entity.RespawnAtSeconds = elapsedSeconds + rules.RespawnSeconds;
                    _enemyCellsAtDeath[entity.Id] = LivingEnemyCells(entity);
                }
                else if (entity.RespawnAtSeconds != null && elapsedSeconds + 1e-9 >= entity.RespawnAtSeconds.Value)
                {
                    // The respawn cell is chosen against enemy positions captured at death, not
                    // where enemies stand now; the entry is removed right after.
                    entity.SpawnCell = SpawnPool.PickRespawnCell(_ctx.Arena, _enemyCellsAtDeath[entity.Id], rules.RespawnEnemyClearCells, _ctx.Rng);
                    _enemyCellsAtDeath.Remove(entity.Id);
                    Entity[] one = { entity };
                    _host.RespawnEntities(one, elapsedSeconds);
                    _host.RefillLoadouts(one);
                    entity.RespawnAtSeconds = null;
                    // A non-positive protection setting leaves the player unprotected.
                    entity.SpawnProtectedUntilSeconds = rules.SpawnProtectionSeconds > 0
                        ? elapsedSeconds + rules.SpawnProtectionSeconds
                        : (double?)null;
                }
            }
        }

        /// <summary>
        /// Only roster players are considered, and only living ones that TeamRules.IsEnemy pairs
        /// with the victim.
        /// </summary>
        private List<Cell> LivingEnemyCells(Entity victim)
        {
            var cells = new List<Cell>();
            foreach (Entity entity in RosterEntities())
            {
                if (!entity.IsDead && TeamRules.IsEnemy(entity, victim))
                {
                    cells.Add(entity.CurrentCell);
                }
            }

            return cells;
        }

        /// <summary>A team with no roster players is never wiped.</summary>
        private bool IsWiped(Team team)
        {
            // Returns false at the first living member; true only when the team has at least one
            // roster player and all are dead.
            bool any = false;
            foreach (KeyValuePair<EntityId, Team> slot in _roster)
            {
                if (slot.Value != team)
                {
                    continue;
                }

                any = true;
                if (!_ctx.Entities[slot.Key].IsDead)
                {
                    return false;
                }
            }

            return any;
        }

        private void HpPercent(Team team, out long hp, out long maxHp)
        {
            hp = 0;
            maxHp = 0;
            foreach (KeyValuePair<EntityId, Team> slot in _roster)
            {
                if (slot.Value == team)
                {
                    Entity entity = _ctx.Entities[slot.Key];
                    // Negative HP counts as zero, so overkill does not lower a team's share.
                    hp += Math.Max(0, entity.CurrentHp);
                    maxHp += entity.MaxHp;
                }
            }
        }

        private List<Entity> RosterEntities()
        {
            // Builds a new list on each call from the roster ids, in registration order.
            var entities = new List<Entity>(_roster.Count);
            foreach (KeyValuePair<EntityId, Team> slot in _roster)
            {
                entities.Add(_ctx.Entities[slot.Key]);
            }

            return entities;
        }

        private void EnterPhase(MatchPhase phase, double durationSeconds, double elapsedSeconds)
        {
            Phase = phase;
            // The end time is stored absolute, so phases measured from the same elapsed time stay
            // consistent.
            _phaseEndsAtSeconds = elapsedSeconds + durationSeconds;
            RaisePhaseEvent();
        }

        private void RaisePhaseEvent()
        {
            // Every caller runs after MatchClockStarted is set, so the builder's null case is not
            // reached here.
            _ctx.PendingEvents.Add(BuildCurrentMatchPhaseEvent().Value);
        }
    }
}
