/*
 * Counts down a timer to launch the luxury liner from a random screen edge, and lets every liner
 * in state 0 emit drifting steam dots.
 */
using System.Drawing;

partial class SnowApp
{
    void UpdateLiner(float dt)
    {
        linerTimer -= dt;
        if (linerTimer <= 0f)
        {
            // The next launch comes 180 to 360 units of dt later.
            linerTimer = (float)(180 + rnd.NextDouble() * 180);
            int side = rnd.Next(2);
            int dir = side == 0 ? 1 : -1;
            EnsureShipSprite(LinerDesign);
            float bw = shipSpr[LinerDesign, 0].Width;
            // Side 0 starts half a sprite width beyond the left edge and moves right; side 1
            // starts beyond the right edge and moves left.
            Capital lc = SpawnShip(dir > 0 ? -bw / 2 : surf.W + bw / 2, S * (float)(140 + rnd.NextDouble() * 120), LinerDesign);
            lc.Side = side;
            lc.Scale = 1f;
            lc.Vx = dir * 58f * S;
            lc.State = 0;
            lc.T = 0;
            lc.Life = 999f;
            if (rnd.NextDouble() < 0.08)
                lc.IceT = (float)(10 + rnd.NextDouble() * 10);
        }
        foreach (Capital lc in ships)
        {
            if (lc.V != LinerDesign) continue;
            if (lc.State != 0) continue;
            // Each frame emits with probability dt*10, so about ten puffs per unit of dt, and a
            // dot on every frame once dt reaches 0.1.
            if (rnd.NextDouble() > dt * 10f) continue;
            // The dot comes from one of four spots, -60, -25, 10 or 45 times S along the heading.
            float bd = lc.X + lc.Dir * (-60 + rnd.Next(4) * 35) * S;
            SpawnDot(bd, lc.Y - 37 * S, -lc.Vx * 0.3f, -S * (float)(14 + rnd.NextDouble() * 22), 1.3f, Color.FromArgb(110, 190, 225, 255), S * (float)(2.5 + rnd.NextDouble() * 3), -8 * S);
        }
    }
}
