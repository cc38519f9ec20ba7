/*
 * Runs the physics and drawing for falling items and user-placed piles on window tops. An item
 * that crosses a window's top edge during a frame lands there. Each landing raises a per-window
 * height profile, and landed items then follow their window as it moves. Unland is the only way
 * back from landed to falling, and it lowers the profile again. Wind from the mouse, dragged
 * windows, expiry and lost anchors all pass through Unland. Piles use a simpler landing onto
 * window tops or the screen floor, can be scattered, burst or targeted by thieves, and share the
 * wins, landed, falling, piles, sparks and puffs lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal partial class SnowApp {
    /// <summary>
    /// Finds the highest surface that the item crossed this frame. For each capped, non-maximized
    /// window covering the item's X, the surface is the window top minus the pile height in the
    /// item's 8*S-wide bucket. It is accepted only if it lies between prevY-1 and the current Y.
    /// Example with S=1: r.Left=100 and it.X=141 give bucket 41/8=5, so the surface is r.Top-hs[5].
    /// </summary>
    bool TryLand(FallItem it, float prevY) {
        float bestT = float.MaxValue;
        Win targetWin = null; Rectangle targetR = Rectangle.Empty;
        float bucketH = 0f; int bucket = 0;
        for (int j = 0; j < wins.Count; j++) {
            Win w = wins[j];
            if (!w.Capped || w.Maximized) continue;
            Rectangle r = w.R; r.Offset(-virt.X, -virt.Y);
            if (it.X < r.Left + 2 || it.X > r.Right - 2) continue;
            float[] hs = PileHeights(w.H, r);
            // Clamps the bucket so X values at the window's edge margin still map to a valid
            // column.
            int b = Math.Max(0, Math.Min(hs.Length - 1, (int)((it.X - r.Left) / (8f * S))));
            float ty = r.Top - hs[b];
            if (ty < prevY - 1) continue; // Oberkante schon überflogen
            if (ty > it.Y) continue;       // kein Durchfallen durch das Fenster
            // Skips windows whose top edge at this X is not reported visible by CapVisibleAt.
            if (!CapVisibleAt(j, it.X, r.Top - 1)) continue;
            if (ty < bestT) { bestT = ty; targetWin = w; targetR = r; bucketH = hs[b]; bucket = b; }
        }
        if (targetWin == null) return false;
        // Münzen federn einmal von der Fenster-Oberkante ab
        if (it.Kind == 1 && !it.Bounced && it.Vy > 160f * S) {
            // Bounced stays true from here on, so a coin bounces at most once per fall.
            it.Bounced = true;
            // Keeps 32% of the speed, flipped upward: Vy 500*S becomes -160*S. The method returns
            // false, so the coin keeps falling from just above the surface.
            it.Vy = -it.Vy * 0.32f;
            it.Vx += (float)(rnd.NextDouble() - 0.5) * 120f * S;
            it.Y = bestT - 1f;
            Glint(it.X, bestT - 2f * S, 5);
            return false;
        }
        it.Landed = true;
        it.AnchorH = targetWin.H;
        it.AnchorDx = it.X - targetR.Left;
        it.RestOff = bucketH;
        it.Bucket = bucket;
        it.LandedAt = fallTime;
        it.LRot = it.Kind == 2 ? (float)((rnd.NextDouble() - 0.5) * 60) : (float)((rnd.NextDouble() - 0.5) * 16);
        it.LFlip = rnd.NextDouble() < 0.5 ? -1f : 1f;
        // The entry exists, because PileHeights created it for this window during the loop above.
        float[] heights = pileH[targetWin.H];
        float add = it.Thick;
        // The centre bucket grows by the item's Thick and each neighbour by 45% of it, all capped
        // at 34*S. With Thick 3, the centre gains 3 and the neighbours 1.35 each.
        heights[bucket] = Math.Min(34f * S, heights[bucket] + add);
        if (bucket > 0) heights[bucket - 1] = Math.Min(34f * S, heights[bucket - 1] + add * 0.45f);
        if (bucket < heights.Length - 1) heights[bucket + 1] = Math.Min(34f * S, heights[bucket + 1] + add * 0.45f);
        landed.Add(it);
        // Items are appended in landing order, so index 0 is the oldest; it is removed for good
        // once more than 700 items have landed.
        if (landed.Count > 700) { var old = landed[0]; Unland(old, 0, 0, true); }
        if (it.Kind == 1) Glint(it.X, bestT - 2f * S, 3);
        return true;
    }
    float[] PileHeights(IntPtr h, Rectangle r) {
        // One bucket per 8*S pixels plus one, never fewer than 1; a 400 px window at S=1 gets 51
        // buckets. If a window's width changes the bucket count, its profile is replaced by a
        // zeroed array.
        int n = Math.Max(1, (int)(r.Width / (8f * S)) + 1);
        float[] hs;
        if (!pileH.TryGetValue(h, out hs) || hs.Length != n) { hs = new float[n]; pileH[h] = hs; }
        return hs;
    }
    /// <summary>remove=true: endgültig vom Haufen löschen; sonst als Sturz-Item zurückgeben.</summary>
    void Unland(FallItem it, float vx, float vy, bool remove) {
        // Takes the item's Thick back out of its bucket, never below zero. The bucket check guards
        // against a profile that a resize has shortened.
        landed.Remove(it);
        float[] hs; // Höhe im Hügel abbauen
        if (it.AnchorH != IntPtr.Zero && pileH.TryGetValue(it.AnchorH, out hs) && it.Bucket < hs.Length)
            hs[it.Bucket] = Math.Max(0f, hs[it.Bucket] - it.Thick);
        // With remove=true the item is simply dropped. Otherwise it rejoins falling with the given
        // velocity, with Bounced set so it will not bounce again.
        if (remove) return;
        it.Landed = false; it.AnchorH = IntPtr.Zero; it.Bounced = true;
        it.Vx = vx; it.Vy = vy;
        falling.Add(it);
    }
    void UpdateLanded(double t) {
        // Expires landed items 1.5 s after the theme's fade time, the same window over which
        // DrawItem shrinks them. The loop runs backwards because Unland removes entries from
        // landed.
        float fade = theme == "kirsch" ? 60f : 90f;
        for (int i = landed.Count - 1; i >= 0; i--) {
            var it = landed[i];
            if (fallTime - it.LandedAt > fade + 1.5f) { Unland(it, 0, 0, true); continue; }
            if (it.AnchorH == IntPtr.Zero) continue; // ohne Anker: nichts nachführen
            var w = FindWin(it.AnchorH);
            // If the anchor window is gone, the item drops instead of hanging in mid-air.
            if (w == null) { Unland(it, 0, 0, false); continue; }
            Rectangle r = w.R; r.Offset(-virt.X, -virt.Y);
            // If the window has narrowed past the item's offset or become maximized, the item
            // falls off.
            if (it.AnchorDx > r.Width + 2 || w.Maximized) { Unland(it, 0, 0, false); continue; }
            it.X = r.Left + it.AnchorDx;
            // Re-pins the item to the window top, raised by the pile height it sat on when it
            // landed.
            it.Y = r.Top - it.RestOff;
        }
    }
    // Mausbewegung erzeugt Wind → alles in Cursornähe weht mit
    void UpdateWind(float dt) {
        Point cp = Cursor.Position;
        float mx = cp.X - virt.X, my = cp.Y - virt.Y;
        // A negative windX marks the first call; it only records the cursor so that no speed is
        // computed from a stale position.
        if (windX < 0 || dt <= 0) { windX = mx; windY = my; return; }
        float dx = mx - windX, dy = my - windY;
        windX = mx; windY = my;
        // Speed in pixels per second. Moving 30 px in 0.016 s gives 1875 px/s, so strength is
        // 1875/(2500*S) = 0.75 at S=1.
        float vx = dx / dt, vy = dy / dt;
        float sp = (float)Math.Sqrt(vx * vx + vy * vy);
        if (sp < 450f * S || sp > 20000f * S || building) return; // langsam/Teleport → kein Wind
        if (!fsRect.IsEmpty && fsRect.Contains(cp)) return; // Game läuft → Wind aus
        float R = 85f * S;
        float strength = Math.Min(1f, sp / (2500f * S));
        for (int i = 0; i < falling.Count; i++) {
            var it = falling[i];
            float ex = it.X - mx, ey = it.Y - my;
            float r = (float)Math.Sqrt(ex * ex + ey * ey);
            if (r > R) continue;
            // Force fades linearly from full at the cursor to zero at radius R.
            float f = (1f - r / R) * strength;
            it.Vx += vx * 0.35f * f;
            it.Vy += vy * 0.35f * f - 120f * S * f; // leichter Auftrieb
        }
        for (int i = landed.Count - 1; i >= 0; i--) {
            var it = landed[i];
            float ex = it.X - mx, ey = it.Y - my;
            float r = (float)Math.Sqrt(ex * ex + ey * ey);
            if (r > R) continue;
            float f = (1f - r / R) * strength;
            // Landed items inside the radius are knocked loose, with a random sideways jitter and
            // an extra upward kick scaled by the force.
            Unland(it, vx * 0.35f * f + (float)(rnd.NextDouble() - 0.5) * 60 * S,
                   vy * 0.25f * f - (150f + (float)rnd.NextDouble() * 150f) * S * f);
        }
        if (theme == "geld" && rnd.NextDouble() < 0.7) Glint(mx, my, 2);
    }
    /// <summary>
    /// Shorthand that always returns the item to falling.
    /// </summary>
    void Unland(FallItem it, float vx, float vy) { Unland(it, vx, vy, false); }

    // Fenster, die drüberziehen, rauben Haufen & gelandete Sachen die Anker
    void KnockOffByWindows() {
        // For every window being moved, a slightly enlarged rectangle knocks off items and piles
        // anchored to other windows. Only windows that come later in wins than the moving one
        // count.
        for (int i = 0; i < wins.Count; i++) {
            var w = wins[i];
            if (!w.Moving || w.Taskbar) continue;
            Rectangle wr = w.R; wr.Offset(-virt.X, -virt.Y);
            wr.Inflate(2, 6);
            for (int k = landed.Count - 1; k >= 0; k--) {
                var it = landed[k];
                if (it.AnchorH == w.H || it.AnchorH == IntPtr.Zero) continue;
                int oi = -1;
                for (int j = i + 1; j < wins.Count; j++) if (wins[j].H == it.AnchorH) { oi = j; break; }
                if (oi < 0) continue;
                // The sideways speed is the window's Dx times 9 plus jitter, and the item is
                // launched upward by 100–260 px/s (times S).
                if (wr.Contains((int)it.X, (int)it.Y))
                    Unland(it, w.Dx * 9f + (float)(rnd.NextDouble() - 0.5) * 100f * S, -(float)(100 + rnd.NextDouble() * 160) * S);
            }
            for (int k = 0; k < piles.Count; k++) {
                var p = piles[k];
                if (!p.Resting || p.Ground || p.AnchorH == w.H) continue;
                int oi = -1;
                for (int j = i + 1; j < wins.Count; j++) if (wins[j].H == p.AnchorH) { oi = j; break; }
                if (oi < 0) continue;
                if (wr.Contains((int)p.X, (int)p.Y - 2)) {
                    // The pile is cut loose with an upward push, and UpdatePiles then lets it fall
                    // and land again.
                    p.Resting = false; p.AnchorH = IntPtr.Zero; p.Vy = -150f * S;
                }
            }
        }
    }
    // Funkeln/Glitzer (meist gold)
    void Glint(float x, float y, int n) {
        for (int i = 0; i < n; i++) {
            // Stops adding sparks once more than 1500 exist.
            if (sparks.Count > 1500) return;
            var sp = new Spark();
            sp.Kind = 1;
            sp.Color = rnd.NextDouble() < 0.75 ? 0 : 4; // meist gold, sonst weiß
            sp.X = x + (float)(rnd.NextDouble() - 0.5) * 8 * S;
            sp.Y = y + (float)(rnd.NextDouble() - 0.5) * 8 * S;
            double a = rnd.NextDouble() * Math.PI * 2;
            float v = S * (float)(30 + rnd.NextDouble() * 90);
            sp.Vx = (float)Math.Cos(a) * v;
            // Random direction and speed of 30–120 px/s (times S), with a small extra upward bias.
            // Each spark lives 0.35–0.8 s.
            sp.Vy = (float)Math.Sin(a) * v - 40 * S;
            sp.Life = sp.MaxLife = (float)(0.35 + rnd.NextDouble() * 0.45);
            sp.R = S * (float)(0.8 + rnd.NextDouble() * 0.9);
            sp.Phase = (float)(rnd.NextDouble() * 10);
            sparks.Add(sp);
        }
    }

    // ==================== Rendering der Items/Haufen ====================
    void DrawItem(Graphics g, FallItem it, bool lying) {
        // Draws one sprite around its centre. Lying items are squashed vertically by a factor for
        // each Kind, and fade items shrink towards a floor of 5% over 1.5 s past the fade time.
        // For example, age 90.75 with fade 90 gives f=0.5. Falling items use the cosine of Phase
        // to fake a spin.
        Bitmap bmp = SpriteOf(it);
        float w = bmp.Width * it.Size, h = bmp.Height * it.Size;
        float sx, sy, rotDeg, cy;
        if (lying) {
            float f = 1f;
            float fade = theme == "kirsch" ? 60f : 90f;
            float age = fallTime - it.LandedAt;
            if (age > fade) f = Math.Max(0.05f, 1f - (age - fade) / 1.5f);
            float lf = it.Kind == 0 ? 0.45f : it.Kind == 1 ? 0.42f : it.Kind == 2 ? 0.55f : 0.6f;
            sx = it.LFlip * f;
            sy = lf * f;
            rotDeg = it.LRot;
            // Lifts the centre by half the squashed height, so the sprite's bottom rests on it.Y.
            cy = it.Y - h * lf * 0.5f;
        } else {
            rotDeg = it.Rot;
            if (it.Kind == 1) { sx = (float)Math.Cos(it.Phase); sy = 1f; }
            else if (it.Kind == 0) { sx = 1f; sy = (float)Math.Cos(it.Phase * 0.9f + 0.5f); }
            else { sx = (float)Math.Cos(it.Phase * 0.8f); sy = 1f; }
            // Keeps each scale at least 0.12 in size, so the spinning sprite never collapses to a
            // line.
            if (Math.Abs(sx) < 0.12f) sx = sx < 0 ? -0.12f : 0.12f;
            if (Math.Abs(sy) < 0.12f) sy = sy < 0 ? -0.12f : 0.12f;
            cy = it.Y;
        }
        g.TranslateTransform(it.X, cy);
        if (rotDeg != 0) g.RotateTransform(rotDeg);
        g.ScaleTransform(sx, sy);
        g.DrawImage(bmp, -w / 2, -h / 2, w, h);
        // ResetTransform returns the Graphics to identity, so callers get no transform carried
        // over from here.
        g.ResetTransform();
    }
    void DrawLanded(Graphics g, IntPtr h) {
        // Draws only the items anchored to the given window.
        for (int i = 0; i < landed.Count; i++)
            if (landed[i].AnchorH == h) DrawItem(g, landed[i], true);
    }

    // ==================== manuelle Haufen (geld / herbst / kirsch) ====================
    void DrawAnchoredPiles(Graphics g, IntPtr h) {
        for (int i = 0; i < piles.Count; i++) {
            var p = piles[i];
            // Only resting piles that sit on this window are drawn here; ground piles and falling
            // piles are skipped.
            if (!p.Resting || p.Ground || p.AnchorH != h) continue;
            DrawPile(g, p, true);
        }
    }
    /// <summary>
    /// The scale grows with Level: 0.8*S at level 0 and 1.9*S at level 5.
    /// </summary>
    float PileK(Pile p) { return S * (0.8f + 0.22f * p.Level); }
    /// <summary>
    /// Hit box is 34k wide, from 30k above the base to 3k below it, the same box DrawPile
    /// registers. The loop runs backwards so the newest overlapping pile wins.
    /// </summary>
    Pile PileAt(Point screenPt) {
        float fx = screenPt.X - virt.X, fy = screenPt.Y - virt.Y;
        for (int i = piles.Count - 1; i >= 0; i--) {
            var p = piles[i];
            float k = PileK(p);
            if (fx >= p.X - 17 * k && fx <= p.X + 17 * k && fy >= p.Y - 30 * k && fy <= p.Y + 3 * k) return p;
        }
        return null;
    }
    /// <summary>
    /// Returns true when the mouse message should be consumed. A left click grows the pile under
    /// the cursor, up to level 5, or places a new non-resting pile that UpdatePiles then drops.
    /// </summary>
    bool PileBuildHook(int msg, Point pt) {
        if (msg == Native.WM_LBUTTONDOWN) { // Links-Klick
            var p = PileAt(pt);
            if (p != null) {
                // gleicher Haufen: eine Stufe größer
                if (p.Level < 5) p.Level++;
                if (theme == "geld") Glint(p.X, p.Y - 15 * PileK(p), 10);
            } else {
                var np = new Pile();
                np.X = pt.X - virt.X; np.Y = pt.Y - virt.Y; np.Seed = rnd.Next();
                piles.Add(np);
            }
            // Marks the following WM_LBUTTONUP to be swallowed as well, so the click pairs up.
            swallowUp = true;
            return true;
        }
        // A WM_LBUTTONUP is consumed only while swallowUp is set by a preceding WM_LBUTTONDOWN.
        if (msg == Native.WM_LBUTTONUP && swallowUp) { swallowUp = false; return true; }
        if (msg == 516) { // Rechts-Klick: Haufen weg
            var p = PileAt(pt);
            if (p != null) {
                piles.Remove(p);
                var pf = new Puff();
                pf.X = p.X; pf.Y = p.Y - 10 * PileK(p); pf.R = 10 * PileK(p); pf.Life = pf.MaxLife = 0.5f;
                puffs.Add(pf);
                swallowRUp = true;
                return true;
            }
        }
        // A 517 is consumed only after a right click actually removed a pile.
        if (msg == 517 && swallowRUp) { swallowRUp = false; return true; }
        return false;
    }
    /// <summary>
    /// Resting piles on windows follow their window; the loop runs backwards because fallen-off
    /// piles can be removed.
    /// </summary>
    void UpdatePiles(float dt) {
        for (int i = piles.Count - 1; i >= 0; i--) {
            var p = piles[i];
            if (p.Resting && !p.Ground) {
                var w = FindWin(p.AnchorH);
                // A pile whose window vanished or maximized starts falling from rest.
                if (w == null || w.Maximized) { p.Resting = false; p.AnchorH = IntPtr.Zero; p.Vy = 0; }
                else {
                    Rectangle r = w.R; r.Offset(-virt.X, -virt.Y);
                    p.X = r.Left + p.AnchorDx; p.Y = r.Top;
                    if (p.AnchorDx > r.Width + 5) { p.Resting = false; p.AnchorH = IntPtr.Zero; p.Vy = 0; }
                }
            }
            if (!p.Resting) {
                float prev = p.Y;
                // Gravity of 1400*S px/s², then LandPile checks whether the pile reached a surface
                // this frame.
                p.Vy += 1400f * S * dt;
                p.Y += p.Vy * dt;
                LandPile(p, prev);
                // Piles that fell 80 px below the surface height are discarded.
                if (p.Y > surf.H + 80) piles.RemoveAt(i);
            }
        }
    }
    /// <summary>
    /// Like TryLand, but against bare window tops without a height profile. The bottom of the
    /// screen under the pile acts as a floor, and whichever surface is higher wins.
    /// </summary>
    void LandPile(Pile p, float prevY) {
        float bestT = float.MaxValue;
        Win targetWin = null;
        for (int j = 0; j < wins.Count; j++) {
            var w = wins[j];
            if (!w.Capped || w.Maximized) continue;
            Rectangle r = w.R; r.Offset(-virt.X, -virt.Y);
            if (p.X < r.Left || p.X > r.Right) continue;
            float ty = r.Top;
            // Accepts tops up to 2 px above the previous position, so a pile that is already
            // resting keeps landing on the same top.
            if (ty < prevY - 2) continue;
            if (!CapVisibleAt(j, p.X, ty - 1)) continue;
            if (ty < bestT) { bestT = ty; targetWin = w; }
        }
        // Unterkante des Bildschirms ist ein harter Boden
        Screen ps = Screen.FromPoint(new Point((int)p.X + virt.X, (int)Math.Max(0, prevY) + virt.Y));
        float floorY = ps.Bounds.Bottom - virt.Y;
        if (floorY < bestT) { bestT = floorY; targetWin = null; }
        // Not yet reached: keep falling.
        if (p.Y < bestT) return;
        p.Resting = true; p.Vy = 0; p.Y = bestT;
        if (targetWin != null) {
            Rectangle r = targetWin.R; r.Offset(-virt.X, -virt.Y);
            p.AnchorH = targetWin.H; p.AnchorDx = p.X - r.Left; p.Ground = false;
        } else p.Ground = true;
    }
    /// <summary>
    /// Draws a pile procedurally. A Random seeded with p.Seed gives the same layout every frame; it
    /// hides the shared rnd field. The helper items get LandedAt = fallTime, so DrawItem never
    /// applies the fade to them.
    /// </summary>
    void DrawPile(Graphics g, Pile p, bool target) {
        float k = PileK(p);
        float cx = p.X, cy = p.Y;
        var rnd = new Random(p.Seed);
        if (theme == "geld") {
            // lose Scheine + Münzen überall drumherum, ein Sack im Fokus
            for (int i = 0; i < 3 + p.Level; i++) {
                var f = new FallItem { Kind = 1, Var = rnd.Next(3) == 0 ? 1 : 0, Size = k / S * 0.9f,
                    X = cx + (float)(rnd.NextDouble() - 0.5) * 34f * k,
                    Y = cy, LFlip = 1, LRot = 0, LandedAt = fallTime };
                DrawItem(g, f, true);
            }
            using (var path = new GraphicsPath()) {
                path.AddBezier(cx - 4 * k, cy - 21 * k, cx - 16 * k, cy - 18 * k, cx - 16 * k, cy, cx, cy - 0.5f * k);
                path.AddBezier(cx, cy - 0.5f * k, cx + 16 * k, cy, cx + 16 * k, cy - 18 * k, cx + 4 * k, cy - 21 * k);
                path.CloseFigure();
                using (var b = new LinearGradientBrush(new RectangleF(cx - 16 * k, cy - 22 * k, 32 * k, 23 * k),
                    Color.FromArgb(225, 185, 120), Color.FromArgb(150, 100, 50), 60f))
                    g.FillPath(b, path);
                using (var pen = new Pen(Color.FromArgb(110, 70, 30), Math.Max(1f, 0.9f * k)))
                    g.DrawPath(pen, path);
            }
            using (var br = new SolidBrush(Color.FromArgb(200, 155, 95))) // Sackzipfel
                g.FillPolygon(br, new[] { new PointF(cx - 4 * k, cy - 21 * k), new PointF(cx - 8 * k, cy - 28 * k),
                    new PointF(cx, cy - 24 * k), new PointF(cx + 8 * k, cy - 28 * k), new PointF(cx + 4 * k, cy - 21 * k) });
            using (var red = new Pen(Color.FromArgb(200, 40, 40), 1.8f * k)) // rote Schnur
                g.DrawLine(red, cx - 5 * k, cy - 21.5f * k, cx + 5 * k, cy - 21.5f * k);
            using (Font f = new Font("Arial", 11 * k, FontStyle.Bold, GraphicsUnit.Pixel)) {
                using (var gold = new SolidBrush(Color.FromArgb(250, 210, 60)))
                using (var shade = new SolidBrush(Color.FromArgb(110, 70, 25))) {
                    SizeF s = g.MeasureString("€", f);
                    // A shadow copy is drawn 0.8k down-right, then the gold sign on top.
                    g.DrawString("€", f, shade, cx - s.Width / 2 + 0.8f * k, cy - 13 * k - s.Height / 2 + 0.8f * k);
                    g.DrawString("€", f, gold, cx - s.Width / 2, cy - 13 * k - s.Height / 2);
                }
            }
        } else {
            // The item count scales with Level and with the remaining fraction p.Left, which never
            // counts below 0.15. Example: herbst at level 2 with Left 1 gives 24 leaves.
            int col = theme == "herbst"
                ? (int)((12 + p.Level * 6) * Math.Max(0.15f, p.Left))
                : (int)((18 + p.Level * 6) * Math.Max(0.15f, p.Left));
            float colW = 18 * k;
            float colH = 14f * k * (0.35f + 0.65f * p.Left);
            for (int i = 0; i < col; i++) {
                double u = rnd.NextDouble() * 2 - 1;
                float x = cx + (float)u * colW;
                // For u in [-1,1], the height limit sqrt(1-u²) shapes the scattered items into a
                // half-ellipse dome.
                float bottom = colH * (float)Math.Sqrt(Math.Max(0d, 1 - u * u));
                float y = cy - (float)rnd.NextDouble() * bottom;
                var f = new FallItem { Kind = theme == "herbst" ? 2 : 3, Var = rnd.Next(4),
                    Size = k / S * (theme == "herbst" ? 0.85f : 1.1f), X = x, Y = y + 2 * k,
                    LFlip = rnd.NextDouble() < 0.5 ? -1 : 1, LRot = (float)((rnd.NextDouble() - 0.5) * 120), LandedAt = fallTime };
                DrawItem(g, f, true);
            }
            if (theme == "kirsch") {
                // The blossom bitmap is created here and disposed after drawing.
                var bl = ThemeIcons.Blossom((int)(14 * k));
                for (int i = 0; i < 2 + p.Level / 2; i++)
                    g.DrawImage(bl, cx + (float)(rnd.NextDouble() - 0.5) * 22f * k - 7 * k,
                                cy - colH * 0.75f - (float)rnd.NextDouble() * 4f * k - 7 * k);
                bl.Dispose();
            }
        }
        // Only piles that can be clicked register a hit box; drawOrder increases so later-drawn
        // piles rank higher.
        if (target) {
            var ht = new HitTarget();
            ht.B = new RectangleF(cx - 17 * k, cy - 30 * k, 34 * k, 33 * k);
            ht.Order = ++drawOrder;
            ht.Pile = p;
            targets.Add(ht);
        }
    }
    /// <summary>
    /// Keeps its own cursor history in pileMx/pileMy, updated before the early returns so the next
    /// speed is never taken from a stale position.
    /// </summary>
    void ScatterPilesByMouse(float dt) {
        Point cp = Cursor.Position;
        float mvx = 0f, mvy = 0f;
        if (pileMx >= 0 && dt > 0) { mvx = (cp.X - virt.X - pileMx) / dt; mvy = (cp.Y - virt.Y - pileMy) / dt; }
        pileMx = cp.X - virt.X;
        pileMy = cp.Y - virt.Y;
        if (building || theme == "geld") return;
        if (!fsRect.IsEmpty && fsRect.Contains(cp)) return;
        float sp = (float)Math.Sqrt(mvx * mvx + mvy * mvy);
        if (sp > 20000f * S) return; // Teleport
        if (sp < 250f * S) return; // ruhende oder langsame Maus lässt die Haufen liegen
        for (int i = piles.Count - 1; i >= 0; i--) {
            var p = piles[i];
            if (!p.Resting) continue;
            float k = PileK(p);
            if (pileMx < p.X - 22 * k || pileMx > p.X + 22 * k || cp.Y - virt.Y < p.Y - 34 * k || cp.Y - virt.Y > p.Y + 6 * k) continue;
            // Below 250 px/s at S=1 nothing is shed; 250 px/s sheds 3, 1000 px/s sheds 6, and the
            // most is 12.
            int n = 2 + (int)Math.Min(10, sp / (250f * S));
            // Items are pushed to the side of the pile away from the cursor.
            float side = p.X >= pileMx ? 1 : -1;
            for (int j = 0; j < n; j++) {
                var f = NewFallItem(false);
                f.X = p.X + (float)(rnd.NextDouble() - 0.5) * 28 * k;
                f.Y = p.Y - (float)rnd.NextDouble() * 12 * k;
                f.Vx = mvx * 0.55f + side * S * (float)(60 + rnd.NextDouble() * 160);
                f.Vy = mvy * 0.3f - S * (float)(170 + rnd.NextDouble() * 260);
                f.Bounced = true; // fällt dann in die Fenster im Weg
                falling.Add(f);
            }
            // Each shed item uses up 1.2% of the pile, which is removed with a small puff once
            // Left reaches zero.
            p.Left -= n * 0.012f;
            if (p.Left <= 0) {
                var pf = new Puff();
                pf.X = p.X; pf.Y = p.Y - 6 * k; pf.R = 7 * k; pf.Life = pf.MaxLife = 0.3f;
                puffs.Add(pf);
                piles.RemoveAt(i);
            }
        }
    }
    /// <summary>
    /// Turns a pile into 30+18*Level fast items, 120 at level 5. They fly out in a fan of ±1.1 rad
    /// around straight up, with speed growing with Level.
    /// </summary>
    void BurstPile(Pile p) {
        piles.Remove(p);
        float k = PileK(p);
        int n = 30 + p.Level * 18;
        for (int i = 0; i < n; i++) {
            var it = NewFallItem(false);
            // In the geld theme, 55% of the items become coins with their own Thick.
            if (theme == "geld" && rnd.NextDouble() < 0.55) { // zwischen den Scheinen auch Münzen
                it.Kind = 1; it.Var = rnd.NextDouble() < 0.7 ? 0 : 1; it.Thick = 2.2f * S;
            }
            it.X = p.X + (float)(rnd.NextDouble() - 0.5) * 16 * k;
            it.Y = p.Y - 10 * k;
            double a = -Math.PI / 2 + (rnd.NextDouble() - 0.5) * 2.2;
            float v = S * (float)(200 + rnd.NextDouble() * 380) * (0.85f + 0.08f * p.Level);
            it.Vx = (float)Math.Cos(a) * v;
            it.Vy = (float)Math.Sin(a) * v;
            it.Bounced = true;
            falling.Add(it);
        }
        if (theme == "geld") Glint(p.X, p.Y - 12 * k, 30);
        var puff = new Puff();
        puff.X = p.X; puff.Y = p.Y - 10 * k; puff.R = 9 * k; puff.Life = puff.MaxLife = 0.35f;
        puffs.Add(puff);
    }
    string PileName { get { return theme == "geld" ? "Geldsack" : theme == "herbst" ? "Laubhaufen" : "Blütenhaufen"; } }
    /// <summary>
    /// Shows the build-mode help banner 48*S below the top of the cursor's screen, centred there. A
    /// small pile is drawn next to the cursor with fixed Seed 7 so it does not flicker, and without
    /// a hit box.
    /// </summary>
    void DrawPileBuildUi(Graphics g, double t) {
        Point cp = Cursor.Position;
        Rectangle scr = Screen.FromPoint(cp).Bounds;
        string emoji = theme == "geld" ? "💰" : theme == "herbst" ? "🍂" : "🌸";
        string hint = emoji + " " + PileName + ":  Klick = setzen / größer machen  ·  Rechtsklick = weg  ·  Esc = fertig  ·  Danach Doppelklick = Explosion!";
        using (var f = new Font("Segoe UI", 13 * S, FontStyle.Regular, GraphicsUnit.Pixel)) {
            SizeF ts = g.MeasureString(hint, f);
            float w = ts.Width + 24 * S, h = ts.Height + 12 * S;
            float bx = scr.Left - virt.X + (scr.Width - w) / 2, by = scr.Top - virt.Y + 48 * S;
            using (var gp = RoundRect(bx, by, w, h, 10 * S))
            using (var b = new SolidBrush(theme == "geld" ? Color.FromArgb(215, 25, 55, 30)
                : theme == "herbst" ? Color.FromArgb(215, 70, 35, 15) : Color.FromArgb(215, 90, 35, 65)))
                g.FillPath(b, gp);
            using (var b = new SolidBrush(Color.White))
                g.DrawString(hint, f, b, bx + 12 * S, by + 6 * S);
        }
        // kleiner Haufen neben dem Mauszeiger (wie ein Item in der Hand)
        var ghost = new Pile();
        ghost.X = cp.X - virt.X + 22 * S; ghost.Y = cp.Y - virt.Y + 34 * S; ghost.Seed = 7; ghost.Level = 1;
        DrawPile(g, ghost, false);
    }

    // ==================== Besonderheit: Diebe & Polizei ====================
    // Ab und zu macht sich ein Dieb an einen liegenden Haufen
    void UpdateThieves(float dt) {
        // The timer only runs while a resting pile exists, no thief or cop is active, and building
        // is off. After a spawn it resets to 60–149 s.
        if (thieves.Count == 0 && cops.Count == 0 && !building) { // nur wenn niemand unterwegs ist und nicht im Baumodus
            var resting = new List<Pile>();
            for (int i = 0; i < piles.Count; i++) if (piles[i].Resting) resting.Add(piles[i]);
            if (resting.Count > 0) {
                thiefTimer -= dt;
                if (thiefTimer <= 0) { SpawnThief(resting[rnd.Next(resting.Count)]); thiefTimer = 60 + rnd.Next(90); }
            }
        }
        // Each thief and cop stays in its list until its update returns false.
        for (int i = thieves.Count - 1; i >= 0; i--) if (!UpdateThief(thieves[i], dt)) thieves.RemoveAt(i);
        for (int i = cops.Count - 1; i >= 0; i--) if (!UpdateCop(cops[i], dt)) cops.RemoveAt(i);
    }
    /// <summary>
    /// By default the thief starts 40*S above the top of the pile's screen, 18*S beside the pile.
    /// Dir is -1 when the pile is nearer the left edge of that screen.
    /// </summary>
    private void SpawnThief(Pile p) {
        Screen s = Screen.FromPoint(new Point((int)p.X + virt.X, (int)p.Y + virt.Y - 5));
        var th = new Thief();
        th.Target = p;
        th.ScrL = s.Bounds.Left - virt.X;
        th.ScrR = s.Bounds.Right - virt.X;
        th.GroundY = s.WorkingArea.Bottom - virt.Y;
        Rectangle tb = s.Bounds;
        th.Dir = (p.X - th.ScrL) < (th.ScrR - p.X) ? -1 : 1;
        th.RopeTop = tb.Top - virt.Y;
        th.X = p.X - th.Dir * 18 * S;
        th.Y = th.RopeTop - 40 * S; // über der Bildschirm-Oberkante
        th.Speed = S * (150 + rnd.Next(40));
        // A pile counts as at the base when it lies on the floor or within 6*S of the working
        // area's bottom.
        bool atBase = p.Ground || Math.Abs(p.Y - th.GroundY) < 6 * S;
        double rp = rnd.NextDouble();
        // 70% of base piles get a thief on foot. rp<0.35 gives Mode 1, otherwise Mode 2, and the
        // thief starts 130*S outside the edge opposite Dir. StopX lies 72*S (Mode 1) or 14*S (Mode
        // 2) past the pile in direction Dir.
        if (atBase && rp < 0.7) {
            // Haufen am Boden: Dieb kommt zu Fuß von der Seite
            th.Mode = rp < 0.35 ? 1 : 2;
            th.State = 5;
            th.OnGround = true;
            th.Y = th.GroundY;
            th.X = th.Dir > 0 ? th.ScrL - 130 * S : th.ScrR + 130 * S;
            th.StopX = p.X + th.Dir * (th.Mode == 1 ? 72 : 14) * S;
            th.Speed = S * (th.Mode == 1 ? 300 + rnd.Next(60) : 360 + rnd.Next(80));
        }
        thieves.Add(th);
    }
}
