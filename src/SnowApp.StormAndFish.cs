/*
 * Runs the per-frame steps for two scenes on one transparent surface whose coordinates are screen
 * coordinates minus virt: a storm with clouds, rain streaks, splashes, ripples and lightning, and
 * an aquarium. The storm draw methods also advance their own lists by dt and drop expired entries
 * while painting. The aquarium frame runs in a fixed order: rebuild per-monitor floors only when
 * the monitor layout changes, top up fish and schools, move school leaders, fish, food and
 * bubbles, then paint back to front and register near fish as click targets. The build-mode hooks
 * consume a left-button down and its matching up, so the click never reaches the window
 * underneath.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

partial class SnowApp
{
    // --- Physics helpers ---
    PointF[] Jagged(float x0, float y0, float x1, float y1, float seg, float jitter)
    {
        // Builds a polyline from (x0,y0) to (x1,y1) with about one point per seg pixels. Each
        // inner point is pushed sideways along the unit normal by a random amount up to ±jitter,
        // and the two endpoints stay exact. For example, a 100 px line with seg 20 gives n=5,
        // which is six points.
        float dx = x1 - x0, dy = y1 - y0;
        float len = (float)Math.Sqrt(dx * dx + dy * dy);
        // At least two segments, so even a very short line gets one jittered middle point.
        int n = Math.Max(2, (int)(len / seg));
        PointF[] pts = new PointF[n + 1];
        // (-dy, dx)/len is the perpendicular unit vector. Max(1, len) avoids a division by zero
        // when both ends coincide.
        float px = -dy / Math.Max(1, len), py = dx / Math.Max(1, len);
        for (int i = 0; i <= n; i++)
        {
            float f = (float)i / n;
            float o = (i == 0 || i == n) ? 0 : (float)(rnd.NextDouble() - 0.5) * 2 * jitter;
            pts[i] = new PointF(x0 + dx * f + px * o, y0 + dy * f + py * o);
        }
        return pts;
    }

    bool StormBuildHook(int msg, Point pt)
    {
        // Klickmodus: Linksklick schlägt dort ein Blitz ein, auch freistehend
        if (msg == Native.WM_LBUTTONDOWN)
        {
            // The strike lands at the click, converted to surface coordinates, unless the click
            // falls inside fsRect. The click is consumed either way.
            if (fsRect.IsEmpty || !fsRect.Contains(pt))
                Strike(pt.X - virt.X, pt.Y - virt.Y);
            // Also eats the matching WM_LBUTTONUP, so the window underneath never receives a lone
            // button-up.
            swallowUp = true;
            return true;
        }
        if (msg == Native.WM_LBUTTONUP && swallowUp) { swallowUp = false; return true; }
        return false;
    }

    void DrawClouds(Graphics g, double t)
    {
        // For each monitor, draws a dark band at the top that fades to transparent over 64*S px,
        // then a row of drifting cloud puffs.
        foreach (Screen s in Screen.AllScreens)
        {
            Rectangle r = s.Bounds; r.Offset(-virt.X, -virt.Y);
            float ch = 64f * S;
            // flash, capped at 1, brightens both the band and the puffs by up to 90 per channel.
            // For example, flash 0.5 gives dim 45, so the band's top colour has alpha 165.
            int dim = (int)(Math.Min(1f, flash) * 90);
            // The gradient rectangle reaches one pixel past each end of the filled band, so every
            // filled row lies inside the gradient and not in its tiled wrap.
            using (LinearGradientBrush lg = new LinearGradientBrush(new RectangleF(r.Left, r.Top - 1f, r.Width, ch + 2f),
                Color.FromArgb(Math.Min(255, 120 + dim), 30 + dim, 34 + dim, 44 + dim), Color.FromArgb(0, 30, 34, 44), 90f))
                g.FillRectangle(lg, r.Left, r.Top, r.Width, ch);
            // One puff per 150*S px of monitor width, with a minimum of four.
            int n = Math.Max(4, (int)(r.Width / (150f * S)));
            using (SolidBrush b = new SolidBrush(Color.FromArgb(Math.Min(255, 70 + dim / 2), 45 + dim, 50 + dim, 62 + dim)))
                for (int i = 0; i < n; i++)
                {
                    // Speeds cycle through 8, 13 and 18 times S according to i%3.
                    float speed = (8 + i % 3 * 5) * S;
                    // The position wraps modulo the width plus a 300*S margin and is then shifted
                    // left by 150*S, so puffs enter and leave off-screen. The i*173.3 term
                    // staggers their starting positions.
                    float cx = (float)((i * 173.3 + t * speed) % (r.Width + 300f * S)) + r.Left - 150f * S;
                    // Width is 110–199*S and height is 26–43*S, both from integer modulo of i, so
                    // each index keeps the same shape on every frame.
                    float bw = (110 + i * 37 % 90) * S, bh = (26 + i * 13 % 18) * S;
                    g.FillEllipse(b, cx - bw / 2, r.Top - bh * 0.35f, bw, bh);
                }
        }
    }

    /// <summary>
    /// Draws a wet top edge along rectangle r. It has an optional 3*S tinted strip above the edge,
    /// a bright line, and a thinner white highlight inset 4*S from both ends.
    /// </summary>
    void DrawWetEdge(Graphics g, Rectangle r, bool puddle)
    {
        if (puddle)
            using (SolidBrush p = new SolidBrush(Color.FromArgb(70, 140, 170, 210)))
                g.FillRectangle(p, r.Left, r.Top - 3 * S, r.Width, 3 * S);
        using (Pen b = new Pen(Color.FromArgb(150, 185, 210, 240), 1.6f * S))
            g.DrawLine(b, r.Left, r.Top - 0.5f * S, r.Right, r.Top - 0.5f * S);
        using (Pen s = new Pen(Color.FromArgb(170, 255, 255, 255), 0.8f * S))
            g.DrawLine(s, r.Left + 4 * S, r.Top - 1.6f * S, r.Right - 4 * S, r.Top - 1.6f * S);
    }

    void DrawDrops(Graphics g)
    {
        for (int i = 0; i < drops.Count; i++)
        {
            Drop d = drops[i];
            // Far drops lean with only 80% of the wind.
            float w = windVx * (d.Far ? 0.8f : 1f);
            // Len/Vy is the time a drop takes to fall its own length. Multiplying that by the wind
            // gives the tail's sideways offset, so the slant matches the motion. For example, Len
            // 20, Vy 400 and wind 100 put the tail 5 px behind.
            float run = d.Len / d.Vy;
            if (d.Far)
            {
                // Far drops are converted back to screen coordinates and hidden where they overlap
                // a window. Near drops are always drawn.
                int px = (int)d.X + virt.X, py = (int)d.Y + virt.Y;
                bool inWin = false;
                for (int j = 0; j < wins.Count; j++) { if (wins[j].R.Contains(px, py)) { inWin = true; break; } }
                if (!inWin) g.DrawLine(rainFar, d.X, d.Y, d.X - w * run, d.Y - d.Len);
            }
            else
            {
                g.DrawLine(rainNear, d.X, d.Y, d.X - w * run, d.Y - d.Len);
            }
        }
    }

    void DrawSplashes(Graphics g, float dt)
    {
        // The loop runs backwards so that RemoveAt does not skip the next element.
        for (int i = splashes.Count - 1; i >= 0; i--)
        {
            Splash sp = splashes[i];
            sp.Life -= dt;
            // A splash is removed when its life runs out or when it falls below the surface
            // height.
            if (sp.Life <= 0 || sp.Y > surf.H) { splashes.RemoveAt(i); continue; }
            // Gravity of 900*S px/s² is applied before moving the splash.
            sp.Vy += 900f * S * dt;
            sp.X += sp.Vx * dt; sp.Y += sp.Vy * dt;
            // The droplet is drawn 1.3 times taller than wide.
            g.FillEllipse(splashBrush, sp.X - sp.R, sp.Y - sp.R * 1.3f, sp.R * 2, sp.R * 2.6f);
        }
    }

    void DrawRipples(Graphics g, float dt)
    {
        for (int i = ripples.Count - 1; i >= 0; i--)
        {
            Ripple rp = ripples[i];
            rp.Life -= dt;
            if (rp.Life <= 0) { ripples.RemoveAt(i); continue; }
            // f runs from 0 to 1 over the ripple's life. The radius grows from 0.3R to 1.3R while
            // alpha falls from 160 to 0. For example, at half its life f is 0.5, the radius is
            // 0.8R and alpha is 80.
            float f = 1f - rp.Life / rp.MaxLife;
            float r = rp.R * (0.3f + f);
            // The ellipse height is 0.22 of its width, which flattens the ring onto a surface.
            using (Pen p = new Pen(Color.FromArgb((int)(160 * (1 - f)), 200, 225, 250), Math.Max(1f, S)))
                g.DrawEllipse(p, rp.X - r, rp.Y - r * 0.22f, r * 2, r * 0.44f);
        }
    }

    void DrawBolts(Graphics g, float dt)
    {
        for (int i = bolts.Count - 1; i >= 0; i--)
        {
            Bolt b = bolts[i];
            b.Life -= dt;
            if (b.Life <= 0) { bolts.RemoveAt(i); continue; }
            // f runs from 1 down to 0 as the bolt ages.
            float f = b.Life / b.MaxLife;
            // The bolt is fully lit for the first 40% of its life. After that it flickers: of
            // every three 1/40-second slots, one is skipped.
            bool on = f > 0.6f || ((int)(b.Life * 40) % 3 != 0);
            if (!on) continue;
            // Alpha stays at 255 until f drops below 0.625, then falls linearly to zero.
            int a = (int)(255 * Math.Min(1, f * 1.6f));
            using (Pen glow = new Pen(Color.FromArgb(a / 3, 150, 180, 255), 9f * S))
            using (Pen core = new Pen(Color.FromArgb(a * 2 / 3, 190, 210, 255), 3.5f * S))
            using (Pen white = new Pen(Color.FromArgb(a, 255, 255, 255), 1.6f * S))
            {
                glow.LineJoin = core.LineJoin = white.LineJoin = LineJoin.Round;
                for (int k = 0; k < b.Paths.Count; k++)
                {
                    // Path 0 is drawn at full width, and every other path at 55% width.
                    float w = k == 0 ? 1f : 0.55f;
                    glow.Width = 9f * S * w; core.Width = 3.5f * S * w; white.Width = 1.6f * S * w;
                    // Each path is drawn in three passes, wide dim glow first and thin white core
                    // last, so the narrower strokes sit on top.
                    g.DrawLines(glow, b.Paths[k]); g.DrawLines(core, b.Paths[k]); g.DrawLines(white, b.Paths[k]);
                }
            }
        }
    }

    void DrawSimpleBuildUi(Graphics g, string text, Color bgc)
    {
        // Hinweistext mittig: Farbe je Effekt
        Rectangle area = Screen.FromPoint(Cursor.Position).Bounds;
        // The hint is centred on the monitor under the cursor, 48*S px below its top edge, with a
        // font size in pixels scaled by S.
        using (Font f = new Font("Segoe UI", 13 * S, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            SizeF sz = g.MeasureString(text, f);
            // 12*S px of padding on the left and right and 6*S px above and below the measured
            // text.
            float bw = sz.Width + 24 * S, bh = sz.Height + 12 * S;
            float x = area.Left - virt.X + (area.Width - bw) / 2, y = area.Top - virt.Y + 48 * S;
            using (GraphicsPath p = RoundRect(x, y, bw, bh, 10 * S))
            using (SolidBrush b = new SolidBrush(bgc)) g.FillPath(b, p);
            using (SolidBrush t = new SolidBrush(Color.White)) g.DrawString(text, f, t, x + 12 * S, y + 6 * S);
        }
    }

    /// <summary>
    /// Clearing floors as well forces BuildFloors to regrow the weeds on its next call.
    /// </summary>
    void ClearFishState() { fish.Clear(); food.Clear(); bubbles.Clear(); floors.Clear(); }

    void BuildFloors()
    {
        Screen[] scr = Screen.AllScreens;
        // Floors are rebuilt when the monitor count changes or when any monitor's offset bounds
        // differ. Otherwise the existing weeds are kept.
        bool rebuild = floors.Count != scr.Length;
        if (!rebuild)
        {
            for (int i = 0; i < scr.Length; i++)
            {
                Rectangle b = scr[i].Bounds; b.Offset(-virt.X, -virt.Y);
                if (floors[i].Screen != b) { rebuild = true; break; }
            }
        }
        if (rebuild)
        {
            floors.Clear();
            foreach (Screen s in scr)
            {
                FloorInfo fi = new FloorInfo();
                fi.Screen = s.Bounds; fi.Screen.Offset(-virt.X, -virt.Y);
                // The seed comes from the monitor's X and width, so the same layout always regrows
                // the same weeds.
                Random r = new Random(fi.Screen.X * 7 + fi.Screen.Width);
                float x = fi.Screen.Left + (float)(r.NextDouble() * 60 * S);
                while (x < fi.Screen.Right)
                {
                    Weed w = new Weed();
                    w.X = x;
                    double pick = r.NextDouble();
                    // Kind 0 has a 55% chance, kind 1 20%, kind 2 15% and kind 3 10%.
                    w.Kind = pick < 0.55 ? 0 : (pick < 0.75 ? 1 : (pick < 0.9 ? 2 : 3));
                    // Kind 0 is 35–80*S tall, kind 1 is 22–40*S, and kinds 2 and 3 are 8–14*S.
                    w.H = S * (float)(w.Kind == 0 ? 35 + r.NextDouble() * 45 : (w.Kind == 1 ? 22 + r.NextDouble() * 18 : 8 + r.NextDouble() * 6));
                    w.Phase = (float)(r.NextDouble() * 6.28);
                    Color[] kelp = { Color.FromArgb(60, 160, 80), Color.FromArgb(40, 130, 90), Color.FromArgb(90, 175, 70) };
                    Color[] coral = { Color.FromArgb(240, 110, 120), Color.FromArgb(250, 150, 70), Color.FromArgb(200, 100, 200) };
                    w.C = w.Kind == 0 ? kelp[r.Next(3)] : (w.Kind == 1 ? coral[r.Next(3)] : (w.Kind == 2 ? Color.FromArgb(110, 115, 125) : Color.FromArgb(245, 225, 205)));
                    fi.Weeds.Add(w);
                    // The next weed is placed 35–145*S px further along, until the monitor's right
                    // edge.
                    x += S * (float)(35 + r.NextDouble() * 110);
                }
                floors.Add(fi);
            }
        }
        // FloorY is recomputed on every call, even without a rebuild. It defaults to the monitor
        // bottom and is raised to the top of any wider-than-tall taskbar whose centre lies on that
        // monitor.
        foreach (FloorInfo fi in floors)
        {
            fi.FloorY = fi.Screen.Bottom;
            for (int i = 0; i < wins.Count; i++)
            {
                if (!wins[i].Taskbar) continue;
                Rectangle r = wins[i].R; r.Offset(-virt.X, -virt.Y);
                if (fi.Screen.Contains(r.Left + r.Width / 2, r.Top + r.Height / 2) && r.Width > r.Height) fi.FloorY = r.Top;
            }
        }
    }

    FloorInfo FloorAt(float x, float y)
    {
        // The first pass wants x inside the monitor's columns and y within 50 px of its rows. The
        // second pass matches the columns alone. The last resort is the first floor, and the
        // result is null only when there are no floors.
        foreach (FloorInfo f in floors) if (x >= f.Screen.Left && x < f.Screen.Right && y >= f.Screen.Top - 50 && y < f.Screen.Bottom + 50) return f;
        foreach (FloorInfo f in floors) if (x >= f.Screen.Left && x < f.Screen.Right) return f;
        return floors.Count > 0 ? floors[0] : null;
    }

    PointF RandomSwimPoint(FloorInfo f)
    {
        if (f == null) f = floors[rnd.Next(floors.Count)];
        // x keeps a 40*S margin on each side. Max(10, …) leaves at least a 10 px range on narrow
        // monitors.
        float x = f.Screen.Left + 40 * S + (float)rnd.NextDouble() * Math.Max(10, f.Screen.Width - 80 * S);
        // y lies between 70*S below the top and 80*S above FloorY.
        float y = f.Screen.Top + 70 * S + (float)rnd.NextDouble() * Math.Max(10, f.FloorY - f.Screen.Top - 150 * S);
        return new PointF(x, y);
    }

    void EnsureFish()
    {
        // The target scales FishCounts[intensity] by surface area relative to 1920×1080, never by
        // less than 0.6. For example, two 1080p monitors double the count.
        int target = (int)Math.Round(FishCounts[intensity] * Math.Max(0.6, (double)surf.W * surf.H / (1920.0 * 1080.0)));
        int count = 0, schoolCount = 0;
        // Type 5 marks a school member, and these are counted separately.
        foreach (Fish f in fish) { if (f.Type == 5) schoolCount++; else count++; }
        // Solo fish are only ever added here, never removed.
        for (; count < target; count++)
        {
            FloorInfo fi = floors[rnd.Next(floors.Count)];
            PointF p = RandomSwimPoint(fi);
            Fish f = new Fish();
            f.Type = rnd.Next(5);
            // About 30% of solo fish are far. Far fish are drawn smaller and behind the windows.
            f.Far = rnd.NextDouble() < 0.3;
            f.Size = S * (float)((f.Far ? 0.7 : 1.15) + rnd.NextDouble() * 0.6);
            f.X = p.X; f.Y = p.Y; f.TX = p.X; f.TY = p.Y; f.Phase = (float)(rnd.NextDouble() * 6.28);
            fish.Add(f);
        }
        // Intensity 0 gives one school, 2 gives three, and any other value gives two. Each school
        // has nine fish.
        int schools = intensity == 0 ? 1 : (intensity == 2 ? 3 : 2);
        int want = schools * 9;
        // Any mismatch in the member count rebuilds every school and also resets each leader and
        // its target.
        if (schoolCount != want)
        {
            fish.RemoveAll(f => f.Type == 5);
            for (int s = 0; s < schools; s++)
            {
                PointF lead = RandomSwimPoint(null);
                schoolLead[s] = lead; schoolTarget[s] = RandomSwimPoint(FloorAt(lead.X, lead.Y));
                for (int n = 0; n < 9; n++)
                {
                    Fish f = new Fish(); f.Type = 5; f.School = s;
                    f.Size = S * (float)(0.55 + rnd.NextDouble() * 0.12);
                    // Each member keeps a fixed offset of up to ±35*S horizontally and ±20*S
                    // vertically from its leader.
                    f.OffX = (float)(rnd.NextDouble() - 0.5) * 70 * S; f.OffY = (float)(rnd.NextDouble() - 0.5) * 40 * S;
                    f.X = lead.X + f.OffX; f.Y = lead.Y + f.OffY; f.Phase = (float)(rnd.NextDouble() * 6.28);
                    fish.Add(f);
                }
            }
        }
    }

    void FishFrame(float dt, double t)
    {
        BuildFloors();
        // With no floors, the frame is presented without any simulation or drawing.
        if (floors.Count == 0) { Present(); return; }
        EnsureFish();
        Point cp = Cursor.Position;
        float mx = cp.X - virt.X, my = cp.Y - virt.Y;
        // Leaders move before the fish, so school members steer toward the leader's current
        // position.
        UpdateSchools(dt);
        UpdateFish(dt, t, mx, my);
        UpdateFood(dt);
        UpdateBubbles(dt, t);

        Graphics g = surf.G;
        g.Clear(Color.Transparent);
        // Hit targets and occluders are rebuilt every frame. drawOrder rises with each registered
        // fish, so a fish drawn later gets a higher Order.
        targets.Clear(); occluders.Clear(); drawOrder = 0;
        // Paint order is light rays, far fish at alpha 150, floors, food, near fish, and finally
        // bubbles.
        DrawLightRays(g, t);
        // Ferne Fische liegen hinter den Fenstern, nahe davor
        foreach (Fish f in fish) if (f.Far && !InsideAnyWindow(f.X, f.Y)) DrawFish(g, f, 150);
        foreach (FloorInfo fi in floors) DrawFloor(g, fi, t);
        foreach (Food fo in food) DrawFood(g, fo);
        foreach (Fish f in fish) if (!f.Far)
        {
            DrawFish(g, f, 255);
            // Only near solo fish become clickable. School members get no hit target.
            if (f.Type != 5)
            {
                HitTarget h = new HitTarget();
                float er = 24 * f.Size;
                // The hit box is 48*Size wide and 28.8*Size tall, centred on the fish.
                h.B = new RectangleF(f.X - er, f.Y - er * 0.6f, er * 2, er * 1.2f);
                h.Order = ++drawOrder; h.FishT = f; targets.Add(h);
            }
        }
        DrawBubbles(g);

        // Vollbild-Anzeige transparent freimachen
        if (!fsRect.IsEmpty)
        {
            Rectangle fr = fsRect; fr.Offset(-virt.X, -virt.Y);
            // SourceCopy writes clearBrush's pixels as they are, replacing whatever was drawn
            // there. The mode is reset to SourceOver afterwards so later drawing blends again.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.FillRectangle(clearBrush, fr);
            g.CompositingMode = CompositingMode.SourceOver;
        }
        DrawWinFx(g, dt);
        if (building) DrawSimpleBuildUi(g, "🍤 Futter streuen:  Klick = Futter ins Wasser  ·  Esc = fertig  ·  Doppelklick auf Fisch (danach) = erschrecken", Color.FromArgb(215, 15, 55, 80));

        Present();
    }

    bool InsideAnyWindow(float x, float y)
    {
        // Converts back to screen coordinates, because the window rectangles are stored in screen
        // space.
        int px = (int)x + virt.X, py = (int)y + virt.Y;
        for (int j = 0; j < wins.Count; j++) if (wins[j].R.Contains(px, py)) return true;
        return false;
    }

    void UpdateSchools(float dt)
    {
        for (int i = 0; i < schoolLead.Length; i++)
        {
            float dx = schoolTarget[i].X - schoolLead[i].X, dy = schoolTarget[i].Y - schoolLead[i].Y;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            // Once a leader is within 20*S of its target, it picks a new one: 85% of the time on
            // the same monitor, otherwise on any monitor.
            if (d < 20 * S)
            {
                FloorInfo here = FloorAt(schoolLead[i].X, schoolLead[i].Y);
                schoolTarget[i] = RandomSwimPoint(rnd.NextDouble() < 0.85 ? here : null);
            }
            else
            {
                // Leaders move straight toward their target at a constant 70*S px/s.
                float sp = 70 * S * dt;
                schoolLead[i] = new PointF(schoolLead[i].X + dx / d * sp, schoolLead[i].Y + dy / d * sp);
            }
        }
    }

    void UpdateFish(float dt, double t, float mx, float my)
    {
        foreach (Fish f in fish)
        {
            float gx, gy, speed;
            if (f.Type == 5)
            {
                // Max and the modulo keep the school index inside the leader array.
                PointF lead = schoolLead[Math.Max(0, f.School) % schoolLead.Length];
                // Each member sways up to ±10*S horizontally and ±8*S vertically around its offset
                // slot.
                gx = lead.X + f.OffX + (float)Math.Sin(t * 1.3 + f.Phase) * 10 * S;
                gy = lead.Y + f.OffY + (float)Math.Cos(t * 1.1 + f.Phase) * 8 * S;
                speed = 140 * S;
            }
            else
            {
                // A solo fish retargets when its deadline passes or when it comes within a 15*S
                // box of its target. 80% of new targets are on the same monitor, and the next
                // deadline is 6–14 s away.
                if (t > f.Retarget || (Math.Abs(f.TX - f.X) < 15 * S && Math.Abs(f.TY - f.Y) < 15 * S))
                {
                    PointF p = RandomSwimPoint(rnd.NextDouble() < 0.8 ? FloorAt(f.X, f.Y) : null);
                    f.TX = p.X; f.TY = p.Y; f.Retarget = t + 6 + rnd.NextDouble() * 8;
                }
                gx = f.TX; gy = f.TY;
                speed = (f.Far ? 45 : 70) * S;
                // Only near fish chase food, and only pellets closer than 600*S.
                if (!f.Far && food.Count > 0)
                {
                    Food best = null; float bd = 600 * S;
                    foreach (Food fo in food) { float dist = (float)Math.Sqrt((fo.X - f.X) * (fo.X - f.X) + (fo.Y - f.Y) * (fo.Y - f.Y)); if (dist < bd) { bd = dist; best = fo; } }
                    if (best != null)
                    {
                        gx = best.X; gy = best.Y; speed = 150 * S;
                        // 12*f.Size/S*S equals 12*f.Size. Eating removes the pellet from the
                        // shared list and starts a wiggle.
                        if (bd < 12 * f.Size / S * S) { food.Remove(best); f.Wiggle = 1f; }
                    }
                }
            }
            // erschrecken von Mauszeiger
            if (!f.Far)
            {
                float dx = f.X - mx, dy = f.Y - my; float d = (float)Math.Sqrt(dx * dx + dy * dy);
                // Within 120*S of the cursor, and not in build mode, the goal becomes a point
                // 200*S directly away from it. Scared rises toward 1 the closer the cursor is.
                if (d < 120 * S && d > 0.1f && !building)
                {
                    f.Scared = Math.Max(f.Scared, 1f - d / (120 * S));
                    gx = f.X + dx / d * 200 * S; gy = f.Y + dy / d * 200 * S;
                }
            }
            // Fear raises speed to as much as 380*S and decays by 0.8 per second.
            if (f.Scared > 0) { speed = Math.Max(speed, 380 * S * f.Scared); f.Scared -= dt * 0.8f; }

            float hx = gx - f.X, hy = gy - f.Y, hd = (float)Math.Sqrt(hx * hx + hy * hy);
            if (hd > 0.1f)
            {
                // Velocity eases toward the goal direction. Schoolers respond faster than solo
                // fish, and full fear speeds the response up to four times. For example, resp 1.6
                // at dt 0.016 closes about 2.6% of the gap per frame.
                float resp = (f.Type == 5 ? 3.5f : 1.6f) * (1 + f.Scared * 3);
                f.Vx += (hx / hd * speed - f.Vx) * Math.Min(1, dt * resp);
                // Vertical target speed is scaled by 0.6, so fish travel flatter than they steer.
                f.Vy += (hy / hd * speed * 0.6f - f.Vy) * Math.Min(1, dt * resp);
            }
            f.X += f.Vx * dt; f.Y += f.Vy * dt;
            FloorInfo fl = FloorAt(f.X, f.Y);
            if (fl != null)
            {
                // A fish is clamped 25*S above the floor and 30*S below the top, and bounces back
                // at 30% of its vertical speed.
                if (f.Y > fl.FloorY - 25 * S) { f.Y = fl.FloorY - 25 * S; f.Vy = -Math.Abs(f.Vy) * 0.3f; }
                if (f.Y < fl.Screen.Top + 30 * S) { f.Y = fl.Screen.Top + 30 * S; f.Vy = Math.Abs(f.Vy) * 0.3f; }
            }
            float face = f.Vx >= 0 ? 1 : -1;
            // Facing only turns while horizontal speed exceeds 8*S, so a slowly drifting fish does
            // not flip back and forth.
            if (Math.Abs(f.Vx) > 8 * S) f.Facing += (face - f.Facing) * Math.Min(1, dt * 4);
            float spd = (float)Math.Sqrt(f.Vx * f.Vx + f.Vy * f.Vy);
            // Phase advances faster as the fish swims faster, using 14*S as the divisor.
            f.Phase += dt * (5 + spd / (14 * S));
            if (f.Wiggle > 0) f.Wiggle -= dt * 2;
            if (!f.Far && f.Type != 5)
            {
                // A calm fish releases a bubble about every 6.7 s. Fear raises that rate sharply.
                f.BubbleAcc += dt * (0.15f + f.Scared * 4);
                if (f.BubbleAcc >= 1)
                {
                    f.BubbleAcc = 0;
                    AddBubble(f.X + f.Facing * 18 * f.Size, f.Y - 3 * f.Size, S * (float)(1.5 + rnd.NextDouble() * 2));
                }
            }
        }
    }

    void AddBubble(float x, float y, float r)
    {
        // New bubbles are dropped once more than 250 exist.
        if (bubbles.Count > 250) return;
        // Rise speed is 40–60*S px/s plus 10 per unit of radius, so larger bubbles rise faster.
        Bubble b = new Bubble(); b.X = x; b.Y = y; b.R = r; b.Vy = -S * (float)(40 + r / S * 10 + rnd.NextDouble() * 20); b.Phase = (float)(rnd.NextDouble() * 6.28);
        bubbles.Add(b);
    }

    void UpdateBubbles(float dt, double t)
    {
        foreach (FloorInfo fi in floors)
        {
            // Bursts occur at about rate per second per monitor. For example, a 1920 px monitor at
            // S=1 and intensity 1 gives about 5.3 per second.
            float rate = fi.Screen.Width / (400f * S) * (0.6f + intensity * 0.5f);
            if (rnd.NextDouble() < rate * dt)
            {
                // Bläschenschwall aus Luftschlauch/Boden
                float x = fi.Screen.Left + (float)rnd.NextDouble() * fi.Screen.Width;
                int cluster = 2 + rnd.Next(4);
                for (int i = 0; i < cluster; i++)
                    AddBubble(x + (float)(rnd.NextDouble() - 0.5) * 6 * S, fi.FloorY - 4 * S + i * 9 * S, S * (float)(1.5 + rnd.NextDouble() * 3));
            }
        }
        for (int i = bubbles.Count - 1; i >= 0; i--)
        {
            Bubble b = bubbles[i];
            b.Phase += dt * 3; b.Y += b.Vy * dt; b.X += (float)Math.Sin(b.Phase) * 12 * S * dt;
            FloorInfo fi = FloorAt(b.X, b.Y);
            // A bubble is removed when it reaches the monitor's top or when no floor exists.
            if (fi == null || b.Y < fi.Screen.Top + 2) bubbles.RemoveAt(i);
        }
    }

    void UpdateFood(float dt)
    {
        for (int i = food.Count - 1; i >= 0; i--)
        {
            Food f = food[i];
            f.Phase += dt * 2;
            if (!f.Resting)
            {
                // A pellet sinks at its own Vy and sways sideways with its phase.
                f.Y += f.Vy * dt; f.X += (float)Math.Sin(f.Phase) * 10 * S * dt;
                FloorInfo fi = FloorAt(f.X, f.Y);
                // A pellet that reaches 2*S above the floor stops there. Its Life counts down only
                // while it rests.
                if (fi != null && f.Y >= fi.FloorY - 2 * S) { f.Y = fi.FloorY - 2 * S; f.Resting = true; }
            }
            else { f.Life -= dt; if (f.Life <= 0) food.RemoveAt(i); }
        }
    }

    bool FishBuildHook(int msg, Point pt)
    {
        if (msg == Native.WM_LBUTTONDOWN) // Futter ins Wasser
        {
            // Each click adds 6–10 pellets, stopping early once the food count reaches 120.
            int n = 6 + rnd.Next(5);
            for (int i = 0; i < n && food.Count < 120; i++)
            {
                Food f = new Food();
                // Pellets scatter ±15*S horizontally and ±6*S vertically around the click,
                // converted to surface coordinates.
                f.X = pt.X - virt.X + (float)(rnd.NextDouble() - 0.5) * 30 * S; f.Y = pt.Y - virt.Y + (float)(rnd.NextDouble() - 0.5) * 12 * S;
                f.Vy = S * (float)(25 + rnd.NextDouble() * 20); f.Phase = (float)(rnd.NextDouble() * 6.28); f.Life = 20;
                food.Add(f);
            }
            swallowUp = true; return true;
        }
        if (msg == Native.WM_LBUTTONUP && swallowUp) { swallowUp = false; return true; }
        return false;
    }

    void ScareFish(Fish f)
    {
        // A startled fish jumps upward and forward in the direction it faces.
        f.Scared = 1.5f; f.Vy = -320 * S; f.Vx = (f.Facing >= 0 ? 1 : -1) * 260 * S;
        // It gets a new random target anywhere, held for 5 s unless reached sooner.
        PointF p = RandomSwimPoint(null); f.TX = p.X; f.TY = p.Y; f.Retarget = curT + 5;
        for (int i = 0; i < 12; i++) AddBubble(f.X + (float)(rnd.NextDouble() - 0.5) * 20 * S, f.Y + (float)(rnd.NextDouble() - 0.5) * 14 * S, S * (float)(1.5 + rnd.NextDouble() * 3));
        // Fluchtwelle: Artgenossen geraten ebenfalls in Panik (Herdentrieb!)
        foreach (Fish o in fish) if (o != f && !o.Far)
        {
            float d = (float)Math.Sqrt((o.X - f.X) * (o.X - f.X) + (o.Y - f.Y) * (o.Y - f.Y));
            // Other near fish within 200*S get Scared of at least 0.9 and a push directly away.
            // Max(1, d) prevents a division by zero for overlapping fish.
            if (d < 200 * S)
            {
                o.Scared = Math.Max(o.Scared, 0.9f);
                float nx = (o.X - f.X) / Math.Max(1f, d), ny = (o.Y - f.Y) / Math.Max(1f, d);
                o.Vx += nx * 250 * S; o.Vy += ny * 150 * S;
            }
        }
    }

    void DrawLightRays(Graphics g, double t)
    {
        foreach (FloorInfo fi in floors)
        {
            Rectangle r = fi.Screen;
            for (int i = 0; i < 4; i++)
            {
                // Four rays sit at 15%, 38%, 61% and 84% of the monitor width, each slowly swaying
                // by up to ±60*S.
                float x = r.Left + r.Width * (0.15f + 0.23f * i) + (float)Math.Sin(t * 0.15 + i * 1.7) * 60 * S;
                // The ray is 40, 53, 66 or 49 times S wide at the top and three times that width
                // at the bottom.
                float w1 = (40 + i * 13 % 30) * S, w2 = w1 * 3;
                float h = fi.FloorY - r.Top;
                // The bottom edge is shifted right by a quarter of the ray's height, so the rays
                // slant.
                PointF[] poly = { new PointF(x - w1 / 2, r.Top), new PointF(x + w1 / 2, r.Top), new PointF(x + w2 / 2 + h * 0.25f, r.Top + h), new PointF(x - w2 / 2 + h * 0.25f, r.Top + h) };
                // Alpha pulses between 8 and 24 and fades to 0 at the floor through the gradient.
                int a = (int)(16 + 8 * Math.Sin(t * 0.6 + i * 2.1));
                using (LinearGradientBrush br = new LinearGradientBrush(new RectangleF(r.Left, r.Top - 1, r.Width, h + 2), Color.FromArgb(Math.Max(0, a), 220, 245, 255), Color.FromArgb(0, 220, 245, 255), 90f))
                    g.FillPolygon(br, poly);
            }
        }
    }

}
