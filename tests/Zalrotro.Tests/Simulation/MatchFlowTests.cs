/*
 * Drives a 1v1 or free-for-all World from SimDesignSet.MatchWorld through submitted commands and
 * steps, checking how prep, rounds, sudden death, replays and respawns hand over to one another
 * and who wins. Timings come from the test design set at 20 ticks per second: 30 s of prep is 600
 * ticks, and a 2 s round or sudden death is 40 ticks. Deaths made with SetHealthCommand are judged
 * on the following Step. A potion refusal can already be drained right after Submit.
 */
using System.Linq;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;

namespace Zalrotro.Tests.Simulation
{
    public class MatchFlowTests
    {
        /// <summary>
        /// Player 1 starts on team A at (1,1) and player 2 on team B at (8,1) in MatchWorld's
        /// roster.
        /// </summary>
        private static readonly EntityId A = SimDesignSet.Player;
        private static readonly EntityId B = SimDesignSet.Second;

        [Fact]
        public void Match_RunsPrepThenRounds_ToTheRightWinner()
        {
            World world = SimDesignSet.MatchWorld();
            // Starting the match clock is what lets prep count down by itself;
            // PracticeWorld_NeverLeavesPrep shows prep holding past 30 s without it.
            world.Submit(new StartMatchCommand());
            Assert.True(world.MatchClockStarted);
            Assert.Equal(MatchPhase.Prep, world.Phase);
            Assert.Equal(30, world.PhaseRemainingSeconds, 6);

            // Prep runs out on its own after 30 s (600 ticks).
            SimDesignSet.StepCollect(world, 600);
            Assert.Equal(MatchPhase.Round, world.Phase);

            // Killing team A's only player wipes that team, so team B takes round 1 and the world
            // goes back to prep for round 2 with A healed to full.
            world.Submit(new SetHealthCommand(A, 0));
            world.Step();
            Assert.Equal(RoundEndReason.TeamWipe, world.LastRoundEndReason);
            Assert.Equal((0, 1), (world.RoundWinsTeamA, world.RoundWinsTeamB));
            Assert.Equal(MatchPhase.Prep, world.Phase);
            Assert.Equal(2, world.RoundNumber);
            Assert.Equal(world.State.GetEntity(A).MaxHp, world.State.GetEntity(A).CurrentHp);
            // One win of the two needed under bestOf 3 leaves the match undecided.
            Assert.Null(world.MatchWinner);

            // EndPrepCommand skips the prep countdown, so the second kill lands in round 2 and
            // gives B its second, deciding win.
            world.Submit(new EndPrepCommand());
            world.Submit(new SetHealthCommand(A, 0));
            world.Step();
            // The last phase change drained is the one that carries the match result and the final
            // win count.
            var end = world.DrainEvents().OfType<MatchPhaseChangedEvent>().Last();

            Assert.Equal(Team.B, world.MatchWinner);
            Assert.Equal(Team.B, end.MatchWinner);
            Assert.Equal(2, end.RoundWinsTeamB);
        }

        [Fact]
        public void RoundTimer_LeadsToSuddenDeath_DecidedByHpPercent()
        {
            World world = SimDesignSet.MatchWorld();
            world.Submit(new EndPrepCommand());
            // B at 100 HP against the archetype's maxHp of 500 is at 20%, while A stays at 100%,
            // so A leads if HP percent decides.
            world.Submit(new SetHealthCommand(B, 100));

            // roundSeconds is 2 (40 ticks), then suddenDeathSeconds 2.
            SimDesignSet.StepCollect(world, 40);
            Assert.Equal(MatchPhase.SuddenDeath, world.Phase);
            Assert.Equal(RoundEndReason.Timer, world.LastRoundEndReason);
            // Potions are refused once sudden death has begun, and the refusal can be drained
            // straight after Submit without a Step.
            world.Submit(new UsePotionCommand(A, PotionType.Hp));
            Assert.Contains(world.DrainEvents(), e => e is PotionRejectedEvent p && p.Reason == PotionRejectReason.SuddenDeath);

            // After sudden death's own 40 ticks the higher HP percent takes the round, so A wins
            // it.
            SimDesignSet.StepCollect(world, 40);
            Assert.Equal(RoundEndReason.SuddenDeathHpPercent, world.LastRoundEndReason);
            Assert.Equal(1, world.RoundWinsTeamA);
            Assert.Equal(MatchPhase.Prep, world.Phase);
        }

        [Fact]
        public void BothTeamsWipedTogether_ReplaysTheRound()
        {
            World world = SimDesignSet.MatchWorld();
            world.Submit(new EndPrepCommand());
            // Both players die in the same tick, so no win is counted and round 1 is replayed from
            // prep.
            world.Submit(new SetHealthCommand(A, 0));
            world.Submit(new SetHealthCommand(B, 0));
            world.Step();

            Assert.Equal(RoundEndReason.ExactTieReplay, world.LastRoundEndReason);
            Assert.Equal((0, 0), (world.RoundWinsTeamA, world.RoundWinsTeamB));
            Assert.Equal(1, world.RoundNumber);
            Assert.Equal(MatchPhase.Prep, world.Phase);
        }

        [Fact]
        public void PracticeWorld_NeverLeavesPrep()
        {
            World world = SimDesignSet.MatchWorld();
            // No StartMatchCommand is sent: 700 ticks (35 s) outlast the 30 s prep, yet the phase
            // does not move, no phase event is built and the dead B is not revived.
            world.Submit(new SetHealthCommand(B, 0));
            SimDesignSet.StepCollect(world, 700);

            Assert.False(world.MatchClockStarted);
            Assert.Equal(MatchPhase.Prep, world.Phase);
            Assert.Null(world.BuildCurrentMatchPhaseEvent());
            Assert.True(world.State.GetEntity(B).IsDead);
        }

        [Fact]
        public void Ffa_RespawnsADeadPlayer_AwayFromEnemies_WithSpawnProtection()
        {
            World world = SimDesignSet.MatchWorld(MatchMode.FreeForAll);
            world.Submit(new EndPrepCommand());
            // B first walks 6 cells to (2,2), close to A, which takes 1.5 s at 4 cells per second
            // and fits in the 40 ticks. B is then killed there.
            world.Submit(new MoveCommand(B, new Cell(2, 2)));
            SimDesignSet.StepCollect(world, 40);
            world.Submit(new SetHealthCommand(B, 0));
            world.Step();

            // FreeForAll respawns after 1 s; one 0.05 s tick has passed, which leaves about 0.95
            // s.
            Assert.True(world.GetRespawnRemainingSeconds(B) > 0.9);
            // Twenty more ticks cover the rest of that second. B reappears at full HP in column 8,
            // on team B's spawn side, with its 2 s spawn protection still running. The match stays
            // in Round after this kill-less death.
            SimDesignSet.StepCollect(world, 20);

            EntitySnapshot b = world.State.GetEntity(B);
            Assert.False(b.IsDead);
            Assert.Equal(b.MaxHp, b.CurrentHp);
            Assert.Equal(8, b.CurrentCell.X);
            Assert.Equal(0d, world.GetRespawnRemainingSeconds(B));
            Assert.True(world.IsSpawnProtected(B));
            Assert.Equal(MatchPhase.Round, world.Phase);
        }

        [Fact]
        public void Ffa_KillTarget_EndsTheMatchForTheKiller()
        {
            World world = SimDesignSet.MatchWorld(MatchMode.FreeForAll);
            world.Submit(new EndPrepCommand());
            // FreeForAll's killTarget is 1, so a single kill by A ends the match. B at 1 HP dies
            // to A's attack within the 200 ticks (10 s).
            world.Submit(new SetHealthCommand(B, 1));
            world.Submit(new AttackCommand(A, B));
            var events = SimDesignSet.StepCollect(world, 200);

            Assert.Contains(events, e => e is PlayerKilledEvent k && k.VictimId.Equals(B) && k.KillerId.Equals(A));
            Assert.Equal(RoundEndReason.FfaKillTarget, world.LastRoundEndReason);
            // FFA winners are listed by entity id, while MatchWinner still reports the killer's
            // team.
            Assert.Equal(new[] { A }, world.FfaWinnerIds);
            Assert.Equal(Team.A, world.MatchWinner);
        }
    }
}
