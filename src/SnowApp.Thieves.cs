/*
 * Animates the snow thieves and the police cars that chase them, then draws both. UpdateThief runs
 * each thief through numbered states: it comes down a rope to a pile, takes it, runs off, and may
 * stop, be caught or climb back up. Vehicle thieves use states 5 and 6 to stop and load. RunThief
 * moves a running thief on the floor, on a window top or in free fall, and LandThief ends a fall.
 * SpawnCop starts a chase when a sack is taken, and UpdateCop either keeps the car behind its
 * thief or makes the arrest that turns the sack back into a pile. Both share the piles, thieves,
 * cops, falling and puffs lists, and drawing is split per window layer through ThiefLayer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

internal partial class SnowApp {
    /// <summary>
    /// Advances one thief by dt and returns false once it is finished: off screen with the loot,
    /// taken away after an arrest, or back above its rope. Every state change sets T to zero, so
    /// each state times itself from its own start.
    /// </summary>
    private bool UpdateThief(Thief th, float dt) {
        th.T += dt;
        Pile pile = th.Target;
        switch (th.State) {
            // State 0 lowers the thief beside the pile at 260*S per second, and Math.Min stops it
            // exactly at the pile's Y. If the pile is gone or no longer resting, the thief gives
            // up and climbs back up in state 4.
            case 0:
                if (pile == null || !piles.Contains(pile) || !pile.Resting) {
                    th.State = 4; th.T = 0f;
                } else {
                    th.X = pile.X - th.Dir * 18f * S;
                    th.Y = Math.Min(pile.Y, th.Y + 260f * S * dt);
                    if (th.Y >= pile.Y) { th.State = 1; th.T = 0f; }
                }
                break;
            // State 1 waits 0.7 s beside the pile and aborts the same way if the pile vanishes
            // meanwhile.
            case 1:
                if (!piles.Contains(pile) || !pile.Resting) { th.State = 4; th.T = 0f; break; }
                th.X = pile.X - th.Dir * 18f * S;
                th.Y = pile.Y;
                if (th.T > 0.7f) {
                    // Once the pile leaves the list it can no longer be drawn or targeted, and the
                    // thief's SackLevel keeps its size until an arrest turns it back into a pile.
                    piles.Remove(pile);
                    th.Carry = true;
                    th.SackLevel = pile.Level;
                    th.State = 2;
                    th.T = 0f;
                    th.OnGround = pile.Ground;
                    // A floor pile gives no anchor. A window pile ties the thief to that window,
                    // and AnchorDx keeps its offset from the window's left edge so RunThief can
                    // follow the window if it moves.
                    th.AnchorH = pile.Ground
                        ? IntPtr.Zero : pile.AnchorH;
                    Win anchor = FindWin(th.AnchorH);
                    if (anchor != null) {
                        th.AnchorDx = th.X - (anchor.R.Left - virt.X);
                    }
                    Glint(pile.X, pile.Y - 14 * S, 8);
                    SpawnCop(th);
                }
                break;
            case 2: {
                RunThief(th, dt);
                // The despawn margin grows with the vehicle length (160, 60 or 40 times S for
                // modes 1, 2 and 0), so the whole sprite is off screen before it goes.
                float despawn = (th.Mode == 1 ? 160 : th.Mode == 2 ? 60 : 40) * S;
                if (th.X < th.ScrL - despawn || th.X > th.ScrR + despawn
                    || th.Y > surf.H + 60f * S) { return false; }
                break;
            }
            case 5: {
                // State 5 eases a vehicle to StopX. d is the distance still to go along Dir, and
                // the speed is 3*d capped at Speed, but never below 60*S. For example, with d =
                // 100 and Speed = 400 the step is 300 per second. Math.Min(d, ...) keeps it from
                // overshooting.
                float d = th.Dir * (th.StopX - th.X);
                float step = Math.Max(60f * S, Math.Min(th.Speed, d * 3f));
                th.X += th.Dir * Math.Min(d, step * dt);
                th.Phase += dt * 15f;
                if (d <= 1f) { th.X = th.StopX; th.State = 6; th.T = 0f; }
                break;
            }
            case 6: {
                // State 6 is the roadside stop. If nothing is grabbable before the hold time (0.7
                // s for the car, 0.5 s otherwise), the vehicle drives on empty.
                bool grabbable = pile != null && piles.Contains(pile) && pile.Resting;
                float hold = th.Mode == 1 ? 0.7f : 0.5f;
                if (!th.Carry && th.T < hold && !grabbable) {
                    th.State = 2; th.T = 0f; break;
                }
                // Grabbed stops a second grab. The car only sets Carry at 1.1 s, after DrawThief
                // has flown the sack onto the trailer from FlyX/FlyY, while the motorbike loads at
                // once.
                if (!th.Carry && th.T >= hold && !th.Grabbed) {
                    if (!grabbable) { th.State = 2; th.T = 0f; break; }
                    piles.Remove(pile);
                    th.Grabbed = true;
                    th.SackLevel = pile.Level;
                    th.FlyX = pile.X;
                    th.FlyY = pile.Y;
                    Glint(pile.X, pile.Y - 14 * S, 8);
                    if (th.Mode == 2) { th.Carry = true; }
                }
                if (th.Mode == 1 && th.Grabbed && th.T >= 1.1f) {
                    th.Carry = true;
                }
                // The stop ends at 1.45 s for the car and 0.8 s otherwise, and a police chase
                // starts only if loot was actually loaded.
                bool shot = th.T >= (th.Mode == 1 ? 1.45f : 0.8f);
                if (shot) {
                    th.State = 2; th.T = 0f;
                    if (th.Carry) { SpawnCop(th); }
                }
                break;
            }
            // State 3 is the arrest. After 1.8 s a puff hides the thief as it disappears, and the
            // linked cop is marked as holding it and drives away.
            case 3:
                if (th.T > 1.8f) {
                    Puff pz = new Puff();
                    pz.X = th.X; pz.Y = th.Y - 15f * S;
                    pz.R = 12f * S; pz.Life = pz.MaxLife = 0.4f;
                    puffs.Add(pz);
                    if (th.Cop != null) {
                        th.Cop.HasThief = true; th.Cop.Leaving = true;
                    }
                    return false;
                }
                break;
            // State 4 climbs at 300*S per second until 50*S above RopeTop, out of sight.
            case 4:
                th.Y -= 300f * S * dt;
                if (th.Y < th.RopeTop - 50f * S) { return false; }
                break;
        }
        return true;
    }

    /// <summary>
    /// Moves a running thief one frame, in one of three modes: falling under gravity of 1400*S,
    /// walking on the floor at GroundY, or riding on a window top through AnchorDx. While carrying,
    /// it also sheds coins behind it.
    /// </summary>
    private void RunThief(Thief th, float dt) {
        th.Phase += dt * 15f;
        float step = th.Dir * th.Speed * dt;
        if (th.Falling) {
            float prev = th.Y;
            th.X += step;
            th.Vy += 1400f * S * dt;
            th.Y += th.Vy * dt;
            LandThief(th, prev);
        } else if (th.OnGround) {
            th.X += step;
            th.Y = th.GroundY;
        } else {
            // A window that is gone or maximized no longer offers a top, so the thief drops
            // straight down with zero vertical speed.
            Win anchor = FindWin(th.AnchorH);
            if (anchor == null || anchor.Maximized) {
                th.Falling = true; th.Vy = 0f;
                th.AnchorH = IntPtr.Zero; th.X += step;
            } else {
                Rectangle ar = anchor.R;
                ar.Offset(-virt.X, -virt.Y);
                th.AnchorDx += step;
                th.X = ar.Left + th.AnchorDx;
                th.Y = ar.Top;
                // Walking more than 2 pixels past either window edge makes a small upward hop (Vy
                // = -160*S) and a fall, and LandThief can then catch it on a lower window or the
                // floor.
                if (th.X < ar.Left - 2 || th.X > ar.Right + 2) {
                    th.Falling = true; th.Vy = -160f * S;
                    th.AnchorH = IntPtr.Zero;
                }
            }
        }
        th.CoinT -= dt;
        if (th.CoinT <= 0f && th.Carry) {
            // Coins fall every 0.25 to 0.70 s on foot and every 0.15 to 0.60 s on a vehicle. They
            // start at the sack and are thrown backwards and upwards, and 70% of them get Var 0.
            th.CoinT = (th.Mode == 0 ? 0.25f : 0.15f) + (float)rnd.NextDouble() * 0.45f;
            FallItem f = new FallItem();
            f.Kind = 1;
            f.Var = rnd.NextDouble() < 0.7 ? 0 : 1;
            f.Size = 0.8f;
            f.X = SackX(th);
            f.Y = th.Y - 20f * S;
            f.Vx = -th.Dir * S * (30 + rnd.Next(70));
            f.Vy = -S * (120 + rnd.Next(110));
            f.Freq = 8f;
            f.Thick = 2.2f * S;
            f.Bounced = true;
            falling.Add(f);
        }
    }

    /// <summary>
    /// Ends a fall only while the thief moves downward. It looks for the first surface crossed:
    /// capped, non-maximized windows spanning X whose top is not above prevY minus 2 pixels and is
    /// visible there. The smallest such top wins, and the floor at GroundY is the fallback.
    /// </summary>
    private void LandThief(Thief th, float prevY) {
        if (th.Vy <= 0f) { return; }
        float best = th.GroundY;
        Win land = null;
        for (int i = 0; i < wins.Count; i++) {
            Win w = wins[i];
            if (!w.Capped || w.Maximized) { continue; }
            Rectangle r = w.R;
            r.Offset(-virt.X, -virt.Y);
            if (th.X < r.Left || th.X > r.Right) { continue; }
            if (r.Top < prevY - 2f || r.Top > best) { continue; }
            if (!CapVisibleAt(i, th.X, r.Top - 1)) { continue; }
            best = r.Top; land = w;
        }
        // The thief has not reached that surface yet this frame, so it keeps falling.
        if (th.Y < best) { return; }
        th.Falling = false; th.Vy = 0f; th.Y = best;
        // Landing on a window re-anchors the thief with a fresh AnchorDx. Otherwise it walks on
        // the floor from now on.
        if (land != null) {
            th.AnchorH = land.H;
            th.AnchorDx = th.X - (land.R.Left - virt.X);
            th.OnGround = false;
        } else { th.OnGround = true; }
    }

    /// <summary>
    /// A thief is grounded only when running, not falling and within 4*S of the floor, so a thief
    /// on a window top can't be arrested.
    /// </summary>
    private bool ThiefGrounded(Thief th) {
        return th.State == 2 && !th.Falling
               && Math.Abs(th.Y - th.GroundY) < 4f * S;
    }

    /// <summary>
    /// Starts a police car 60*S off screen behind the thief on the floor. Its speed decides the
    /// chase. The thief needs time = far / Speed to leave the screen, and the cop gets enough extra
    /// speed to close the gap in 70% of that time (catch) or in 160% of it (escape).
    /// </summary>
    private void SpawnCop(Thief th) {
        CopCar c = new CopCar();
        c.Dir = th.Dir;
        c.ScrL = th.ScrL; c.ScrR = th.ScrR;
        c.X = th.Dir > 0 ? th.ScrL - 60f * S : th.ScrR + 60f * S;
        c.Y = th.GroundY;
        float far = th.Dir > 0 ? th.ScrR + 40f * S - th.X
                               : th.X - (th.ScrL - 40f * S);
        float time = Math.Max(0.5f, far / th.Speed);
        float dist = Math.Abs(th.X - c.X);
        // A catch happens with probability 0.5 on foot and 0.4 on vehicles. Example: Speed 200,
        // far 400 gives time 2, and with a gap of 500 a catch gives 200 + 500/1.4, about 557, and
        // an escape gives 200 + 500/3.2, about 356.
        bool ziel = rnd.NextDouble() < (th.Mode == 0 ? 0.5 : 0.4);
        c.Speed = th.Speed + dist / (time * (ziel ? 0.7f : 1.6f));
        // The result is clamped to at least 1.15 times the thief speed, so the cop always gains,
        // and to at most 1100*S.
        c.Speed = Math.Max(th.Speed * 1.15f, Math.Min(1100f * S, c.Speed));
        th.Cop = c;
        cops.Add(c);
    }

    /// <summary>
    /// Moves one police car and returns false once it is more than 120*S beyond either screen edge.
    /// SeenT records the first time the car was 30*S inside the screen.
    /// </summary>
    private bool UpdateCop(CopCar c, float dt) {
        c.T += dt;
        if (c.SeenT < 0f && c.X > c.ScrL + 30f * S && c.X < c.ScrR - 30f * S) {
            c.SeenT = c.T;
        }
        Thief th = null;
        // The car has no link to its thief, so it searches for the thief whose Cop is this car.
        for (int i = 0; i < thieves.Count; i++) {
            if (thieves[i].Cop == c) { th = thieves[i]; break; }
        }
        // During an arrest the car stays parked until UpdateThief sets HasThief and Leaving.
        if (th != null && th.State == 3) { return true; }
        // While chasing, the car may not pass keep, a point behind the thief (112, 56 or 40 times
        // S by mode). Reaching it arrests a grounded thief. A thief on a window or in the air is
        // only tailed at that distance.
        if (th != null && th.State == 2 && !c.Leaving) {
            float nx = c.X + c.Dir * c.Speed * dt;
            float offset = th.Mode == 1 ? 112 : th.Mode == 2 ? 56 : 40;
            float keep = th.X - c.Dir * offset * S;
            if (c.Dir * (nx - keep) >= 0f) {
                if (ThiefGrounded(th)) {
                    th.State = 3; th.T = 0f; th.Carry = false;
                    // The recovered sack becomes a new pile at the sack position and pops up with
                    // Vy = -260*S. Its Level is at least 1, so even an empty sack leaves snow.
                    Pile sack = new Pile();
                    sack.X = th.Mode == 0
                        ? th.X + th.Dir * 12f * S
                        : SackX(th) - th.Dir * 14f * S;
                    sack.Y = th.Y - 12f * S;
                    sack.Vy = -260f * S;
                    sack.Level = Math.Max(1, th.SackLevel);
                    sack.Seed = rnd.Next();
                    piles.Add(sack);
                    Glint(sack.X, sack.Y, 12);
                    nx = keep;
                    c.Stopped = true;
                } else {
                    nx = keep;
                }
            }
            c.X = nx;
            return true;
        }
        c.Stopped = false;
        // Once released, the car drives on at its chase speed, or at 420*S once it holds the
        // thief.
        c.X += c.Dir * (c.HasThief ? 420f * S : c.Speed) * dt;
        return c.X >= c.ScrL - 120f * S && c.X <= c.ScrR + 120f * S;
    }

    /// <summary>
    /// Gives the sack's X behind the thief along Dir: the trailer 62*S back for the car, 10*S for
    /// the motorbike and 7*S on foot.
    /// </summary>
    private float SackX(Thief th) {
        if (th.Mode == 1) { return th.X - th.Dir * 62f * S; }
        if (th.Mode == 2) { return th.X - th.Dir * 10f * S; }
        return th.X - th.Dir * 7f * S;
    }

    /// <summary>
    /// Picks the window layer a thief is drawn on: a window handle, or IntPtr.Zero for the desktop.
    /// Only thieves on foot use a window, while running on its top or while grabbing a window pile
    /// in state 1.
    /// </summary>
    private IntPtr ThiefLayer(Thief th) {
        if (th.Mode != 0) { return IntPtr.Zero; }
        if (th.State == 2 && !th.Falling && !th.OnGround) { return th.AnchorH; }
        if (th.State == 1 && th.Target != null && !th.Target.Ground) {
            return th.Target.AnchorH;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Called once per layer h, so each thief is drawn exactly once, with the layer whose handle
    /// ThiefLayer returns.
    /// </summary>
    private void DrawThievesAndCops(Graphics g, IntPtr h) {
        for (int i = 0; i < thieves.Count; i++) {
            if (ThiefLayer(thieves[i]) == h) { DrawThief(g, thieves[i]); }
        }
        if (h != IntPtr.Zero) { return; }    // cops drive on the desktop
        for (int i = 0; i < cops.Count; i++) { DrawCop(g, cops[i]); }
    }

    /// <summary>
    /// Draws a thief by mode. The car and the motorbike also show the rider acting outside the
    /// vehicle during a stop or an arrest.
    /// </summary>
    private void DrawThief(Graphics g, Thief th) {
        if (th.Mode == 0) { DrawThiefFigure(g, th); return; }
        float s = S;
        bool moving = th.State == 2 || th.State == 5;
        if (th.Mode == 1) {
            DrawGetawayCar(g, th, moving);
            // From 0.2 s to 1.3 s of a car stop, and during an arrest, the driver is drawn on foot
            // beside the car. DrawGetawayCar hides the head in the window over exactly that time
            // span.
            bool shot = th.State == 6 && th.T > 0.2f && th.T < 1.3f;
            if (shot || th.State == 3) {
                // DrawThiefFigure takes only the thief, so X, T, State and Carry are overwritten
                // to pose the figure and then restored. State 6 before 0.7 s poses as grabbing
                // (state 1), and after that as the arrest pose with T restarted.
                float tx = th.X, tt = th.T;
                int ts = th.State;
                th.X = th.State == 3 ? th.X + th.Dir * 44f * s
                     : th.Grabbed ? th.FlyX - th.Dir * 14f * s
                     : th.StopX - th.Dir * 86f * s;
                if (ts == 6) { th.State = th.T < 0.7f ? 1 : 3;
                    th.T = th.T < 0.7f ? th.T : 0f; }
                bool tc = th.Carry; th.Carry = false;
                DrawThiefFigure(g, th, false);
                th.X = tx; th.T = tt; th.State = ts; th.Carry = tc;
            }
            if (th.State == 6 && th.Grabbed && !th.Carry) {
                // From T = 0.7 s to 1.1 s the sack flies from the pile to the trailer. arc runs
                // from 0 to 1, and the sine adds a hop up to 38*S high at mid-flight.
                float arc = Math.Max(0f, Math.Min(1f, (th.T - 0.7f) / 0.4f));
                float tx = SackX(th), ty = th.Y - 17f * s;
                float sx = th.FlyX + (tx - th.FlyX) * arc;
                float sy = th.FlyY - 8f * s + (ty - th.FlyY + 8f * s) * arc
                    - (float)Math.Sin(arc * Math.PI) * 38f * s;
                DrawMiniSack(g, sx, sy, (6.5f + th.SackLevel * 0.9f) * s);
            }
        } else {
            DrawMotorbike(g, th, moving);
        }
        if (th.State == 3) {
            DrawBubble(g, th.Mode == 1 ? th.X + th.Dir * 44f * s : th.X,
                th.Y - 44f * s, "Mist!");
        }
    }

    /// <summary>
    /// Draws the car in local coordinates at the thief's position, mirrored by Dir so that negative
    /// x is always behind. The trailer with its tow rod and optional sack is drawn first so the car
    /// covers the rod.
    /// </summary>
    private void DrawGetawayCar(Graphics g, Thief th, bool moving) {
        float s = S;
        g.TranslateTransform(th.X, th.Y);
        g.ScaleTransform(th.Dir, 1f);
        Color body = Color.FromArgb(45, 45, 55), darkOut = Color.FromArgb(15, 15, 20);
        // The wheel spin angle comes from fallTime in degrees, and stopped vehicles keep their
        // spokes still.
        float spin = moving ? fallTime * 900f : 0f;
        using (Pen rod = new Pen(Color.FromArgb(90, 90, 95), 1.6f * s)) {
            g.DrawLine(rod, -34f * s, -7f * s, -44f * s, -7f * s);
        }
        using (SolidBrush plate = new SolidBrush(Color.FromArgb(
                   120, 85, 50))) {
            g.FillRectangle(plate, -82f * s, -12f * s, 40f * s, 4.5f * s);
            g.FillRectangle(plate, -82f * s, -17f * s, 2.2f * s, 6f * s);
            g.FillRectangle(plate, -44.2f * s, -17f * s, 2.2f * s, 6f * s);
        }
        DrawWheel(g, -62f * s, -4.5f * s, 4.5f * s, spin);
        if (th.Carry) {
            DrawMiniSack(g, -62f * s, -18.5f * s, (6.5f + th.SackLevel * 0.9f) * s);
        }
        using (GraphicsPath roof = new GraphicsPath()) {
            roof.AddPolygon(new[] {
                new PointF(-22f * s, -15f * s), new PointF(-16f * s, -24f * s),
                new PointF(8f * s, -24f * s), new PointF(17f * s, -15f * s) });
            using (SolidBrush b = new SolidBrush(body)) { g.FillPath(b, roof); }
        }
        using (SolidBrush glass = new SolidBrush(Color.FromArgb(25, 30, 40))) {
            g.FillPolygon(glass, new[] {
                new PointF(-19f * s, -15.8f * s), new PointF(-14.5f * s, -22.4f * s),
                new PointF(7.3f * s, -22.4f * s), new PointF(14.5f * s, -15.8f * s) });
        }
        if (!(th.State == 6 && th.T > 0.2f && th.T < 1.3f) && th.State != 3) {
            using (SolidBrush face = new SolidBrush(Color.FromArgb(240, 200, 165))
            ) { g.FillEllipse(face, 0f, -22f * s, 7f * s, 7f * s); }
            using (SolidBrush cap = new SolidBrush(Color.FromArgb(10, 10, 12))) {
                g.FillPie(cap, -0.3f * s, -23f * s, 7.6f * s, 6f * s, 180f, 180f);
                g.FillRectangle(cap, -0.2f * s, -19.6f * s, 7.4f * s, 2f * s);
            }
        }
        using (GraphicsPath hull = RoundRect(
                   -34f * s, -16f * s, 68f * s, 11f * s, 3.5f * s)) {
            using (SolidBrush b = new SolidBrush(body)) { g.FillPath(b, hull); }
            using (Pen o = new Pen(darkOut, Math.Max(1f, 0.8f * s))) {
                g.DrawPath(o, hull);
            }
        }
        using (SolidBrush trim = new SolidBrush(
                   Color.FromArgb(200, 40, 40))) {
            g.FillRectangle(trim, -33f * s, -11f * s, 66f * s, 1.4f * s);
        }
        using (SolidBrush lamp = new SolidBrush(
                   Color.FromArgb(255, 240, 150))) {
            g.FillEllipse(lamp, 30.5f * s, -15f * s, 3.5f * s, 2.6f * s);
        }
        DrawWheel(g, -21f * s, -5f * s, 5f * s, spin);
        DrawWheel(g, 21f * s, -5f * s, 5f * s, spin);
        // This sets the transform back to identity, so a caller can't rely on a transform set
        // before the call.
        g.ResetTransform();
    }

    /// <summary>
    /// Draws the motorbike mirrored by Dir like the car. headX and headY place the rider's head,
    /// and the legs, arm, mask and visor are placed from them.
    /// </summary>
    private void DrawMotorbike(Graphics g, Thief th, bool moving) {
        float s = S;
        g.TranslateTransform(th.X, th.Y);
        g.ScaleTransform(th.Dir, 1f);
        float spin = moving ? fallTime * 1100f : 0f;
        DrawWheel(g, -13f * s, -5.5f * s, 5.5f * s, spin);
        DrawWheel(g, 14f * s, -5.5f * s, 5.5f * s, spin);
        using (Pen f = new Pen(Color.FromArgb(200, 30, 30), 2.4f * s)) {
            f.StartCap = f.EndCap = LineCap.Round;
            g.DrawLine(f, -13f * s, -5.5f * s, -3f * s, -12f * s);
            g.DrawLine(f, -3f * s, -12f * s, 8f * s, -12f * s);
            g.DrawLine(f, 8f * s, -12f * s, 14f * s, -5.5f * s);
            g.DrawLine(f, 9f * s, -12f * s, 11f * s, -18f * s);
        }
        using (SolidBrush tank = new SolidBrush(
                   Color.FromArgb(170, 25, 25))) {
            g.FillEllipse(tank, 0f, -16f * s, 9f * s, 5f * s);
        }
        using (SolidBrush seat = new SolidBrush(
                   Color.FromArgb(25, 25, 25))) {
            g.FillRectangle(seat, -8f * s, -14.5f * s, 9f * s, 2.6f * s);
        }
        using (SolidBrush lamp = new SolidBrush(
                   Color.FromArgb(255, 240, 150))) {
            g.FillEllipse(lamp, 11f * s, -19.5f * s, 3f * s, 2.6f * s);
        }
        // From 0.15 s to 0.7 s of a stop the rider leans back and down to grab, moving the head
        // from (-2, -32) to (-10, -20) times S.
        bool shot = th.State == 6 && th.T > 0.15f && th.T < 0.7f;
        float headX = shot ? -10f * s : -2f * s;
        float headY = shot ? -20f * s : -32f * s;
        if (th.Carry) {
            DrawMiniSack(g, -9f * s, -26f * s, (6f + th.SackLevel * 0.8f) * s);
        }
        using (Pen fo = new Pen(Color.FromArgb(45, 45, 60), 3.2f * s))
        using (Pen fi = new Pen(Color.FromArgb(40, 40, 40), 2.4f * s)) {
            fo.StartCap = fo.EndCap = LineCap.Round;
            fi.StartCap = fi.EndCap = LineCap.Round;
            g.DrawLine(fo, -4f * s, -14f * s, 3f * s, -9f * s);
            g.DrawLine(fo, 3f * s, -9f * s, 2f * s, -4f * s);
            // The legs take three poses: spread for the arrest, one leg reaching down while
            // grabbing, and stretched forward while riding.
            if (th.State == 3) {
                g.DrawLine(fi, headX, headY + 9f * s, headX - 2f * s, headY - 2f * s);
                g.DrawLine(fi, headX, headY + 9f * s, headX + 4f * s, headY - 2f * s);
            } else if (shot) {
                g.DrawLine(fi, headX, headY + 6f * s, -16f * s, -6f * s);
            } else {
                g.DrawLine(fi, headX + 1f * s, headY + 9f * s, 10f * s, -17f * s);
            }
        }
        using (GraphicsPath arm = new GraphicsPath()) {
            arm.AddPolygon(new[] {
                new PointF(-6f * s, -14f * s), new PointF(-1f * s, -14f * s),
                new PointF(headX + 4f * s, headY + 5f * s),
                new PointF(headX - 3f * s, headY + 5f * s) });
            using (SolidBrush w = new SolidBrush(
                       Color.FromArgb(240, 240, 240))) {
                g.FillPath(w, arm);
            }
            using (Pen stripe = new Pen(Color.FromArgb(
                       30, 30, 35), 1.5f * s)) {
                // The clip keeps the stripes inside the arm polygon. They start at the head height
                // and stop at -13*S, and ResetClip restores full drawing afterwards.
                g.SetClip(arm);
                for (float cy = headY; cy < -13f * s; cy += 3.2f * s) {
                    g.DrawLine(stripe, -20f * s, cy, 10f * s, cy);
                }
                g.ResetClip();
            }
        }
        using (SolidBrush mask = new SolidBrush(
                   Color.FromArgb(20, 20, 25))) {
            g.FillEllipse(mask, headX - 4.8f * s, headY - 5f * s,
                9.6f * s, 9.6f * s);
        }
        using (SolidBrush visor = new SolidBrush(
                   Color.FromArgb(90, 110, 140))) {
            g.FillPie(visor, headX - 2f * s, headY - 3f * s,
                7f * s, 6f * s, -60f, 120f);
        }
        g.ResetTransform();
    }

    /// <summary>
    /// Draws a wheel of radius r with a hub at 48% of r and one spoke turned by spin degrees, which
    /// shows the wheel rolling.
    /// </summary>
    private void DrawWheel(Graphics g, float wx, float wy, float r, float spin) {
        using (SolidBrush black = new SolidBrush(
                   Color.FromArgb(25, 25, 28))) {
            g.FillEllipse(black, wx - r, wy - r, 2f * r, 2f * r);
        }
        using (SolidBrush hub = new SolidBrush(
                   Color.FromArgb(170, 175, 185))) {
            g.FillEllipse(hub, wx - r * 0.48f, wy - r * 0.48f,
                r * 0.96f, r * 0.96f);
        }
        using (Pen spoke = new Pen(Color.FromArgb(90, 90, 95), 0.8f * S)) {
            double a = spin * Math.PI / 180.0;
            g.DrawLine(spoke, wx, wy,
                wx + (float)Math.Cos(a) * r * 0.48f,
                wy + (float)Math.Sin(a) * r * 0.48f);
        }
    }

    /// <summary>
    /// Draws the figure with the overload's flag set to true, the form used for a thief drawn on
    /// its own and not beside its vehicle.
    /// </summary>
    private void DrawThiefFigure(Graphics g, Thief th) {
        DrawThiefFigure(g, th, true);
    }
}
