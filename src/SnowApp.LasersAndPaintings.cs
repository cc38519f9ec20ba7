/*
 * Drives the overlay's combat and gallery scenes: laser targeting and hit resolution between
 * fighters and capital ships, procedurally drawn framed paintings, a single painting that drifts
 * across the desktop, and a two-painting duel that throws paint. FireAt creates LaserShot entries
 * and UpdateShots advances and resolves them against the shared fighters and ships lists. The
 * painting builders all fill a gold gradient border, clip to an inner art rectangle, draw, then
 * frame it; Canvas and Finish factor that out and must be called as a pair. StartDuel seeds duelA
 * and duelB, StepDuelPainting moves them and adds PaintShot entries, and DuelHit applies those
 * shots to the opposing painting.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

partial class SnowApp
{
    // ---- Zielwahl und Treffer der Laser -------------------------------
    void FireAt(float x, float y, int side, float range, object src)
    {
        // Starting at range means anything at or beyond range is never chosen; fighters and ships
        // then compete for this one nearest distance.
        float best = range;
        float tx = 0, ty = 0;
        bool found = false;
        for (int i = 0; i < fighters.Count; i++)
        {
            Fighter f = fighters[i];
            if (f.Side == side) continue;
            float dx = f.X - x, dy = f.Y - y;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            // The aim point for a fighter is shifted along X by Vx times d / (950 * S), the time a
            // shot at 950 * S needs to cover d; for example, with S = 1, d = 300 and Vx = 100, tx
            // = X + 31.6. Y is not led.
            if (d < best) { best = d; tx = f.X + f.Vx * d / (950f * S); ty = f.Y; found = true; }
        }

        // These values must match the ones in UpdateShots so that targeting and hit tests skip the
        // same ships.
        const int WarPod = 20;
        const int ChloeFlagship = 21;

        for (int i = 0; i < ships.Count; i++)
        {
            Capital t = ships[i];
            // Only ships whose State is 0 are considered, and the exclusions below mirror the hit
            // rules in UpdateShots, so no shot is aimed at a ship it could never hit.
            if (t.Side == side || t.State != 0) continue;
            if (t.V == WarPod || t.V == LinerDesign) continue; // nicht als Ziel
            if (side == 2 && t.V == ChloeFlagship) continue;    // Seite 2 nimmt das eigene Flaggschiff nie unter Feuer
            float dx = t.X - x, dy = t.Y - y;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            if (d < best) { best = d; tx = t.X; ty = t.Y; found = true; }
        }
        // No shot is added once more than 120 are in flight.
        if (!found || shots.Count > 120) return;

        float ddx = tx - x, ddy = ty - y;
        // The length is clamped to at least 1 so a target sitting exactly on the muzzle cannot
        // divide by zero. With a Life of 1.3 s, a shot travels at most 1.3 * 950 * S = 1235 * S.
        float l = Math.Max(1f, (float)Math.Sqrt(ddx * ddx + ddy * ddy));
        shots.Add(new LaserShot
        {
            X = x, Y = y, Side = side, Life = 1.3f, Src = src,
            Vx = ddx / l * 950f * S,
            Vy = ddy / l * 950f * S
        });
    }

    void UpdateShots(float dt)
    {
        const int WarPod = 20;
        const int ChloeFlagship = 21;
        const int ColonyShip = 19;

        // Walking backwards lets RemoveAt drop the current shot without skipping the next one.
        for (int i = shots.Count - 1; i >= 0; i--)
        {
            LaserShot s = shots[i];
            s.X += s.Vx * dt;
            s.Y += s.Vy * dt;
            s.Life -= dt;
            if (s.Life <= 0) { shots.RemoveAt(i); continue; }

            bool hit = false;
            // Fighters are tested first, with half-extents of 13 * S by 9 * S. A shot destroys at
            // most one fighter and then stops, which also makes removing inside this backward loop
            // harmless.
            for (int j = fighters.Count - 1; j >= 0; j--)
            {
                Fighter f = fighters[j];
                if (f.Side == s.Side) continue;
                if (Math.Abs(f.X - s.X) < 13 * S && Math.Abs(f.Y - s.Y) < 9 * S)
                {
                    Blast(f.X, f.Y, 22);
                    fighters.RemoveAt(j);
                    hit = true;
                    break;
                }
            }
            // Ships are checked only if no fighter was hit, so one shot never damages both.
            if (!hit)
            {
                for (int j = 0; j < ships.Count; j++)
                {
                    Capital t = ships[j];
                    if (t.Side == s.Side) continue;
                    if (t.State != 0) continue;
                    if (t.V == WarPod || t.V == LinerDesign) continue;   // nicht treffbar
                    if (s.Side == 2 && t.V == ChloeFlagship) continue; // Seite 2 trifft das eigene Flaggschiff nicht
                    float hw = shipSpr[t.V, 0].Width * t.Scale;
                    float hh = shipSpr[t.V, 0].Height * t.Scale;
                    // The ship box is half the scaled sprite width across, but only 0.35 of its
                    // height above and below the centre, which is tighter than the sprite.
                    if (Math.Abs(t.X - s.X) < hw / 2 && Math.Abs(t.Y - s.Y) < hh * 0.35f)
                    {
                        // A ship of the ColonyShip design records the shot's Src in Aggro but
                        // never takes Hits damage. Shots with a null Src are not recorded.
                        if (t.V == ColonyShip && s.Src != null) t.Aggro.Add(s.Src);
                        Blast(s.X, s.Y, s.Side == 2 ? 14 : 5);
                        // Only side 2 shots count toward Hits. The sixth such hit on a ship calls
                        // DestroyShip, while other sides only cause a small Blast.
                        if (s.Side == 2 && t.V != ColonyShip)
                        {
                            t.Hits++;
                            if (t.Hits >= 6) DestroyShip(t);
                        }
                        hit = true;
                        break;
                    }
                }
            }
            if (hit) shots.RemoveAt(i);
        }
    }

    // ---- Die weiteren Exponate der Galerie -----------------------------

    Bitmap MakeMona()
    {
        // Size is computed directly here at 58 by 80 times S, which is the same layout Canvas
        // produces for the later builders.
        float s = S;
        int w = (int)(58 * s), h = (int)(80 * s);
        Bitmap b = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(b))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (LinearGradientBrush border = new LinearGradientBrush(new RectangleF(0, 0, w, h),
                       Color.FromArgb(225, 180, 80), Color.FromArgb(120, 80, 30), 45))
                g.FillRectangle(border, 0, 0, w, h);
            RectangleF art = new RectangleF(6 * s, 6 * s, w - 12 * s, h - 12 * s);
            using (LinearGradientBrush paper = new LinearGradientBrush(art,
                       Color.FromArgb(150, 165, 125), Color.FromArgb(85, 90, 60), 90))
                g.FillRectangle(paper, art);
            // Clipping to the inset art area trims shapes that overrun it; at S = 1 the coat
            // ellipse ends at 87 while the art rectangle ends at 74.
            g.SetClip(art);
            // Mantel und Arme
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(50, 42, 30)))
                g.FillEllipse(dark, 8 * s, 43 * s, 42 * s, 44 * s);
            using (SolidBrush skin = new SolidBrush(Color.FromArgb(218, 178, 118)))
            { g.FillEllipse(skin, 18 * s, 43 * s, 22 * s, 14 * s); g.FillRectangle(skin, 25 * s, 37 * s, 8 * s, 9 * s);
              g.FillEllipse(skin, 21 * s, 64 * s, 19 * s, 7 * s); }
            using (SolidBrush stone = new SolidBrush(Color.FromArgb(44, 30, 20)))
            { g.FillEllipse(stone, 16 * s, 13 * s, 26 * s, 33 * s);
              g.FillRectangle(stone, 16 * s, 30 * s, 6 * s, 18 * s); g.FillRectangle(stone, 36 * s, 30 * s, 6 * s, 18 * s); }
            using (SolidBrush face = new SolidBrush(Color.FromArgb(226, 188, 128)))
                g.FillEllipse(face, 21 * s, 17 * s, 16 * s, 24 * s);
            using (SolidBrush eye = new SolidBrush(Color.FromArgb(50, 35, 25)))
            { g.FillEllipse(eye, 24.5f * s, 26 * s, 3 * s, 1.6f * s); g.FillEllipse(eye, 30.5f * s, 26 * s, 3 * s, 1.6f * s); }
            using (Pen smile = new Pen(Color.FromArgb(140, 75, 55), Math.Max(1f, 0.9f * s)))
                g.DrawArc(smile, 26 * s, 31 * s, 6 * s, 3 * s, 20, 140);
            // The clip is cleared so the outer frame can be drawn over the border area.
            g.ResetClip();
            using (Pen frame = new Pen(Color.FromArgb(70, 45, 15), Math.Max(1f, s)))
            { g.DrawRectangle(frame, 0.5f, 0.5f, w - 1, h - 1); g.DrawRectangle(frame, art.X, art.Y, art.Width, art.Height); }
        }
        // The caller receives the bitmap and is responsible for disposing it.
        return b;
    }

    // Das Bild, das ueber den Desktop fliegt.
    void UpdateCurio(float dt)
    {
        // A NaN curioX means no painting is in flight, and only then does curioTimer count down.
        if (float.IsNaN(curioX))
        {
            curioTimer -= dt;
            if (curioTimer > 0) return;
            // The next gap, 150 to 350 seconds, is set at spawn but only starts counting once this
            // painting has left and curioX returns to NaN.
            curioTimer = (float)(150 + rnd.NextDouble() * 200);
            bool left = rnd.Next(2) == 0;
            // The painting spawns 50 * S beyond the chosen edge. The removal margin of 70 * S is
            // wider, so a fresh spawn is not culled on its first step. At S = 1 and W = 1920, a
            // crossing covers 2040 pixels at 190 per second, about 10.7 s.
            curioX = left ? -50 * S : surf.W + 50 * S;
            curioVx = (left ? 1 : -1) * S * 190f;
            curioSpr = paintingPool[rnd.Next(paintingPool.Length)];
            // The Y position is chosen between 90 * S and 350 * S from the top.
            curioY = S * 90 + (float)rnd.NextDouble() * S * 260;
        }
        else
        {
            curioX += curioVx * dt;
            if (curioX < -70 * S || curioX > surf.W + 70 * S) curioX = float.NaN;
        }
    }

    void DrawCurio(Graphics g, double t)
    {
        if (float.IsNaN(curioX)) return;
        float w = curioSpr.Width, h = curioSpr.Height;
        // The sprite bobs up to 12 * S vertically and tilts up to 13 degrees, both driven by t, so
        // position alone does not fix its pose.
        g.TranslateTransform(curioX, curioY + (float)Math.Sin(t * 1.3) * 12 * S);
        g.RotateTransform((float)Math.Sin(t * 0.9) * 13);
        g.DrawImage(curioSpr, -w / 2, -h / 2, w, h);
        // ResetTransform returns to identity, clearing any transform the caller had set on g
        // before this call.
        g.ResetTransform();
    }

    // Van Gogh: Sternennacht mit Zypresse.
    Bitmap MakeGogh()
    {
        float s = S;
        int w = (int)(84 * s), h = (int)(62 * s);
        Bitmap b = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        // The fixed seed makes the swirl pattern identical on every build.
        Random r = new Random(1889);
        using (Graphics g = Graphics.FromImage(b))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (LinearGradientBrush border = new LinearGradientBrush(new RectangleF(0, 0, w, h),
                       Color.FromArgb(225, 180, 80), Color.FromArgb(120, 80, 30), 45))
                g.FillRectangle(border, 0, 0, w, h);
            RectangleF art = new RectangleF(6 * s, 6 * s, w - 12 * s, h - 12 * s);
            using (LinearGradientBrush night = new LinearGradientBrush(art,
                       Color.FromArgb(22, 45, 115), Color.FromArgb(60, 95, 165), 90))
                g.FillRectangle(night, art);
            g.SetClip(art);
            using (Pen swirl = new Pen(Color.FromArgb(150, 125, 175, 235), 1.5f * s))
            {
                for (int i = 0; i < 70; i++)
                {
                    float cx = art.X + (float)r.NextDouble() * art.Width;
                    // Swirl centres are limited to the top 65 percent of the art height, above the
                    // dark ground band drawn later.
                    float cy = art.Y + (float)r.NextDouble() * art.Height * 0.65f;
                    float rd = (float)(4 + r.NextDouble() * 7) * s;
                    g.DrawArc(swirl, cx, cy, rd * 2, rd, (float)(r.NextDouble() * 360), 150);
                }
            }
            using (Pen star = new Pen(Color.FromArgb(220, 190, 225, 250), 2f * s))
                for (int i = 0; i < 4; i++)
                {
                    float rd = (5 + i * 5) * s;
                    // There are four concentric partial ellipses with radii 5, 10, 15 and 20 times
                    // S; each starts 70 degrees further round and spans 240 degrees.
                    g.DrawArc(star, 40 * s - rd, 22 * s - rd * 0.7f, rd * 2, rd * 1.4f, 20 + i * 70, 240);
                }
            using (SolidBrush glow = new SolidBrush(Color.FromArgb(120, 250, 225, 90)))
            using (SolidBrush core = new SolidBrush(Color.FromArgb(255, 252, 225, 85)))
            {
                // These points are in unscaled layout units and are multiplied by s when drawn,
                // like all the coordinates in these builders.
                PointF[] sun = { new PointF(20, 15), new PointF(30, 30), new PointF(52, 13), new PointF(60, 27), new PointF(46, 33) };
                foreach (PointF pt in sun)
                {
                    g.FillEllipse(glow, (pt.X - 5) * s, (pt.Y - 5) * s, 10 * s, 10 * s);
                    g.FillEllipse(core, (pt.X - 2.2f) * s, (pt.Y - 2.2f) * s, 4.4f * s, 4.4f * s);
                }
            }
            using (SolidBrush mb = new SolidBrush(Color.FromArgb(255, 250, 200, 55)))
                g.FillEllipse(mb, 66 * s, 9 * s, 11 * s, 11 * s);
            // The second circle, in the sky colour and offset up and right, covers most of the
            // first and leaves only a crescent visible.
            using (SolidBrush ms = new SolidBrush(Color.FromArgb(40, 70, 145)))
                g.FillEllipse(ms, 69 * s, 8 * s, 9 * s, 9 * s);
            using (SolidBrush blk = new SolidBrush(Color.FromArgb(32, 60, 90)))
            {
                // The ground polygon runs edge to edge of the art rectangle, so the clip keeps it
                // inside the frame at any S.
                g.FillPolygon(blk, new PointF[] {
                    new PointF(art.X, 45 * s), new PointF(30 * s, 39 * s), new PointF(58 * s, 43 * s), new PointF(art.Right, 37 * s),
                    new PointF(art.Right, art.Bottom), new PointF(art.X, art.Bottom)
                });
            }
            using (SolidBrush win = new SolidBrush(Color.FromArgb(70, 80, 95)))
            using (SolidBrush glowW = new SolidBrush(Color.FromArgb(250, 205, 70)))
                for (int i = 0; i < 6; i++)
                {
                    // Six windows are spaced 6.5 units apart, from x = 36 to 68.5.
                    float x = (36 + i * 6.5f) * s;
                    g.FillRectangle(win, x, 46 * s, 5 * s, 5 * s);
                    g.FillRectangle(glowW, x + 1.5f * s, 47.5f * s, 1.6f * s, 1.6f * s);
                }
            // Zypresse schwarz und hoch, wie ein Strich
            using (SolidBrush cyp = new SolidBrush(Color.FromArgb(24, 34, 22)))
                g.FillPolygon(cyp, new PointF[] {
                    new PointF(14 * s, art.Bottom), new PointF(17 * s, 34 * s), new PointF(20 * s, 11 * s), new PointF(25 * s, 30 * s), new PointF(29 * s, art.Bottom)
                });
            g.ResetClip();
            using (Pen frame = new Pen(Color.FromArgb(70, 45, 15), Math.Max(1f, s)))
            { g.DrawRectangle(frame, 0.5f, 0.5f, w - 1, h - 1); g.DrawRectangle(frame, art.X, art.Y, art.Width, art.Height); }
        }
        return b;
    }

    // ---- Leinwand und Rahmen -------------------------------------------
    Bitmap Canvas(int w, int h, Color top, Color bot, out Graphics g, out RectangleF art)
    {
        // Sizes are passed in unscaled units and multiplied by S here. The art rectangle is inset
        // 6 * S on every side.
        float s = S;
        Bitmap b = new Bitmap((int)(w * s), (int)(h * s), PixelFormat.Format32bppPArgb);
        // The Graphics object is handed out with the clip still set. Finish must be called with
        // the same g, b and art to draw the frame and dispose g.
        g = Graphics.FromImage(b);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (LinearGradientBrush border = new LinearGradientBrush(
                   new RectangleF(0, 0, b.Width, b.Height), Color.FromArgb(225, 180, 80), Color.FromArgb(120, 80, 30), 45))
            g.FillRectangle(border, 0, 0, b.Width, b.Height);
        art = new RectangleF(6 * s, 6 * s, b.Width - 12 * s, b.Height - 12 * s);
        using (LinearGradientBrush paper = new LinearGradientBrush(art, top, bot, 90))
            g.FillRectangle(paper, art);
        g.SetClip(art);
        return b;
    }
    void Finish(Graphics g, Bitmap b, RectangleF art)
    {
        // The clip is reset before framing so the outer rectangle is not trimmed away.
        g.ResetClip();
        using (Pen frame = new Pen(Color.FromArgb(70, 45, 15), Math.Max(1f, S)))
        { g.DrawRectangle(frame, 0.5f, 0.5f, b.Width - 1, b.Height - 1); g.DrawRectangle(frame, art.X, art.Y, art.Width, art.Height); }
        g.Dispose();
    }

    Bitmap MakeErmine()
    {
        float s = S; Graphics g; RectangleF art;
        // Canvas leaves g clipped to art, so figure shapes that overrun the art rectangle are
        // trimmed.
        Bitmap b = Canvas(58, 80, Color.FromArgb(24, 22, 24), Color.FromArgb(14, 13, 15), out g, out art);
        using (SolidBrush cloak = new SolidBrush(Color.FromArgb(150, 45, 40)))
            g.FillEllipse(cloak, 9 * s, 43 * s, 40 * s, 44 * s);
        using (SolidBrush fur = new SolidBrush(Color.FromArgb(42, 62, 100)))
            g.FillEllipse(fur, 28 * s, 46 * s, 24 * s, 36 * s);
        using (SolidBrush skin = new SolidBrush(Color.FromArgb(226, 190, 150)))
            { g.FillRectangle(skin, 24 * s, 35 * s, 8 * s, 11 * s); g.FillEllipse(skin, 20 * s, 15 * s, 16 * s, 23 * s);
              g.FillEllipse(skin, 20 * s, 61 * s, 15 * s, 7 * s); }
        // Brokat-Zopf
        using (SolidBrush zopf = new SolidBrush(Color.FromArgb(45, 30, 18)))
        { g.FillPie(zopf, 18 * s, 12 * s, 20 * s, 24 * s, 180, 180); g.FillRectangle(zopf, 34 * s, 24 * s, 3 * s, 16 * s); }
        // Hermelin
        using (SolidBrush ermine = new SolidBrush(Color.FromArgb(238, 232, 218)))
        { g.FillEllipse(ermine, 17 * s, 47 * s, 13 * s, 21 * s); g.FillEllipse(ermine, 18 * s, 40 * s, 10 * s, 11 * s); }
        using (SolidBrush eye = new SolidBrush(Color.FromArgb(30, 25, 25)))
        { g.FillEllipse(eye, 24 * s, 44 * s, 2 * s, 2 * s); g.FillEllipse(eye, 24.5f * s, 25 * s, 2.5f * s, 1.5f * s); g.FillEllipse(eye, 30 * s, 25 * s, 2.5f * s, 1.5f * s); }
        Finish(g, b, art);
        return b;
    }

    Bitmap MakeVitruv()
    {
        float s = S; Graphics g; RectangleF art;
        Bitmap b = Canvas(58, 80, Color.FromArgb(226, 208, 165), Color.FromArgb(198, 174, 124), out g, out art);
        using (Pen ink = new Pen(Color.FromArgb(95, 62, 34), Math.Max(1f, 1.1f * s)))
        {
            // Every figure line is placed relative to this centre, so moving cx and cy shifts the
            // whole drawing.
            float cx = 29 * s, cy = 42 * s;
            g.DrawEllipse(ink, cx - 21 * s, cy - 21 * s, 42 * s, 42 * s);
            g.DrawRectangle(ink, cx - 17 * s, cy - 19 * s, 34 * s, 36 * s);
            g.DrawEllipse(ink, cx - 3.5f * s, cy - 19 * s, 7 * s, 8 * s);
            g.DrawLine(ink, cx, cy - 11 * s, cx, cy + 4 * s);
            g.DrawLine(ink, cx, cy - 8 * s, cx - 17 * s, cy - 8 * s); g.DrawLine(ink, cx, cy - 8 * s, cx + 17 * s, cy - 8 * s);
            g.DrawLine(ink, cx, cy - 7 * s, cx - 18 * s, cy - 17 * s); g.DrawLine(ink, cx, cy - 7 * s, cx + 18 * s, cy - 17 * s);
            g.DrawLine(ink, cx, cy + 4 * s, cx - 4 * s, cy + 17 * s); g.DrawLine(ink, cx, cy + 4 * s, cx + 4 * s, cy + 17 * s);
            g.DrawLine(ink, cx, cy + 4 * s, cx - 12 * s, cy + 17 * s); g.DrawLine(ink, cx, cy + 4 * s, cx + 12 * s, cy + 17 * s);
        }
        Finish(g, b, art);
        return b;
    }

    Bitmap MakeSunflowers()
    {
        float s = S; Graphics g; RectangleF art;
        // The ground band starts at y = 60 and is 20 units tall, but the clip cuts it off at the
        // art bottom.
        Bitmap b = Canvas(58, 80, Color.FromArgb(150, 205, 200), Color.FromArgb(120, 180, 175), out g, out art);
        using (SolidBrush ground = new SolidBrush(Color.FromArgb(225, 175, 55)))
            g.FillRectangle(ground, art.X, 60 * s, art.Width, 20 * s);
        using (SolidBrush vase = new SolidBrush(Color.FromArgb(235, 195, 85)))
            g.FillEllipse(vase, 18 * s, 44 * s, 22 * s, 27 * s);
        using (Pen stem = new Pen(Color.FromArgb(90, 120, 45), 1.6f * s))
        using (SolidBrush pet = new SolidBrush(Color.FromArgb(242, 190, 40)))
        using (SolidBrush center = new SolidBrush(Color.FromArgb(120, 70, 25)))
        {
            PointF[] flowers = {
                new PointF(29, 22), new PointF(16, 30), new PointF(42, 30), new PointF(23, 41), new PointF(37, 42),
                new PointF(13, 18), new PointF(44, 17) };
            foreach (PointF p in flowers)
            {
                // Every stem runs to the same point (29, 48), so all flowers meet in the vase.
                g.DrawLine(stem, p.X * s, p.Y * s, 29 * s, 48 * s);
                for (int i = 0; i < 9; i++)
                {
                    // Nine petals are spaced 40 degrees apart on a radius of 5 units; for the
                    // flower at (29, 22), the first petal centres at (34, 22).
                    double a = i * Math.PI * 2 / 9;
                    float px = p.X + (float)Math.Cos(a) * 5, py = p.Y + (float)Math.Sin(a) * 5;
                    g.FillEllipse(pet, (px - 2.6f) * s, (py - 2.6f) * s, 5.2f * s, 5.2f * s);
                }
                g.FillEllipse(center, (p.X - 3.6f) * s, (p.Y - 3.6f) * s, 7.2f * s, 7.2f * s);
            }
        }
        Finish(g, b, art);
        return b;
    }

    Bitmap MakeSelfPortrait()
    {
        float s = S; Graphics g; RectangleF art;
        Bitmap b = Canvas(58, 80, Color.FromArgb(110, 150, 165), Color.FromArgb(70, 105, 125), out g, out art);
        // The fixed seed keeps the background swirls the same on every build. Unlike the other
        // swirl background, these arcs are circular and cover the full art height.
        Random r = new Random(1887);
        using (Pen swirl = new Pen(Color.FromArgb(170, 170, 205, 215), 1.5f * s))
            for (int i = 0; i < 70; i++)
            {
                float cx = art.X + (float)r.NextDouble() * art.Width, cy = art.Y + (float)r.NextDouble() * art.Height;
                float rd = (float)(4 + r.NextDouble() * 6) * s;
                g.DrawArc(swirl, cx - rd, cy - rd, rd * 2, rd * 2, (float)(r.NextDouble() * 360), 130);
            }
        using (SolidBrush shirt = new SolidBrush(Color.FromArgb(55, 85, 125)))
            g.FillEllipse(shirt, 8 * s, 50 * s, 42 * s, 40 * s);
        using (SolidBrush face = new SolidBrush(Color.FromArgb(226, 180, 125)))
            g.FillEllipse(face, 19 * s, 18 * s, 20 * s, 30 * s);
        using (SolidBrush hat = new SolidBrush(Color.FromArgb(205, 95, 35)))   // Strohhut
        { g.FillPie(hat, 18 * s, 15 * s, 22 * s, 20 * s, 180, 180); g.FillPie(hat, 19 * s, 30 * s, 20 * s, 22 * s, 15, 150); }
        using (SolidBrush eye = new SolidBrush(Color.FromArgb(30, 55, 60)))
        { g.FillEllipse(eye, 23 * s, 29 * s, 3.5f * s, 2 * s); g.FillEllipse(eye, 32 * s, 29 * s, 3.5f * s, 2 * s); }
        Finish(g, b, art);
        return b;
    }

    // Zwei Gemaelde fliegen aneinander vorbei und bewerfen sich mit Farbe.
    void StartDuel()
    {
        float dy = S * (float)(150 + rnd.NextDouble() * 170);
        // Index a always comes from 0 to 2 and b from 3 to 5. paintingPool therefore needs at
        // least six entries, and the Gogh flag below relies on this ordering.
        int a = rnd.Next(3);           // 0..2
        int b = 3 + rnd.Next(3);       // 3..5 Van Gogh
        // A coin flip decides which group flies in from the left.
        bool aOnLeft = rnd.Next(2) == 0;
        int left = aOnLeft ? a : b, right = aOnLeft ? b : a;
        duelA = new DuelPainting(); duelB = new DuelPainting();
        duelA.B = paintingPool[left]; duelB.B = paintingPool[right];
        duelA.Gogh = left >= 3; duelB.Gogh = right >= 3;
        // Both paintings fly the full width toward TX, just past the far edge, and fire while
        // crossing.
        duelA.Leaving = duelB.Leaving = true;   // geschossen wird unterwegs, TX ist das Ziel
        duelA.X = -70 * S; duelB.X = surf.W + 70 * S;
        duelA.TX = surf.W + 90 * S; duelB.TX = -90 * S;
        // The second painting flies 34 * S lower so the two pass without overlapping.
        duelA.Y = dy; duelB.Y = dy + 34 * S;
        // The staggered cooldowns keep the opening throws from being simultaneous. Hp of 4 means
        // the fourth hit destroys a painting.
        duelA.Hp = duelB.Hp = 4; duelA.Cd = 0.3f; duelB.Cd = 0.7f;
    }

    void StepDuelPainting(DuelPainting p, DuelPainting enemy, int shooter, float dt)
    {
        if (p == null || p.Dead) return;
        // A positive DeathT is a delayed destruction set by DuelHit; when it runs out,
        // KillPainting is called in place of moving.
        if (p.DeathT > 0) { p.DeathT -= dt; if (p.DeathT <= 0) { KillPainting(p); return; } }
        float move = 190 * S * dt;
        float dxx = p.TX - p.X;
        // The painting snaps onto TX when within one step, so it never overshoots. Reaching TX
        // marks it Dead without calling KillPainting.
        bool arrived = Math.Abs(dxx) <= move;
        p.X = arrived ? p.TX : p.X + Math.Sign(dxx) * move;
        if (arrived) { p.Dead = true; return; } // einfach weg
        if (enemy == null || enemy.Dead) return;
        p.Cd -= dt;
        // A painting throws only after its cooldown elapses and while the enemy is within 1200 * S
        // horizontally; each throw resets the cooldown to between 0.4 and 0.9 s.
        if (p.Cd > 0 || Math.Abs(enemy.X - p.X) > 1200 * S) return;
        p.Cd = (float)(0.4 + rnd.NextDouble() * 0.5);
        // d is the horizontal distance divided by 750 * S, floored at 0.05 to avoid huge Vy at
        // point-blank range. With a gap of 750 * S and the 34 * S offset, d = 1 and Vy = 34 * S -
        // 65 * S, plus jitter within 12.5 * S.
        float d = Math.Max(0.05f, Math.Abs(enemy.X - p.X) / (750 * S));
        paints.Add(new PaintShot
        {
            X = p.X, Y = p.Y, Duel = shooter,
            Vx = Math.Sign(enemy.X - p.X) * 560 * S,
            Vy = (enemy.Y - p.Y) / d - 65 * S * d + (float)(rnd.NextDouble() - 0.5) * 25 * S,
            Life = 3f, Kind = rnd.Next(3) == 0 ? 1 : 0,
            C = p.Gogh ? GoghColors[rnd.Next(GoghColors.Length)] : PaintColors[rnd.Next(PaintColors.Length)],
            VRot = 0
        });
        // One throw in three is Kind 1, and only those get VRot 700, set after adding by reading
        // back the last element.
        if (paints[paints.Count - 1].Kind == 1) paints[paints.Count - 1].VRot = 700;
    }

    bool DuelHit(PaintShot s)
    {
        // A shot with Duel 1 is tested against duelB and any other value against duelA, so
        // StepDuelPainting's shooter argument must follow that pairing.
        DuelPainting p = s.Duel == 1 ? duelB : duelA;
        if (p == null || p.Dead) return false;
        // The hit box is half the sprite width across and half its height plus 10 * S vertically,
        // which is slightly taller than the image.
        if (Math.Abs(s.X - p.X) > p.B.Width / 2 || Math.Abs(s.Y - p.Y) > p.B.Height / 2 + 10 * S) return false;
        PaintSplash(s.X, s.Y, s.C, 24);
        p.Hp--;
        // DeathT <= 0 stops a painting already scheduled to die from being killed twice. When one
        // painting falls, the survivor has a 12 percent chance of being scheduled to die 0.5 s
        // later.
        if (p.Hp <= 0 && p.DeathT <= 0) { KillPainting(p); DuelPainting other = p == duelA ? duelB : duelA; if (other != null && !other.Dead && rnd.NextDouble() < 0.12) other.DeathT = 0.50f; }
        // True is returned only when the shot struck a live painting.
        return true;
    }
}
