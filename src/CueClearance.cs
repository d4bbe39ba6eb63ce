/*
 * Models the cue stick as a segment that starts at the tip's contact point on the cue ball and
 * runs back along the aim, tilted down by the elevation. The segment is blocked by object balls,
 * inflated by Envelope, by the table surface, and by four boxes along the table's sides. Solve
 * raises the elevation in half-degree steps until the full stick plus backstroke fits.
 * VisibleLength shortens the stick until it fits.
 */
using UnityEngine;
using Ball = Seldavan.PoolSimulation.Ball;

namespace Seldavan
{
    public static class CueClearance
    {
        public const float Length = 1.45f, Envelope = .016f, Backstroke = .12f;
        public static Vector3 Contact(Vector2 position, Vector2 aim, Vector2 spin)
        {
            float r = Ball.Radius; Vector3 side = new Vector3(-aim.y,0,aim.x);
            // Spin is clamped to magnitude 0.82 and scaled to at most 0.574 radii of offset. This
            // keeps the square root below positive.
            Vector2 o=Vector2.ClampMagnitude(spin,.82f)*r*.7f;
            // With zero spin, the contact point is the back of the ball at its equator, one radius
            // behind the centre along the aim.
            return new Vector3(position.x,r+o.y,position.y)-side*o.x-new Vector3(aim.x,0,aim.y)*Mathf.Sqrt(r*r-o.sqrMagnitude);
        }
        public static Vector3 Direction(Vector2 aim,float elevation)
        { float e=elevation*Mathf.Deg2Rad; return new Vector3(aim.x*Mathf.Cos(e),-Mathf.Sin(e),aim.y*Mathf.Cos(e)); }

        public static bool Solve(PoolSimulation sim, Vector2 aim, Vector2 spin, float requested, out float elevation)
        {
            // If the requested elevation is above 55, the loop never runs and false is returned.
            for (float e=requested;e<=55.001f;e+=.5f) if (Clear(sim,aim,spin,e)) { elevation=e; return true; }
            elevation=requested; return false;
        }

        public static bool Clear(PoolSimulation sim, Vector2 aim, Vector2 spin, float elevation)
        { return ClearLength(sim,aim,spin,elevation,Length+Backstroke); }
        public static float VisibleLength(PoolSimulation sim,Vector2 aim,Vector2 spin,float elevation,float desired)
        {
            // Returns 0 when even a 0.08 stick is blocked.
            for (float l=desired;l>=.08f;l-=.04f) if (ClearLength(sim,aim,spin,elevation,l)) return l;
            return 0;
        }
        private static bool ClearLength(PoolSimulation sim,Vector2 aim,Vector2 spin,float elevation,float length)
        {
            Vector3 hit=Contact(sim.Cue.Position,aim,spin), tip=hit-Direction(aim,elevation)*length;
            // An end point below 0.006 in height counts as passing into the table.
            if (Mathf.Min(hit.y,tip.y)<.006f) return false;
            foreach (PoolSimulation.Ball ball in sim.Balls)
            {
                if (ball.Number==0||!ball.InPlay) continue; Vector3 c=new Vector3(ball.Position.x,PoolSimulation.Ball.Radius+ball.Height,ball.Position.y);
                Vector3 d=tip-hit,n=c-hit; float u=Mathf.Clamp01(Vector3.Dot(n,d)/d.sqrMagnitude);
                // The segment is blocked if its closest point to a ball's centre lies within a
                // radius plus Envelope.
                if ((c-(hit+d*u)).sqrMagnitude<Mathf.Pow(PoolSimulation.Ball.Radius+Envelope,2)) return false;
            }
            return !Box(hit,tip,new Vector3(1.205f,-.12f,0),new Vector3(.210f,.346f,1.48f))
                && !Box(hit,tip,new Vector3(-1.205f,-.12f,0),new Vector3(.210f,.346f,1.48f))
                && !Box(hit,tip,new Vector3(0,-.12f,.64f),new Vector3(2.62f,.346f,.20f))
                && !Box(hit,tip,new Vector3(0,-.12f,-.64f),new Vector3(2.62f,.346f,.20f));
        }
        private static bool Box(Vector3 a,Vector3 b,Vector3 center,Vector3 size)
        { Bounds box=new Bounds(center,size+Vector3.one*Envelope*2); Vector3 d=b-a; float l=d.magnitude; return box.Contains(a)||(l>.0001f&&box.IntersectRay(new Ray(a,d/l),out float t)&&t<=l); }
    }
}
