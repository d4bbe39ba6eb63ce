/*
 * Runs one authoritative two-seat pool match in fixed 0.01 steps. Apply checks numbered per-seat
 * commands against the current phase and seat. Step advances either the ball simulation or the
 * turn clock, and Snapshot copies state out for clients. Every state change goes through Emit as a
 * numbered event in a bounded buffer, which EventsSince replays to clients that fell behind.
 * PoolSimulation holds the balls and CompetitiveRules holds turn and score state, and the session
 * picks its next phase from their results. MatchHost keys sessions by id and steps them all,
 * faulting any session whose Step throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Seldavan
{
    /// <summary>
    /// A serializable copy of session state for sending. Snapshot fills it from the session,
    /// simulation and rules, cloning the score arrays so later play cannot change a snapshot
    /// already taken.
    /// </summary>
    [Serializable]
    public sealed class MatchSnapshot
    {
        public string MatchId;
        public int ProtocolVersion;
        public int PhysicsVersion;
        public long Tick;
        /// <summary>
        /// Number of the newest event emitted; a client can pass it back as lastSeen to
        /// EventsSince.
        /// </summary>
        public long LastEvent;
        public MatchPhase Phase;
        public int Player;
        public Vector2 AimDirection;
        public Vector2 AimTip;
        public float TurnSeconds;
        public int[] Points;
        public int[] Pots;
        public bool Break;
        public int Winner;
        public bool Draw;
        public string Message;
        public int LastAward;
        public int LastPots;
        public int LastPocket;
        public int LastScoringBall;
        public MatchBallState[] Balls;
        public string RulesetId;
        public int TargetBall;
        public float[] PlayerSeconds;
        public float ShotSeconds;
        public int Starter;
        public string WinReason;
        public string FoulType;
        public int[] LastCounted;
        public int[] LastRespotted;
    }

    public sealed class MatchSession : ILocalMatchSession
    {
        public const float FixedStep = 0.01f;
        public const float TurnDuration = 60f;
        public const int ProtocolVersion = 2;
        public const int PhysicsVersion = 2;
        /// <summary>
        /// Only the newest 128 events are kept; the oldest is dropped first.
        /// </summary>
        private const int MaxEvents = 128;
        public string Id { get; }
        public MatchPhase Phase => phase;
        public long TickNumber => tick;
        public int CurrentPlayer => rules.Player;
        public bool Faulted => faulted;

        private readonly PoolSimulation simulation = new PoolSimulation();
        private readonly CompetitiveRules rules = new CompetitiveRules();
        /// <summary>
        /// Last accepted command number per seat. The initial -1 lets a first command numbered 0 be
        /// accepted.
        /// </summary>
        private readonly long[] lastCommand = { -1, -1 };
        private readonly List<MatchEvent> events = new List<MatchEvent>(MaxEvents);
        private long tick, nextEvent;
        private Vector2 aimDirection = Vector2.right;
        /// <summary>
        /// How many entries of simulation.Pocketed have already been emitted during the current
        /// shot. It is reset to 0 when a shot is committed.
        /// </summary>
        private int reportedPockets;
        private readonly float turnDuration;
        private float turnSeconds;
        private Vector2 aimTip;
        private MatchPhase phase;
        private bool faulted;

        /// <summary>
        /// The breaker must be seat 0 or 1, and the turn length a finite positive number of
        /// seconds. The rack and rules are reset before TurnStarted becomes event 1.
        /// </summary>
        public MatchSession(string id, int breaker = 0, int objectBallCount = 7, float secondsPerTurn = TurnDuration)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Match id required", nameof(id));
            if (breaker < 0 || breaker > 1) throw new ArgumentOutOfRangeException(nameof(breaker));
            if (float.IsNaN(secondsPerTurn) || float.IsInfinity(secondsPerTurn) || secondsPerTurn <= 0f) throw new ArgumentOutOfRangeException(nameof(secondsPerTurn));
            Id = id; turnDuration = turnSeconds = secondsPerTurn;
            simulation.Rack(objectBallCount);
            rules.Restart(breaker);
            Emit(MatchEventKind.TurnStarted, breaker);
        }

        public MatchCommandResult Apply(int seat, long commandNumber, MatchCommand command)
        {
            if (seat < 0 || seat > 1) return MatchCommandResult.InvalidSeat;
            // Command numbers strictly increase per seat. Repeating the last accepted number gives
            // Duplicate; a lower or negative one gives Stale. For example, after 5 is accepted, 5
            // is Duplicate, 4 is Stale, and 7 may be accepted.
            if (commandNumber < 0) return MatchCommandResult.Stale;
            if (commandNumber == lastCommand[seat]) return MatchCommandResult.Duplicate;
            if (commandNumber < lastCommand[seat]) return MatchCommandResult.Stale;
            // Only the seat whose turn it is may act, and only while aiming or placing the cue
            // ball.
            if ((phase != MatchPhase.Aiming && phase != MatchPhase.BallInHand) || seat != rules.Player)
                return MatchCommandResult.InvalidPhase;
            MatchCommandResult result;
            switch (command.Kind)
            {
                case MatchCommandKind.Aim:
                    // Aim is accepted only in Aiming, not during ball in hand. It changes the
                    // shown aim but moves no balls.
                    result = phase == MatchPhase.Aiming && ValidDirection(command.Direction) && ValidTip(command.Tip)
                        ? MatchCommandResult.Accepted : MatchCommandResult.InvalidValue;
                    if (result == MatchCommandResult.Accepted)
                    {
                        aimDirection = command.Direction;
                        aimTip = command.Tip;
                        Emit(MatchEventKind.AimUpdated, seat, direction: command.Direction, tip: command.Tip);
                    }
                    break;
                case MatchCommandKind.PlaceCue:
                    if (phase != MatchPhase.BallInHand) return MatchCommandResult.InvalidPhase;
                    // The position must be finite and pass simulation.IsFree, which also receives
                    // whether this is the break. The phase then returns to Aiming.
                    if (!Finite(command.CuePosition.x) || !Finite(command.CuePosition.y) || !simulation.IsFree(command.CuePosition, rules.Break)) return MatchCommandResult.InvalidValue;
                    simulation.Cue.Position = command.CuePosition; simulation.Cue.InPlay = true;
                    rules.PlacedCue(); phase = MatchPhase.Aiming;
                    Emit(MatchEventKind.CuePlaced, seat, cuePosition: command.CuePosition);
                    result = MatchCommandResult.Accepted;
                    break;
                case MatchCommandKind.Shoot:
                    if (phase != MatchPhase.Aiming) return MatchCommandResult.InvalidPhase;
                    // Power must be in 0.01..1 and is turned into a speed by
                    // PoolSimulation.ShotSpeed; elevation must be in 0..55.
                    if (!ValidDirection(command.Direction) || !ValidTip(command.Tip) || !Finite(command.Power) ||
                        command.Power < 0.01f || command.Power > 1f || !Finite(command.Elevation) || command.Elevation < 0f || command.Elevation > 55f)
                        return MatchCommandResult.InvalidValue;
                    // rules.BeginShot is called while the simulation is still in its pre-shot
                    // state, before simulation.Shoot moves anything.
                    rules.BeginShot(simulation);
                    simulation.Shoot(command.Direction, PoolSimulation.ShotSpeed(command.Power), command.Tip, command.Elevation);
                    aimDirection = command.Direction; aimTip = Vector2.zero;
                    phase = MatchPhase.ShotInMotion; reportedPockets = 0;
                    Emit(MatchEventKind.ShotCommitted, seat, direction: command.Direction, tip: command.Tip, power: command.Power, elevation: command.Elevation);
                    result = MatchCommandResult.Accepted;
                    break;
                default: return MatchCommandResult.InvalidValue;
            }
            if (result == MatchCommandResult.Accepted) lastCommand[seat] = commandNumber; // declined действия можно повторить с тем же id
            return result;
        }

        public void Step()
        {
            // Finished and Faulted sessions are frozen, including the tick counter.
            if (phase == MatchPhase.Finished || phase == MatchPhase.Faulted) return;
            tick++;
            if (phase == MatchPhase.ShotInMotion)
            {
                simulation.Step(FixedStep);
                // Emits each new pocketing once, in order, even though many steps pass during one
                // shot.
                while (reportedPockets < simulation.Pocketed.Count)
                {
                    var pocket = simulation.Pocketed[reportedPockets++];
                    Emit(MatchEventKind.BallPocketed, rules.Player, ball: pocket.Number, pocket: pocket.Pocket);
                }
                if (simulation.Settled)
                {
                    // Captured before Resolve so that the Foul and TurnResolved events name the
                    // seat that shot.
                    var playerBefore = rules.Player;
                    rules.Resolve(simulation);
                    if (rules.BallInHand) Emit(MatchEventKind.Foul, playerBefore);
                    Emit(MatchEventKind.TurnResolved, playerBefore);
                    // Finished takes priority over BallInHand, which takes priority over Aiming.
                    // Aim and the turn clock reset for the new turn.
                    phase = rules.Finished ? MatchPhase.Finished : rules.BallInHand ? MatchPhase.BallInHand : MatchPhase.Aiming;
                    aimDirection = Vector2.right; aimTip = Vector2.zero; turnSeconds = turnDuration;
                    Emit(rules.Finished ? MatchEventKind.MatchFinished : MatchEventKind.TurnStarted, rules.Player);
                }
                return;
            }
            // The turn clock runs only outside a shot in motion. With 60 seconds at 0.01 per step,
            // about 6000 steps pass before TimeOut; the clamp stops it going below 0.
            turnSeconds = Mathf.Max(0f, turnSeconds - FixedStep);
            if (turnSeconds > 0f) return;
            rules.TimeOut();
            phase = rules.BallInHand ? MatchPhase.BallInHand : MatchPhase.Aiming;
            aimDirection = Vector2.right; aimTip = Vector2.zero; turnSeconds = turnDuration;
            // The expired turn is reported for the seat opposite the one rules now names, followed
            // by TurnStarted for the current seat.
            Emit(MatchEventKind.TurnResolved, 1 - rules.Player);
            Emit(MatchEventKind.TurnStarted, rules.Player);
        }

        public MatchSnapshot Snapshot()
        {
            // Ball states are copied into a new array, so the snapshot does not hold the
            // simulation's list.
            var balls = new MatchBallState[simulation.Balls.Count];
            for (var i = 0; i < balls.Length; i++)
            {
                var ball = simulation.Balls[i];
                balls[i] = new MatchBallState { Number = ball.Number, Position = ball.Position, Velocity = ball.Velocity, Height = ball.Height, InPlay = ball.InPlay };
            }
            return new MatchSnapshot {
                MatchId = Id, ProtocolVersion = ProtocolVersion, PhysicsVersion = PhysicsVersion, Tick = tick, LastEvent = nextEvent,
                Phase = phase, Player = rules.Player, AimDirection = aimDirection, AimTip = aimTip, TurnSeconds = turnSeconds,
                Points = (int[])rules.Points.Clone(), Pots = (int[])rules.Pots.Clone(), Break = rules.Break, Winner = rules.Winner,
                Draw = rules.Draw, Message = rules.Message, LastAward = rules.LastAward, LastPots = rules.LastPots,
                LastPocket = rules.LastPocket, LastScoringBall = rules.LastScoringBall, Balls = balls
            };
        }

        public bool EventsSince(long lastSeen, List<MatchEvent> output)
        {
            if (output == null) throw new ArgumentNullException(nameof(output));
            output.Clear();
            // Returns false when lastSeen is negative, ahead of nextEvent, or older than the
            // buffer covers. Example: after 200 events the buffer holds 73..200. lastSeen 72
            // returns all 128, lastSeen 71 returns false, and lastSeen 200 returns true with
            // nothing added.
            if (lastSeen < 0 || lastSeen > nextEvent || (events.Count > 0 && lastSeen < events[0].Number - 1)) return false;
            foreach (var record in events) if (record.Number > lastSeen) output.Add(record);
            return true;
        }

        /// <summary>
        /// Called by MatchHost.StepAll when Step throws. The Faulted phase makes Step return at
        /// once and Apply answer InvalidPhase.
        /// </summary>
        internal void Fault()
        {
            faulted = true; phase = MatchPhase.Faulted;
            Emit(MatchEventKind.Faulted, rules.Player);
        }

        private void Emit(MatchEventKind kind, int player, int ball = -1, int pocket = -1, Vector2 direction = default, Vector2 tip = default, float power = 0f, Vector2 cuePosition = default, float elevation = 0f)
        {
            events.Add(new MatchEvent {
                Number = ++nextEvent, Tick = tick, Kind = kind, Player = player, Ball = ball, Pocket = pocket,
                Direction = direction, Tip = tip, Power = power, CuePosition = cuePosition, Elevation = elevation
            });
            // Dropping only the oldest keeps the buffered event numbers contiguous, which the gap
            // check in EventsSince relies on.
            if (events.Count > MaxEvents) events.RemoveAt(0);
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Direction must be roughly unit length, with squared length 0.98..1.02: (1,0) passes and
        /// (0.5,0) fails.
        /// </summary>
        private static bool ValidDirection(Vector2 value) { return Finite(value.x) && Finite(value.y) && value.sqrMagnitude >= 0.98f && value.sqrMagnitude <= 1.02f; }
        /// <summary>
        /// The tip offset must lie within radius 0.82 of the centre.
        /// </summary>
        private static bool ValidTip(Vector2 value) { return Finite(value.x) && Finite(value.y) && value.sqrMagnitude <= 0.82f * 0.82f; }
    }

    /// <summary>
    /// Creates sessions with the default ball count and turn length, and refuses a duplicate id.
    /// </summary>
    public sealed class MatchHost
    {
        private readonly Dictionary<string, MatchSession> sessions = new Dictionary<string, MatchSession>();
        public int Count => sessions.Count;

        public MatchSession Create(string id, int breaker = 0)
        {
            if (sessions.ContainsKey(id)) throw new InvalidOperationException("Match already exists");
            var session = new MatchSession(id, breaker);
            sessions.Add(id, session);
            return session;
        }

        public bool TryGet(string id, out MatchSession session) { return sessions.TryGetValue(id, out session); }
        public bool Remove(string id) { return sessions.Remove(id); }

        public void StepAll(Action<string, Exception> onFault = null)
        {
            foreach (var item in sessions)
            {
                // A faulted session is skipped. An exception from Step faults the session and goes
                // to onFault, whose own exceptions are swallowed so the remaining sessions still
                // step.
                if (item.Value.Faulted) continue;
                try { item.Value.Step(); }
                catch (Exception error) { item.Value.Fault(); if (onFault != null) { try { onFault(item.Key, error); } catch { } } }
            }
        }
    }
}
