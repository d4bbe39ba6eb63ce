/*
 * Runs a two-seat rotation pool match on a local physics simulation. The constructor racks seven
 * balls and fires an automatic break. After that, the seat on turn sends numbered aim,
 * cue-placement and shot commands through Apply, and each Step advances one fixed step of
 * simulation, player clock and shot clock. When the balls settle, Step scores the shot with
 * AlternatingRotationRules, respots uncounted balls, queues a RotationShotRecord and gives the
 * turn to the other seat. Callers read state through Snapshot, new events through EventsSince and
 * finished shots through TryTakeShot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Seldavan
{
    /// <summary>
    /// Per-match timing and penalty options; the session constructor rejects PlayerSeconds of zero
    /// or less and negative ShotSeconds.
    /// </summary>
    [Serializable]
    public struct RotationConfig
    {
        public int PlayerSeconds;
        /// <summary>
        /// Zero turns the per-shot clock off: Step returns before counting it down.
        /// </summary>
        public int ShotSeconds;
        public RotationScratchPenalty ScratchPenalty;
        public RotationStarterPolicy StarterPolicy;
        /// <summary>
        /// Ten minutes per player, no shot clock, kitchen placement after a scratch.
        /// </summary>
        public static RotationConfig Default => new RotationConfig { PlayerSeconds = 600, ShotSeconds = 0, ScratchPenalty = RotationScratchPenalty.Kitchen, StarterPolicy = RotationStarterPolicy.Alternate };
    }

    /// <summary>
    /// One resolved turn, queued by the session and taken out through TryTakeShot; the score and
    /// ball-state arrays are copies made for this record.
    /// </summary>
    public sealed class RotationShotRecord
    {
        public int Shooter;
        public int TargetBefore;
        public int[] ScoreBefore, ScoreAfter, Potted, Counted, Respotted;
        public string FoulType;
        public float DecisionSeconds, ClockBefore, ClockAfter;
        public MatchCommand Command;
        public MatchBallState[] StateBefore, StateAfter;
        public string[] Combos;
        /// <summary>
        /// Set to false only for shot-clock timeouts, where no shot was played and Command stays
        /// default.
        /// </summary>
        public bool WasShot = true;
    }

    public static class AlternatingRotationRules
    {
        public const string Id = "SELDAVAN_ALTERNATING_ROTATION_0_1";
        /// <summary>
        /// Ball order is 1, 2, 3, 4, 5, 6, then 8, and -1 after 8 marks that no target remains, so
        /// seven balls make up the full sequence.
        /// </summary>
        public static int Next(int number) => number == 8 ? -1 : number == 6 ? 8 : number + 1;

        /// <summary>
        /// Splits one shot's potted balls into those that score and those that go back on the
        /// table, ignoring the cue ball (number 0).
        /// </summary>
        public static void Split(int target, IList<int> potted, bool foul, out int[] counted, out int[] respotted)
        {
            var set = new HashSet<int>();
            foreach (var n in potted) if (n != 0) set.Add(n);
            var c = new List<int>(7);
            // Scoring runs only from the current target through consecutive numbers that were all
            // potted. For example, target 2 with 2, 3 and 5 potted counts 2 and 3, and the walk
            // stops at 4. The n > 0 test stops the walk at the -1 after 8. A foul counts nothing.
            if (!foul) for (int n = target; n > 0 && set.Contains(n); n = Next(n)) c.Add(n);
            var r = new List<int>(7);
            // Every potted object ball not counted is respotted once, even if the simulation
            // listed it twice.
            foreach (var n in potted) if (n != 0 && !c.Contains(n) && !r.Contains(n)) r.Add(n);
            counted = c.ToArray(); respotted = r.ToArray();
        }
    }

    public sealed class AlternatingRotationSession : ILocalMatchSession
    {
        /// <summary>
        /// Cap on buffered events; older ones are dropped, and EventsSince reports that a client
        /// fell behind this window.
        /// </summary>
        const int MaxEvents = 128;
        readonly RotationConfig config;
        readonly string id;
        readonly PoolSimulation simulation = new PoolSimulation();
        readonly List<MatchEvent> events = new List<MatchEvent>(MaxEvents);
        readonly Queue<RotationShotRecord> completed = new Queue<RotationShotRecord>();
        /// <summary>
        /// Highest accepted command number per seat; -1 lets each seat's first command use number
        /// 0.
        /// </summary>
        readonly long[] lastCommand = { -1, -1 };
        readonly float[] clocks = new float[2];
        /// <summary>
        /// points and pots are raised together by each shot's award. target is the next ball that
        /// can score, and winner stays -1 until the match ends.
        /// </summary>
        readonly int[] points = new int[2], pots = new int[2]; int winner = -1, lastPocket = -1, lastScoringBall = -1, target = 1; long tick, nextEvent;
        int[] lastCounted = Array.Empty<int>(), lastRespotted = Array.Empty<int>();
        int player, starter, reportedPockets, lastAward;
        MatchPhase phase = MatchPhase.ShotInMotion;
        float shotSeconds, decisionSeconds, clockBefore;
        string message = "Автоматическое разбитие", winReason, foulType;
        /// <summary>
        /// breaking stays true only through the automatic break, which pauses the player clocks.
        /// kitchenPlacement limits where the next PlaceCue may put the cue ball.
        /// </summary>
        bool breaking = true, kitchenPlacement;
        Vector2 aimDirection = Vector2.right, aimTip;
        /// <summary>
        /// Captured by the Shoot command so FinishShot can record the command, scores, ball states
        /// and clock as they were before the shot.
        /// </summary>
        MatchCommand committed;
        MatchBallState[] stateBefore;
        int[] scoreBefore;

        public long TickNumber => tick; public int Starter => starter; public bool KitchenPlacement => kitchenPlacement;
        public int TotalShots { get; private set; } public int FoulCount { get; private set; } public int DoubleCount { get; private set; } public int TripleCount { get; private set; }

        /// <summary>
        /// Starts already in motion: the break is shot at once, with no command, and firstPlayer
        /// takes the first turn after it settles.
        /// </summary>
        public AlternatingRotationSession(string matchId, int firstPlayer, RotationConfig options)
        {
            if (string.IsNullOrWhiteSpace(matchId)) throw new ArgumentException("Match id required", nameof(matchId));
            if (firstPlayer < 0 || firstPlayer > 1) throw new ArgumentOutOfRangeException(nameof(firstPlayer));
            if (options.PlayerSeconds <= 0 || options.ShotSeconds < 0) throw new ArgumentOutOfRangeException(nameof(options));
            id = matchId; config = options; player = starter = firstPlayer;
            clocks[0] = clocks[1] = options.PlayerSeconds; shotSeconds = options.ShotSeconds;
            simulation.Rack(7); simulation.Shoot(Vector2.right, 3.2f, Vector2.zero, 0f);
        }

        /// <summary>
        /// Hands out finished turn records in the order they were resolved, removing each one from
        /// the queue.
        /// </summary>
        public bool TryTakeShot(out RotationShotRecord record)
        { if (completed.Count == 0) { record = null; return false; } record = completed.Dequeue(); return true; }

        /// <summary>
        /// Checks seat, command order, turn and phase before the command kind, so a valid command
        /// from the wrong seat or phase is rejected without being examined.
        /// </summary>
        public MatchCommandResult Apply(int seat, long number, MatchCommand command)
        {
            // Numbers must rise per seat: a lower one is Stale and a repeat of the last accepted
            // one is Duplicate.
            if (seat < 0 || seat > 1) return MatchCommandResult.InvalidSeat; if (number < 0 || number < lastCommand[seat]) return MatchCommandResult.Stale;
            if (number == lastCommand[seat]) return MatchCommandResult.Duplicate; if (seat != player || (phase != MatchPhase.Aiming && phase != MatchPhase.BallInHand)) return MatchCommandResult.InvalidPhase;
            switch (command.Kind)
            {
                case MatchCommandKind.Aim:
                    if (phase != MatchPhase.Aiming || !ValidDirection(command.Direction) || !ValidTip(command.Tip)) return MatchCommandResult.InvalidValue;
                    aimDirection = command.Direction; aimTip = command.Tip; Emit(MatchEventKind.AimUpdated, player); break;
                case MatchCommandKind.PlaceCue:
                    if (phase != MatchPhase.BallInHand) return MatchCommandResult.InvalidPhase;
                    // In kitchen placement, IsFree gets the flag, so a free spot outside the
                    // allowed area can still be refused. A valid placement ends ball in hand and
                    // moves to Aiming.
                    if (!Finite(command.CuePosition.x) || !Finite(command.CuePosition.y) || !simulation.IsFree(command.CuePosition, kitchenPlacement)) return MatchCommandResult.InvalidValue;
                    simulation.Cue.Position = command.CuePosition; simulation.Cue.InPlay = true; kitchenPlacement = false; phase = MatchPhase.Aiming; Emit(MatchEventKind.CuePlaced, player, position: command.CuePosition); break;
                case MatchCommandKind.Shoot:
                    if (phase != MatchPhase.Aiming) return MatchCommandResult.InvalidPhase;
                    if (!ValidDirection(command.Direction) || !ValidTip(command.Tip) || !Finite(command.Power) || command.Power < .01f || command.Power > 1f || !Finite(command.Elevation) || command.Elevation < 0 || command.Elevation > 55) return MatchCommandResult.InvalidValue;
                    // Score, ball states and clock are saved before the simulation moves, because
                    // FinishShot compares against them only after the balls settle.
                    committed = command; scoreBefore = (int[])points.Clone(); stateBefore = BallStates(); clockBefore = clocks[player];
                    simulation.Shoot(command.Direction, PoolSimulation.ShotSpeed(command.Power), command.Tip, command.Elevation);
                    aimDirection = command.Direction; aimTip = Vector2.zero; phase = MatchPhase.ShotInMotion; reportedPockets = 0;
                    Emit(MatchEventKind.ShotCommitted, player, direction: command.Direction, tip: command.Tip, power: command.Power, elevation: command.Elevation); break;
                default: return MatchCommandResult.InvalidValue;
            }
            // Only accepted commands advance the sequence, so a rejected number can be sent again.
            lastCommand[seat] = number; return MatchCommandResult.Accepted;
        }

        /// <summary>
        /// Advances the match by one fixed step; does nothing once it is Finished or Faulted.
        /// </summary>
        public void Step()
        {
            if (phase == MatchPhase.Finished || phase == MatchPhase.Faulted) return; tick++;
            if (!breaking)
            {
                // The player on turn loses time on every step after the break, while the balls
                // roll as well as while deciding, and loses the match at zero.
                clocks[player] = Mathf.Max(0, clocks[player] - MatchSession.FixedStep);
                if (clocks[player] <= 0) { LoseOnClock(); return; }
            }
            if (phase == MatchPhase.ShotInMotion)
            {
                simulation.Step(MatchSession.FixedStep);
                // An airborne cue ball past a cushion by more than one radius is taken out of play
                // and stopped, which FinishShot later treats as off the table.
                if (!breaking && simulation.Cue.InPlay && simulation.Cue.Height > PoolSimulation.Ball.Radius * .75f && (Mathf.Abs(simulation.Cue.Position.x) > PoolSimulation.HalfLength + PoolSimulation.Ball.Radius || Mathf.Abs(simulation.Cue.Position.y) > PoolSimulation.HalfWidth + PoolSimulation.Ball.Radius)) { simulation.Cue.InPlay = false; simulation.Cue.Velocity = Vector2.zero; }
                // Pockets are reported as they happen, each once, by tracking how many of the
                // simulation's entries were already emitted; break pots are not reported.
                if (!breaking) while (reportedPockets < simulation.Pocketed.Count) { var p = simulation.Pocketed[reportedPockets++]; Emit(MatchEventKind.BallPocketed, player, p.Number, p.Pocket); }
                if (simulation.Settled) { if (breaking) FinishBreak(); else FinishShot(); }
                return;
            }
            decisionSeconds += MatchSession.FixedStep;
            // The shot clock only runs while not in motion, and when it reaches zero the turn is
            // lost as a foul.
            if (config.ShotSeconds == 0) return; shotSeconds = Mathf.Max(0, shotSeconds - MatchSession.FixedStep); if (shotSeconds > 0) return;
            int shooter = player; FoulCount++; foulType = "shot_timeout"; lastAward = 0; lastCounted = lastRespotted = Array.Empty<int>(); message = "Время на удар вышло · ход соперника";
            // ClockBefore rebuilds the clock at turn start: the player clock and decisionSeconds
            // move by the same step, so 280 left after 20 decision seconds gives 300.
            completed.Enqueue(new RotationShotRecord { WasShot = false, Shooter = shooter, TargetBefore = target, ScoreBefore = (int[])points.Clone(), ScoreAfter = (int[])points.Clone(), Potted = Array.Empty<int>(), Counted = Array.Empty<int>(), Respotted = Array.Empty<int>(), FoulType = foulType, DecisionSeconds = decisionSeconds, ClockBefore = clocks[shooter] + decisionSeconds, ClockAfter = clocks[shooter], StateBefore = BallStates(), StateAfter = BallStates(), Combos = Array.Empty<string>() });
            // Timing out during ball in hand passes ball in hand to the opponent.
            Emit(MatchEventKind.Foul, shooter); Emit(MatchEventKind.TurnResolved, shooter); CompleteTurn(phase == MatchPhase.BallInHand);
        }

        /// <summary>
        /// Break pots never score: every potted object ball is respotted and the target stays 1.
        /// </summary>
        void FinishBreak()
        {
            breaking = false; var potted = new List<int>();
            foreach (var p in simulation.Pocketed) if (p.Number != 0) potted.Add(p.Number);
            // Respotting comes first, so the default cue spot is checked against the respotted
            // balls. If that spot is taken, the next player places the cue in the kitchen.
            Respot(potted); if (!simulation.Cue.InPlay) { if (simulation.IsFree(new Vector2(-.56f, 0))) { simulation.Cue.InPlay = true; simulation.Cue.Position = new Vector2(-.56f, 0); } else kitchenPlacement = true; }
            simulation.ResetShot(); phase = simulation.Cue.InPlay ? MatchPhase.Aiming : MatchPhase.BallInHand; message = "Цель №1"; shotSeconds = config.ShotSeconds; Emit(MatchEventKind.TurnStarted, player);
        }

        /// <summary>
        /// Resolves a settled shot: finds any foul, scores consecutive target balls, respots the
        /// rest, records the turn and either ends the match or passes the turn.
        /// </summary>
        void FinishShot()
        {
            int shooter = player, shot = TotalShots++;
            var potted = new List<int>(); foreach (var p in simulation.Pocketed) potted.Add(p.Number);
            // A scratch is any cue ball out of play. It counts as off the table when the cue was
            // never pocketed. The no-rail check applies only when a ball was hit and nothing
            // dropped.
            bool scratch = !simulation.Cue.InPlay, cueOff = scratch && !potted.Contains(0), firstWrong = simulation.FirstContact != target,
                 noRail = simulation.FirstContact >= 0 && !simulation.RailAfterContact && potted.Count == 0;
            // Only the first matching foul is recorded, in the order: off table, scratch, wrong
            // first contact, no rail.
            foulType = cueOff ? "cue_off_table" : scratch ? "scratch" : firstWrong ? "wrong_first" : noRail ? "no_rail" : null;
            bool foul = foulType != null;
            AlternatingRotationRules.Split(target, potted, foul, out lastCounted, out lastRespotted);
            Respot(lastRespotted);
            lastAward = lastCounted.Length;
            lastScoringBall = lastPocket = -1;
            // The loop keeps overwriting, so the last counted ball and its pocket are the ones
            // reported.
            foreach (var n in lastCounted) foreach (var p in simulation.Pocketed) if (p.Number == n) { lastScoringBall = n; lastPocket = p.Pocket; }
            points[shooter] += lastAward; pots[shooter] += lastAward;
            // The target moves once per counted ball: from target 2 with 2 and 3 counted, it
            // becomes 4.
            for (int i = 0; i < lastCounted.Length; i++) target = AlternatingRotationRules.Next(target);
            if (foul) { FoulCount++; Emit(MatchEventKind.Foul, shooter); }
            if (lastAward == 2) DoubleCount++; if (lastAward >= 3) TripleCount++;
            var combos = new List<string>();
            if (lastAward >= 3) combos.Add("triple_or_more"); else if (lastAward == 2) combos.Add("double");
            if (lastAward == 7) combos.Add("seven_in_one_shot");
            if (lastAward > 0)
                foreach (var h in ShotHighlights.Collect(simulation))
                {
                    if (h == ShotHighlightKind.Bank) combos.Add("bank");
                    else if (h == ShotHighlightKind.Kick) combos.Add("kick");
                    else if (h == ShotHighlightKind.Pass) combos.Add("pass");
                    else if (h == ShotHighlightKind.Skewer) combos.Add("skewer");
                }
            completed.Enqueue(new RotationShotRecord
            {
                Shooter = shooter, TargetBefore = TargetForScore(scoreBefore[0] + scoreBefore[1]),
                ScoreBefore = scoreBefore, ScoreAfter = (int[])points.Clone(), Potted = potted.ToArray(), Counted = (int[])lastCounted.Clone(),
                Respotted = (int[])lastRespotted.Clone(), FoulType = foulType, DecisionSeconds = decisionSeconds, ClockBefore = clockBefore,
                ClockAfter = clocks[shooter], Command = committed, StateBefore = stateBefore, StateAfter = BallStates(), Combos = combos.ToArray()
            });
            // Four points win, since seven balls are in play. An exhausted target also ends the
            // match.
            if (points[shooter] >= 4 || target < 0)
            {
                // The seat with more points wins; the opponent holds at most three here, or the
                // match would already have ended.
                winner = points[0] <= points[1] ? 1 : 0; winReason = points[shooter] >= 4 ? "first_to_four" : "all_balls"; phase = MatchPhase.Finished;
                message = "Партия завершена"; Emit(MatchEventKind.TurnResolved, shooter); Emit(MatchEventKind.MatchFinished, winner); return;
            }
            message = foul ? FoulMessage(foulType) : lastAward == 0 ? "Без забитого шара · ход соперника" : "Забито " + lastAward + " · ход соперника";
            // The turn passes after every shot that does not end the match, whether or not the
            // shooter scored.
            Emit(MatchEventKind.TurnResolved, shooter); CompleteTurn(scratch);
        }

        /// <summary>
        /// Maps balls scored so far to the current target: 0 gives 1, 5 gives 6 and 6 gives 8,
        /// matching Next.
        /// </summary>
        static int TargetForScore(int scored) => scored < 6 ? scored + 1 : 8;

        static string FoulMessage(string type)
        {
            switch (type)
            {
                case "scratch": return "Биток в лузе · соперник ставит с кухни";
                case "cue_off_table": return "Биток за столом · соперник ставит с кухни";
                case "wrong_first": return "Неверное первое касание · ход соперника";
                default: return "После касания не было борта · ход соперника";
            }
        }

        /// <summary>
        /// Gives the turn to the other seat and resets aim, shot clock and decision time. A scratch
        /// grants ball in hand, limited to the kitchen only under the Kitchen penalty.
        /// </summary>
        void CompleteTurn(bool scratch = false)
        {
            player = 1 - player; phase = scratch ? MatchPhase.BallInHand : MatchPhase.Aiming;
            kitchenPlacement = scratch && config.ScratchPenalty == RotationScratchPenalty.Kitchen;
            aimDirection = Vector2.right; aimTip = Vector2.zero; shotSeconds = config.ShotSeconds; decisionSeconds = 0;
            Emit(MatchEventKind.TurnStarted, player);
        }

        /// <summary>
        /// Running out of player time is recorded as a foul and ends the match for the opponent.
        /// </summary>
        void LoseOnClock()
        {
            int loser = player; winner = 1 - loser; winReason = "player_clock"; foulType = "player_clock"; FoulCount++; phase = MatchPhase.Finished;
            message = "Время игрока истекло"; Emit(MatchEventKind.Foul, loser); Emit(MatchEventKind.MatchFinished, winner);
        }

        /// <summary>
        /// Puts each listed ball back on the table at the first free grid spot, clearing its motion
        /// and spin; unknown numbers are skipped.
        /// </summary>
        void Respot(IEnumerable<int> numbers)
        {
            foreach (int number in numbers)
            {
                var ball = simulation.Balls.Find(b => b.Number == number); if (ball == null) continue;
                ball.InPlay = false; ball.Velocity = Vector2.zero; ball.Height = ball.VerticalVelocity = ball.SideSpin = ball.TopSpin = 0;
                for (int i = 0; i < 500; i++)
                {
                    // Candidates fill columns of 11 from x = .54 toward the other end, rows spaced
                    // 2.1 radii from -5 to +5. For example, i = 12 is the second column, second
                    // row.
                    Vector2 position = new Vector2(.54f - i / 11 * PoolSimulation.Ball.Radius * 2.1f, (i % 11 - 5) * PoolSimulation.Ball.Radius * 2.1f);
                    if (simulation.Cue.InPlay && Vector2.Distance(position, simulation.Cue.Position) < PoolSimulation.Ball.Radius * 2.1f) continue;
                    if (simulation.IsFree(position)) { ball.Position = position; ball.InPlay = true; break; }
                }
                // InPlay turns true only on a successful placement, so this throws when none of
                // the 500 spots worked.
                if (!ball.InPlay) throw new InvalidOperationException("No safe respot position for ball " + number);
            }
        }

        /// <summary>
        /// Arrays are cloned so callers cannot change session state through the snapshot.
        /// </summary>
        public MatchSnapshot Snapshot() => new MatchSnapshot
        {
            MatchId = id, ProtocolVersion = MatchSession.ProtocolVersion, PhysicsVersion = MatchSession.PhysicsVersion, Tick = tick, LastEvent = nextEvent, Phase = phase, Player = player, AimDirection = aimDirection, AimTip = aimTip, TurnSeconds = shotSeconds,
            Points = (int[])points.Clone(), Pots = (int[])pots.Clone(), Break = breaking, Winner = winner, Draw = false, Message = message,
            LastAward = lastAward, LastPots = lastCounted.Length, LastPocket = lastPocket, LastScoringBall = lastScoringBall, Balls = BallStates(),
            RulesetId = AlternatingRotationRules.Id, TargetBall = target, PlayerSeconds = (float[])clocks.Clone(), ShotSeconds = shotSeconds,
            Starter = starter, WinReason = winReason, FoulType = foulType, LastCounted = (int[])lastCounted.Clone(), LastRespotted = (int[])lastRespotted.Clone()
        };

        MatchBallState[] BallStates()
        {
            var result = new MatchBallState[simulation.Balls.Count];
            for (int i = 0; i < result.Length; i++) { var b = simulation.Balls[i]; result[i] = new MatchBallState { Number = b.Number, Position = b.Position, Velocity = b.Velocity, Height = b.Height, InPlay = b.InPlay }; }
            return result;
        }

        /// <summary>
        /// Fills output with buffered events newer than lastSeen. It returns false, with output
        /// empty, when lastSeen is impossible or older than the buffer still holds.
        /// </summary>
        public bool EventsSince(long lastSeen, List<MatchEvent> output)
        {
            if (output == null) throw new ArgumentNullException(nameof(output)); output.Clear();
            // With events 5 to 132 kept, lastSeen 4 is accepted and 3 is not, since event 4 is
            // gone.
            if (lastSeen < 0 || lastSeen > nextEvent || (events.Count > 0 && lastSeen < events[0].Number - 1)) return false;
            foreach (var e in events) if (e.Number > lastSeen) output.Add(e); return true;
        }

        /// <summary>
        /// Event numbers start at 1 and rise by one; when the buffer exceeds its cap, the oldest
        /// event is dropped.
        /// </summary>
        void Emit(MatchEventKind kind, int seat, int ball = -1, int pocket = -1, Vector2 direction = default, Vector2 tip = default, float power = 0, Vector2 position = default, float elevation = 0)
        {
            events.Add(new MatchEvent { Number = ++nextEvent, Tick = tick, Kind = kind, Player = seat, Ball = ball, Pocket = pocket, Direction = direction, Tip = tip, Power = power, CuePosition = position, Elevation = elevation });
            if (events.Count > MaxEvents) events.RemoveAt(0);
        }

        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Accepts only near-unit vectors, with squared length between 0.98 and 1.02.
        /// </summary>
        static bool ValidDirection(Vector2 value) => Finite(value.x) && Finite(value.y) && value.sqrMagnitude >= .98f && value.sqrMagnitude <= 1.02f;
        /// <summary>
        /// The cue tip offset may be at most 0.82 from the centre.
        /// </summary>
        static bool ValidTip(Vector2 value) => Finite(value.x) && Finite(value.y) && value.sqrMagnitude <= .82f * .82f;
    }
}
