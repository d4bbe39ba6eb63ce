/*
 * Declares the option sets for rotation fouls, the starting player and bot strength, plus the
 * fields a bot shot plan carries.
 */
using UnityEngine;

namespace Seldavan
{
    public enum RotationScratchPenalty { Kitchen, FullTable }
    public enum RotationStarterPolicy { Alternate, First, Second, Random }

    public enum BotDifficulty { Beginner, Regular, Strong }

    public struct BotShotPlan
    {
        public int Ball, Pocket;
        public Vector2 Direction;
        public float Score, Strength;
    }
}
