/*
 * Runs and draws the scene's side attractions from shared lists and timers: pteros with a swinging
 * load, meteors aimed at window tops, hatching eggs, clicks that drop food, and the corner
 * volcano. Each Update method advances its objects by the frame time dt and walks its list
 * backwards so that finished items can be removed in place. The Draw methods only render the
 * current state, and they reset the Graphics transform before returning. Window rectangles are
 * shifted by -virt into drawing coordinates before they are compared with object positions. The
 * volcano is a four-phase state machine; its impacts and those of meteors spawn blasts, dots and
 * sparks, and they make nearby dinos panic.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

partial class SnowApp
{
    /// <summary>
    /// Draws the bird mirrored to its direction of flight. Only when it carries something does it
    /// also draw the swinging load and add a hit rectangle, so a ptero with Carry 0 adds nothing to
    /// targets.
    /// </summary>
    void DrawPtero(Graphics g, Ptero p)
    {
        // Kind 1 is handed entirely to DrawQuetzal, so nothing below runs for it, including the
        // load and the hit target.
        if (p.Kind == 1) { DrawQuetzal(g, p); return; }
        float a = p.Scale * S;
        // When flap is positive the two wing tips move apart, and when it is negative they move
        // together, by up to 15·a.
        float flap = (float)Math.Sin(p.Phase) * 15f * a;
        int dir = p.Vx > 0 ? 1 : -1;
        g.TranslateTransform(p.X, p.Y);
        // A negative x scale mirrors everything drawn after it. The shapes below are therefore
        // written for a bird facing right, with the beak at positive x; a Vx of zero counts as
        // facing left.
        g.ScaleTransform(dir, 1f);
        // The wings are painted first so that the body covers their roots.
        using (SolidBrush wing = new SolidBrush(Color.FromArgb(150, 80, 110)))
        {
            g.FillPolygon(wing, new[] { new PointF(-12 * a, 0), new PointF(-28 * a, -14 * a - flap), new PointF(10 * a, -2 * a) });
            g.FillPolygon(wing, new[] { new PointF(-12 * a, 2 * a), new PointF(-30 * a, 15 * a + flap), new PointF(10 * a, 3 * a) });
        }
        using (SolidBrush body = new SolidBrush(Color.FromArgb(205, 125, 150)))
        {
            g.FillEllipse(body, -18 * a, -4 * a, 34 * a, 9 * a);
            g.FillPolygon(body, new[] { new PointF(13 * a, -4 * a), new PointF(38 * a, 2 * a), new PointF(13 * a, 4 * a) });   // Schnabel
            g.FillPolygon(body, new[] { new PointF(13 * a, -3 * a), new PointF(0, -14 * a), new PointF(20 * a, -3 * a) });     // Kamm
        }
        using (SolidBrush eye = new SolidBrush(Color.Black))
            g.FillEllipse(eye, 15 * a, -2.5f * a, 3 * a, 3 * a);
        // Drops the translation and mirroring before the load is drawn, because the load uses its
        // own transform with a rotation.
        g.ResetTransform();
        if (p.Carry == 0) return;

        // Getragene Last pendelt am Seil
        float swing = (float)Math.Sin(p.Phase * 0.7f) * 8f;
        // The rope hangs from 6·a below the bird and swings up to ±8 degrees at 0.7 times the wing
        // rate. Rope and load rotate together about the attach point.
        g.TranslateTransform(p.X, p.Y + 6 * a);
        g.RotateTransform(swing);
        using (Pen rope = new Pen(Color.FromArgb(120, 70, 60), 1.5f * S))
            g.DrawLine(rope, 0, 0, 0, 6 * S);
        // Carry 2 draws an egg. Any other nonzero value draws the dino sprite chosen by CarryKind.
        if (p.Carry == 2)
            DrawEggShape(g, 0, 26 * S, 1f, false);
        else
        {
            Bitmap spr = dinoSpr[p.CarryKind];
            float sc = p.CarryScale;
            // Scaling by dir·sc mirrors the dino along with the bird. The y offset is divided by
            // sc so that after scaling the sprite's top sits at 6·S, the end of the rope; with sc
            // 0.5, for example, it is placed at 12·S before scaling.
            g.ScaleTransform(dir * sc, sc);
            g.DrawImage(spr, -spr.Width / 2f, 6 * S / sc, spr.Width, spr.Height);
        }
        g.ResetTransform();
        // The box is 80·a wide and reaches from 22·a above the bird to 38·a below it, enclosing
        // bird and load. Order takes the next drawOrder value, so a ptero drawn later gets a
        // higher number.
        HitTarget t = new HitTarget();
        t.B = new RectangleF(p.X - 40 * a, p.Y - 22 * a, 80 * a, 60 * a);
        t.Order = ++drawOrder;
        t.PteroT = p;
        targets.Add(t);
    }

    /// <summary>
    /// Spawns at most one meteor each time the timer runs out, aimed at a point on the top edge of
    /// the window from RandomDinoWin. It then moves all meteors and resolves those that reach their
    /// target height.
    /// </summary>
    void UpdateMeteors(float dt)
    {
        meteorTimer -= dt;
        if (meteorTimer <= 0)
        {
            // The next attempt comes in 45 to 105 seconds. The timer is reset even when no window
            // is found, so a failed pick still waits a full interval.
            meteorTimer = (float)(45 + rnd.NextDouble() * 60);
            Win w = RandomDinoWin();
            if (w != null)
            {
                Rectangle r = w.R; r.Offset(-virt.X, -virt.Y);
                Meteor m = new Meteor();
                float tx = r.Left + (float)rnd.NextDouble() * r.Width;
                m.TY = r.Top;
                m.Y = -40 * S;
                m.X = tx + (rnd.Next(2) == 0 ? -1 : 1) * 480 * S;
                float flight = 1.3f;
                // Both velocity parts divide by the same flight time, so the meteor reaches its
                // target point after 1.3 seconds. For example, with S 1, a target x of 500 and a
                // start x of 980, Vx is about -369 per second.
                m.Vx = (tx - m.X) / flight;
                m.Vy = (m.TY - m.Y) / flight;
                meteors.Add(m);
            }
        }
        for (int i = meteors.Count - 1; i >= 0; i--)
        {
            Meteor m = meteors[i];
            m.X += m.Vx * dt; m.Y += m.Vy * dt;
            // Four trail sparks per frame fly backwards at 8 percent of the meteor's speed, with
            // some sideways scatter.
            for (int k = 0; k < 4; k++)
                AddSpark(m.X, m.Y, -m.Vx * 0.08f + (float)(rnd.NextDouble() - 0.5) * 70 * S, -m.Vy * 0.08f, (float)(0.3 + rnd.NextDouble() * 0.5), IntPtr.Zero);
            // Impact counts once the meteor reaches or passes TY. Its position in that frame may
            // be slightly below the edge, so the effects use TY for height.
            if (m.Y < m.TY) continue;

            // Einschlag
            for (int k = 0; k < 6; k++)
                Blast(m.X + (float)(rnd.NextDouble() - 0.5) * 60 * S, m.TY - 8 * S, 45);
            Color dirt = Color.FromArgb(150, 125, 95);
            for (int k = 0; k < 70; k++)
            {
                // The angles lie between -π and 0, so every dirt dot starts level or moving
                // upward, spraying a half fan at 60 to 360·S per second.
                double ang = -Math.PI * rnd.NextDouble();
                float sp = S * (float)(60 + rnd.NextDouble() * 300);
                SpawnDot(m.X, m.TY, (float)Math.Cos(ang) * sp, (float)Math.Sin(ang) * sp,
                    (float)(0.6 + rnd.NextDouble()), dirt, S * (float)(2 + rnd.NextDouble() * 4), 350 * S);
            }
            // Dinos within 620·S sideways and 300·S vertically of the impact panic and turn away
            // from it. Every jeep panics, whatever its distance.
            foreach (Dino d in dinos)
                if (Math.Abs(d.X - m.X) < 620 * S && Math.Abs(d.Y - m.TY) < 300 * S)
                { d.Panic = 5; d.Dir = d.X >= m.X ? 1 : -1; }
            foreach (Jeep j in jeeps) j.Panic = 5;
            meteors.RemoveAt(i);
        }
    }

    /// <summary>
    /// Each meteor is three stacked circles: a translucent glow 44·S wide, a rock 22·S wide, and a
    /// small hot spot set slightly up and to the left.
    /// </summary>
    void DrawMeteors(Graphics g)
    {
        for (int i = 0; i < meteors.Count; i++)
        {
            Meteor m = meteors[i];
            using (SolidBrush glow = new SolidBrush(Color.FromArgb(110, 255, 130, 30)))
                g.FillEllipse(glow, m.X - 22 * S, m.Y - 22 * S, 44 * S, 44 * S);
            using (SolidBrush rock = new SolidBrush(Color.FromArgb(95, 62, 45)))
                g.FillEllipse(rock, m.X - 11 * S, m.Y - 11 * S, 22 * S, 22 * S);
            using (SolidBrush hot = new SolidBrush(Color.FromArgb(255, 180, 50)))
                g.FillEllipse(hot, m.X - 5 * S, m.Y - 6 * S, 8 * S, 6 * S);
        }
    }

    /// <summary>
    /// Ages each egg by dt. An egg whose window FindWin no longer returns is dropped without
    /// hatching.
    /// </summary>
    void UpdateEggs(float dt)
    {
        for (int i = eggs.Count - 1; i >= 0; i--)
        {
            Egg e = eggs[i];
            e.T += dt;
            Win w = FindWin(e.H);
            if (w == null) { eggs.RemoveAt(i); continue; }
            // Lava eggs hatch after 8 seconds and ordinary ones after 4.5.
            if (e.T < (e.Lava ? 8f : 4.5f)) continue;

            // Schluepfen
            Rectangle r = w.R; r.Offset(-virt.X, -virt.Y);
            // With 40 or more dinos no dino is spawned, but the puff still appears and the egg is
            // removed anyway.
            if (dinos.Count < 40)
            {
                SpawnDino(w, e.Dx, true);
                if (e.Lava)
                {
                    // Treats the last entry of dinos as the hatchling, so this needs SpawnDino to
                    // append to the list. The hatchling then becomes a tame Kind 6 at scale 0.55.
                    Dino d = dinos[dinos.Count - 1];
                    d.Kind = FireDino; d.Scale = 0.55f; d.Tame = true; d.FireT = 1.2f;
                    for (int k = 0; k < 3; k++) Blast(r.Left + e.Dx, r.Top - 10 * S, 20);
                }
            }
            Puff pf = new Puff();
            pf.X = r.Left + e.Dx; pf.Y = r.Top - 10 * S;
            pf.R = 10 * S;
            pf.Life = pf.MaxLife = 0.4f;
            puffs.Add(pf);
            eggs.RemoveAt(i);
        }
    }

    /// <summary>
    /// Stands the egg on the window's top edge at offset Dx and rotates it about its base point, so
    /// it rocks in place.
    /// </summary>
    void DrawEgg(Graphics g, Egg e, Win w, double t)
    {
        Rectangle r = w.R; r.Offset(-virt.X, -virt.Y);
        // Rocking starts at an age of 2.2 seconds, and its amplitude ramps toward 13 degrees over
        // the next 2 seconds. At T 3.2, for example, the factor is 0.5, giving ±6.5 degrees at
        // about 3.5 swings per second.
        float wobble = e.T > 2.2f ? (float)Math.Sin(t * 22) * 13f * Clamp01((e.T - 2.2f) / 2f) : 0f;
        g.TranslateTransform(r.Left + e.Dx, r.Top);
        g.RotateTransform(wobble);
        // The shell spans y from -22·S to 0, so its bottom touches the window top.
        RectangleF shell = new RectangleF(-8 * S, -22 * S, 16 * S, 22 * S);
        if (e.Lava)
        {
            // Glow runs from 0.2 to 1.0, which gives a halo alpha of 18 to 90 and a crack alpha of
            // 51 to 255.
            float glow = 0.6f + 0.4f * (float)Math.Sin(t * 4);
            using (SolidBrush halo = new SolidBrush(Color.FromArgb((int)(90 * glow), 255, 110, 30)))
                g.FillEllipse(halo, -16 * S, -30 * S, 32 * S, 36 * S);
            using (LinearGradientBrush lg = new LinearGradientBrush(shell, Color.FromArgb(255, 150, 60), Color.FromArgb(150, 35, 20), 90f))
                g.FillEllipse(lg, shell);
            using (Pen crack = new Pen(Color.FromArgb((int)(255 * glow), 255, 230, 120), 1.3f * S))
            {
                g.DrawLines(crack, new[] { new PointF(-5 * S, -17 * S), new PointF(-1 * S, -13 * S), new PointF(-3 * S, -9 * S), new PointF(2 * S, -5 * S) });
                g.DrawLines(crack, new[] { new PointF(3 * S, -19 * S), new PointF(5 * S, -14 * S), new PointF(2 * S, -11 * S) });
            }
        }
        else
        {
            using (LinearGradientBrush lg = new LinearGradientBrush(shell, Color.FromArgb(250, 245, 225), Color.FromArgb(205, 190, 150), 90f))
                g.FillEllipse(lg, shell);
            using (SolidBrush spot = new SolidBrush(Color.FromArgb(120, 170, 110)))
            {
                g.FillEllipse(spot, -5 * S, -16 * S, 4 * S, 4 * S);
                g.FillEllipse(spot, 1 * S, -10 * S, 5 * S, 5 * S);
            }
        }
        g.ResetTransform();
    }

    // Mausklick: links Fleisch, rechts Pflanzenfutter auf das Fenster darunter fallen lassen
    bool DinoBuildHook(int msg, Point pt)
    {
        // A button-down drops food and always returns true. Its flag then makes the matching
        // button-up return true once as well.
        const int WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205;
        if (msg == WM_LBUTTONDOWN || msg == WM_RBUTTONDOWN)
        {
            float x = pt.X - virt.X, y = pt.Y - virt.Y;
            float best = float.MaxValue;
            Win target = null;
            float dx = 0;
            for (int n = 0; n < wins.Count; n++)
            {
                Win w = wins[n];
                if (!w.Capped || w.Maximized) continue;
                Rectangle r = w.R; r.Offset(-virt.X, -virt.Y);
                // Candidate windows must span x with a 10-unit margin and have a top no more than
                // 40·S above the click. Among the candidates, the smallest top wins.
                if (x < r.Left + 10 || x > r.Right - 10 || r.Top < y - 40 * S || r.Top >= best) continue;
                // A top counts only if CapVisibleAt accepts the spot one unit above it.
                if (!CapVisibleAt(n, x, r.Top - 1)) continue;
                best = r.Top; target = w; dx = x - r.Left;
            }
            // Food is added only when a target exists and fewer than 15 items are waiting. The
            // click is still consumed either way.
            if (target != null && foods.Count < 15)
            {
                DinoFood f = new DinoFood();
                f.H = target.H;
                f.Dx = dx;
                f.Meat = msg == WM_LBUTTONDOWN;
                // This is the fall height from the click to the surface. A top up to 40·S above
                // the click gives 0, while a click at y 300 over a top at 420 gives 120.
                f.Drop = Math.Max(0f, best - y);
                foods.Add(f);
            }
            if (msg == WM_LBUTTONDOWN) swallowUp = true; else swallowRUp = true;
            return true;
        }
        if (msg == WM_LBUTTONUP && swallowUp) { swallowUp = false; return true; }
        if (msg == WM_RBUTTONUP && swallowRUp) { swallowRUp = false; return true; }
        return false;
    }

    /// <summary>
    /// Returns to rest with 30 seconds until the next warning and clears bombs and smoke. Dots and
    /// sparks that were already spawned stay untouched.
    /// </summary>
    void ResetVolcano()
    {
        volPhase = 0; volT = 30f; volPhaseT = 0; volFlow = 0; volHeat = 0;
        bombs.Clear(); smokes.Clear();
    }
    /// <summary>
    /// Gives the cone's center x, base y, width and height in drawing coordinates. The cone is 190
    /// by 105 times S and stands on the bottom of the primary working area, with its right foot
    /// 40·S in from that area's right edge.
    /// </summary>
    void VolcanoGeo(out float cx, out float by, out float w, out float h)
    {
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        w = 190f * S; h = 105f * S;
        cx = wa.Right - virt.X - w * 0.5f - 40f * S;
        by = wa.Bottom - virt.Y;
    }

    // Form der Oberseite (side -1 linke Flanke, +1 rechte Flanke)
    PointF VolcanoSlope(float cx, float by, float w, float h, int side, float u)
    {
        float n = 18f * S;                       // Kraterrand-Halbbreite
        // A cubic Bezier runs from the crater rim at height h down to the foot at half width, and
        // side mirrors it. With S 1 and side +1, u 0 gives (cx+18, by-105) and u 1 gives (cx+95,
        // by).
        PointF p0 = new PointF(cx + side * n, by - h);
        PointF p3 = new PointF(cx + side * w * 0.5f, by);
        // The control points keep the flank steep near the rim and flatten it to 4·S above the
        // base, which makes the slope concave.
        PointF c1 = new PointF(cx + side * (n + w * 0.08f), by - h * 0.55f);
        PointF c2 = new PointF(cx + side * w * 0.28f, by - 4f * S);
        float m = 1 - u;
        return new PointF(m * m * m * p0.X + 3 * m * m * u * c1.X + 3 * m * u * u * c2.X + u * u * u * p3.X,
                          m * m * m * p0.Y + 3 * m * m * u * c1.Y + 3 * m * u * u * c2.Y + u * u * u * p3.Y);
    }

    /// <summary>
    /// Advances the phase machine by dt. Smoke and bombs are then updated in every phase.
    /// </summary>
    void UpdateVolcano(float dt)
    {
        float cx, by, w, h;
        VolcanoGeo(out cx, out by, out w, out h);
        // The crater center at the top of the cone is the source of every emitted particle.
        float gx = cx, gy = by - h;

        volPhaseT += dt;
        switch (volPhase)
        {
            case 0: // ruhend
                    volT -= dt;
                    volHeat = Math.Max(0, volHeat - dt * 0.08f);
                    volFlow = Math.Max(0, volFlow - dt * 0.05f);
                    // When the countdown ends, every dino wakes, gets a LookT of 3.4 and turns to
                    // face cx.
                    if (volT <= 0) { volPhase = 1; volPhaseT = 0;
                                     foreach (Dino d in dinos) { d.LookT = 3.4f; d.Sleeping = false; d.Dir = d.X < cx ? 1 : -1; } }
                    break;
            case 1: // Vorwarnung
                    // Heat rises 0.2 per second but is capped at 0.5, which it reaches after 2.5
                    // of the 3.5 warning seconds.
                    volHeat = Math.Min(0.5f, volHeat + dt * 0.2f);
                    if (volPhaseT > 3.5f)
                    {
                        volPhase = 2; volPhaseT = 0;
                        // The eruption lasts 18 to 32 seconds. Dinos panic and turn away from cx,
                        // and every jeep panics.
                        volDur = 18f + (float)rnd.NextDouble() * 14f;
                        for (int i = 0; i < 5; i++)
                            Blast(gx + (float)(rnd.NextDouble() - 0.5) * 30f * S, gy - 6 * S, 40);
                        foreach (Dino d in dinos) { d.Panic = 6; d.Dir = d.X >= cx ? 1 : -1; }
                        foreach (Jeep j in jeeps) j.Panic = 6;
                    }
                    break;
            case 2: // Ausbruch: Lavafontaene, Lava-Bomben und Himmelsschuesse
                    volHeat = Math.Min(1f, volHeat + dt);
                    volFlow = Math.Min(1f, volFlow + dt / 7f);
                    // The whole part of dt·380 is spawned each frame, and the fraction becomes the
                    // chance of one more dot. This averages 380 dots per second at any frame rate:
                    // dt 0.016, for example, gives 6 dots plus a seventh 8 percent of the time.
                    for (int i = (int)(dt * 380f) + (rnd.NextDouble() < (dt * 380f) % 1 ? 1 : 0); i-- > 0; )
                    {
                        Color c = Color.FromArgb(255, 120 + rnd.Next(130), 20 + rnd.Next(60));
                        SpawnDot(gx + (float)(rnd.NextDouble() - 0.5) * 14f * S, gy,
                            (float)(rnd.NextDouble() - 0.5) * 300 * S, -S * (float)(480 + rnd.NextDouble() * 520),
                            (float)(0.7 + rnd.NextDouble() * 0.8), c, S * (float)(1.0 + rnd.NextDouble() * 1.6), 820 * S);
                    }
                    volBombT -= dt;
                    if (volBombT <= 0)
                    {
                        volBombT = 0.5f + (float)rnd.NextDouble() * 1.1f;
                        LavaBomb b = new LavaBomb();
                        b.X = gx; b.Y = gy - 4 * S;
                        b.Vx = (rnd.Next(2) == 0 ? -1 : 1) * S * (float)(60 + rnd.NextDouble() * 420);
                        // Bombs thrown right keep only 35 percent of their speed, so the long
                        // throws go left, away from the nearby right edge.
                        if (b.Vx > 0) b.Vx *= 0.35f;
                        b.Vy = -S * (float)(480 + rnd.NextDouble() * 380);
                        b.R = S * (float)(4 + rnd.NextDouble() * 4);
                        bombs.Add(b);
                    }
                    volSkyT -= dt;
                    if (volSkyT <= 0)
                    {
                        // Sky shots come every 0.35 to 1.25 seconds and leave at 1500 to 2000·S
                        // per second upward. Their Vx leans left because its factor runs from -0.6
                        // to 0.4.
                        volSkyT = 0.35f + (float)rnd.NextDouble() * 0.9f;
                        LavaBomb b = new LavaBomb();
                        b.Sky = true;
                        b.X = gx + (float)(rnd.NextDouble() - 0.5) * 10 * S; b.Y = gy - 4 * S;
                        b.Vx = (float)(rnd.NextDouble() - 0.6) * 140 * S;
                        b.Vy = -S * (float)(1500 + rnd.NextDouble() * 500);
                        b.R = S * (float)(5 + rnd.NextDouble() * 4);
                        bombs.Add(b);
                    }
                    if (volPhaseT > volDur)
                    {
                        volPhase = 3; volPhaseT = 0;
                        // Half of all eruptions end by leaving a lava egg.
                        if (rnd.NextDouble() < 0.5) SpawnLavaEgg(cx, by, w);
                    }
                    break;
            case 3: // Nachglut ausklingen lassen
                    // f falls from 1 to 0 over 4 seconds, and the dot rate follows f squared, for
                    // example 95 per second at 2 seconds. The count is truncated, without the
                    // fractional chance used during the eruption.
                    float f = Math.Max(0, 1f - volPhaseT / 4f);
                    for (int i = (int)(dt * 380f * f * f); i-- > 0; )
                        SpawnDot(gx + (float)(rnd.NextDouble() - 0.5) * 12 * S, gy,
                            (float)(rnd.NextDouble() - 0.5) * 180 * S, -S * (float)(250 + rnd.NextDouble() * 450 * f),
                            (float)(0.6 + rnd.NextDouble() * 0.6), Color.FromArgb(255, 150, 40), S * 1.4f, 820 * S);
                    volHeat = Math.Max(0, volHeat - dt * 0.09f);
                    // After 12 seconds the volcano rests again for 90 to 240 seconds.
                    if (volPhaseT > 12) { volPhase = 0; volPhaseT = 0; volT = 90f + (float)rnd.NextDouble() * 150f; }
                    break;
        }

        // Rauchsaeulen (Asche beim Ausbruch; nach links gezogen)
        volSmokeT -= dt;
        // The base interval is 0.07 seconds in phase 2, 0.25 in phase 1, 0.35 in phase 3 and 1.1
        // at rest; each draw scales it by 0.6 to 1.4.
        float smokeEvery = volPhase == 2 ? 0.07f : volPhase == 1 ? 0.25f : volPhase == 3 ? 0.35f : 1.1f;
        if (volSmokeT <= 0)
        {
            volSmokeT = smokeEvery * (0.6f + (float)rnd.NextDouble() * 0.8f);
            Smoke k = new Smoke();
            // Ash puffs appear during the eruption and the first 5 seconds of phase 3. They start
            // larger, rise faster and grow faster than ordinary puffs.
            k.Ash = volPhase == 2 || (volPhase == 3 && volPhaseT < 5);
            k.X = gx + (float)(rnd.NextDouble() - 0.5) * 12 * S; k.Y = gy - 4 * S;
            // Vx is always negative, so every puff drifts left.
            k.Vx = S * (float)(-8 - rnd.NextDouble() * 18); k.Vy = -S * (float)(k.Ash ? 70 + rnd.NextDouble() * 60 : 22 + rnd.NextDouble() * 14);
            k.R = S * (k.Ash ? 10 : 5); k.Life = k.MaxLife = k.Ash ? 4.5f : 5f;
            smokes.Add(k);
        }
        for (int i = smokes.Count - 1; i >= 0; i--)
        {
            Smoke k = smokes[i]; k.Life -= dt;
            if (k.Life <= 0) { smokes.RemoveAt(i); continue; }
            // Rising speed falls to 75 percent each second through the power of dt, independent of
            // frame rate.
            k.X += k.Vx * dt; k.Y += k.Vy * dt; k.Vy *= (float)Math.Pow(0.75, dt);
            k.R += S * (k.Ash ? 14 : 5) * dt;
        }

        // Lava-Bomben (und weit nach oben geschossene)
        for (int i = bombs.Count - 1; i >= 0; i--)
        {
            LavaBomb b = bombs[i];
            // Only relocated sky bombs get a Delay. While it runs, the bomb does not move, throw
            // sparks or test for landing.
            if (b.Delay > 0) { b.Delay -= dt; continue; }
            float prevY = b.Y;
            // Sky bombs get weaker gravity, 250 against 700·S per second squared, so they keep
            // climbing until they leave the top.
            b.Vy += (b.Sky ? 250 : 700) * S * dt;
            b.X += b.Vx * dt; b.Y += b.Vy * dt;
            if (rnd.NextDouble() < 0.7) AddSpark(b.X, b.Y, -b.Vx * 0.1f, -b.Vy * 0.1f, (float)(0.25 + rnd.NextDouble() * 0.3), IntPtr.Zero);

            if (b.Sky)
            {
                AddSpark(b.X, b.Y, (float)(rnd.NextDouble() - 0.5) * 40 * S, -b.Vy * 0.15f, 0.4f, IntPtr.Zero);
                // Above -80·S a sky bomb becomes an ordinary bomb over a random monitor. It is
                // placed 30·S above that monitor's top and at least 40·S in from each side, and
                // after a wait of 1 to 4 seconds it falls at 200 to 350·S per second.
                if (b.Y < -80 * S)
                {
                    // auf einem zufaelligen Monitor landen lassen
                    Screen[] sc = Screen.AllScreens;
                    Rectangle r = sc[rnd.Next(sc.Length)].Bounds;
                    b.Sky = false; b.Delay = 1f + (float)rnd.NextDouble() * 3f;
                    b.X = r.Left - virt.X + 40 * S + (float)rnd.NextDouble() * (r.Width - 80 * S);
                    b.Y = r.Top - virt.Y - 30 * S;
                    b.Vx = (float)(rnd.NextDouble() - 0.5) * 160 * S; b.Vy = S * (float)(200 + rnd.NextDouble() * 150);
                }
                // Sky bombs skip the removal and landing checks.
                continue;
            }
            if (b.Vy > 300 * S)
                AddSpark(b.X, b.Y, (float)(rnd.NextDouble() - 0.5) * 50 * S, -b.Vy * 0.12f, 0.45f, IntPtr.Zero);

            // Bombs leaving below or to either side are dropped. There is no upper limit, so
            // rising bombs are kept.
            if (b.Y > surf.H + 40 || b.X < -60 * S || b.X > surf.W + 60 * S) { bombs.RemoveAt(i); continue; }
            if (b.Vy <= 0) continue;

            // Zielflaeche = hoechstgelegene Oberkante bedeckter Fenster bzw. Taskleiste unter der Bombe
            float ground = float.MaxValue;
            for (int n = 0; n < wins.Count; n++)
            {
                Win w2 = wins[n];
                if (!w2.Capped || w2.Maximized) continue;
                Rectangle r = w2.R; r.Offset(-virt.X, -virt.Y);
                // This is a swept test: a top counts only if it lies between the previous and the
                // current height, so a fast bomb cannot pass through it in one step. The highest
                // such top wins.
                if (b.X < r.Left || b.X > r.Right || r.Top < prevY || r.Top > b.Y) continue;
                if (!CapVisibleAt(n, b.X, r.Top - 1)) continue;
                if (r.Top < ground) ground = r.Top;
            }
            // The floor is the working-area bottom of the screen under the bomb, looked up with
            // the previous y clamped to 0. It is used only when no window top was crossed this
            // frame.
            float floorY = Screen.FromPoint(new Point((int)b.X + virt.X, (int)Math.Max(0, prevY) + virt.Y)).WorkingArea.Bottom - virt.Y;
            if (ground == float.MaxValue && b.Y >= floorY && prevY <= floorY) ground = floorY;
            if (ground != float.MaxValue)
            {
                Blast(b.X, ground - 4 * S, 22);
                // Eighteen embers burst upward in a half fan at 40 to 200·S per second.
                for (int d = 0; d < 18; d++)
                {
                    double a = -Math.PI * rnd.NextDouble();
                    float sp = S * (float)(40 + rnd.NextDouble() * 160);
                    SpawnDot(b.X, ground - 2 * S, (float)Math.Cos(a) * sp, (float)Math.Sin(a) * sp,
                        (float)(0.5 + rnd.NextDouble() * 0.6), Color.FromArgb(255, 120 + rnd.Next(100), 30), S * (float)(1 + rnd.NextDouble() * 1.5), 500 * S);
                }
                // Dinos within 250·S sideways and 150·S vertically of the landing point panic and
                // turn away. Jeeps are not affected here.
                foreach (Dino d in dinos)
                    if (Math.Abs(d.X - b.X) < 250 * S && Math.Abs(d.Y - ground) < 150 * S)
                    { d.Panic = 4; d.Dir = d.X >= b.X ? 1 : -1; }
                bombs.RemoveAt(i);
            }
        }
    }
}
