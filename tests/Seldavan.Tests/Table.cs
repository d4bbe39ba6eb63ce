/*
 * Shared helpers for the test project: ball layouts, a run-to-rest loop, an open-table snapshot
 * and a reflection read of private fields. Test parallelisation is switched off for the whole
 * assembly, so tests that change process-wide state such as environment variables run one at a
 * time.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Seldavan;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seldavan.Tests
{
    static class Table
    {
        // Every test's files land in a fresh per-user data folder.
        [ModuleInitializer]
        internal static void Isolate() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "seldavan-tests-" + Guid.NewGuid().ToString("N")));

        /// <summary>
        /// Adds balls in argument order with the given numbers and positions; nothing checks for
        /// duplicate numbers.
        /// </summary>
        public static PoolSimulation With(params (int number, float x, float y)[] balls)
        {
            var sim = new PoolSimulation();
            foreach (var b in balls) sim.Balls.Add(new PoolSimulation.Ball { Number = b.number, Position = new Vector2(b.x, b.y) });
            return sim;
        }

        /// <summary>
        /// Shoots with a zero vector and 0 as the last two arguments, then steps at 0.01 until
        /// Settled or 3000 steps. Returns the same simulation so calls can chain.
        /// </summary>
        public static PoolSimulation Run(this PoolSimulation sim, Vector2 direction, float speed)
        {
            sim.Shoot(direction, speed, Vector2.zero, 0f);
            for (int i = 0; i < 3000 && !sim.Settled; i++) sim.Step(0.01f);
            return sim;
        }

        // Ball 1 a short way from the bottom-right pocket, the cue ball behind it on the line to the pocket.
        public static readonly Vector2 Corner = new Vector2(0.707f, -0.707f);
        public static PoolSimulation CornerShot(params (int number, float x, float y)[] others)
        {
            // Extra balls are appended after the cue ball and ball 1.
            var sim = With((0, 0.80f, -0.24f), (1, 1.0f, -0.44f));
            foreach (var b in others) sim.Balls.Add(new PoolSimulation.Ball { Number = b.number, Position = new Vector2(b.x, b.y) });
            return sim;
        }

        /// <summary>
        /// Null score arrays become fresh two-entry zero arrays, one per seat.
        /// </summary>
        public static MatchSnapshot OpenTable(int player = 0, int[] points = null, int[] pots = null) => new MatchSnapshot
        { Player = player, Winner = -1, Phase = MatchPhase.Aiming, Points = points ?? new int[2], Pots = pots ?? new int[2], Message = "" };

        /// <summary>
        /// A wrong field name makes GetField return null, so the GetValue call throws.
        /// </summary>
        public static T Private<T>(object target, string field) =>
            (T)target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(target);
    }
}
