/*
 * Updates and paints the neon theme's effects frame by frame: falling rain streaks, a trail of
 * dots behind the cursor, a flickering holographic word above a random floor, short bursts of
 * glitch bars, and click pulses that send hover cars into a falling, rotated state. It also builds
 * the dinosaur and jeep sprite bitmaps and starts chases between them. Every position is in
 * surface coordinates, found by subtracting virt from screen points, and every size is scaled by
 * S. NeonBuildHook adds to emps, UpdateEmps marks the cars it reaches as Falling, and DrawHover
 * then draws those cars rotated. Each sprite builder draws on a DinoCanvas bitmap, disposes that
 * bitmap's Graphics and returns the bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

partial class SnowApp
{
    void DrawHover(Graphics g, HoverCar c)
    {
        // The second index picks the sprite by heading: 0 when Vx > 0, and 1 otherwise, which
        // includes a car standing still at Vx == 0.
        Bitmap b = hoverSpr[c.V, c.Vx > 0 ? 0 : 1];
        if (!c.Falling)
        {
            // back is +1 when the car moves right, so the faint 34·S trail line starts at the
            // sprite's rear edge and runs further behind it, 1·S below the car's center.
            int back = c.Vx > 0 ? 1 : -1;
            using (Pen trail = new Pen(Color.FromArgb(70, NeonColors[c.V]), 2f * S))
                g.DrawLine(trail, c.X - back * b.Width / 2f, c.Y + 1f * S,
                    c.X - back * (b.Width / 2f + 34f * S), c.Y + 1f * S);
            g.DrawImage(b, c.X - b.Width / 2f, c.Y - b.Height / 2f, b.Width, b.Height);
        }
        else
        {
            // A falling car is drawn around its center, rotated by c.Rot degrees. ResetTransform
            // then clears the whole transform on g, including any transform set before this call.
            g.TranslateTransform(c.X, c.Y); g.RotateTransform(c.Rot);
            g.DrawImage(b, -b.Width / 2f, -b.Height / 2f, b.Width, b.Height);
            g.ResetTransform();
        }
    }

    void UpdateNeonRain(float dt)
    {
        // The goal scales NeonRainCounts[intensity] by the surface area against 1920×1080. For
        // example, a 3840×1080 surface doubles the count.
        int goal = (int)(NeonRainCounts[intensity] * (double)surf.W * surf.H / (1920.0 * 1080.0));
        while (ndrops.Count < goal)
        {
            // A new drop starts anywhere on the surface with a speed of 650–1150 and a length of
            // 8–26, both times S. One drop in three gets M set.
            var d = new NDrop();
            d.X = (float)rnd.NextDouble() * surf.W;
            d.Y = (float)rnd.NextDouble() * surf.H;
            d.V = S * (float)(650.0 + rnd.NextDouble() * 500);
            d.L = S * (float)(8.0 + rnd.NextDouble() * 18);
            d.M = rnd.Next(3) == 0;
            ndrops.Add(d);
        }
        // Trimming from the end keeps the oldest drops when a change in intensity or surface size
        // lowers the goal.
        if (ndrops.Count > goal) ndrops.RemoveRange(goal, ndrops.Count - goal);
        for (int i = 0; i < ndrops.Count; i++)
        {
            var d = ndrops[i];
            d.Y += d.V * dt;
            // A drop is recycled only after its top (Y − L) has passed the bottom edge. It comes
            // back up to 60·S above the top edge at a new random X, with the same speed and
            // length.
            if (d.Y - d.L > surf.H) { d.Y = -(float)rnd.NextDouble() * 60 * S; d.X = (float)rnd.NextDouble() * surf.W; }
        }
    }

    void NeonTrail()
    {
        Point p = Cursor.Position;
        float x = p.X - virt.X, y = p.Y - virt.Y;
        // A negative neonX means there is no earlier sample, so the first call only records where
        // the cursor is.
        if (neonX < 0f) { neonX = x; neonY = y; return; }
        float dx = x - neonX, dy = y - neonY;
        float d = (float)Math.Sqrt(dx * dx + dy * dy);
        // Dots appear only for moves longer than 8·S and shorter than 600·S, which ignores jitter
        // and big jumps. No dots appear while a nonempty fsRect holds the raw screen point p.
        if (d > 8f * S && d < 600f * S && (fsRect.IsEmpty || !fsRect.Contains(p)))
        {
            // One dot is made for every 14·S moved, up to five. A 50·S move gives (int)3.57 = 3
            // dots, each placed at a random point on the segment just travelled.
            int n = (int)Math.Min(5f, d / (14f * S));
            for (int i = 0; i < n; i++)
            {
                float t = (float)rnd.NextDouble();
                SpawnDot(neonX + dx * t, neonY + dy * t, 0f, 0f, 0.4f,
                    NeonColors[rnd.Next(2)], S * 1.7f, 0f);
            }
        }
        // The last position is stored even when no dots were made, so the next move is measured
        // from here.
        neonX = x; neonY = y;
    }

    void DrawHolo(Graphics g, double t, float dt)
    {
        // While no word is showing, holoTimer counts down the gap between words. When it runs out,
        // the next gap is drawn from 14–32 s, and a word is shown for 4.5 s. The word is centered
        // in the middle 60% of a random floor's screen width, 200·S above that floor's FloorY.
        if (holoLeft <= 0f)
        {
            holoTimer -= dt;
            if (holoTimer > 0f) return;
            holoTimer = (float)(14.0 + rnd.NextDouble() * 18);
            holoLeft = 4.5f;
            holoWord = NeonWords[rnd.Next(NeonWords.Length)];
            FloorInfo f = floors[rnd.Next(floors.Count)];
            holoX = f.Screen.Left + f.Screen.Width * (float)(0.2 + rnd.NextDouble() * 0.6);
            holoY = f.FloorY - 200f * S;
        }
        holoLeft -= dt;
        // Drawing is skipped once the word's time is up, and whenever sin(31t) is above 0.9. This
        // hides the word for about 14% of each cycle of roughly 0.2 s, which makes it flicker.
        if (holoLeft <= 0f || Math.Sin(t * 31.0) > 0.9) return;
        // Alpha fades in over the first third of a second and fades out over the last third. For
        // example, at holoLeft = 4.4 it is min(4.4, 0.1)·3 = 0.3.
        float a = Math.Min(1f, Math.Min(holoLeft, 4.5f - holoLeft) * 3f);
        using (Font font = new Font("Consolas", 60f * S, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            SizeF sz = g.MeasureString(holoWord, font);
            // Each frame adds a random horizontal shake of up to ±1.5·S. The magenta copy sits 4·S
            // to the right and is drawn first, so the brighter cyan copy lies on top of it.
            float px = holoX - sz.Width / 2f + (float)(rnd.NextDouble() - 0.5) * 3f * S;
            using (SolidBrush mag = new SolidBrush(Color.FromArgb((int)(85 * a), 255, 40, 190)))
                g.DrawString(holoWord, font, mag, px + 4f * S, holoY);
            using (SolidBrush cya = new SolidBrush(Color.FromArgb((int)(125 * a), 0, 235, 255)))
                g.DrawString(holoWord, font, cya, px, holoY);
        }
    }

    void DrawGlitch(Graphics g, float dt)
    {
        glitchTimer -= dt;
        // A burst of 0.16 s starts every 2–7 s, and glitchTimer keeps counting down during the
        // burst.
        if (glitchTimer <= 0f) { glitchTimer = (float)(2.0 + rnd.NextDouble() * 5.0); glitchLeft = 0.16f; }
        if (glitchLeft <= 0f) return;
        glitchLeft -= dt;
        // Each frame of a burst draws five new random bars. X stays within the left 70% of the
        // surface, but the 120–820·S width can run past the right edge.
        for (int i = 0; i < 5; i++)
        {
            float y = (float)rnd.NextDouble() * surf.H;
            float h = (float)(2.0 + rnd.NextDouble() * 12.0) * S;
            float x = (float)rnd.NextDouble() * surf.W * 0.7f;
            float w = (float)(120.0 + rnd.NextDouble() * 700.0) * S;
            // starBrushNeon is a shared brush, and its color is set again for each bar at alpha
            // 75.
            starBrushNeon.Color = Color.FromArgb(75, NeonColors[rnd.Next(NeonColors.Length)]);
            g.FillRectangle(starBrushNeon, x, y, w, h);
        }
    }

    void UpdateEmps(float dt)
    {
        // The loop runs backward so that RemoveAt can drop a finished pulse without skipping the
        // next one.
        for (int i = emps.Count - 1; i >= 0; i--)
        {
            Emp e = emps[i];
            // The ring's radius eases out to 480·S over 0.75 s. A car is hit when its distance
            // from the center lies between the radius before this step and the radius after it,
            // with 2·S of slack on the outer side. This tests the whole band the ring swept in
            // this frame, so a fast ring cannot jump over a car.
            float oldR = EaseOut(e.T / 0.75f) * 480f * S;
            e.T += dt;
            float r = EaseOut(e.T / 0.75f) * 480f * S;
            for (int j = 0; j < hovers.Count; j++)
            {
                HoverCar c = hovers[j];
                // A car that is already falling is skipped, so each car is hit at most once.
                if (c.Falling) continue;
                float dx = c.X - e.X, dy = c.Y - e.Y;
                float d = (float)Math.Sqrt(dx * dx + dy * dy);
                if (d < oldR || d > r + 2f * S) continue;
                // A hit car starts falling, keeps 35% of its horizontal speed and gets Blast(…,
                // 10) at its position.
                c.Falling = true;
                c.Vx *= 0.35f;
                Blast(c.X, c.Y, 10);
            }
            // A pulse is removed after 0.8 s, a little later than the 0.75 s its ring needs to
            // reach full size.
            if (e.T > 0.8f) emps.RemoveAt(i);
        }
    }

    void DrawEmps(Graphics g)
    {
        for (int i = 0; i < emps.Count; i++)
        {
            Emp e = emps[i];
            float r = EaseOut(e.T / 0.75f) * 480f * S;
            // Alpha falls from 235 toward 0 across the pulse's 0.8 s life, using e.T / 0.8 passed
            // through Clamp01. For example, at T = 0.4 it is (int)117.5 = 117. The wide aura uses
            // a third of that value.
            int a = (int)(235 * (1f - Clamp01(e.T / 0.8f)));
            using (Pen aura = new Pen(Color.FromArgb(a / 3, 0, 235, 255), 16f * S))
                g.DrawEllipse(aura, e.X - r, e.Y - r, r * 2, r * 2);
            using (Pen ring = new Pen(Color.FromArgb(a, 225, 255, 255), 2.5f * S))
                g.DrawEllipse(ring, e.X - r, e.Y - r, r * 2, r * 2);
        }
    }

    /// <summary>
    /// Returns true when the message should count as handled. WM_LBUTTONDOWN adds a pulse at the
    /// point in surface coordinates, with at most four pulses at once. It sets swallowUp even when
    /// the list is full, so the next WM_LBUTTONUP is consumed too. Any other message, and
    /// WM_LBUTTONUP without that flag, returns false.
    /// </summary>
    bool NeonBuildHook(int msg, Point pt)
    {
        if (msg == Native.WM_LBUTTONDOWN)
        {
            Emp e = new Emp(); e.X = pt.X - virt.X; e.Y = pt.Y - virt.Y;
            if (emps.Count < 4) emps.Add(e);
            swallowUp = true;
            return true;
        }
        if (msg == Native.WM_LBUTTONUP && swallowUp) { swallowUp = false; return true; }
        return false;
    }

    // ---------------------------------------------------- Dinosaurier

    void ClearDinoState()
    {
        // Empties every dinosaur collection and puts each timer back at its own first delay; for
        // example, the first chase attempt comes 25 s later. ResetVolcano is called between the
        // clears.
        dinos.Clear(); pteros.Clear(); meteors.Clear(); eggs.Clear(); jeeps.Clear();
        meteorTimer = 20f; chaseTimer = 25f;
        haulers.Clear(); haulerTimer = 12f; raptorTimer = 18f;
        ResetVolcano();
        foods.Clear(); hearts.Clear(); prints.Clear(); fights.Clear(); dinoDrops.Clear(); fireflies.Clear();
        fightTimer = 50f; herdTimer = 90f; snatchTimer = 70f;
    }

    static bool MeatEater(int kind)
    {
        // Kinds 0, 4, 6 and 8 count as meat eaters. Every other value, including a negative one,
        // returns false.
        return kind == 0 || kind == 4 || kind == FireDino || kind == 8;
    }

    Bitmap MakePara()
    {
        // Shapes are laid out on a 90×60 design grid and multiplied by s, so they scale with S.
        // DinoCanvas hands back both the bitmap and a Graphics for it, and this method disposes
        // that Graphics before returning.
        Graphics g; float s = S;
        Bitmap bmp = DinoCanvas(90, 60, out g);
        using (LinearGradientBrush skin = new LinearGradientBrush(new RectangleF(0, 0, bmp.Width, bmp.Height),
            Color.FromArgb(160, 185, 95), Color.FromArgb(95, 125, 55), 90f))
        using (Pen outline = new Pen(Color.FromArgb(60, 80, 35), Math.Max(1f, s)))
        {
            // The crest is drawn first, so the body and head painted later cover its base.
            using (Pen crest = new Pen(Color.FromArgb(225, 110, 60), 5.5f * s))
            { crest.StartCap = crest.EndCap = LineCap.Round; g.DrawBezier(crest, 73 * s, 9 * s, 66 * s, 0.5f * s, 55 * s, 0.5f * s, 47 * s, 9 * s); }
            using (Pen crestHi = new Pen(Color.FromArgb(120, 255, 200, 150), 1.4f * s))
                g.DrawBezier(crestHi, 71 * s, 6.5f * s, 65 * s, 0.5f * s, 56 * s, 0.5f * s, 49.5f * s, 6.5f * s);

            using (GraphicsPath body = new GraphicsPath())
            {
                // Four Bezier segments, each starting where the last one ended, make the closed
                // body outline that is filled with the vertical skin gradient.
                body.AddBezier(2 * s, 33 * s, 18 * s, 25 * s, 30 * s, 20 * s, 46 * s, 20 * s);
                body.AddBezier(46 * s, 20 * s, 60 * s, 20 * s, 66 * s, 28 * s, 66 * s, 33 * s);
                body.AddBezier(66 * s, 33 * s, 64 * s, 46 * s, 50 * s, 50 * s, 40 * s, 49 * s);
                body.AddBezier(40 * s, 49 * s, 26 * s, 47 * s, 14 * s, 40 * s, 2 * s, 33 * s);
                body.CloseFigure();
                g.FillPath(skin, body);
                g.DrawPath(outline, body);
            }
            using (Pen tail = new Pen(Color.FromArgb(140, 165, 85), 9f * s))
            { tail.StartCap = tail.EndCap = LineCap.Round; g.DrawLine(tail, 58 * s, 30 * s, 70 * s, 14 * s); }
            using (GraphicsPath head = RoundRect(64 * s, 6 * s, 24 * s, 11 * s, 5 * s))
            { g.FillPath(skin, head); g.DrawPath(outline, head); }
            using (Pen snout = new Pen(Color.FromArgb(95, 125, 55), 3f * s))
            { snout.EndCap = LineCap.Round; g.DrawLine(snout, 58 * s, 37 * s, 63 * s, 43 * s); }
            using (Pen tooth = new Pen(Color.FromArgb(110, 70, 95, 40), 2f * s))
                for (int i = 0; i < 4; i++) g.DrawLine(tooth, (24 + i * 8) * s, 23 * s, (27 + i * 8) * s, 31 * s);
        }
        using (Pen arm = new Pen(Color.FromArgb(70, 60, 35), Math.Max(1f, s)))
            g.DrawLine(arm, 80 * s, 14 * s, 88 * s, 13 * s);
        Eye(g, 77f, 10f, 2.8f);
        g.Dispose();
        return bmp;
    }

    Bitmap MakePachy()
    {
        Graphics g; float s = S;
        Bitmap bmp = DinoCanvas(80, 52, out g);
        using (LinearGradientBrush skin = new LinearGradientBrush(new RectangleF(0, 0, bmp.Width, bmp.Height),
            Color.FromArgb(135, 155, 180), Color.FromArgb(75, 90, 115), 90f))
        using (Pen outline = new Pen(Color.FromArgb(50, 60, 80), Math.Max(1f, s)))
        {
            using (GraphicsPath body = new GraphicsPath())
            {
                body.AddBezier(2 * s, 30 * s, 16 * s, 24 * s, 28 * s, 20 * s, 42 * s, 20 * s);
                body.AddBezier(42 * s, 20 * s, 56 * s, 21 * s, 58 * s, 38 * s, 44 * s, 42 * s);
                body.AddBezier(44 * s, 42 * s, 30 * s, 43 * s, 16 * s, 37 * s, 2 * s, 30 * s);
                body.CloseFigure();
                g.FillPath(skin, body);
                g.DrawPath(outline, body);
            }
            using (Pen tail = new Pen(Color.FromArgb(115, 135, 160), 8f * s))
            { tail.StartCap = tail.EndCap = LineCap.Round; g.DrawLine(tail, 50 * s, 28 * s, 62 * s, 17 * s); }
            using (GraphicsPath head = RoundRect(60 * s, 12 * s, 18 * s, 10 * s, 4 * s))
            { g.FillPath(skin, head); g.DrawPath(outline, head); }
            using (Pen snout = new Pen(Color.FromArgb(75, 90, 115), 3f * s))
            { snout.EndCap = LineCap.Round; g.DrawLine(snout, 52 * s, 32 * s, 57 * s, 37 * s); }
            using (Pen spike = new Pen(Color.FromArgb(100, 45, 55, 75), 2f * s))
                for (int i = 0; i < 3; i++) g.DrawLine(spike, (22 + i * 8) * s, 23 * s, (25 + i * 8) * s, 31 * s);

            using (SolidBrush horn = new SolidBrush(Color.FromArgb(200, 175, 120)))
            {
                // Each point in hn is the center of a horn on the design grid. A small triangle is
                // built around it and then scaled by s.
                PointF[] hn = { new PointF(58, 12), new PointF(60, 7), new PointF(63, 3.5f), new PointF(57.5f, 16) };
                for (int i = 0; i < hn.Length; i++)
                {
                    PointF o = hn[i];
                    PointF[] q = new PointF[] { new PointF((o.X + 2) * s, (o.Y - 2) * s), new PointF((o.X - 2.5f) * s, o.Y * s), new PointF((o.X + 2) * s, (o.Y + 2.5f) * s) };
                    g.FillPolygon(horn, q);
                }
            }
            // The gradient rectangle is the same as the ellipse bounds, so the shading runs
            // exactly from the frill's top to its bottom.
            using (LinearGradientBrush frill = new LinearGradientBrush(new RectangleF(59 * s, 2 * s, 18 * s, 13 * s),
                Color.FromArgb(240, 190, 110), Color.FromArgb(185, 120, 55), 90f))
            {
                g.FillEllipse(frill, 59 * s, 2 * s, 18 * s, 13 * s);
                using (Pen frillOutline = new Pen(Color.FromArgb(130, 80, 35), Math.Max(1f, 0.8f * s)))
                    g.DrawEllipse(frillOutline, 59 * s, 2 * s, 18 * s, 13 * s);
                using (SolidBrush specular = new SolidBrush(Color.FromArgb(90, 255, 255, 255)))
                    g.FillEllipse(specular, 63 * s, 3.5f * s, 7 * s, 3.5f * s);
            }
            Eye(g, 70f, 14f, 2.4f);
            // Here the Graphics is disposed and the bitmap returned inside the using block, so the
            // skin brush and outline pen are disposed on the way out.
            g.Dispose();
            return bmp;
        }
    }

    Bitmap MakeSpino()
    {
        Graphics g; float s = S;
        Bitmap bmp = DinoCanvas(104, 66, out g);
        using (GraphicsPath sail = new GraphicsPath())
        {
            // The two curves are closed with a straight base line. The sail is painted before the
            // body, so the body covers its lower edge.
            sail.AddBezier(22 * s, 30 * s, 28 * s, 6 * s, 40 * s, 2 * s, 48 * s, 3 * s);
            sail.AddBezier(48 * s, 3 * s, 58 * s, 4 * s, 66 * s, 12 * s, 70 * s, 28 * s);
            sail.CloseFigure();
            using (LinearGradientBrush fin = new LinearGradientBrush(new RectangleF(20 * s, 0, 52 * s, 32 * s),
                Color.FromArgb(235, 120, 70), Color.FromArgb(170, 55, 45), 90f))
                g.FillPath(fin, sail);
            // Seven ribs fan across the sail. Their tops are highest at the middle rib (i = 3):
            // Math.Abs(i − 3)·2.5 puts the top at y 6 there and at 13.5 for both outer ribs.
            using (Pen membrane = new Pen(Color.FromArgb(120, 90, 30, 25), 1.4f * s))
                for (int i = 0; i < 7; i++)
                    g.DrawLine(membrane, (28 + i * 6.5f) * s, 29 * s, (30 + i * 6) * s, (6 + Math.Abs(i - 3) * 2.5f) * s);
        }
        using (LinearGradientBrush skin = new LinearGradientBrush(new RectangleF(0, 0, bmp.Width, bmp.Height),
            Color.FromArgb(115, 150, 160), Color.FromArgb(60, 88, 98), 90f))
        using (Pen outline = new Pen(Color.FromArgb(40, 60, 68), Math.Max(1f, s)))
        {
            using (GraphicsPath body = new GraphicsPath())
            {
                body.AddBezier(2 * s, 40 * s, 20 * s, 31 * s, 34 * s, 25 * s, 52 * s, 25 * s);
                body.AddBezier(52 * s, 25 * s, 68 * s, 27 * s, 70 * s, 44 * s, 54 * s, 50 * s);
                body.AddBezier(54 * s, 50 * s, 40 * s, 52 * s, 22 * s, 47 * s, 2 * s, 40 * s);
                body.CloseFigure();
                g.FillPath(skin, body);
                g.DrawPath(outline, body);
            }
            using (Pen tail = new Pen(Color.FromArgb(100, 135, 145), 10f * s))
            { tail.StartCap = tail.EndCap = LineCap.Round; g.DrawLine(tail, 60 * s, 33 * s, 70 * s, 22 * s); }
            using (GraphicsPath head = RoundRect(64 * s, 15 * s, 39 * s, 12 * s, 6 * s))
            { g.FillPath(skin, head); g.DrawPath(outline, head); }
            using (Pen snout = new Pen(Color.FromArgb(60, 88, 98), 3.5f * s))
            { snout.EndCap = LineCap.Round; g.DrawLine(snout, 62 * s, 39 * s, 70 * s, 45 * s); }
        }
        // The teeth are drawn after the skin block, so they sit on top of the long head.
        using (SolidBrush tooth = new SolidBrush(Color.White))
            for (int i = 0; i < 6; i++)
                g.FillPolygon(tooth, new PointF[] { new PointF((78 + i * 4) * s, 24 * s), new PointF((80.5f + i * 4) * s, 24 * s), new PointF((79 + i * 4) * s, 27.5f * s) });
        Eye(g, 74f, 19f, 3.2f);
        g.Dispose();
        return bmp;
    }

    void UpdateChase(float dt)
    {
        // Nothing happens until chaseTimer runs out. If no pair is found, the search is tried
        // again 8 s later.
        if ((chaseTimer -= dt) > 0f) return;
        chaseTimer = 8f;
        Jeep jp = null; Dino pr = null; float best = float.MaxValue;
        // Jeeps that are panicking or away are skipped. A dino is only paired with a jeep on the
        // same H, and only if it is an adult, not in a pack, present, calm, not already chasing
        // and not kind 2. The cost is the gap in Dx, plus 400·S for any kind other than 0. So a
        // kind 0 dino wins unless another kind is more than 400·S closer, and on a tie the pair
        // found first is kept.
        foreach (Jeep cj in jeeps)
        {
            if (cj.Panic > 0 || cj.Away > 0) continue;
            foreach (Dino cd in dinos)
            {
                if (cd.Baby || cd.Pack || cd.Away > 0 || cd.H != cj.H || cd.Chase != null || cd.Panic > 0 || cd.Kind == 2) continue;
                float dd = Math.Abs(cd.Dx - cj.Dx) + (cd.Kind == 0 ? 0f : 400f * S);
                if (dd < best) { best = dd; jp = cj; pr = cd; }
            }
        }
        if (jp == null) return;
        // After a chase starts, the next search waits 45–105 s. The same 6–10 s life sets both the
        // dino's ChaseT and the jeep's Panic.
        chaseTimer = (float)(45.0 + rnd.NextDouble() * 60.0);
        float life = (float)(6.0 + rnd.NextDouble() * 4.0);
        pr.Chase = jp; pr.ChaseT = life; pr.RoarT = 0.7f;
        // The dino starts with an upward jump speed and a short roar.
        pr.JumpV = -260f * S; pr.JumpY = -1f;
        // The jeep flees away from the dino: Dir is 1 when the jeep's Dx is at or to the right of
        // the dino's.
        jp.Panic = life; jp.Dir = jp.Dx >= pr.Dx ? 1 : -1;
    }

    Bitmap MakeJeep()
    {
        Graphics g; float s = S;
        // Layers go from back to front: tire, roll-bar struts, two heads with hair, then the body
        // polygon over their lower part, a window strip, the antenna and a light at the right end.
        Bitmap bmp = DinoCanvas(66, 32, out g);
        using (Pen tire = new Pen(Color.FromArgb(28, 28, 30), 3.5f * s))
            g.DrawEllipse(tire, 2 * s, 12 * s, 10 * s, 12 * s);
        using (Pen strut = new Pen(Color.FromArgb(70, 72, 68), 2.4f * s))
        { g.DrawLine(strut, 15 * s, 15 * s, 19 * s, 3 * s); g.DrawLine(strut, 19 * s, 3 * s, 39 * s, 3 * s); g.DrawLine(strut, 39 * s, 3 * s, 43 * s, 14 * s); }
        using (SolidBrush face = new SolidBrush(Color.FromArgb(226, 185, 140)))
        { g.FillEllipse(face, 23 * s, 7 * s, 6.5f * s, 7 * s); g.FillEllipse(face, 33 * s, 7 * s, 6.5f * s, 7 * s); }
        using (SolidBrush hair = new SolidBrush(Color.FromArgb(120, 95, 55)))
        { g.FillPie(hair, 21.5f * s, 4 * s, 9.5f * s, 8 * s, 180f, 180f); g.FillPie(hair, 31.5f * s, 4 * s, 9.5f * s, 8 * s, 180f, 180f); }
        using (GraphicsPath bonnet = new GraphicsPath())
        {
            bonnet.AddPolygon(new PointF[] { new PointF(9 * s, 14 * s), new PointF(44 * s, 14 * s), new PointF(49 * s, 17 * s), new PointF(63 * s, 18 * s), new PointF(64 * s, 26 * s), new PointF(9 * s, 26 * s) });
            using (LinearGradientBrush paint = new LinearGradientBrush(new RectangleF(0, 13 * s, bmp.Width, 14 * s),
                Color.FromArgb(52, 86, 150), Color.FromArgb(18, 34, 78), 90f))
                g.FillPath(paint, bonnet);
            using (Pen seam = new Pen(Color.FromArgb(10, 20, 50), Math.Max(1f, 0.8f * s)))
                g.DrawPath(seam, bonnet);
        }
        using (SolidBrush window = new SolidBrush(Color.FromArgb(140, 190, 240)))
            g.FillRectangle(window, 10 * s, 20 * s, 54 * s, 2.6f * s);
        using (Pen antenna = new Pen(Color.FromArgb(170, 200, 225, 235), 2f * s))
            g.DrawLine(antenna, 44 * s, 15 * s, 41 * s, 7 * s);
        using (SolidBrush beacon = new SolidBrush(Color.FromArgb(255, 245, 205)))
            g.FillEllipse(beacon, 60 * s, 18.5f * s, 4 * s, 3.5f * s);
        g.Dispose();
        return bmp;
    }
}
