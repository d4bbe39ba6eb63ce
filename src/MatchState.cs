/*
 * Lists the match phases, the possible outcomes of applying a command, and the kinds of events and
 * shot highlights, and defines the serializable event record. Each event carries its own number
 * and tick, the acting player, ball and pocket, and the shot parameters.
 */
using System;
using UnityEngine;

namespace Seldavan
{
    public enum MatchPhase { Aiming, ShotInMotion, BallInHand, Finished, Faulted }
    public enum MatchCommandResult { Accepted, Duplicate, Stale, InvalidSeat, InvalidPhase, InvalidValue, Obstructed }
    public enum MatchEventKind { TurnStarted, AimUpdated, ShotCommitted, BallPocketed, CuePlaced, Foul, TurnResolved, MatchFinished, Faulted }
    public enum ShotHighlightKind { Clean, Bank, Kick, Pass, Double, Triple, Skewer }

    [Serializable]
    public struct MatchEvent
    {
        public long Number, Tick;
        public MatchEventKind Kind;
        public int Player, Ball, Pocket;
        public Vector2 Direction, Tip, CuePosition;
        public float Power, Elevation;
    }
}
