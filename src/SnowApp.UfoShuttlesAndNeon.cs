/*
 * Animates and draws the decorative overlay layers onto the shared surface: ice comets, a saucer
 * that either wanders, crosses, or lifts a cow off a taskbar, shuttles that land on window caption
 * bars and later lift off, a click hook for placing ships, and the neon night theme. Each Update
 * method advances state by the frame time dt, and each Draw method paints that state onto a
 * Graphics in surface coordinates, which are window rectangles shifted by -virt. The ufo,
 * shuttles, hovers and the skylines and signLights caches persist between frames, and the shared
 * starBrush has its colour changed before every fill. NeonFrame fixes the per-frame order: create
 * resources, build caches, update, clear, draw, then Present.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

internal partial class SnowApp {
    /// <summary>
    /// Each comet is drawn in its own translated and rotated frame, and ResetTransform returns to
    /// identity afterwards, so the next comet and any later drawing start from an unrotated origin.
    /// </summary>
    private void DrawIce(Graphics g) {
        foreach (IceComet c in ice) {
            // r is half the crystal's size, 20 px at S = 1, and the glow ellipse spans 3.4r, 68 px
            // at S = 1, centred on the comet.
            float r = 20 * S;
            // Jagged translucent crystal + a cold glow
            using (SolidBrush glow = new SolidBrush(Color.FromArgb(70, 130, 205, 255)))
                g.FillEllipse(glow, c.X - r * 1.7f, c.Y - r * 1.7f, r * 3.4f, r * 3.4f);
            g.TranslateTransform(c.X, c.Y);
            g.RotateTransform(c.Rot);
            // All six vertices lie inside the square from -r to r, which is the same rectangle the
            // gradient brush covers.
            PointF[] poly = new PointF[]
                { new PointF(-r, -r * 0.45f), new PointF(-r * 0.3f, -r), new PointF(r * 0.8f, -r * 0.65f),
                  new PointF(r, r * 0.25f), new PointF(r * 0.25f, r), new PointF(-r * 0.8f, r * 0.7f) };
            using (LinearGradientBrush lg = new LinearGradientBrush(
                       new RectangleF(-r, -r, r * 2, r * 2),
                       Color.FromArgb(245, 240, 250, 255), Color.FromArgb(240, 95, 165, 225), 60f))
                g.FillPolygon(lg, poly);
            using (Pen pen = new Pen(Color.FromArgb(220, 255, 255, 255), Math.Max(1f, S))) {
                g.DrawPolygon(pen, poly);
                // The extra line joins the top vertex to the bottom vertex, drawing a crease
                // across the crystal.
                g.DrawLine(pen, -r * 0.3f, -r, r * 0.25f, r);
            }
            g.ResetTransform();
        }
    }

    /// <summary>
    /// Renders the saucer sprite once at the current scale, and the caller owns the returned
    /// bitmap; at S = 1.5 the bitmap is 57 by 30 px.
    /// </summary>
    private Bitmap MakeUfo() {
        float sc = S;
        int w = (int)(38 * sc), h = (int)(20 * sc);
        Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(bmp)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Dome
            using (SolidBrush dome = new SolidBrush(Color.FromArgb(225, 130, 245, 210)))
                g.FillPie(dome, 11 * sc, 1 * sc, 16 * sc, 18 * sc, 180, 180);
            // Saucer: a flat metallic ellipse
            RectangleF sauc = new RectangleF(1 * sc, 8 * sc, w - 2 * sc, 9 * sc);
            // The gradient rectangle is one pixel taller at the top and at the bottom, so the
            // ellipse's edge rows stay inside the gradient and don't pick up the tiled wrap-around
            // colour.
            using (LinearGradientBrush lg = new LinearGradientBrush(
                       new RectangleF(sauc.X, sauc.Y - 1, sauc.Width, sauc.Height + 2),
                       Color.FromArgb(235, 240, 248), Color.FromArgb(95, 105, 125), 90f))
                g.FillEllipse(lg, sauc);
            using (Pen pen = new Pen(Color.FromArgb(60, 68, 86), Math.Max(1f, 0.7f * sc)))
                g.DrawEllipse(pen, sauc);
        }
        return bmp;
    }

    /// <summary>
    /// The saucer starts 40*S beyond the left or right edge, at a height in the top 85% of the
    /// surface, with a speed of 380 to 660 px/s times S.
    /// </summary>
    private void StartUfo() {
        ufo = new Ufo();
        bool fromLeft = rnd.Next(2) == 0;
        float margin = 40 * S;
        ufo.X = fromLeft ? -margin : surf.W + margin;
        ufo.Y = (float)(rnd.NextDouble() * surf.H * 0.85);
        ufo.Speed = S * (float)(380 + rnd.NextDouble() * 280);
        // The first UFO brings a cow when there's somewhere to land; after
        // that a 40% chance
        bool wantCow = ufoCount == 0 || rnd.NextDouble() < 0.4;
        ufoCount++;
        // SetupCow returns false when no taskbar qualifies, so even the first saucer then falls
        // through to one of the two plain flight modes.
        if (wantCow && SetupCow(ufo)) return;
        // Half of the non-cow saucers fly straight across to the opposite side; Exit makes
        // UpdateUfo drop them when they arrive.
        if (rnd.Next(2) == 0) {
            ufo.Exit = true;
            ufo.TX = fromLeft ? surf.W + margin : -margin;
            ufo.TY = (float)(rnd.NextDouble() * surf.H * 0.85);
        } else {
            // Next(3) yields 0 to 2, so a wandering saucer makes 3 to 5 stops, each at a height
            // between 40*S and 40*S plus 75% of the surface height.
            ufo.Legs = 3 + rnd.Next(3);
            ufo.TX = (float)(rnd.NextDouble() * surf.W);
            ufo.TY = S * 40 + (float)(rnd.NextDouble() * surf.H * 0.75);
        }
    }

    // Picks a taskbar as the cow's pasture
    private bool SetupCow(Ufo u) {
        // Only taskbars that don't overlap the fullscreen rectangle qualify, and each one is
        // shifted into surface coordinates before it is stored.
        List<Rectangle> cand = new List<Rectangle>();
        for (int i = 0; i < wins.Count; i++) {
            if (!wins[i].Taskbar) continue;
            Rectangle r = wins[i].R;
            if (!fsRect.IsEmpty && fsRect.IntersectsWith(r)) continue;
            r.Offset(-virt.X, -virt.Y);
            cand.Add(r);
        }
        if (cand.Count == 0) return false;
        Rectangle tb = cand[rnd.Next(cand.Count)];
        u.Cow = true;
        u.CowFlip = rnd.Next(2) == 0;
        u.FloorY = tb.Top;
        // The cow is kept 60*S from each end of the bar, and Math.Max keeps the random range
        // positive on narrow bars; for an 800 px bar at S = 1, CowX is 60 plus a value in [0,
        // 680).
        u.CowX = tb.Left + 60 * S + (float)rnd.NextDouble() * Math.Max(1, tb.Width - 120 * S);
        // Centring the sprite half its height above the bar's top makes the cow stand on the
        // taskbar.
        u.CowY = tb.Top - cowSpr.Height / 2f;
        u.TX = u.CowX;
        // The saucer's target is 135*S above the bar, directly over the cow.
        u.TY = tb.Top - 135 * S;
        return true;
    }

    // Beam and decelerate onto the titlebar, then back up and away. Returns
    // true while it owns the flight (otherwise plain movement continues).
    private bool UpdateCow(float dt) {
        // CowState 0 means the saucer is still flying to its hover point, and UpdateUfo switches
        // it to 1 on arrival; until then normal movement applies.
        if (ufo.Exit || !ufo.Cow) return false;
        if (ufo.CowState == 0) return false;
        ufo.CowT += dt;
        if (ufo.CowState == 1) {            // settle, then the beam goes on
            if (ufo.CowT > 0.6f) { ufo.CowState = 2; ufo.CowT = 0; }
            return true;
        }
        // Smoothstep over 2.2 s eases the lift in and out, for example t = 0.25 gives e = 0.156
        // and t = 0.5 gives e = 0.5, so the cow rises from the floor to 8*S below the saucer's
        // centre.
        float t = Clamp01(ufo.CowT / 2.2f), e = t * t * (3 - 2 * t);
        float startY = ufo.FloorY - cowSpr.Height / 2f, endY = ufo.Y + 8 * S;
        ufo.CowY = startY + (endY - startY) * e;
        // Once the lift completes, the cow is removed and the saucer leaves 1.7 times faster
        // toward a point 40*S above the top edge, off the left or right side.
        if (t >= 1f) {
            ufo.Cow = false;
            ufo.Exit = true;
            ufo.Speed *= 1.7f;
            ufo.TX = rnd.Next(2) == 0 ? -40 * S : surf.W + 40 * S;
            ufo.TY = -40 * S;
        }
        return true;
    }

    /// <summary>
    /// During the lift, k rises from 0 to 1, so the cow shrinks to 55% of its size while swinging
    /// up to 22 degrees either way; because the flip is applied after the rotation, it mirrors the
    /// cow about its own centre.
    /// </summary>
    private void DrawCow(Graphics g, double t) {
        if (ufo == null || !ufo.Cow) return;
        float k = ufo.CowState == 2 ? Clamp01(ufo.CowT / 2.2f) : 0f;
        float sc = 1f - 0.45f * k;
        float wob = ufo.CowState == 2 ? (float)Math.Sin(t * 5) * 22f : 0f;
        float w = cowSpr.Width * sc, h = cowSpr.Height * sc;
        g.TranslateTransform(ufo.CowX, ufo.CowY);
        g.RotateTransform(wob);
        g.ScaleTransform(ufo.CowFlip ? -1 : 1, 1);
        g.DrawImage(cowSpr, -w / 2f, -h / 2f, w, h);
        g.ResetTransform();
        // The exclamation shows only for the first 1.3 s of the lift.
        if (ufo.CowState == 2 && ufo.CowT < 1.3f)
            using (Font f = new Font("Segoe UI", 12 * S, FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush sb = new SolidBrush(Color.White))
                g.DrawString("Muuuh!", f, sb, ufo.CowX + 18 * S, ufo.CowY - 22 * S);
    }

    private void UpdateUfo(float dt) {
        // With no saucer present, the countdown runs; after each spawn it is reset to 100 to 240
        // s, so the next gap is counted only after the current saucer is gone.
        if (ufo == null) {
            ufoTimer -= dt;
            if (ufoTimer <= 0) {
                StartUfo();
                ufoTimer = (float)(100 + rnd.NextDouble() * 140);   // a few appearances per ride
            }
            return;
        }
        // The cow phases and hover pauses take priority, and on those frames the saucer doesn't
        // move.
        if (UpdateCow(dt)) return;
        if (ufo.Hold > 0) { ufo.Hold -= dt; return; }
        float dx = ufo.TX - ufo.X, dy = ufo.TY - ufo.Y;
        float d = (float)Math.Sqrt(dx * dx + dy * dy);
        float move = ufo.Speed * dt;
        // The saucer moves in a straight line at constant speed, and once the remaining distance
        // is no more than one step it snaps onto the target instead of overshooting; at 500 px/s
        // and dt = 0.016 a step is 8 px.
        if (d > move) { ufo.X += dx / d * move; ufo.Y += dy / d * move; return; }
        ufo.X = ufo.TX; ufo.Y = ufo.TY;
        if (ufo.Exit) { ufo = null; return; }     // UFO gone — next one later
        if (ufo.Cow) {                            // the landing approach began
            ufo.CowState = 1;
            ufo.CowT = 0;
            return;
        }
        // Each arrival uses up one stop and starts a pause of 0.5 to 1.3 s, during which DrawUfo
        // shows the beam.
        ufo.Legs--;
        ufo.Hold = (float)(0.5 + rnd.NextDouble() * 0.8);     // hovering somewhere
        if (ufo.Legs <= 0) {
            ufo.Exit = true;
            ufo.TX = rnd.Next(2) == 0 ? -40 * S : surf.W + 40 * S;
            ufo.TY = (float)(rnd.NextDouble() * surf.H * 0.85);
        } else {
            ufo.TX = (float)(rnd.NextDouble() * surf.W);
            ufo.TY = S * 40 + (float)(rnd.NextDouble() * surf.H * 0.75);
        }
    }

    private void DrawUfo(Graphics g, double t) {
        if (ufo == null) return;
        // The bob only affects drawing and leaves ufo.Y unchanged; the beam follows the bob, but
        // the cow, which uses its own coordinates, doesn't.
        float x = ufo.X, y = ufo.Y + (float)Math.Sin(t * 5) * 3 * S;   // gentle bobbing
        float w = ufoSpr.Width, h = ufoSpr.Height;
        // Tractor beam: while hovering, or the whole time a cow is in play
        bool cowLight = ufo.Cow && ufo.CowState > 0;
        if (ufo.Hold > 0 || cowLight) {
            // A cow beam reaches down to 4*S above the taskbar, with a minimum of 20*S; a hover
            // beam is a fixed 62*S and fades out completely at its bottom edge.
            float len = cowLight ? Math.Max(20 * S, ufo.FloorY - y - 4 * S) : 62 * S;
            float spread = cowLight ? 30 * S : 22 * S;
            int la = cowLight ? 70 : 0;            // alpha at the bottom edge
            RectangleF br = new RectangleF(x - spread, y + 4 * S, spread * 2, len);
            using (LinearGradientBrush lb = new LinearGradientBrush(
                       new RectangleF(br.X, br.Y - 1, br.Width, br.Height + 2),
                       Color.FromArgb(130, 130, 255, 200), Color.FromArgb(la, 130, 255, 200), 90f))
                g.FillPolygon(lb, new PointF[] {
                    new PointF(x - 6 * S, y + 4 * S), new PointF(x + 6 * S, y + 4 * S),
                    new PointF(x + spread, y + 4 * S + len), new PointF(x - spread, y + 4 * S + len) });
        }
        // The beam is drawn first, then the cow, then the saucer, so the hull covers the top of
        // the beam.
        DrawCow(g, t);
        g.DrawImage(ufoSpr, x - w / 2, y - h / 2, w, h);
        // A row of colour-cycling lights along the belly
        Color[] cols = { Color.FromArgb(255, 80, 80), Color.FromArgb(255, 220, 80),
                         Color.FromArgb(90, 255, 150), Color.FromArgb(90, 200, 255) };
        for (int i = 0; i < 5; i++) {
            // (int)(t * 9) advances nine times a second, shifting which of the four colours each
            // light gets; light i uses the colour at index (i + offset) mod 4.
            starBrush.Color = cols[(i + (int)(t * 9)) % cols.Length];
            // At S = 1 the five lights sit at -13, -6.5, 0, 6.5 and 13 px from the centre.
            float bx = x + (i - 2) * 6.5f * S;
            g.FillEllipse(starBrush, bx - 1.5f * S, y + 3 * S, 3 * S, 3 * S);
        }
    }

    private void UpdateShuttles(float dt) {
        // Every 3 to 9 s one random window gets a landing attempt, as long as fewer than four
        // shuttles exist.
        shuttleTimer -= dt;
        if (shuttleTimer <= 0) {
            shuttleTimer = (float)(3 + rnd.NextDouble() * 6);
            if (shuttles.Count < 4 && wins.Count > 0) {
                int wi = rnd.Next(wins.Count);
                Win w = wins[wi];
                if (w.Capped && !w.Maximized) {
                    Rectangle r = w.R;
                    r.Offset(-virt.X, -virt.Y);
                    float sx = r.Left + 30 * S + (float)rnd.NextDouble() * Math.Max(1, r.Width - 60 * S);
                    // The landing point must actually show that window's caption, as CapVisibleAt
                    // tests one pixel above the window's top edge.
                    if (CapVisibleAt(wi, sx, r.Top - 1)) {         // a visible one
                        Shuttle sh = new Shuttle();
                        sh.H = w.H;
                        // Dx stores the landing point relative to the window's left edge, so a
                        // parked shuttle follows the window when it moves.
                        sh.Dx = sx - r.Left;
                        sh.X = sx;
                        sh.Y = -30 * S;
                        sh.Park = (float)(4 + rnd.NextDouble() * 7);
                        shuttles.Add(sh);
                    }
                }
            }
        }
        for (int i = shuttles.Count - 1; i >= 0; i--) {
            Shuttle sh = shuttles[i];
            sh.T += dt;
            // States: 0 descending, 1 parked, 2 departing; departing shuttles no longer look up
            // their window.
            Win w = sh.State == 2 ? null : FindWin(sh.H);
            // When the window has closed or been maximized, a shuttle leaves at once from whatever
            // state it was in.
            if (sh.State != 2 && (w == null || w.Maximized)) { sh.State = 2; sh.T = 0; }
            if (sh.State == 2) {
                // The climb accelerates, at 170*S*(1 + 3T) px/s, which is 680 px/s after one
                // second at S = 1; iterating backwards keeps RemoveAt from skipping an entry.
                sh.Y -= S * 170 * (1 + sh.T * 3) * dt;
                if (sh.Y < -40 * S) shuttles.RemoveAt(i);
            } else {
                Rectangle r = w.R;
                r.Offset(-virt.X, -virt.Y);
                float tx = r.Left + sh.Dx;
                float ty = r.Top - shuttleSpr.Height / 2f;
                if (sh.State == 0) {
                    sh.X = tx;
                    // The descent speed is 1.7 times the remaining gap, with a minimum of 35*S
                    // px/s, and Math.Min stops it at the bar; a 300 px gap gives 510 px/s.
                    sh.Y = Math.Min(ty, sh.Y + Math.Max(35 * S, (ty - sh.Y) * 1.7f) * dt);
                    // The half-pixel tolerance ends the approach even if the descent step would
                    // leave a tiny gap.
                    if (sh.Y >= ty - 0.5f) { sh.State = 1; sh.T = 0; }
                } else {
                    sh.X = tx;                                    // the bar moved? follow it
                    sh.Y = ty;
                    if (sh.T > sh.Park) { sh.State = 2; sh.T = 0; }
                }
            }
        }
    }

    private void DrawShuttles(Graphics g, double t) {
        for (int i = 0; i < shuttles.Count; i++) {
            Shuttle sh = shuttles[i];
            // A parked shuttle is hidden while its caption point is covered by another window; if
            // its window isn't found in wins, it is drawn anyway.
            if (sh.State == 1) {           // parked: only shown while its window is visible
                int wi = -1;
                for (int k = 0; k < wins.Count; k++)
                    if (wins[k].H == sh.H) { wi = k; break; }
                if (wi >= 0 && !CapVisibleAt(wi, sh.X, sh.Y + shuttleSpr.Height / 2f - 1))
                    continue;
            }
            g.DrawImage(shuttleSpr, sh.X - shuttleSpr.Width / 2f, sh.Y - shuttleSpr.Height / 2f,
                        shuttleSpr.Width, shuttleSpr.Height);
            // A running lamp, alternating red/green
            bool lamp = Math.Sin(t * 7 + i) > 0;
            starBrush.Color = lamp ? Color.FromArgb(255, 255, 70, 70)
                                   : Color.FromArgb(255, 70, 255, 120);
            g.FillEllipse(starBrush, sh.X - 12f * S, sh.Y - 5f * S, 3f * S, 3f * S);
            // The engine glow shows only while the shuttle is descending or departing.
            if (sh.State != 1) {                                  // engine glow
                starBrush.Color = Color.FromArgb(130, 110, 180, 255);
                g.FillEllipse(starBrush, sh.X - 6f * S, sh.Y + 6f * S, 12f * S, 8f * S);
            }
        }
    }

    // Build mode: a left-click inserts a spaceship; the click and its release
    // are swallowed
    private bool FleetBuildHook(int msg, Point pt) {
        if (msg == Native.WM_LBUTTONDOWN) {
            // At eight ships the click still gets swallowed but adds no ship; the point is
            // converted from screen to surface coordinates.
            if (ships.Count < 8)
                SpawnShip(pt.X - virt.X, pt.Y - virt.Y, -1);
            // swallowUp makes sure the button-up that matches a swallowed press is swallowed too,
            // and only once.
            swallowUp = true;
            return true;
        }
        if (msg == Native.WM_LBUTTONUP && swallowUp) {
            swallowUp = false;
            return true;
        }
        return false;
    }

    private void ClearNeonState() {
        // The cached skylines are bitmaps made by MakeSkyline, so they are disposed before the
        // cache is emptied; the next NeonFrame then rebuilds them.
        foreach (Bitmap b in skylines.Values)
            b.Dispose();
        skylines.Clear();
        signLights.Clear();
        hovers.Clear();
        ndrops.Clear();
        emps.Clear();
    }


    // --- Neon ---

    private void InitNeon() {
        // This runs every neon frame; the hoverSpr null check limits sprite and pen creation to
        // the first call, while InitFireBrushes runs each time.
        InitFireBrushes();
        if (hoverSpr != null) return;
        hoverSpr = new Bitmap[4, 2];
        for (int c = 0; c < 4; c++) {
            hoverSpr[c, 0] = MakeHover(NeonColors[c]);
            // Index 1 holds a horizontally mirrored copy of each colour's sprite.
            hoverSpr[c, 1] = (Bitmap)hoverSpr[c, 0].Clone();
            hoverSpr[c, 1].RotateFlip(RotateFlipType.RotateNoneFlipX);
        }
        // One rain pen per neon palette (cyan, magenta)
        neonRainC = new Pen(Color.FromArgb(95, 0, 235, 255), Math.Max(1f, S));
        neonRainM = new Pen(Color.FromArgb(95, 255, 40, 190), Math.Max(1f, S));
    }

    private Bitmap MakeHover(Color c) {
        float s = S;
        // The sprite is 44 by 16 px at S = 1; the car's colour appears as a faint ground glow at
        // alpha 110 and as a stripe at alpha 230.
        int w = (int)(44 * s), h = (int)(16 * s);
        Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(bmp)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush glow = new SolidBrush(Color.FromArgb(110, c)))
                g.FillEllipse(glow, 3 * s, 10 * s, 38 * s, 6 * s);            // ground glow
            using (GraphicsPath gp = RoundRect(2 * s, 4 * s, 40 * s, 9 * s, 4 * s))
            using (LinearGradientBrush hull = new LinearGradientBrush(
                       new RectangleF(0, 3 * s, w, 11 * s),
                       Color.FromArgb(80, 84, 104), Color.FromArgb(18, 18, 30), 90f))
                g.FillPath(hull, gp);
            using (SolidBrush neon = new SolidBrush(Color.FromArgb(230, c)))
                g.FillRectangle(neon, 24 * s, 5 * s, 11 * s, 3.5f * s);       // racing stripe
            using (SolidBrush head = new SolidBrush(Color.FromArgb(255, 255, 250, 210)))
                g.FillEllipse(head, 39 * s, 7 * s, 4 * s, 3 * s);             // front light
            using (SolidBrush tail = new SolidBrush(Color.FromArgb(255, 255, 40, 50)))
                g.FillRectangle(tail, 2 * s, 7 * s, 2.5f * s, 3 * s);         // tail light
        }
        return bmp;
    }

    private Bitmap MakeSkyline(FloorInfo f) {
        float s = S;
        int w = Math.Max(1, f.Screen.Width), h = (int)(118 * s);
        Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        List<SignLight> lights = new List<SignLight>();
        // The seed depends only on the screen's X and width, and unchecked lets the product wrap,
        // so rebuilding gives the same skyline for the same screen.
        Random r = new Random(unchecked(f.Screen.X + 2077 * f.Screen.Width));
        Color[] win = { Color.FromArgb(255, 200, 90), Color.FromArgb(70, 215, 255), Color.FromArgb(255, 80, 190) };
        using (Graphics g = Graphics.FromImage(bmp))
        using (Font sign = new Font("Consolas", 10 * s, FontStyle.Bold, GraphicsUnit.Pixel)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            float x = 0;
            int si = 0;
            // Buildings 38 to 110 px wide and 38 to 114 px tall (times S) stand on the bitmap's
            // bottom edge until x passes the width; the last building is clipped.
            while (x < w) {
                float bw = (float)(38 + r.NextDouble() * 72) * s;
                float bh = (float)(38 + r.NextDouble() * 76) * s;
                float bt = h - bh;
                using (LinearGradientBrush lb = new LinearGradientBrush(
                           new RectangleF(x, bt - 1, bw, bh + 2),
                           Color.FromArgb(245, 28, 26, 52), Color.FromArgb(250, 9, 9, 20), 90f))
                    g.FillRectangle(lb, x, bt, bw, bh);
                using (Pen edge = new Pen(Color.FromArgb(120, 70, 75, 130), 1f))
                    g.DrawLine(edge, x, bt, x + bw, bt);
                // Window slots lie on an 8 by 9 px grid (times S), and about a third of them are
                // lit in one of three colours.
                for (float wy = bt + 6 * s; wy < h - 5 * s; wy += 9 * s)
                    for (float wx = x + 5 * s; wx < x + bw - 6 * s; wx += 8 * s)
                        if (r.NextDouble() < 0.34)
                            using (SolidBrush wb = new SolidBrush(Color.FromArgb(205, win[r.Next(win.Length)])))
                                g.FillRectangle(wb, wx, wy, 3.5f * s, 4f * s);
                if (r.Next(3) == 0)
                    using (Pen antenna = new Pen(Color.FromArgb(150, 90, 95, 125), 1.2f * s))
                        g.DrawLine(antenna, x + bw / 2, bt, x + bw / 2, Math.Max(0, bt - 12 * s));
                // The test uses si before the increment, so only every other building, and only if
                // taller than 62*S, can carry a sign.
                if (si++ % 2 == 0 && bh > 62 * s) {
                    string word = NeonWords[r.Next(NeonWords.Length)];
                    Color nc = NeonColors[r.Next(NeonColors.Length)];
                    // A vertical sign needs 11*S per letter plus 6*S, so a four-letter word is 50
                    // px at S = 1; th is cut at the bitmap bottom, and letters that no longer fit
                    // are left out.
                    float th = word.Length * 11 * s + 6 * s;
                    float tx = x + bw - 19 * s, ty = Math.Max(bt + 3 * s, h - bh + 4 * s);
                    if (ty + th > h) th = h - ty;
                    RectangleF ts = new RectangleF(tx, ty, 15 * s, th);
                    using (SolidBrush panel = new SolidBrush(Color.FromArgb(235, 12, 10, 24)))
                        g.FillRectangle(panel, ts);
                    using (Pen border = new Pen(nc, 1.3f * s))
                        g.DrawRectangle(border, ts.X, ts.Y, ts.Width, ts.Height);
                    using (SolidBrush tb = new SolidBrush(nc))
                        for (int c = 0; c < word.Length && (c + 1) * 11 * s < th; c++)
                            g.DrawString(word[c].ToString(), sign, tb, tx + 2.2f * s, ty + 1 * s + c * 11 * s);
                    // The sign's rectangle is stored relative to the bitmap, and its phase in [0,
                    // 6.28) spreads the halo pulses that DrawSkyline animates.
                    SignLight L = new SignLight();
                    L.R = ts;
                    L.C = nc;
                    L.P = (float)(r.NextDouble() * 6.28);
                    lights.Add(L);
                }
                x += bw + (float)(r.NextDouble() * 5) * s;
            }
        }
        signLights[f] = lights;
        return bmp;
    }

    private void NeonFrame(float dt, double t) {
        InitNeon();
        BuildFloors();
        // With no floors, the frame is presented without clearing or drawing anything.
        if (floors.Count == 0) { Present(); return; }
        foreach (FloorInfo f in floors)
            if (!skylines.ContainsKey(f)) skylines[f] = MakeSkyline(f);
        UpdateHovers(dt);
        UpdateNeonRain(dt);
        UpdateEmps(dt);
        NeonTrail();

        Graphics g = surf.G;
        g.Clear(Color.Transparent);
        targets.Clear();
        occluders.Clear();
        drawOrder = 0;

        // Clear each window's area; captioned windows get a neon outline
        for (int i = wins.Count - 1; i >= 0; i--) {
            Win w = wins[i];
            Rectangle sr = w.R;
            sr.Offset(-virt.X, -virt.Y);
            g.CompositingMode = CompositingMode.SourceCopy;
            g.SmoothingMode = SmoothingMode.None;
            g.FillRectangle(clearBrush, sr);
            g.CompositingMode = CompositingMode.SourceOver;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (w.Capped && !w.Taskbar && !w.Maximized)
                DrawNeonFrame(g, w, sr, t);
        }
        foreach (FloorInfo f in floors) DrawSkyline(g, f, t);
        DrawHolo(g, t, dt);
        for (int i = 0; i < ndrops.Count; i++) {
            NDrop d = ndrops[i];
            g.DrawLine(d.M ? neonRainM : neonRainC, d.X, d.Y, d.X, d.Y - d.L);
        }
        for (int i = 0; i < hovers.Count; i++) DrawHover(g, hovers[i]);
        DrawEmps(g);
        DrawGlitch(g, dt);
        UpdateAndDrawSparks(g, dt);
        UpdateAndDrawDebris(g, dt);
        // Clearing the fullscreen rectangle after the effects wipes anything drawn over it, while
        // the window effects and build text drawn afterwards can still appear there.
        if (!fsRect.IsEmpty) {              // keep the fullscreen window clear
            Rectangle sr = fsRect;
            sr.Offset(-virt.X, -virt.Y);
            g.CompositingMode = CompositingMode.SourceCopy;
            g.FillRectangle(clearBrush, sr);
            g.CompositingMode = CompositingMode.SourceOver;
        }
        DrawWinFx(g, dt);

        if (building)
            DrawSimpleBuildUi(g, "EMP auslösen:  Klick = Impuls legt den Verkehr lahm  ·  Esc = fertig",
                              Color.FromArgb(220, 35, 10, 55));

        Present();
    }

    private void DrawNeonFrame(Graphics g, Win w, Rectangle r, double t) {
        // The palette index comes from P1*10, truncated, modulo the palette size; P1 = 0.37 gives
        // 3.
        int pal = (int)(w.S.P1 * 10) % NeonColors.Length;
        Color c = NeonColors[pal];
        // Brightness pulses between 0.44 and 1.0, and the brief spike of the fast sine above 0.985
        // drops it to 0.2 for a flicker.
        float bright = 0.72f + 0.28f * (float)Math.Sin(t * 3 + w.S.P2);
        if (Math.Sin(t * 37 + w.S.P3) > 0.985) bright = 0.2f;      // flicker
        // A translucent pen 7*S wide forms the glow, and a thin bright core is drawn over it.
        using (Pen glow = new Pen(Color.FromArgb((int)(85 * bright), c), 7 * S))
        using (Pen core = new Pen(Color.FromArgb((int)(245 * bright), c), 1.6f * S)) {
            g.DrawRectangle(glow, r.X, r.Y, r.Width, r.Height);
            g.DrawRectangle(core, r.X, r.Y, r.Width, r.Height);
        }
    }

    private void DrawSkyline(Graphics g, FloorInfo f, double t) {
        // This expects NeonFrame to have cached a skyline for f; the bitmap's bottom sits on the
        // floor line.
        Bitmap sk = skylines[f];
        float y = f.FloorY - sk.Height;
        g.DrawImage(sk, f.Screen.Left, y, sk.Width, sk.Height);
        List<SignLight> lights;
        if (!signLights.TryGetValue(f, out lights)) return;
        for (int i = 0; i < lights.Count; i++) {
            SignLight L = lights[i];
            // The halo pulses between 0.45 and 1.0 brightness and sometimes drops to 0.08; it
            // extends 6*S beyond the sign on every side.
            float bright = 0.45f + 0.55f * (float)Math.Abs(Math.Sin(t * 2.2 + L.P));
            if (Math.Sin(t * 23 + L.P * 7) > 0.97) bright = 0.08f;
            RectangleF halo = new RectangleF(f.Screen.Left + L.R.X - 6 * S, y + L.R.Y - 6 * S,
                                             L.R.Width + 12 * S, L.R.Height + 12 * S);
            starBrushNeon.Color = Color.FromArgb((int)(62 * bright), L.C);
            g.FillRectangle(starBrushNeon, halo);
        }
    }

    private HoverCar NewHover(bool anywhere) {
        HoverCar c = new HoverCar();
        c.V = rnd.Next(4);
        // Five lanes 62*S apart, starting at 55*S with up to 16*S of jitter; even lanes drive
        // right and odd lanes left, and lower lanes are faster, 210 to 300 px/s on lane 0 and 430
        // to 520 on lane 4 at S = 1.
        int lane = rnd.Next(5);
        c.Y = S * (55 + lane * 62 + (float)rnd.NextDouble() * 16);
        int dir = lane % 2 == 0 ? 1 : -1;
        c.Vx = dir * S * (210 + lane * 55 + (float)rnd.NextDouble() * 90);
        // Cars placed anywhere start on screen; the others enter 50*S beyond the edge they drive
        // in from.
        c.X = anywhere ? (float)rnd.NextDouble() * surf.W : (dir > 0 ? -50 * S : surf.W + 50 * S);
        return c;
    }

    private void UpdateHovers(float dt) {
        // The target scales with surface area against 1920x1080, so a 3840x2160 surface gets four
        // times the count.
        int target = (int)(HoverCounts[intensity] * ((double)surf.W * surf.H) / (1920.0 * 1080.0));
        int alive = 0;
        foreach (HoverCar c in hovers) if (!c.Falling) alive++;
        // Falling cars aren't counted, so replacements appear while they fall; only the first car
        // added to an empty list is placed anywhere on screen.
        for (; alive < target; alive++) hovers.Add(NewHover(hovers.Count == 0));

        for (int i = hovers.Count - 1; i >= 0; i--) {
            HoverCar c = hovers[i];
            c.X += c.Vx * dt;
            if (c.Falling) {
                // Falling cars keep their horizontal speed, gain gravity, and spin in their
                // direction of travel, throwing about 25 sparks a second.
                c.Vy += 1100f * S * dt;       // gravity
                c.Y += c.Vy * dt;
                c.Rot += 260f * dt * Math.Sign(c.Vx);
                if (rnd.NextDouble() < dt * 25)
                    AddSpark(c.X, c.Y, 0, -40f * S, 0.5f, IntPtr.Zero);
                if (c.Y > surf.H) {                       // crash onto the ground
                    Blast(c.X, surf.H - 8 * S, 28);
                    hovers.RemoveAt(i);
                }
            } else if (c.X < -70 * S || c.X > surf.W + 70 * S) {
                hovers.RemoveAt(i);
            }
        }
    }
}
