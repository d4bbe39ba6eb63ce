/*
 * Simulates one pool shot at a time on a flat table centred on the origin with six pockets, and
 * records what happened during the shot. Rack lays out the cue ball and the object balls. Shoot
 * clears the previous shot's records and gives the cue ball velocity, spin and an optional hop.
 * The caller then calls Step repeatedly until Settled. Each Step moves balls, applies spin,
 * friction and gravity, checks pockets and cushions, then separates and bounces overlapping pairs
 * while filling the contact records. ShotHighlights.Collect reads those records after the shot to
 * choose highlight kinds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Seldavan
{
    /// <summary>
    /// Deterministic shot simulation for the pool table. Distances are in metres.
    /// </summary>
    public sealed class PoolSimulation
    {
        /// <summary>
        /// Ball radius. Colliding balls are pushed apart to twice this distance, and cushions stop
        /// a ball's centre this far inside the table edge.
        /// </summary>
        public const float Radius = 0.028575f;
        /// <summary>
        /// Half the table's extent along x and y. Pockets sit at its four corners and at the middle
        /// of both long sides.
        /// </summary>
        public const float HalfLength = 1.12f;
        public const float HalfWidth = 0.56f;
        public const float MinimumShotSpeed = 0.2f;
        public const float MaximumShotSpeed = 4.2f;

        /// <summary>
        /// Power is clamped to 0..1 and curved by the exponent 1.25 before mapping onto the speed
        /// range. For example, power 0.5 gives 0.5^1.25 ≈ 0.42, so the speed is 0.2 + 4 × 0.42 ≈
        /// 1.88.
        /// </summary>
        public static float ShotSpeed(float power) =>
            Mathf.Lerp(MinimumShotSpeed, MaximumShotSpeed, Mathf.Pow(Mathf.Clamp01(power), 1.25f));

        /// <summary>
        /// Inverse of ShotSpeed, since 0.8 is 1/1.25. A speed of 1.88 maps back to 0.42^0.8 ≈ 0.5.
        /// InverseLerp clamps speeds outside the range to 0 or 1.
        /// </summary>
        public static float PowerForShotSpeed(float speed) =>
            Mathf.Pow(Mathf.InverseLerp(MinimumShotSpeed, MaximumShotSpeed, speed), 0.8f);

        public readonly List<Ball> Balls = new List<Ball>(16);
        public readonly Vector2[] Pockets =
        {
            new Vector2(-HalfLength, -HalfWidth), new Vector2(0f, -HalfWidth), new Vector2(HalfLength, -HalfWidth),
            new Vector2(-HalfLength, HalfWidth), new Vector2(0f, HalfWidth), new Vector2(HalfLength, HalfWidth)
        };
        /// <summary>
        /// Number of the first ball the cue ball struck this shot, or -1 before any such contact.
        /// </summary>
        public int FirstContact { get; private set; } = -1;
        /// <summary>
        /// Balls in the order they dropped this shot, each with the index of its pocket in Pockets.
        /// </summary>
        public readonly List<PocketedBall> Pocketed = new List<PocketedBall>();
        /// <summary>
        /// Per object ball, the cushion point of its latest cushion hit made after first contact
        /// while moving faster than 0.2 m/s.
        /// </summary>
        public readonly Dictionary<int, Vector2> BankPositions = new Dictionary<int, Vector2>();
        /// <summary>
        /// Per object ball, the number of the faster object ball that first struck it. Only the
        /// first such contact is kept.
        /// </summary>
        public readonly Dictionary<int, int> LastObjectSource = new Dictionary<int, int>();
        public readonly Dictionary<int, Vector2> LastObjectContact = new Dictionary<int, Vector2>();
        /// <summary>
        /// Numbers of every ball the cue ball touched this shot.
        /// </summary>
        public readonly HashSet<int> DirectCueContacts = new HashSet<int>();
        /// <summary>
        /// Cleared at the start of every Step, so it holds only that step's impacts.
        /// </summary>
        public readonly List<ImpactEvent> ImpactEvents = new List<ImpactEvent>(8);

        public enum ImpactKind { Ball, Cushion, Pocket }
        /// <summary>
        /// Speed is the closing speed for ball contacts, the pre-bounce speed for cushions, and at
        /// least 0.25 for pockets.
        /// </summary>
        public struct ImpactEvent
        {
            public ImpactKind Kind;
            public float Speed;
            public Vector2 Position;
            public ImpactEvent(ImpactKind kind, float speed, Vector2 position) { Kind = kind; Speed = speed; Position = position; }
        }

        /// <summary>
        /// Height and VerticalVelocity model a short hop above the cloth. InPlay becomes false once
        /// the ball is pocketed, and such balls are then skipped by Step and collisions.
        /// </summary>
        public sealed class Ball
        {
            public const float Radius = PoolSimulation.Radius;
            public int Number;
            public Vector2 Position;
            public Vector2 Velocity;
            public float SideSpin;
            public float TopSpin;
            /// <summary>
            /// Direction along which TopSpin keeps pushing the ball. Shoot sets it to the aim
            /// direction.
            /// </summary>
            public Vector2 SpinDirection;
            public float Height;
            public float VerticalVelocity;
            public bool InPlay = true;
        }

        public struct PocketedBall { public int Number, Pocket; public PocketedBall(int number, int pocket) { Number = number; Pocket = pocket; } }

        /// <summary>
        /// Only 5, 7 or 9 object balls are accepted. Each rows array sums to that count, and
        /// numbers are assigned in row-then-column order.
        /// </summary>
        public void Rack(int objectBallCount = 7)
        {
            if (objectBallCount != 5 && objectBallCount != 7 && objectBallCount != 9)
                throw new ArgumentOutOfRangeException(nameof(objectBallCount));
            Balls.Clear();
            Balls.Add(new Ball { Number = 0, Position = new Vector2(-0.56f, 0f) });
            int[] numbers = objectBallCount == 9 ? new[] { 1, 2, 3, 4, 8, 5, 6, 7, 9 } : objectBallCount == 5 ? new[] { 1, 2, 3, 8, 4 } : new[] { 1, 2, 8, 3, 4, 5, 6 };
            int index = 0;
            // Slightly more than two radii, so racked balls start just apart rather than already
            // overlapping.
            float spacing = Radius * 2.015f;
            int[] rows = objectBallCount == 9 ? new[] { 1, 2, 3, 2, 1 } : objectBallCount == 5 ? new[] { 1, 2, 1, 1 } : new[] { 1, 2, 1, 2, 1 };
            // Rows step along x by spacing × √0.75 to form triangular packing. Columns are centred
            // on y = 0; a row of three has offsets -1, 0 and +1 spacing.
            for (int row = 0; row < rows.Length; row++)
                for (int column = 0; column < rows[row]; column++)
                {
                    int rowBallCount = rows[row];
                    Balls.Add(new Ball
                    {
                        Number = numbers[index++],
                        Position = new Vector2(0.54f + row * spacing * Mathf.Sqrt(0.75f),
                                               (column - (rowBallCount - 1) * 0.5f) * spacing)
                    });
                }
            ResetShot();
        }

        public Ball Cue => Balls[0];
        /// <summary>
        /// True while any in-play ball moves faster than 0.002 m/s, is airborne or hopping, or has
        /// top spin above 0.03. Side spin is not considered.
        /// </summary>
        public bool Moving
        {
            get
            {
                foreach (Ball ball in Balls)
                    if (ball.InPlay && (ball.Velocity.sqrMagnitude > 0.000004f || Mathf.Abs(ball.VerticalVelocity) > 0.02f || ball.Height > 0.001f || Mathf.Abs(ball.TopSpin) > 0.03f)) return true;
                return false;
            }
        }
        /// <summary>
        /// Step only adds to stillTime on steps where nothing is moving, so settling needs 0.2 s of
        /// calm.
        /// </summary>
        public bool Settled => !Moving && stillTime >= 0.2f;

        float stillTime;
        /// <summary>
        /// Clears every per-shot record so the next shot's highlights and rail flags start empty.
        /// Balls are left untouched.
        /// </summary>
        public void ResetShot()
        {
            FirstContact = -1; RailAfterContact = false; BreakRailCount = 0; CueRailBeforeContact = false;
            CueRailPosition = Vector2.zero; CueTouchedFarRail = false;
            Pocketed.Clear(); BankPositions.Clear(); LastObjectSource.Clear();
            LastObjectContact.Clear(); DirectCueContacts.Clear(); breakRailBalls.Clear(); stillTime = 0f;
        }

        /// <summary>
        /// Direction is normalised and inputs are clamped: tip offset to length 0.82, speed to
        /// 0.2..4.5, elevation to 0..55 degrees.
        /// </summary>
        public void Shoot(Vector2 direction, float speed, Vector2 tipOffset, float cueElevation)
        {
            ResetShot();
            direction.Normalize();
            tipOffset = Vector2.ClampMagnitude(tipOffset, 0.82f);
            speed = Mathf.Clamp(speed, MinimumShotSpeed, 4.5f);
            cueElevation = Mathf.Clamp(cueElevation, 0f, 55f);
            Vector2 tangent = new Vector2(-direction.y, direction.x);
            // Side english deflects the launch slightly across the aim line, by 0.055 of
            // tipOffset.x along the perpendicular.
            Vector2 hitDirection = (direction - tangent * tipOffset.x * 0.055f).normalized;
            // Elevation trades speed away; at 45° the cue ball keeps 0.75 of the speed.
            Cue.Velocity = hitDirection * speed * (1f - cueElevation / 180f);
            Cue.SideSpin = tipOffset.x; Cue.TopSpin = tipOffset.y; Cue.SpinDirection = direction;
            // A hop starts only with elevation of at least 20°, a tip below -0.22 and a speed of
            // at least 1.5. For example, speed 3 at 30° gives 3 × 0.5 × 0.5 = 0.75 m/s upward.
            Cue.Height = 0f; Cue.VerticalVelocity = cueElevation >= 20f && tipOffset.y < -0.22f && speed >= 1.5f ? speed * Mathf.Sin(cueElevation * Mathf.Deg2Rad) * 0.5f : 0f;
        }

        /// <summary>
        /// Copies only the balls; shot records, pockets state and stillTime start fresh in the
        /// copy.
        /// </summary>
        public PoolSimulation Copy()
        {
            PoolSimulation copy = new PoolSimulation();
            foreach (Ball ball in Balls)
                copy.Balls.Add(new Ball { Number = ball.Number, Position = ball.Position, Velocity = ball.Velocity, SideSpin = ball.SideSpin, TopSpin = ball.TopSpin,
                                          SpinDirection = ball.SpinDirection, Height = ball.Height, VerticalVelocity = ball.VerticalVelocity, InPlay = ball.InPlay });
            return copy;
        }

        /// <summary>
        /// Order matters: ball motion and pocket and cushion checks run first, then pairwise
        /// collisions in index order, then the settle timer.
        /// </summary>
        public void Step(float dt)
        {
            ImpactEvents.Clear();
            foreach (Ball ball in Balls)
            {
                if (!ball.InPlay) continue;
                // Top spin keeps accelerating the ball along SpinDirection (backwards for negative
                // spin) and decays at 0.55 per second.
                if (Mathf.Abs(ball.TopSpin) > 0.001f) { ball.Velocity += ball.SpinDirection * (ball.TopSpin * 0.9f * dt); ball.TopSpin = Mathf.MoveTowards(ball.TopSpin, 0f, dt * 0.55f); }
                float speed = ball.Velocity.magnitude;
                // Rolling friction removes 0.16 m/s every second without reversing direction, so a
                // lone 1 m/s ball stops after 6.25 s.
                if (speed > 0f) { ball.Velocity *= Mathf.Max(0f, speed - 0.16f * dt) / speed; ball.Position += ball.Velocity * dt; }
                ball.SideSpin = Mathf.MoveTowards(ball.SideSpin, 0f, dt * 0.7f);
                if (ball.Height > 0f || ball.VerticalVelocity > 0f)
                {
                    ball.VerticalVelocity -= 9.81f * dt; ball.Height += ball.VerticalVelocity * dt;
                    // Landing faster than 0.2 m/s bounces back with 18% of the speed; slower
                    // landings stop the hop.
                    if (ball.Height < 0f) { ball.Height = 0f; ball.VerticalVelocity = ball.VerticalVelocity < -0.2f ? -ball.VerticalVelocity * 0.18f : 0f; }
                }
                // Only a ball near the cloth can drop, and a pocketed ball skips the cushion
                // check. Balls higher than 0.75 radius pass over cushions.
                if (ball.Height < Radius * 0.25f) CheckPocket(ball);
                if (ball.InPlay && ball.Height < Radius * 0.75f) CheckCushion(ball);
            }

            float restitution = 0.97f;
            float minimum = Radius * 2f;
            for (int a = 0; a < Balls.Count; a++)
                for (int b = a + 1; b < Balls.Count; b++)
                {
                    Ball first = Balls[a], second = Balls[b];
                    if (!first.InPlay || !second.InPlay) continue;
                    Vector2 delta = second.Position - first.Position;
                    float distance = delta.magnitude;
                    // Pairs are skipped when apart, when exactly coincident (no usable normal), or
                    // when their heights differ by more than 1.5 radii.
                    if (distance >= minimum || distance < 0.000001f || Mathf.Abs(first.Height - second.Height) > Radius * 1.5f) continue;
                    Vector2 normal = delta / distance;
                    float closing = Vector2.Dot(second.Velocity - first.Velocity, normal);
                    float overlap = minimum - distance;
                    // Overlap is split evenly, even for pairs already separating, so balls never
                    // stay interpenetrating.
                    first.Position -= normal * (overlap * 0.5f); second.Position += normal * (overlap * 0.5f);
                    // Separating pairs only get pushed apart; the contact records below count
                    // approaching contacts only.
                    if (closing >= 0f) continue;
                    if (-closing > 0.07f) ImpactEvents.Add(new ImpactEvent(ImpactKind.Ball, -closing, (first.Position + second.Position) * 0.5f));
                    if (FirstContact < 0 && (first.Number == 0 || second.Number == 0)) FirstContact = first.Number == 0 ? second.Number : first.Number;
                    if (first.Number == 0 || second.Number == 0) DirectCueContacts.Add(first.Number == 0 ? second.Number : first.Number);
                    if (first.Number != 0 && second.Number != 0)
                    {
                        // The faster of the two object balls counts as the one that drove the
                        // other.
                        if (first.Velocity.sqrMagnitude > second.Velocity.sqrMagnitude)
                        {
                            if (!LastObjectSource.ContainsKey(second.Number))
                            { LastObjectSource[second.Number] = first.Number; LastObjectContact[second.Number] = (first.Position + second.Position) * 0.5f; }
                        }
                        else if (!LastObjectSource.ContainsKey(first.Number))
                        { LastObjectSource[first.Number] = second.Number; LastObjectContact[first.Number] = (first.Position + second.Position) * 0.5f; }
                    }
                    // Each ball takes 0.97 of the closing speed along the normal. For a 2 m/s
                    // head-on hit on a still ball, the cue keeps 0.06 and the object ball leaves
                    // at 1.94.
                    Vector2 impulse = normal * (-closing * restitution);
                    first.Velocity -= impulse; second.Velocity += impulse;
                }

            // Any motion resets the settle timer.
            if (Moving) stillTime = 0f; else stillTime += dt;
        }

        /// <summary>
        /// A ball drops when its centre is within 0.058 of a pocket centre; only the first matching
        /// pocket counts.
        /// </summary>
        void CheckPocket(Ball ball)
        {
            float pocketRadius = 0.058f;
            for (int pocket = 0; pocket < Pockets.Length; pocket++)
                if ((ball.Position - Pockets[pocket]).sqrMagnitude <= pocketRadius * pocketRadius)
                {
                    ball.InPlay = false; ImpactEvents.Add(new ImpactEvent(ImpactKind.Pocket, Mathf.Max(0.25f, ball.Velocity.magnitude), Pockets[pocket])); ball.Velocity = Vector2.zero;
                    Pocketed.Add(new PocketedBall(ball.Number, pocket));
                    return;
                }
        }

        /// <summary>
        /// Clamps the centre inside the cushions and reflects the normal velocity at 0.84 of its
        /// size. Side spin then adds tangential speed equal to 12% of the reflected normal speed.
        /// In a corner, both axes can bounce in one step.
        /// </summary>
        void CheckCushion(Ball ball)
        {
            Vector2 position = ball.Position;
            Vector2 velocity = ball.Velocity;
            float incomingSpeed = velocity.magnitude;
            bool hit = false;
            bool farRail = false;
            float maxX = HalfLength - Radius, maxY = HalfWidth - Radius;
            if (Mathf.Abs(position.x) > maxX)
            {
                farRail = position.x > 0f;
                position.x = Mathf.Sign(position.x) * maxX;
                velocity.x = -velocity.x * 0.84f;
                velocity.y += ball.SideSpin * Mathf.Abs(velocity.x) * 0.12f;
                hit = true;
            }
            if (Mathf.Abs(position.y) > maxY)
            {
                position.y = Mathf.Sign(position.y) * maxY;
                velocity.y = -velocity.y * 0.84f;
                velocity.x += ball.SideSpin * Mathf.Abs(velocity.y) * 0.12f;
                hit = true;
            }
            if (hit && incomingSpeed > 0.1f) ImpactEvents.Add(new ImpactEvent(ImpactKind.Cushion, incomingSpeed, position));
            // These flags read FirstContact as it stands before this step's ball collisions run.
            if (hit && ball.Number == 0 && FirstContact < 0) { CueRailBeforeContact = true; CueRailPosition = position; }
            if (hit && ball.Number == 0 && farRail) { CueTouchedFarRail = true; }
            if (hit && FirstContact >= 0) { RailAfterContact = true; }
            // BreakRailCount counts distinct object balls that reached any cushion since
            // ResetShot.
            if (hit && ball.Number != 0 && breakRailBalls.Add(ball.Number)) BreakRailCount++;
            // ball.Velocity is still the pre-bounce value here, so the 0.2 m/s threshold uses the
            // incoming speed. Later hits overwrite earlier ones.
            if (hit && ball.Number != 0 && FirstContact >= 0 && ball.Velocity.sqrMagnitude > 0.04f) BankPositions[ball.Number] = position;
            if (hit)
            {
                ball.Position = position; ball.Velocity = velocity;
            }
        }

        public bool RailAfterContact { get; private set; }
        public int BreakRailCount { get; private set; }
        public bool CueRailBeforeContact { get; private set; }
        public Vector2 CueRailPosition { get; private set; }
        public bool CueTouchedFarRail { get; private set; }
        readonly HashSet<int> breakRailBalls = new HashSet<int>();

        /// <summary>
        /// Tests a cue-ball placement. The point must lie two radii inside the table, behind x =
        /// -0.56 when breakPosition is set, and clear of every in-play object ball. The cue ball
        /// itself is ignored.
        /// </summary>
        public bool IsFree(Vector2 point, bool breakPosition = false)
        {
            if (Mathf.Abs(point.x) > HalfLength - Radius * 2f || Mathf.Abs(point.y) > HalfWidth - Radius * 2f) return false;
            if (breakPosition && point.x > -0.56f) return false;
            // Comparing squared distances with a factor of 1.05 requires a separation of about
            // 2.05 radii.
            foreach (Ball ball in Balls)
                if (ball.Number != 0 && ball.InPlay && (ball.Position - point).sqrMagnitude < (Radius * 2f) * (Radius * 2f) * 1.05f) return false;
            return true;
        }
    }

    public static class ShotHighlights
    {
        /// <summary>
        /// Builds at most two entries: an optional Double or Triple, then one shot type, or Clean
        /// when nothing else applies but a ball dropped. The cue ball never counts as pocketed.
        /// </summary>
        public static List<ShotHighlightKind> Collect(PoolSimulation sim)
        {
            List<ShotHighlightKind> result = new List<ShotHighlightKind>(2);
            int pocketed = 0; bool bank = false, pass = false, skewer = false;
            HashSet<int> pocketedBalls = new HashSet<int>();
            foreach (PoolSimulation.PocketedBall ball in sim.Pocketed) if (ball.Number != 0) { pocketed++; pocketedBalls.Add(ball.Number); }
            if (pocketed >= 3) result.Add(ShotHighlightKind.Triple); else if (pocketed == 2) result.Add(ShotHighlightKind.Double);
            foreach (PoolSimulation.PocketedBall ball in sim.Pocketed)
            {
                if (ball.Number == 0) continue;
                // Bank needs the last qualifying cushion hit to lie more than four radii from the
                // pocket the ball fell into.
                if (sim.BankPositions.TryGetValue(ball.Number, out Vector2 position) && Vector2.Distance(position, sim.Pockets[ball.Pocket]) > PoolSimulation.Radius * 4f) bank = true;
                if (sim.LastObjectSource.TryGetValue(ball.Number, out int source))
                {
                    // Skewer when the ball that drove this one was also pocketed this shot.
                    if (pocketedBalls.Contains(source)) skewer = true;
                    // Pass when an object ball drove this one and the cue ball never touched it
                    // directly.
                    if (!sim.DirectCueContacts.Contains(ball.Number)) pass = true;
                }
            }
            // Only the highest-priority type is kept: Skewer, then Pass, then Bank, then Kick.
            if (skewer) result.Add(ShotHighlightKind.Skewer);
            else if (pass) result.Add(ShotHighlightKind.Pass);
            else if (bank) result.Add(ShotHighlightKind.Bank);
            else if (sim.CueRailBeforeContact && pocketed > 0) result.Add(ShotHighlightKind.Kick);
            if (result.Count == 0 && pocketed > 0) result.Add(ShotHighlightKind.Clean);
            return result;
        }

        /// <summary>
        /// Returns a fixed caption per kind; any kind not listed, including Clean, gets the default
        /// caption.
        /// </summary>
        public static string Label(ShotHighlightKind kind)
        {
            switch (kind) { case ShotHighlightKind.Bank: return "ДУПЛЕТ"; case ShotHighlightKind.Kick: return "ОБХОД"; case ShotHighlightKind.Pass: return "ПРОСТРЕЛ"; case ShotHighlightKind.Double: return "ДАБЛ"; case ShotHighlightKind.Triple: return "ТРИПЛ"; case ShotHighlightKind.Skewer: return "ШАМПУР"; default: return "В ЛУЗУ"; }
        }
        /// <summary>
        /// Pass and Skewer share icon 3; Clean and any unlisted kind map to 0.
        /// </summary>
        public static int IconIndex(ShotHighlightKind kind) { switch (kind) { case ShotHighlightKind.Bank: return 1; case ShotHighlightKind.Kick: return 2; case ShotHighlightKind.Pass: case ShotHighlightKind.Skewer: return 3; case ShotHighlightKind.Double: return 4; case ShotHighlightKind.Triple: return 5; default: return 0; } }
    }
}
