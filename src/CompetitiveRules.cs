/*
 * Runs a two-player scoring game on balls 1 to 9. Balls other than the 8 are always legal, and the
 * 8 becomes legal after the break once every other ball from 1 to 9 has left play. BeginShot must
 * be called before each shot to record whether the 8 was legal, and Resolve afterward, once the
 * simulation has settled. A break only re-spots pocketed balls and keeps the breaker at the table
 * unless it fouls. On a legal shot each pocketed object ball adds one point and one pot to the
 * shooter, and the turn then passes even if something dropped. A foul re-spots every pocketed
 * object ball, awards nothing and gives the opponent ball in hand. The game ends when no object
 * balls remain or the points gap exceeds the number remaining, with pots as the tiebreak and a
 * draw otherwise.
 */
using UnityEngine;
using Ball = Seldavan.PoolSimulation.Ball;

namespace Seldavan
{
    public sealed class CompetitiveRules
    {
        public readonly int[] Points = new int[2];
        public readonly int[] Pots = new int[2];
        public int Player { get; private set; }
        /// <summary>
        /// -1 means there is no winner yet.
        /// </summary>
        public int Winner { get; private set; } = -1;
        public bool Draw { get; private set; }
        public bool Finished => Winner >= 0 || Draw;
        public bool BallInHand { get; private set; }
        public bool Break { get; private set; } = true;
        public string Message { get; private set; } = "Разбейте пирамиду";
        public int LastPocket { get; private set; } = -1;
        public int LastAward { get; private set; }
        public int LastPots { get; private set; }
        public int LastScoringBall { get; private set; } = -1;
        public void Restart(int breaker = 0)
        {
            Points[0] = Points[1] = Pots[0] = Pots[1] = 0; Player = breaker; Winner = -1; Draw = false; Break = true;
            BallInHand = false; LastAward = LastPots = 0; LastPocket = LastScoringBall = -1;
            Message = breaker == 0 ? "Разбейте пирамиду" : "Бот разбивает пирамиду";
        }
        public void PlacedCue() => BallInHand = false;
        public void ApplySnapshot(MatchSnapshot snapshot)
        {
            Player = snapshot.Player; Winner = snapshot.Winner; Draw = snapshot.Draw;
            // Ball in hand is derived from the snapshot's phase rather than stored separately.
            Break = snapshot.Break; BallInHand = snapshot.Phase == MatchPhase.BallInHand;
            Points[0] = snapshot.Points[0]; Points[1] = snapshot.Points[1];
            Pots[0] = snapshot.Pots[0]; Pots[1] = snapshot.Pots[1];
            Message = snapshot.Message; LastAward = snapshot.LastAward; LastPots = snapshot.LastPots;
            LastPocket = snapshot.LastPocket; LastScoringBall = snapshot.LastScoringBall;
        }
        public void BeginShot(PoolSimulation sim) => eightLegalAtStart = Eligible(8, sim);

        public void TimeOut()
        {
            if (Finished) return;
            // The opponent gets ball in hand if the timed-out shot was a break or the shooter
            // already had ball in hand.
            bool wasBreak = Break; Break = false; Switch(wasBreak || BallInHand);
            Message = wasBreak ? "Разбитие пропущено: биток с руки у соперника" : "Время вышло: ход соперника";
        }

        public bool Eligible(int number, PoolSimulation sim)
        {
            if (number >= 1 && number <= 9 && number != 8) return true;
            if (number != 8) return false;
            // The 8 is never legal during the break, even on a table holding no other balls.
            if (Break) return false;
            foreach (PoolSimulation.Ball ball in sim.Balls)
                if (ball.InPlay && ball.Number >= 1 && ball.Number <= 9 && ball.Number != 8) return false;
            return true;
        }

        public void Resolve(PoolSimulation sim)
        {
            // Does nothing once the game is finished. Otherwise the per-shot results are cleared
            // first, so a foul or a break leaves them at zero or -1.
            if (Finished) return; LastPots = 0; LastAward = 0; LastScoringBall = -1; LastPocket = -1;
            bool scratch = !sim.Cue.InPlay, invalidFirst, noRail;
            if (Break)
            {
                // On the break, potted balls are always re-spotted. Only a scratch or a miss with
                // no contact switches players.
                Break = false; SpotPocketed(sim);
                if (scratch || sim.FirstContact < 0) { Switch(true); Message = scratch ? "Биток в лузе при разбитии" : "Разбитие без касания: фол"; }
                else Message = "Стол открыт: первый зачётный удар разбивающего";
                return;
            }
            // The first contact is invalid if no ball was hit, if the 8 was hit while not legal
            // when the shot began, or if the ball hit lies outside 1 to 9.
            invalidFirst = sim.FirstContact < 0 || (sim.FirstContact == 8 ? !eightLegalAtStart :
                sim.FirstContact < 1 || sim.FirstContact > 9);
            // Pocketing anything satisfies the rail requirement.
            noRail = sim.FirstContact >= 0 && !sim.RailAfterContact && sim.Pocketed.Count == 0;
            bool eightTooEarly = HasPotted(sim, 8, -1) && !eightLegalAtStart;
            if (scratch || invalidFirst || noRail || eightTooEarly)
            {
                SpotPocketed(sim); Switch(true);
                Message = scratch ? "Биток в лузе: фол" : eightTooEarly ? "Завершающий шар забит рано: фол" :
                    invalidFirst ? "Неверное первое касание: фол" : "После касания не было борта: фол";
                return;
            }
            foreach (PoolSimulation.PocketedBall pocketed in sim.Pocketed)
            {
                if (pocketed.Number == 0) continue;
                LastPots++; LastPocket = pocketed.Pocket; LastScoringBall = pocketed.Number;
            }
            // Each pocketed object ball is worth one point, so LastAward equals LastPots.
            int p = Player; LastAward = LastPots; Points[p] += LastAward; Pots[p] += LastPots;
            int remaining = 0;
            foreach (PoolSimulation.Ball ball in sim.Balls) if (ball.Number != 0 && ball.InPlay) remaining++;
            // For example, points of 5 and 1 with 3 balls remaining give a gap of 4, which exceeds
            // 3, so the game ends and player 0 wins.
            int other = 1 - p; if (remaining == 0 || Mathf.Abs(Points[0]-Points[1]) > remaining)
            {
                // Since the points differ, this picks the higher scorer. The Pots comparison below
                // does the same.
                if (Points[0] != Points[1]) Winner = Points[0] <= Points[1] ? 1 : 0;
                else if (Pots[0] != Pots[1]) Winner = Pots[0] <= Pots[1] ? 1 : 0;
                else Draw = true;
                Message = Draw ? "Ничья: переигровка партии" : remaining == 0 ? "Партия завершена" : "Отрыв недосягаем: партия завершена";
                return;
            }
            Player = other; BallInHand = false;
            Message = (LastPots > 0 ? "Забито " + LastPots + ": +" + LastAward : "Ход без забитого шара") + " · ход соперника";
        }

        private bool eightLegalAtStart;
        /// <summary>
        /// A pocket of -1 matches any pocket. An out-of-range number or pocket returns false.
        /// </summary>
        private static bool HasPotted(PoolSimulation sim, int number, int pocket)
        {
            if (number < 0 || pocket < -1 || pocket >= sim.Pockets.Length) return false;
            foreach (PoolSimulation.PocketedBall potted in sim.Pocketed)
                if (potted.Number == number && (pocket < 0 || potted.Pocket == pocket)) return true;
            return false;
        }

        /// <summary>
        /// Puts each pocketed object ball back on the first free slot of a grid. The grid starts at
        /// x = 0.54 and runs toward negative x in columns of 11 across z, spaced 2.1 radii.
        /// </summary>
        private static void SpotPocketed(PoolSimulation sim)
        {
            foreach (PoolSimulation.PocketedBall potted in sim.Pocketed)
            {
                if (potted.Number == 0) continue;
                PoolSimulation.Ball ball = sim.Balls.Find(candidate => candidate.Number == potted.Number);
                if (ball == null) continue;
                ball.InPlay = false; ball.Velocity = Vector2.zero;
                for (int i = 0; i < 300; i++)
                {
                    // i / 11 is integer division and picks the column, while i % 11 picks the row
                    // from -5 to 5. For example, i = 12 gives x = 0.54 - 2.1r and z = -4 * 2.1r.
                    Vector2 spot = new Vector2(.54f - i / 11 * Ball.Radius * 2.1f, (i % 11 - 5) * Ball.Radius * 2.1f);
                    if (sim.Cue.InPlay && Vector2.Distance(spot, sim.Cue.Position) < Ball.Radius * 2.1f) continue;
                    // If none of the 300 slots is free, the ball stays out of play.
                    if (!sim.IsFree(spot)) continue; ball.Position = spot; ball.InPlay = true; break;
                }
            }
        }
        private void Switch(bool inHand) { Player = 1 - Player; BallInHand = inHand; }
    }
}
