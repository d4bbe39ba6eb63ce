/*
 * Unit tests for MatchSession's command checks, stepping and event log, for MatchHost's isolation
 * of a session that throws, and for BotShotPlanner's choice of shots and cue placements. Commands
 * carry a seat and a sequence number. Events are read back through EventsSince, which refills the
 * caller's list. The bot tests arrange balls through Table helpers, and Arrange.Also lets a test
 * alter a simulation inline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seldavan;
using UnityEngine;
using Xunit;

namespace Seldavan.Tests
{
    public class MatchTests
    {
        static MatchCommand Aim(Vector2 d) => new MatchCommand { Kind = MatchCommandKind.Aim, Direction = d };
        /// <summary>
        /// Every shot from this helper aims straight along +x, so only the power varies.
        /// </summary>
        static MatchCommand Shot(float power) => new MatchCommand { Kind = MatchCommandKind.Shoot, Direction = Vector2.right, Power = power };

        [Fact]
        public void RefusesWrongSeatsNumbersPhasesAndValues()
        {
            var match = new MatchSession("m");
            // Seat 2 is refused even with a valid number, so only seats 0 and 1 exist.
            Assert.Equal(MatchCommandResult.InvalidSeat, match.Apply(2, 1, Aim(Vector2.right)));
            // A number of -1 is not above the last one taken and is Stale.
            Assert.Equal(MatchCommandResult.Stale, match.Apply(0, -1, Aim(Vector2.right)));
            // Seat 1 may not act while seat 0 has the turn.
            Assert.Equal(MatchCommandResult.InvalidPhase, match.Apply(1, 1, Aim(Vector2.right)));
            // An aim of length 2 is refused, so directions must be unit length.
            Assert.Equal(MatchCommandResult.InvalidValue, match.Apply(0, 1, Aim(new Vector2(2f, 0f))));
            Assert.Equal(MatchCommandResult.InvalidValue, match.Apply(0, 1, Shot(0f)));
            // Power 0 and elevation 60 are both outside the accepted ranges.
            Assert.Equal(MatchCommandResult.InvalidValue, match.Apply(0, 1, new MatchCommand { Kind = MatchCommandKind.Shoot, Direction = Vector2.right, Power = 0.5f, Elevation = 60f }));
            Assert.Equal(MatchCommandResult.InvalidPhase, match.Apply(0, 1, new MatchCommand { Kind = MatchCommandKind.PlaceCue, CuePosition = new Vector2(-0.8f, 0f) }));
            // Numbers may skip ahead from 1 to 5. Repeating 5 gives Duplicate, and going back to 4
            // gives Stale.
            Assert.Equal(MatchCommandResult.Accepted, match.Apply(0, 5, Aim(Vector2.up)));
            Assert.Equal(MatchCommandResult.Duplicate, match.Apply(0, 5, Aim(Vector2.up)));
            Assert.Equal(MatchCommandResult.Stale, match.Apply(0, 4, Aim(Vector2.up)));
            Assert.Equal(Vector2.up, match.Snapshot().AimDirection);
            Assert.Throws<ArgumentException>(() => new MatchSession(" "));
            Assert.Throws<ArgumentOutOfRangeException>(() => new MatchSession("m", 2));
        }

        [Fact]
        public void ShotRunsToItsTurnResolvedAndReportsItsEvents()
        {
            var match = new MatchSession("m");
            Assert.Equal(MatchCommandResult.Accepted, match.Apply(0, 1, Shot(0.8f)));
            Assert.Equal(MatchPhase.ShotInMotion, match.Phase);
            // A second shot during motion is refused by phase, not as a duplicate.
            Assert.Equal(MatchCommandResult.InvalidPhase, match.Apply(0, 2, Shot(0.8f)));
            var events = new List<MatchEvent>();
            // EventsSince(0) refills the list on each pass, so re-reading from the start does not
            // pile up copies.
            for (int i = 0; i < 5000 && !events.Any(e => e.Kind == MatchEventKind.TurnResolved); i++) { match.Step(); match.EventsSince(0, events); }
            var kinds = events.Select(e => e.Kind).ToList();
            Assert.Equal(new[] { MatchEventKind.TurnStarted, MatchEventKind.ShotCommitted }, kinds.Take(2));
            Assert.Equal(0.8f, events[1].Power);
            // A resolved turn is followed at once by the next TurnStarted.
            Assert.Equal(new[] { MatchEventKind.TurnResolved, MatchEventKind.TurnStarted }, kinds.Skip(kinds.Count - 2));
            var snapshot = match.Snapshot();
            Assert.False(snapshot.Break);
            Assert.Equal(MatchPhase.Aiming, snapshot.Phase);
            Assert.Equal(snapshot.LastEvent, events.Last().Number);
            // Three idle steps after the turn add no events, and a successful read leaves the list
            // empty.
            for (int i = 0; i < 3; i++) match.Step();
            Assert.True(match.EventsSince(snapshot.LastEvent, events));
            Assert.Empty(events);
        }

        [Fact]
        public void EventsSinceReportsAGapOnceOldEventsAreDropped()
        {
            var match = new MatchSession("m");
            var events = new List<MatchEvent>();
            // -1 is refused, and so is 2, which lies beyond the newest event.
            Assert.False(match.EventsSince(-1, events));
            Assert.False(match.EventsSince(2, events));
            // The directions alternate so that each aim is a change. With the opening TurnStarted
            // the log reaches event 131.
            for (int i = 1; i <= 130; i++) match.Apply(0, i, Aim(i % 2 == 0 ? Vector2.up : Vector2.right));
            // Events after 1 cannot be served because event 2 has been dropped, and the list is
            // left empty.
            Assert.False(match.EventsSince(1, events));
            Assert.Empty(events);
            Assert.True(match.EventsSince(10, events));
            // 11 through 131 gives 121 events.
            Assert.Equal(121, events.Count);
            Assert.Throws<ArgumentNullException>(() => match.EventsSince(0, null));
        }

        [Fact]
        public void TurnTimeOutPassesTheBreakWithBallInHand()
        {
            var match = new MatchSession("m", 0, 7, 0.05f);
            // Five steps with no shot let the break time out, which passes ball in hand to seat 1.
            for (int i = 0; i < 5; i++) match.Step();
            Assert.Equal(MatchPhase.BallInHand, match.Phase);
            Assert.Equal(1, match.CurrentPlayer);
            Assert.Equal("Разбитие пропущено: биток с руки у соперника", match.Snapshot().Message);
            // x 0.54 is refused for placement while -0.8 is accepted.
            Assert.Equal(MatchCommandResult.InvalidValue, match.Apply(1, 1, new MatchCommand { Kind = MatchCommandKind.PlaceCue, CuePosition = new Vector2(0.54f, 0f) }));
            Assert.Equal(MatchCommandResult.Accepted, match.Apply(1, 1, new MatchCommand { Kind = MatchCommandKind.PlaceCue, CuePosition = new Vector2(-0.8f, 0f) }));
            Assert.Equal(MatchPhase.Aiming, match.Phase);
        }

        [Fact]
        public void StepAllFaultsASessionThatThrowsAndKeepsTheOthers()
        {
            var host = new MatchHost();
            var broken = host.Create("a"); var healthy = host.Create("b");
            Assert.Throws<InvalidOperationException>(() => host.Create("a"));
            broken.Apply(0, 1, Shot(0.5f));
            // A null ball makes the next step throw inside the broken session.
            Table.Private<PoolSimulation>(broken, "simulation").Balls.Add(null);
            string faulted = null;
            // The handler's own exception is swallowed, and stepping carries on with the other
            // session.
            host.StepAll((id, error) => { faulted = id; throw new Exception("a handler that throws is ignored"); });
            host.StepAll();
            Assert.Equal("a", faulted);
            Assert.True(broken.Faulted);
            Assert.Equal(MatchPhase.Faulted, broken.Phase);
            var events = new List<MatchEvent>();
            broken.EventsSince(0, events);
            Assert.Equal(MatchEventKind.Faulted, events.Last().Kind);
            // The healthy session ticked once for each StepAll call.
            Assert.Equal(2, healthy.TickNumber);
            // Removing b leaves the faulted session a still in the host.
            Assert.True(host.TryGet("b", out _) && host.Remove("b") && host.Count == 1);
        }
    }

    public class BotTests
    {
        /// <summary>
        /// The rules are loaded from an open-table snapshot.
        /// </summary>
        static CompetitiveRules Open() { var rules = new CompetitiveRules(); rules.ApplySnapshot(Table.OpenTable()); return rules; }

        [Fact]
        public void ClassicPlanAimsAtTheGhostBallAndTheStrongBotPotsIt()
        {
            var sim = Table.CornerShot((2, -0.5f, 0.3f));
            Assert.True(BotShotPlanner.TryPlan(sim, Open(), BotDifficulty.Beginner, out BotShotPlan plan));
            Assert.Equal(1, plan.Ball);
            Assert.Equal(2, plan.Pocket);
            // A dot product above 0.999 keeps the aim within about 2.6 degrees of Table.Corner.
            Assert.True(Vector2.Dot(plan.Direction, Table.Corner) > 0.999f);
            Assert.True(BotShotPlanner.TryPlan(sim, Open(), BotDifficulty.Strong, out BotShotPlan strong));
            Assert.True(strong.Strength > 0f);
            // The shot is run on a copy, so sim stays as arranged while the strong plan is checked
            // to pot its ball.
            Assert.Contains(sim.Copy().Run(strong.Direction, strong.Strength).Pocketed, p => p.Number == strong.Ball);
            // With the ball at index 2 taken out of play and fresh rules, no plan is found.
            Assert.False(BotShotPlanner.TryPlan(Table.With((0, 0f, 0f), (8, 0.5f, 0f), (1, 0.8f, 0.3f)).Also(s => s.Balls[2].InPlay = false), new CompetitiveRules(), out _));
        }

        [Fact]
        public void ClassicPlacementIsFreeAndLeavesTheCueBallWhereItWas()
        {
            var sim = Table.CornerShot((2, -0.5f, 0.3f));
            sim.Cue.InPlay = false;
            Assert.True(BotShotPlanner.TryPlaceCue(sim, Open(), out Vector2 placement));
            Assert.True(sim.IsFree(placement));
            // Planning a placement neither puts the cue ball back nor moves it from (0.80, -0.24).
            Assert.False(sim.Cue.InPlay);
            Assert.Equal(new Vector2(0.80f, -0.24f), sim.Cue.Position);
        }

        [Fact]
        public void RotationPlansTheTargetAndPlacesFromTheKitchen()
        {
            var sim = Table.With((0, 0f, 0f), (1, 0.5f, 0.3f), (2, 1.0f, -0.44f));
            Assert.True(BotShotPlanner.TryPlanRotation(sim, 2, BotDifficulty.Regular, out BotShotPlan plan));
            Assert.Equal(2, plan.Ball);
            Assert.True(plan.Pocket >= 0);
            // No plan exists for target 5, which is not on the table.
            Assert.False(BotShotPlanner.TryPlanRotation(sim, 5, BotDifficulty.Regular, out _));
            Assert.True(BotShotPlanner.TryPlaceRotationCue(sim, 1, true, BotDifficulty.Beginner, out Vector2 placement));
            // A kitchen placement lands at x of -0.56 or less and must be free under the kitchen
            // check.
            Assert.True(placement.x <= -0.56f && sim.IsFree(placement, true));
            Assert.Equal(Vector2.zero, sim.Cue.Position);
        }
    }

    static class Arrange
    {
        /// <summary>
        /// The same simulation is returned so that the change can sit inside an argument
        /// expression.
        /// </summary>
        public static PoolSimulation Also(this PoolSimulation sim, Action<PoolSimulation> change) { change(sim); return sim; }
    }
}
