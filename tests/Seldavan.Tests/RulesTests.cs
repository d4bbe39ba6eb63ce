/*
 * Exercises two rule engines against the pool simulation. The CompetitiveRules tests start from a
 * fresh rules object or one seeded with an open-table snapshot. Each shot calls BeginShot, runs
 * the simulation to rest and then calls Resolve. The test then checks the message, the seat to
 * move, the ball-in-hand flag and the scores. The rotation tests drive an
 * AlternatingRotationSession tick by tick: they step it through its automatic break, rearrange its
 * private simulation by reflection, submit a Shoot command and step until a shot record can be
 * taken. Every stepping loop is capped at 5000 iterations, so a session that never reaches the
 * wanted phase fails an assertion instead of hanging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seldavan;
using UnityEngine;
using Xunit;

namespace Seldavan.Tests
{
    public class CompetitiveRulesTests
    {
        /// <summary>
        /// Builds rules already past the break by applying an aiming-phase snapshot with seat 0 to
        /// move and no winner; null points or pots become two-entry zero arrays in Table.OpenTable.
        /// </summary>
        static CompetitiveRules Open(int[] points = null, int[] pots = null)
        {
            var rules = new CompetitiveRules();
            rules.ApplySnapshot(Table.OpenTable(0, points, pots));
            return rules;
        }

        /// <summary>
        /// The order is fixed: BeginShot sees the table before the shot, Run steps it to rest or to
        /// its 3000-step cap, and only then does Resolve judge it. The same rules object is
        /// returned so a case can be set up and resolved in one expression.
        /// </summary>
        static CompetitiveRules Resolve(CompetitiveRules rules, PoolSimulation sim, Vector2 direction, float speed)
        {
            rules.BeginShot(sim); sim.Run(direction, speed); rules.Resolve(sim); return rules;
        }

        [Fact]
        public void BreakOpensTheTableOrFoulsWithoutContact()
        {
            // Restart(0) makes seat 0 the breaker of a seven-ball rack; a firm shot straight up
            // the table is expected to open the table without a foul, pocket nothing and leave
            // seat 0 to shoot with no points.
            var sim = new PoolSimulation(); sim.Rack(7);
            var rules = new CompetitiveRules(); rules.Restart(0);
            Resolve(rules, sim, Vector2.right, 3.2f);
            Assert.False(rules.Break);
            Assert.Equal("Стол открыт: первый зачётный удар разбивающего", rules.Message);
            Assert.Equal(0, rules.Player);
            Assert.Equal(0, rules.Points[0]);
            // Skip(1) drops the first entry of Balls, so only the entries after it must still be
            // in play.
            Assert.All(sim.Balls.Skip(1), b => Assert.True(b.InPlay));

            // Restart(1) gives the break to seat 1, which the message names as the bot. A soft
            // shot backwards, away from the rack, touches nothing. That is a break foul, so seat 0
            // gets both the turn and ball in hand.
            var miss = new PoolSimulation(); miss.Rack(7);
            var missed = new CompetitiveRules(); missed.Restart(1);
            Assert.Equal("Бот разбивает пирамиду", missed.Message);
            Resolve(missed, miss, new Vector2(-1f, 0f), 0.5f);
            Assert.Equal("Разбитие без касания: фол", missed.Message);
            Assert.True(missed.BallInHand);
            Assert.Equal(0, missed.Player);
        }

        [Fact]
        public void EachFoulHandsTheOpponentBallInHand()
        {
            // Each row is one foul from an open table with seat 0 shooting. The rows are a scratch
            // into the corner, a first hit on the 8 while ball 1 is still up, and a cue ball that
            // touches nothing. The last two are a contact with no rail afterwards, and the 8
            // knocked in by ball 1 along the corner line. A complete miss is expected to carry the
            // same message as a wrong first contact.
            var cases = new (string message, PoolSimulation sim, Vector2 direction, float speed)[]
            {
                ("Биток в лузе: фол", Table.With((0, 1.0f, -0.44f), (1, 0f, 0.3f)), Table.Corner, 1.5f),
                ("Неверное первое касание: фол", Table.With((0, -0.3f, 0f), (8, 0f, 0f), (1, 0.5f, 0.3f)), Vector2.right, 1.5f),
                ("Неверное первое касание: фол", Table.With((0, 0f, 0f), (1, 0.5f, 0.3f)), new Vector2(-1f, 0f), 0.5f),
                ("После касания не было борта: фол", Table.With((0, -0.3f, 0f), (1, 0f, 0f)), Vector2.right, 0.4f),
                ("Завершающий шар забит рано: фол", Table.With((0, 0.70f, -0.14f), (1, 0.88f, -0.32f), (8, 0.959f, -0.40f)), Table.Corner, 2.5f),
            };
            foreach (var c in cases)
            {
                // Every foul row must pass the turn to seat 1 with ball in hand and leave seat 0
                // on zero points.
                var rules = Resolve(Open(), c.sim, c.direction, c.speed);
                Assert.Equal(c.message, rules.Message);
                Assert.True(rules.BallInHand);
                Assert.Equal(1, rules.Player);
                Assert.Equal(0, rules.Points[0]);
            }
        }

        [Fact]
        public void PotScoresAndPassesTheTurnUntilTheRackIsWonOrDrawn()
        {
            // CornerShot lines the cue ball and ball 1 up with the corner pocket; the extra ball 2
            // stays on the table so the rack goes on. The pot is worth one point yet still hands
            // the turn to the opponent, without ball in hand.
            var rules = Resolve(Open(), Table.CornerShot((2, -0.5f, 0.3f)), Table.Corner, 2f);
            Assert.Equal(1, rules.Points[0]);
            Assert.Equal(1, rules.Player);
            Assert.False(rules.BallInHand);
            Assert.Equal("Забито 1: +1 · ход соперника", rules.Message);

            // Scores 2 to 1: potting ball 1 clears the table, and at one point per pot seat 0
            // finishes ahead 3 to 1, so the rack ends with seat 0 as winner.
            var won = Resolve(Open(new[] { 2, 1 }, new[] { 2, 1 }), Table.CornerShot(), Table.Corner, 2f);
            Assert.Equal(0, won.Winner);
            Assert.Equal("Партия завершена", won.Message);

            // From 0 to 1 the same clearing pot levels the score at 1 to 1, which ends the rack as
            // a draw that is replayed.
            var drawn = Resolve(Open(new[] { 0, 1 }, new[] { 0, 1 }), Table.CornerShot(), Table.Corner, 2f);
            Assert.True(drawn.Draw && drawn.Finished);
            Assert.Equal("Ничья: переигровка партии", drawn.Message);

            // Seat 1 leads 3 to 0; seat 0's pot makes it 1 to 3 with only ball 2 left, worth one
            // more point, so the gap cannot be closed and seat 1 wins early.
            var lead = Resolve(Open(new[] { 0, 3 }, new[] { 0, 3 }), Table.CornerShot((2, -0.5f, 0.3f)), Table.Corner, 2f);
            Assert.Equal(1, lead.Winner);
            Assert.Equal("Отрыв недосягаем: партия завершена", lead.Message);
        }

        [Fact]
        public void TimeOutPassesTheTurnWithBallInHandOnlyAfterAMissedBreak()
        {
            // A fresh CompetitiveRules with no snapshot applied is expected to treat a timeout as
            // a missed break: seat 1 gets the turn with ball in hand and the break flag is
            // cleared.
            var rules = new CompetitiveRules();
            rules.TimeOut();
            Assert.Equal("Разбитие пропущено: биток с руки у соперника", rules.Message);
            Assert.True(rules.BallInHand && !rules.Break);
            Assert.Equal(1, rules.Player);
            // Once an open-table snapshot is applied, the same timeout only passes the turn, with
            // no ball in hand.
            var later = Open();
            later.TimeOut();
            Assert.Equal("Время вышло: ход соперника", later.Message);
            Assert.False(later.BallInHand);
        }

        [Fact]
        public void EightIsLegalOnlyAfterTheBreakOnceTheOtherBallsAreGone()
        {
            // With balls 0, 1 and 8 up, the 8 is eligible only after the break and only once every
            // other object ball is gone. Ball 0 is never eligible.
            var sim = Table.With((0, 0f, 0f), (1, 0.5f, 0f), (8, 0.3f, 0.2f));
            Assert.False(new CompetitiveRules().Eligible(8, sim));
            Assert.False(Open().Eligible(8, sim));
            Assert.True(Open().Eligible(1, sim));
            // This mutates the shared simulation, so the checks after it see ball 1 off the table.
            sim.Balls[1].InPlay = false;
            Assert.True(Open().Eligible(8, sim));
            Assert.False(Open().Eligible(0, sim));
        }
    }

    public class RotationTests
    {
        /// <summary>
        /// Creates a session with match id "r", starter seat 0 and the given config, then steps it
        /// until it is aiming; after 5000 steps it is returned in whatever phase it reached.
        /// </summary>
        static AlternatingRotationSession AfterBreak(RotationConfig config)
        {
            var session = new AlternatingRotationSession("r", 0, config);
            for (int i = 0; i < 5000 && session.Snapshot().Phase != MatchPhase.Aiming; i++) session.Step();
            return session;
        }

        /// <summary>
        /// Submits a Shoot for the seat at the session's current tick, which must be accepted, then
        /// steps until TryTakeShot yields the resolved record. The result stays null if no record
        /// appears within 5000 steps.
        /// </summary>
        static RotationShotRecord Shoot(AlternatingRotationSession session, int seat, Vector2 direction, float power)
        {
            Assert.Equal(MatchCommandResult.Accepted, session.Apply(seat, session.TickNumber, new MatchCommand { Kind = MatchCommandKind.Shoot, Direction = direction, Power = power }));
            RotationShotRecord record = null;
            for (int i = 0; i < 5000 && !session.TryTakeShot(out record); i++) session.Step();
            return record;
        }

        /// <summary>
        /// Reads the session's private simulation field by reflection, takes every ball off the
        /// table, then puts back only the listed numbers at the given spots. A number not in the
        /// rack makes Find return null and the assignment throw.
        /// </summary>
        static PoolSimulation Arranged(AlternatingRotationSession session, params (int number, float x, float y)[] balls)
        {
            var sim = Table.Private<PoolSimulation>(session, "simulation");
            foreach (var b in sim.Balls) b.InPlay = false;
            foreach (var (number, x, y) in balls) { var ball = sim.Balls.Find(b => b.Number == number); ball.InPlay = true; ball.Position = new Vector2(x, y); }
            return sim;
        }

        [Fact]
        public void SplitCountsConsecutiveBallsFromTheTargetAndRespotsTheRest()
        {
            // Target 1 with pots 0, 4, 2, 1: the counted run starts at the target and takes
            // consecutive numbers that were potted. That gives 1 and 2, while 4, after the gap at
            // 3, is respotted. The cue ball 0 lands in neither list.
            AlternatingRotationRules.Split(1, new[] { 0, 4, 2, 1 }, false, out int[] counted, out int[] respotted);
            Assert.Equal(new[] { 1, 2 }, counted);
            Assert.Equal(new[] { 4 }, respotted);
            // From target 6, pots 6 and 8 both count, so the run treats 8 as directly following 6.
            AlternatingRotationRules.Split(6, new[] { 6, 8 }, false, out counted, out respotted);
            Assert.Equal(new[] { 6, 8 }, counted);
            // With the third argument true nothing counts and every pot goes back on the table.
            AlternatingRotationRules.Split(1, new[] { 1, 2 }, true, out counted, out respotted);
            Assert.Empty(counted);
            Assert.Equal(new[] { 1, 2 }, respotted);
            // The 8 ends the order: Next reports -1 after it.
            Assert.Equal(-1, AlternatingRotationRules.Next(8));
        }

        [Fact]
        public void AutomaticBreakRespotsAndHandsTheTurnToTheStarter()
        {
            // Starter seat 1. Commands are refused with InvalidPhase while the automatic break is
            // still running.
            var session = new AlternatingRotationSession("r", 1, RotationConfig.Default);
            Assert.Equal(MatchCommandResult.InvalidPhase, session.Apply(1, 0, new MatchCommand { Kind = MatchCommandKind.Aim, Direction = Vector2.right }));
            for (int i = 0; i < 5000 && session.Snapshot().Phase != MatchPhase.Aiming; i++) session.Step();
            var snapshot = session.Snapshot();
            // After the break the starter shoots at target 1 with every ball back in play and no
            // points. TurnStarted is the only event logged.
            Assert.Equal(1, snapshot.Player);
            Assert.Equal("Цель №1", snapshot.Message);
            Assert.False(snapshot.Break);
            Assert.Equal(1, snapshot.TargetBall);
            Assert.All(snapshot.Balls, b => Assert.True(b.InPlay));
            Assert.Equal(new[] { 0, 0 }, snapshot.Points);
            var events = new List<MatchEvent>();
            session.EventsSince(0, events);
            Assert.Equal(MatchEventKind.TurnStarted, events.Single().Kind);

            // A scratch on the break with a ball on the cue's spot leaves the breaker the cue ball in hand in the kitchen.
            var onSpot = new AlternatingRotationSession("r", 0, RotationConfig.Default);
            // Ball 0 is not listed, so the cue ball is off the table from the start, and ball 1
            // sits on (-0.56, 0), the cue's rack spot seen in SimulationTests. The loop then steps
            // only while the break is in motion.
            Arranged(onSpot, (1, -0.56f, 0f), (2, 0.5f, 0.3f));
            for (int i = 0; i < 5000 && onSpot.Snapshot().Phase == MatchPhase.ShotInMotion; i++) onSpot.Step();
            Assert.Equal(MatchPhase.BallInHand, onSpot.Snapshot().Phase);
            Assert.True(onSpot.KitchenPlacement);
        }

        [Fact]
        public void CountedBallsScoreAndAdvanceTheTargetWhileOthersAreRespotted()
        {
            var session = AfterBreak(RotationConfig.Default);
            // Cue ball and ball 1 sit on the corner line as in Table.CornerShot; balls 2 and 3
            // stay elsewhere so the rack continues.
            Arranged(session, (0, 0.80f, -0.24f), (1, 1.0f, -0.44f), (2, -0.5f, 0.3f), (3, 0.2f, 0.3f));
            // Potting the target scores one counted ball. The target moves from 1 to 2 and the
            // turn passes to seat 1.
            var record = Shoot(session, 0, Table.Corner, 0.6f);
            Assert.Equal(new[] { 1 }, record.Counted);
            Assert.Null(record.FoulType);
            var snapshot = session.Snapshot();
            Assert.Equal(new[] { 1, 0 }, snapshot.Points);
            Assert.Equal(2, snapshot.TargetBall);
            Assert.Equal(1, snapshot.Player);
            Assert.Equal("Забито 1 · ход соперника", snapshot.Message);

            var wrong = AfterBreak(RotationConfig.Default);
            // Ball 2 now sits in front of the pocket while the target is still 1. Hitting 2 first
            // is a wrong_first foul: the potted 2 is respotted and nobody scores.
            Arranged(wrong, (0, 0.80f, -0.24f), (2, 1.0f, -0.44f), (1, -0.5f, 0.3f));
            record = Shoot(wrong, 0, Table.Corner, 0.6f);
            Assert.Equal("wrong_first", record.FoulType);
            Assert.Equal(new[] { 2 }, record.Respotted);
            Assert.Contains(wrong.Snapshot().Balls, b => b.Number == 2 && b.InPlay);
            Assert.Equal(new[] { 0, 0 }, wrong.Snapshot().Points);
        }

        [Fact]
        public void ScratchAndSoftShotsAreFouls()
        {
            var scratch = AfterBreak(RotationConfig.Default);
            // The cue ball stands where ball 1 sits in CornerShot, right by the pocket, so a soft
            // corner shot sinks it.
            Arranged(scratch, (0, 1.0f, -0.44f), (1, -0.5f, 0.3f));
            Assert.Equal("scratch", Shoot(scratch, 0, Table.Corner, 0.4f).FoulType);
            var snapshot = scratch.Snapshot();
            Assert.Equal(MatchPhase.BallInHand, snapshot.Phase);
            Assert.Equal("Биток в лузе · соперник ставит с кухни", snapshot.Message);
            // After the scratch seat 1 must place in the kitchen. A spot at x 0.3 is refused as
            // InvalidValue and x -0.8 is accepted, matching the kitchen checks on IsFree in
            // SimulationTests.
            Assert.True(scratch.KitchenPlacement);
            Assert.Equal(MatchCommandResult.InvalidValue, scratch.Apply(1, 1, new MatchCommand { Kind = MatchCommandKind.PlaceCue, CuePosition = new Vector2(0.3f, 0f) }));
            Assert.Equal(MatchCommandResult.Accepted, scratch.Apply(1, 2, new MatchCommand { Kind = MatchCommandKind.PlaceCue, CuePosition = new Vector2(-0.8f, 0f) }));

            var soft = AfterBreak(RotationConfig.Default);
            Arranged(soft, (0, -0.3f, 0f), (1, 0f, 0f), (2, -0.5f, 0.3f));
            // At power 0.05 the cue ball is expected to reach ball 1 but no rail after the
            // contact. That is a no_rail foul, which passes the turn without ball in hand.
            Assert.Equal("no_rail", Shoot(soft, 0, Vector2.right, 0.05f).FoulType);
            Assert.Equal("После касания не было борта · ход соперника", soft.Snapshot().Message);
        }

        [Fact]
        public void ShotClockPassesTheTurnAndThePlayerClockLosesTheRack()
        {
            // A one-second shot clock runs out within 101 steps of aiming. The record marks a
            // timeout rather than a shot, and seat 1 takes over.
            var shotClock = AfterBreak(new RotationConfig { PlayerSeconds = 600, ShotSeconds = 1 });
            for (int i = 0; i < 101; i++) shotClock.Step();
            Assert.True(shotClock.TryTakeShot(out var timeout));
            Assert.False(timeout.WasShot);
            Assert.Equal("shot_timeout", timeout.FoulType);
            Assert.Equal(1, shotClock.Snapshot().Player);

            // Seat 0 scratches, so seat 1 holds ball in hand. Letting seat 1's shot clock run out
            // hands the turn back to seat 0, who then also places the cue ball.
            var inHand = AfterBreak(new RotationConfig { PlayerSeconds = 600, ShotSeconds = 1 });
            Arranged(inHand, (0, 1.0f, -0.44f), (1, -0.5f, 0.3f));
            Shoot(inHand, 0, Table.Corner, 0.4f);
            for (int i = 0; i < 101; i++) inHand.Step();
            Assert.Equal(0, inHand.Snapshot().Player);
            Assert.Equal(MatchPhase.BallInHand, inHand.Snapshot().Phase);

            // With one second on the player clock, the rack ends for seat 1 with reason
            // player_clock. Seat 0's clock is left at exactly zero.
            var playerClock = AfterBreak(new RotationConfig { PlayerSeconds = 1 });
            for (int i = 0; i < 101; i++) playerClock.Step();
            var snapshot = playerClock.Snapshot();
            Assert.Equal(MatchPhase.Finished, snapshot.Phase);
            Assert.Equal("player_clock", snapshot.WinReason);
            Assert.Equal(1, snapshot.Winner);
            Assert.Equal(0f, snapshot.PlayerSeconds[0]);
        }

        [Fact]
        public void FourthPointFinishesTheRack()
        {
            var session = AfterBreak(RotationConfig.Default);
            // Sets seat 0's private points to 3 by reflection, so one counted pot reaches four and
            // finishes the rack. Any later command is then refused as InvalidPhase.
            Table.Private<int[]>(session, "points")[0] = 3;
            Arranged(session, (0, 0.80f, -0.24f), (1, 1.0f, -0.44f), (2, -0.5f, 0.3f));
            Shoot(session, 0, Table.Corner, 0.6f);
            var snapshot = session.Snapshot();
            Assert.Equal(MatchPhase.Finished, snapshot.Phase);
            Assert.Equal(0, snapshot.Winner);
            Assert.Equal("first_to_four", snapshot.WinReason);
            Assert.Equal(MatchCommandResult.InvalidPhase, session.Apply(1, 5, new MatchCommand { Kind = MatchCommandKind.Aim, Direction = Vector2.right }));
        }
    }
}
