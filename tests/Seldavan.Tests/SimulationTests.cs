/*
 * Checks the physics table on its own: racking, a pot along the corner line and a cushion rebound.
 * It also covers the free-spot test for cue placement, the highlight labels derived from a
 * finished shot, the cue clearance solver and the camera distance. Most cases build a bare
 * PoolSimulation with Table.With and either run it to rest with Table.Run or fill its result lists
 * by hand, so ShotHighlights is tested on inputs no real shot produced.
 */
using System;
using System.Linq;
using Seldavan;
using UnityEngine;
using Xunit;

namespace Seldavan.Tests
{
    public class SimulationTests
    {
        [Fact]
        public void RacksFiveSevenOrNineBallsAndRefusesOtherCounts()
        {
            var sim = new PoolSimulation();
            // Each allowed count gives that many object balls plus the cue ball, always including
            // the 8, with the cue ball back on (-0.56, 0); a count of 6 throws.
            foreach (int count in new[] { 5, 7, 9 })
            {
                sim.Rack(count);
                Assert.Equal(count + 1, sim.Balls.Count);
                Assert.Contains(sim.Balls, b => b.Number == 8);
                Assert.Equal(new Vector2(-0.56f, 0f), sim.Cue.Position);
            }
            Assert.Throws<ArgumentOutOfRangeException>(() => sim.Rack(6));
        }

        [Fact]
        public void ShotPocketsTheBallItAimsAt()
        {
            // The aimed ball 1 is the first contact and drops in pocket 2 while the cue ball stays
            // up, which yields exactly one Clean highlight.
            var sim = Table.CornerShot().Run(Table.Corner, 2f);
            Assert.Equal(1, sim.FirstContact);
            Assert.Contains(sim.Pocketed, p => p.Number == 1 && p.Pocket == 2);
            Assert.True(sim.Cue.InPlay);
            Assert.Equal(ShotHighlightKind.Clean, Assert.Single(ShotHighlights.Collect(sim)));
        }

        [Fact]
        public void CushionReflectsTheBallAndIsReported()
        {
            var sim = Table.With((0, 0f, 0f));
            sim.Shoot(Vector2.right, 2f, Vector2.zero, 0f);
            bool impact = false;
            // The lone cue ball is stepped 100 times at 0.01 after a speed-2 shot from the centre.
            // Each step's impact events are OR-ed into the flag, so a cushion hit in any step
            // counts.
            for (int i = 0; i < 100; i++) { sim.Step(0.01f); impact |= sim.ImpactEvents.Any(e => e.Kind == PoolSimulation.ImpactKind.Cushion); }
            Assert.True(impact);
            // Negative x velocity after a shot to the right shows the rebound. The rail flags
            // record a cushion before any ball contact and a touch on the far rail.
            Assert.True(sim.Cue.Velocity.x < 0f);
            Assert.True(sim.CueRailBeforeContact && sim.CueTouchedFarRail);
        }

        [Fact]
        public void IsFreeRefusesBallsRailsAndTheBreakAreaOutsideTheKitchen()
        {
            var sim = Table.With((0, -0.8f, 0f), (1, 0f, 0f));
            // Ball 1 at the origin blocks (0.03, 0) but not (0.2, 0). A spot 0.01 inside the end
            // of the table is refused, and with the second argument true only kitchen spots such
            // as (-0.7, 0.2) pass.
            Assert.False(sim.IsFree(new Vector2(0.03f, 0f)));
            Assert.True(sim.IsFree(new Vector2(0.2f, 0f)));
            Assert.True(sim.IsFree(new Vector2(-0.8f, 0f)), "the cue ball itself does not block");
            Assert.False(sim.IsFree(new Vector2(PoolSimulation.HalfLength - 0.01f, 0f)));
            Assert.False(sim.IsFree(new Vector2(0.2f, 0f), true));
            Assert.True(sim.IsFree(new Vector2(-0.7f, 0.2f), true));
        }

        [Fact]
        public void HighlightsNameMultiplePotsBanksPassesAndSkewers()
        {
            var sim = Table.With((0, 0f, 0f), (1, 1f, 1f), (2, 1f, 1f), (3, 1f, 1f));
            // Pots and direct cue contacts are added by hand: two pots make Double, and a third
            // makes Triple, listed first.
            sim.Pocketed.Add(new PoolSimulation.PocketedBall(1, 0)); sim.Pocketed.Add(new PoolSimulation.PocketedBall(2, 5));
            sim.DirectCueContacts.Add(1); sim.DirectCueContacts.Add(2);
            Assert.Equal(new[] { ShotHighlightKind.Double }, ShotHighlights.Collect(sim));
            sim.Pocketed.Add(new PoolSimulation.PocketedBall(3, 3));
            sim.DirectCueContacts.Add(3);
            Assert.Equal(ShotHighlightKind.Triple, ShotHighlights.Collect(sim)[0]);

            var bank = Table.With((0, 0f, 0f), (1, 0f, 0f));
            bank.Pocketed.Add(new PoolSimulation.PocketedBall(1, 0));
            // A recorded bank position on the potted ball gives Bank. Marking ball 2 as its last
            // source turns that into Pass, and potting ball 2 as well adds Skewer. A table with
            // nothing potted yields no highlight.
            bank.BankPositions[1] = new Vector2(0f, 0.5f);
            Assert.Equal(new[] { ShotHighlightKind.Bank }, ShotHighlights.Collect(bank));
            bank.LastObjectSource[1] = 2;
            Assert.Equal(new[] { ShotHighlightKind.Pass }, ShotHighlights.Collect(bank));
            bank.Pocketed.Add(new PoolSimulation.PocketedBall(2, 1));
            Assert.Contains(ShotHighlightKind.Skewer, ShotHighlights.Collect(bank));
            Assert.Empty(ShotHighlights.Collect(Table.With((0, 0f, 0f))));
            Assert.Equal("ШАМПУР", ShotHighlights.Label(ShotHighlightKind.Skewer));
            Assert.Equal("В ЛУЗУ", ShotHighlights.Label(ShotHighlightKind.Clean));
        }

        [Fact]
        public void CueClearanceRaisesTheCueOverABallBehindAndShortensIt()
        {
            var open = Table.With((0, 0f, 0f), (1, 0.5f, 0f));
            // With nothing behind the cue ball, the solved elevation is positive but under 5. The
            // visible cue keeps its full requested length of 0.6 to three decimals.
            Assert.True(CueClearance.Solve(open, Vector2.right, Vector2.zero, 0f, out float flat));
            Assert.True(flat > 0f && flat < 5f, "just over the end rail");
            Assert.Equal(0.6f, CueClearance.VisibleLength(open, Vector2.right, Vector2.zero, 0f, 0.6f), 3);

            // Ball 1 sits 0.12 behind the cue ball, so a level cue is blocked. The solver raises
            // it above the flat value but to no more than 55, and less than 0.1 of the 1.2
            // requested stays visible.
            var blocked = Table.With((0, 0f, 0f), (1, -0.12f, 0f));
            Assert.False(CueClearance.Clear(blocked, Vector2.right, Vector2.zero, 0f));
            Assert.True(CueClearance.Solve(blocked, Vector2.right, Vector2.zero, 0f, out float raised));
            Assert.True(raised > flat && raised <= 55f);
            Assert.True(CueClearance.VisibleLength(blocked, Vector2.right, Vector2.zero, 0f, 1.2f) < 0.1f);

            // A cue ball 0.04 from the end rail also fails Clear for a level cue.
            var rail = Table.With((0, -PoolSimulation.HalfLength + 0.04f, 0f));
            Assert.False(CueClearance.Clear(rail, Vector2.right, Vector2.zero, 0f), "the end rail stands behind the cue ball");
        }

        [Fact]
        public void CameraFramingKeepsEveryTableCornerInView()
        {
            Quaternion view = Quaternion.Euler(60f, 0f, 0f);
            float distance = CameraFraming.RequiredDistance(view, Vector3.zero, 40f, 16f / 9f);
            // Places the eye at the returned distance back along the view direction from the
            // origin and rotates each sample corner into camera space. Each corner must lie in
            // front of the eye and within half the 40-degree vertical field. It must also fit half
            // the horizontal width at 16:9, allowing 1e-4 of slack.
            Vector3 eye = -(view * Vector3.forward) * distance;
            Quaternion back = Quaternion.Inverse(view);
            foreach (var corner in new[] { new Vector3(1.3f, .2f, .74f), new Vector3(-1.3f, -.1f, -.74f), new Vector3(1.3f, .2f, -.74f) })
            {
                Vector3 local = back * (corner - eye);
                Assert.True(local.z > 0f);
                Assert.True(Mathf.Abs(local.y / local.z) <= Mathf.Tan(20f * Mathf.Deg2Rad) + 1e-4f);
                Assert.True(Mathf.Abs(local.x / local.z) <= Mathf.Tan(20f * Mathf.Deg2Rad) * 16f / 9f + 1e-4f);
            }
            Assert.True(CameraFraming.RequiredDistance(view, Vector3.zero, 40f, 0.5f) > distance, "a narrow screen needs the camera further back");
        }
    }
}
