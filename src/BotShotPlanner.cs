/*
 * Chooses a bot's shot, and where to put the cue ball when it is in hand, by aiming the cue ball
 * at a ghost-ball point behind an object ball for each pocket and ranking these aims by a distance
 * cost. TryPlan picks the cheapest eligible aim, adding fixed penalties when a lane is blocked,
 * and falls back to a plain hit at a ball when no pocket aim can be formed. Its difficulty
 * overload re-ranks the cheapest fully clear aims by simulating a copy of the table at several
 * strengths through Evaluate. TryPlanRotation does the same for one required ball. Both placement
 * methods write each grid spot into the live cue ball, plan from it, and restore the cue's
 * position and InPlay flag in a finally block.
 */
using System.Collections.Generic;
using UnityEngine;
using Ball = Seldavan.PoolSimulation.Ball;

namespace Seldavan
{
    public static class BotShotPlanner
    {
        /// <summary>
        /// Scans a 17 by 9 grid spaced 0.12, covering x from -0.96 to 0.96 and z from -0.48 to
        /// 0.48. It keeps the spot whose rotation plan has the lowest cost, with a slight
        /// preference for spots near the origin.
        /// </summary>
        public static bool TryPlaceRotationCue(PoolSimulation simulation, int target, bool kitchen, BotDifficulty difficulty, out Vector2 placement)
        {
            Vector2 saved = simulation.Cue.Position;
            bool wasInPlay = simulation.Cue.InPlay;
            placement = default;
            float bestScore = float.NegativeInfinity;
            bool found = false;
            try
            {
                for (int x = -8; x <= 8; x++)
                    for (int z = -4; z <= 4; z++)
                    {
                        Vector2 candidate = new Vector2(x * 0.12f, z * 0.12f);
                        if (!simulation.IsFree(candidate, kitchen)) continue;
                        // The candidate is written into the live cue ball so that TryPlanRotation
                        // plans from it. InPlay is forced on because TryPlanRotation returns false
                        // while the cue is out of play.
                        simulation.Cue.Position = candidate;
                        simulation.Cue.InPlay = true;
                        if (!TryPlanRotation(simulation, target, difficulty, out BotShotPlan plan)) continue;
                        // plan.Score is a cost, so it is negated. For example, Score 1.5 at (0.24,
                        // 0.12) gives -1.5 - 0.072 * 0.1 = -1.5072.
                        float score = -plan.Score - candidate.sqrMagnitude * 0.1f;
                        // The comparison is strict, so on a tie the earlier grid spot is kept.
                        if (score <= bestScore) continue;
                        bestScore = score;
                        placement = candidate;
                        found = true;
                    }
            }
            finally
            {
                simulation.Cue.Position = saved;
                simulation.Cue.InPlay = wasInPlay;
            }
            return found;
        }

        public static bool TryPlanRotation(PoolSimulation simulation, int target, BotDifficulty difficulty, out BotShotPlan plan)
        {
            plan = default;
            PoolSimulation.Ball targetBall = simulation.Balls.Find(b => b.Number == target && b.InPlay);
            if (targetBall == null || !simulation.Cue.InPlay) return false;
            float score = float.NegativeInfinity;
            for (int pocketIndex = 0; pocketIndex < simulation.Pockets.Length; pocketIndex++)
            {
                Vector2 pocket = simulation.Pockets[pocketIndex];
                Vector2 towardPocket = pocket - targetBall.Position;
                Vector2 travel = towardPocket.normalized;
                // This is the ghost-ball point: two radii behind the target on the line away from
                // the pocket, where the cue ball's centre must be at contact to send the target
                // toward that pocket.
                Vector2 obj = targetBall.Position - travel * (Ball.Radius * 2f);
                Vector2 cueDelta = obj - simulation.Cue.Position;
                if (cueDelta.sqrMagnitude < 0.0001f) continue;
                Vector2 dir = cueDelta.normalized;
                // The cost is the cue ball's travel plus half of the object ball's travel. Each
                // blocked lane then adds 8.
                float distance = cueDelta.magnitude + towardPocket.magnitude * 0.5f;
                if (!ClearPath(simulation, simulation.Cue.Position, obj, target)) distance += 8f;
                if (!ClearPath(simulation, targetBall.Position, simulation.Pockets[pocketIndex], target)) distance += 8f;
                // Strength grows with the cost and is clamped. A cost of 1 gives 1.75, a cost of 0
                // gives the floor of 1.2, and any cost above about 3.23 gives 3.2.
                float strength = Mathf.Clamp(1.1f + distance * 0.65f, 1.2f, 3.2f);
                float candidate = -distance;
                // Above Beginner, the shot is played on a copy for up to 1100 fixed steps. The
                // outcome then adjusts the candidate: -100 for the wrong first contact, -80 for
                // losing the cue ball, -60 for no rail and no pot, and +50 when the target drops.
                if (difficulty != BotDifficulty.Beginner)
                {
                    PoolSimulation shot = simulation.Copy();
                    shot.Shoot(dir, strength, Vector2.zero, 0);
                    for (int i = 0; i < 1100 && !shot.Settled; i++) shot.Step(MatchSession.FixedStep);
                    if (shot.FirstContact != target) candidate -= 100;
                    if (!shot.Cue.InPlay) candidate -= 80;
                    if (!shot.RailAfterContact && shot.Pocketed.Count == 0) candidate -= 60;
                    foreach (PoolSimulation.PocketedBall pocketed in shot.Pocketed)
                        if (pocketed.Number == target) candidate += 50f;
                }
                if (candidate <= score) continue;
                score = candidate;
                // Score stores the raw distance rather than the simulated candidate value, so
                // callers compare plans by distance.
                plan = new BotShotPlan { Ball = target, Pocket = pocketIndex, Direction = dir, Strength = strength, Score = distance };
            }
            // score stays at negative infinity only when no pocket produced a candidate, for
            // example when the cue sits on every ghost point.
            if (score > float.NegativeInfinity) return true;
            Vector2 touch = targetBall.Position - simulation.Cue.Position;
            if (touch.sqrMagnitude < 0.0001f) return false;
            // The fallback aims straight at the ball's centre with fixed strength 1.8, cost 20 and
            // no pocket (-1).
            plan = new BotShotPlan { Ball = target, Pocket = -1, Direction = touch.normalized, Strength = 1.8f, Score = 20f };
            return true;
        }

    /// <summary>
    /// Searches outward in square rings of Chebyshev radius, so cells near the origin are tried
    /// first. Pass 0 limits |x| to 7 and |z| to 3 (0.77 by 0.33 at spacing 0.11). Pass 1 widens
    /// this to 9 and 4.
    /// </summary>
    public static bool TryPlaceCue(PoolSimulation simulation, CompetitiveRules rules, out Vector2 placement)
    {
        Vector2 saved = simulation.Cue.Position;
        bool wasInPlay = simulation.Cue.InPlay;
        placement = default;
        float best = float.MaxValue;
        bool found = false;
        try
        {
            for (int pass = 0; pass < 2; pass++)
            {
                int xLimit = pass == 0 ? 7 : 9;
                int zLimit = pass == 0 ? 3 : 4;
                for (int radius = 0; radius <= xLimit; radius++)
                    for (int x = -radius; x <= radius; x++)
                        for (int z = -radius; z <= radius; z++)
                        {
                            // Only cells on the current ring's perimeter and inside both limits
                            // are tried, so each cell is visited once per pass.
                            if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) != radius || Mathf.Abs(x) > xLimit || Mathf.Abs(z) > zLimit) continue;
                            Vector2 candidate = new Vector2(x * 0.11f, z * 0.11f);
                            if (!simulation.IsFree(candidate)) continue;
                            simulation.Cue.Position = candidate;
                            simulation.Cue.InPlay = true;
                            if (TryPlan(simulation, rules, out BotShotPlan plan))
                            {
                                // Lower is better. For example, Score 2.0 at (0.22, 0) gives
                                // 2.0264.
                                float placementScore = plan.Score + candidate.magnitude * 0.12f;
                                if (placementScore < best)
                                {
                                    best = placementScore; placement = candidate; found = true;
                                    // The search stops early on the first pocket shot costing
                                    // under 2.4. Because rings grow outward, that is the nearest
                                    // such spot. The finally block still restores the cue.
                                    if (plan.Pocket >= 0 && plan.Score < 2.4f) return true;
                                }
                            }
                        }
                // The wider pass runs only if the inner pass found nothing, and it revisits the
                // inner cells.
                if (found) break;
            }
        }
        finally { simulation.Cue.Position = saved; simulation.Cue.InPlay = wasInPlay; }
        return found;
    }

    /// <summary>
    /// Minimises the cost over every eligible non-cue ball and every pocket. Strict comparisons
    /// keep the first of equal-cost plans.
    /// </summary>
    public static bool TryPlan(PoolSimulation simulation, CompetitiveRules rules, out BotShotPlan plan)
    {
        plan = default;
        float best = float.MaxValue;
        bool found = false;
        foreach (PoolSimulation.Ball ballState in simulation.Balls)
        {
            if (!ballState.InPlay || ballState.Number == 0 || !rules.Eligible(ballState.Number, simulation)) continue;
            for (int pocket = 0; pocket < simulation.Pockets.Length; pocket++)
            {
                Vector2 pocketPoint = simulation.Pockets[pocket];
                Vector2 travel = (pocketPoint - ballState.Position).normalized;
                Vector2 objectPoint = ballState.Position - travel * (Ball.Radius * 2f);
                Vector2 toObject = objectPoint - simulation.Cue.Position;
                if (toObject.sqrMagnitude < 0.0001f) continue;
                Vector2 dir = toObject.normalized;
                float direct = toObject.magnitude + Vector2.Distance(ballState.Position, simulation.Pockets[pocket]) * 0.5f;
                // A blocked lane adds 10 here, against 8 in TryPlanRotation.
                if (!ClearPath(simulation, simulation.Cue.Position, objectPoint, ballState.Number)) direct += 10;
                if (!ClearPath(simulation, ballState.Position, simulation.Pockets[pocket], ballState.Number)) direct += 10;
                if (direct < best) { best = direct; plan = new BotShotPlan(){Ball=ballState.Number,Pocket=pocket,Direction=dir,Score=direct}; found=true; }
            }
        }
        // The fallback loop considers the same eligible balls and aims straight at their centres.
        if (found) return true;
        foreach (PoolSimulation.Ball ballState in simulation.Balls)
        {
            if (!ballState.InPlay || ballState.Number == 0 || !rules.Eligible(ballState.Number,simulation)) continue;
            Vector2 cueDelta = ballState.Position - simulation.Cue.Position;
            if (cueDelta.sqrMagnitude < 0.0001f) continue;
            Vector2 dir = cueDelta.normalized;
            // For example, a ball 0.5 away with a clear lane costs 20.5. If the lane is blocked it
            // costs 30.5, so any pocket aim found earlier would win.
            float score = 20 + cueDelta.magnitude + (ClearPath(simulation,simulation.Cue.Position,ballState.Position,ballState.Number)?0:10);
            if (score < best) { best=score; plan=new BotShotPlan(){Ball=ballState.Number,Pocket=-1,Direction=dir,Score=score}; found=true; }
        }
        return found;
    }

    /// <summary>
    /// The base TryPlan result is the default. Break shots and Beginner return it unchanged.
    /// </summary>
    public static bool TryPlan(PoolSimulation simulation, CompetitiveRules rules, BotDifficulty difficulty, out BotShotPlan plan)
    {
        if (!TryPlan(simulation, rules, out plan)) return false;
        if (rules.Break || difficulty == BotDifficulty.Beginner) return true;
        List<BotShotPlan> candidates = new List<BotShotPlan>(24);
        foreach (PoolSimulation.Ball ballState in simulation.Balls)
        {
            if (!ballState.InPlay || ballState.Number == 0 || !rules.Eligible(ballState.Number, simulation)) continue;
            for (int pocket = 0; pocket < simulation.Pockets.Length; pocket++)
            {
                Vector2 pocketPoint = simulation.Pockets[pocket];
                Vector2 travel = (pocketPoint - ballState.Position).normalized;
                Vector2 objectPoint = ballState.Position - travel * (Ball.Radius * 2f);
                Vector2 toObject = objectPoint - simulation.Cue.Position;
                // Only aims with both lanes clear become candidates, unlike TryPlan, which
                // penalises blocked lanes instead of dropping them.
                if (toObject.sqrMagnitude < 0.0001f || !ClearPath(simulation, simulation.Cue.Position, objectPoint, ballState.Number) || !ClearPath(simulation, ballState.Position, pocketPoint, ballState.Number)) continue;
                candidates.Add(new BotShotPlan { Ball=ballState.Number, Pocket=pocket, Direction=toObject.normalized, Score=toObject.magnitude+Vector2.Distance(ballState.Position,pocketPoint)*.5f });
            }
        }
        candidates.Sort((a,b)=>a.Score.CompareTo(b.Score));
        // Strong simulates up to 7 candidates at 5 strengths, which is 35 runs. Other levels
        // simulate 3 at 3 strengths, which is 9 runs.
        int count = Mathf.Min(candidates.Count, difficulty == BotDifficulty.Strong ? 7 : 3);
        float[] forces = difficulty == BotDifficulty.Strong ? new[] { 1.05f, 1.45f, 1.9f, 2.45f, 3.1f } : new[] { 1.45f, 2.2f, 3f };
        float best = float.NegativeInfinity; BotShotPlan selected = plan;
        for (int c = 0; c < count; c++) for (int f = 0; f < forces.Length; f++)
        {
            BotShotPlan candidate = candidates[c];
            float score = Evaluate(simulation, rules, candidate, forces[f]);
            if (score <= best) continue;
            best = score;
            selected = candidate;
            selected.Strength = forces[f];
        }
        // The simulated choice replaces the base plan only if it scored above -100. With no clear
        // candidates, best stays at negative infinity and the base plan is kept.
        if (best > -100f) plan = selected;
        return true;
    }

    /// <summary>
    /// Plays the candidate on a copy until it settles or 1100 steps pass, then scores the outcome.
    /// Higher is better. The base is 12 - 2 * cost - 0.35 * strength, so cost 1.0 at strength 1.45
    /// starts at 9.4925.
    /// </summary>
    private static float Evaluate(PoolSimulation simulation, CompetitiveRules rules, BotShotPlan candidate, float strength)
    {
        PoolSimulation shot = simulation.Copy();
        shot.Shoot(candidate.Direction, strength, Vector2.zero, 0);
        for (int i = 0; i < 1100 && !shot.Settled; i++) shot.Step(MatchSession.FixedStep);
        float score = 12 - candidate.Score * 2 - strength * .35f;
        // Hitting some other eligible ball first costs 18. Hitting no ball, or an ineligible one,
        // costs 250. Eligibility is judged on the table before the shot.
        if (shot.FirstContact != candidate.Ball) score += shot.FirstContact >= 0 && rules.Eligible(shot.FirstContact, simulation) ? -18 : -250;
        if (!shot.Cue.InPlay) score -= 500;
        int legalPots = 0;
        foreach (PoolSimulation.PocketedBall pocketed in shot.Pocketed)
        {
            if (pocketed.Number == 0) continue;
            // Potting the 8 while it is not yet eligible costs 400 and does not count as a legal
            // pot.
            if (pocketed.Number == 8 && !rules.Eligible(8, simulation)) { score -= 400; continue; }
            legalPots++;
            score += 80;
            if (pocketed.Number == candidate.Ball) score += 22;
            // A planned ball in its planned pocket earns 80 + 22 + 8 = 110.
            if (pocketed.Number == candidate.Ball && pocketed.Pocket == candidate.Pocket) score += 8;
        }
        if (legalPots == 0) score -= 24;
        // This mirrors the no-rail foul in CompetitiveRules.Resolve: there was contact, no rail
        // afterward and nothing legally potted.
        if (shot.FirstContact >= 0 && !shot.RailAfterContact && legalPots == 0) score -= 200;
        return score;
    }

        /// <summary>
        /// Tests whether any in-play object ball, other than the target, lies within about 2.12
        /// radii of the segment's interior.
        /// </summary>
        private static bool ClearPath(PoolSimulation simulation, Vector2 start, Vector2 end, int target)
        {
            // length holds the squared length. A near-zero segment counts as blocked.
            Vector2 delta = end - start; float length = delta.sqrMagnitude; if (length < 0.0001f) return false;
            foreach (PoolSimulation.Ball other in simulation.Balls)
            {
                if (!other.InPlay || other.Number == 0 || other.Number == target) continue;
                // t is the clamped projection of the ball onto the segment, from 0 at start to 1
                // at end.
                float t = Mathf.Clamp01(Vector2.Dot(other.Position - start, delta) / length);
                // Balls projecting onto the first or last 1 percent of the segment are ignored.
                // This keeps balls at or just past the endpoints from blocking.
                if (t <= 0.01f || t >= 0.99f) continue;
                if ((other.Position - (start + t * delta)).sqrMagnitude < Ball.Radius * Ball.Radius * 4.5f) return false;
            }
            return true;
        }
    }
}
