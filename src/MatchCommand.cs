/*
 * Serializable data for one player command (aim, shoot or place the cue ball) and for one ball's
 * position, velocity, height and in-play flag.
 */
using System;
using UnityEngine;

namespace Seldavan
{
    public enum MatchCommandKind { Aim, Shoot, PlaceCue }

    [Serializable]
    public struct MatchCommand
    {
        public MatchCommandKind Kind;
        public Vector2 Direction, Tip, CuePosition;
        public float Power, Elevation;
    }

    [Serializable]
    public struct MatchBallState
    {
        public int Number;
        public Vector2 Position;
        public Vector2 Velocity;
        public float Height;
        public bool InPlay;
    }
}
