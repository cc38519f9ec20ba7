/*
 * Draws the cartoon figures (the masked figure with a sack, the police car and speech bubbles) and
 * runs the storm effect frame by frame. StormFrame is the per-frame driver: it eases the wind
 * toward a random gust target, sizes the rain to the surface area, moves drops and spawns drips
 * from window edges, and schedules lightning. It then clears the surface, cuts the windows free,
 * and draws ripples, drops, splashes, bolts, sparks and the flash before presenting. The drops,
 * splashes, ripples, bolts, sparks and puffs lists, the flash value and windVx are shared across
 * these methods, so updates must run before drawing in each frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

partial class SnowApp
{
    // Ein Gauner mit Sack, der von oben am Seil herab- und über eine Titelleiste
    // läuft.
    void DrawThiefFigure(Graphics g, Thief th, bool bubble)
    {
        // Every size below is multiplied by s, so the figure is laid out in unscaled units.
        float s = S;
        // Seil zur Decke (beim Anseilen / Streifzug)
        if (th.Mode == 0 && (th.State == 0 || th.State == 4 || (th.State == 1 && th.T < 0.35f)))
        {
            using (Pen rop = new Pen(Color.FromArgb(200, 120, 90, 50), 1.4f * s))
                g.DrawLine(rop, th.X + th.Dir * 0.5f * s, th.RopeTop, th.X + th.Dir * 0.5f * s, th.Y - 31f * s);
        }

        // From here on, (0,0) is the figure's feet and positive y points down. A negative Dir
        // mirrors everything, so "forward" features such as the eyes sit at positive x.
        g.TranslateTransform(th.X, th.Y);
        g.ScaleTransform(th.Dir, 1f);

        bool walking = th.State == 2;
        // beim Fallen hebt und senkt er die Füße leicht
        float fallLift = th.State == 1 ? 3f * s * (float)Math.Sin(Math.Min(1f, th.T / 0.7f) * Math.PI) : 0f;
        g.TranslateTransform(0, fallLift);

        // Beine (Schritt-Pendel, sonst Grundstellung)
        float swing = walking ? (float)Math.Sin(th.Phase) * 0.75f : 0f;
        // Subtracting fallLift cancels the translation for the legs, so hips and feet keep their
        // place. Only the torso, arms, sack and head sink by up to 3s.
        float hipY = -12f * s - fallLift;
        using (Pen legPen = new Pen(Color.FromArgb(45, 45, 60), 3.4f * s))
        using (Pen boot = new Pen(Color.FromArgb(40, 40, 40), 2.6f * s))
        {
            legPen.StartCap = legPen.EndCap = LineCap.Round;
            boot.StartCap = boot.EndCap = LineCap.Round;
            // The legs are drawn at angles +swing and −swing, so they scissor. With swing 0, both
            // run straight down 12s from the hip to the feet.
            g.DrawLine(legPen, 0, hipY, (float)Math.Sin(swing) * 11f * s, hipY + (float)Math.Cos(swing) * 12f * s);
            g.DrawLine(legPen, 0, hipY, (float)Math.Sin(-swing) * 11f * s, hipY + (float)Math.Cos(-swing) * 12f * s);
            if (th.Carry)
            {
                // sein Sack
                float rr = (6.5f + th.SackLevel * 0.9f) * s;
                // Abs(sin) bounces the sack twice per Phase cycle, by 0 to 1.5s.
                float bob = walking ? (float)Math.Abs(Math.Sin(th.Phase)) * 1.5f * s : 0f;
                // The sack is drawn before the torso and at negative x, so the body covers its
                // front and it sits on the back.
                DrawMiniSack(g, -5f * s, -27f * s - bob, rr);
            }
            // Arme
            float shY = -22f * s;
            // State 3 raises both arms and is also the only state that shows the "Mist!" bubble
            // below.
            if (th.State == 3)
            { // hilflos rudernd
                g.DrawLine(boot, 0, shY, -3f * s, shY - 10f * s);
                g.DrawLine(boot, 0, shY, 4f * s, shY - 10f * s);
            }
            else if (th.State == 0 || th.State == 4)
            { // am Seil klammernd
                g.DrawLine(boot, 0, shY, 0.5f * s, shY - 10f * s);
                g.DrawLine(boot, 0, shY, 0.5f * s, shY - 7f * s);
            }
            else if (th.Carry)
            { // Sack auf den Schultern, Hände halten ihn
                g.DrawLine(boot, 0, shY, -3f * s, shY - 7f * s);
                g.DrawLine(boot, 0, shY, (float)Math.Sin(swing) * 8f * s, shY + 8f * s);
            }
            else
            { // balanciert
                g.DrawLine(boot, 0, shY, 7f * s, shY + 9f * s);
                g.DrawLine(boot, 0, shY, 5f * s, shY + 10f * s);
            }
        }

        // Körper
        RectangleF body = new RectangleF(-4.5f * s, -24.5f * s, 9f * s, 13.5f * s);
        using (SolidBrush shirt = new SolidBrush(Color.FromArgb(240, 240, 240)))
            g.FillRectangle(shirt, body);
        using (SolidBrush stripe = new SolidBrush(Color.FromArgb(30, 30, 35)))
        {
            // Stripes are 1.6s tall every 3.2s, and Min clips the last one at the body bottom.
            // With s = 1 they start at offsets 0, 3.2, 6.4, 9.6 and 12.8, and the last is cut to
            // 0.7.
            for (float yy = body.Top; yy < body.Bottom - 0.5f; yy += 3.2f * s)
                g.FillRectangle(stripe, body.Left, yy, body.Width, Math.Min(1.6f * s, body.Bottom - yy));
            // Kopf mit Maske
            using (SolidBrush skin = new SolidBrush(Color.FromArgb(240, 200, 165)))
                g.FillEllipse(skin, -4.5f * s, -34f * s, 9f * s, 9f * s);
            // The upper half of an ellipse (start 180°, sweep 180°) forms a cap over the head. The
            // band below it lies across the eye height.
            g.FillPie(stripe, -4.8f * s, -35.5f * s, 9.6f * s, 8f * s, 180f, 180f);
            g.FillRectangle(stripe, -4.7f * s, -31f * s, 9.4f * s, 2.6f * s);
        }
        // Augen
        using (SolidBrush eye = new SolidBrush(Color.White))
        {
            // The eyes are drawn after the dark band, so they show as white dots inside it.
            g.FillEllipse(eye, 0.6f * s, -30.6f * s, 1.6f * s, 1.6f * s);
            g.FillEllipse(eye, 2.9f * s, -30.6f * s, 1.6f * s, 1.6f * s);
        }
        // This clears the caller's transform as well, so the bubble is placed in plain surface
        // coordinates.
        g.ResetTransform();
        if (bubble && th.State == 3)
            DrawBubble(g, th.X, th.Y - 42f * s, "Mist!");
    }

    // Kleiner Geldsack am Rücken des Gauners.
    void DrawMiniSack(Graphics g, float cx, float cy, float r)
    {
        // The sack ellipse is 2r wide and 1.8r tall, spanning 0.85r above cy to 0.95r below it.
        using (SolidBrush body = new SolidBrush(Color.FromArgb(200, 150, 90)))
            g.FillEllipse(body, cx - r, cy - r * 0.85f, r * 2f, r * 1.8f);
        using (Pen outline = new Pen(Color.FromArgb(110, 70, 30), Math.Max(1f, 0.6f * S)))
            g.DrawEllipse(outline, cx - r, cy - r * 0.85f, r * 2f, r * 1.8f);
        using (SolidBrush neck = new SolidBrush(Color.FromArgb(180, 130, 75)))
        {
            // The neck is a trapezoid that widens upward, from 0.8r to 1.3r above the center.
            g.FillPolygon(neck, new[] {
                new PointF(cx - r * 0.3f, cy - r * 0.8f),
                new PointF(cx - r * 0.6f, cy - r * 1.3f),
                new PointF(cx + r * 0.6f, cy - r * 1.3f),
                new PointF(cx + r * 0.3f, cy - r * 0.8f)
            });
        }
        // The glyph size follows r (1.1r pixels) and is centered from its measured size, nudged
        // 0.1r down.
        using (Font f = new Font("Arial", r * 1.1f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (SolidBrush gold = new SolidBrush(Color.FromArgb(250, 210, 60)))
        {
            SizeF sz = g.MeasureString("€", f);
            g.DrawString("€", f, gold, cx - sz.Width / 2f, cy - sz.Height / 2f + r * 0.1f);
        }
    }

    // Polizeiauto (seitlich, Blick auf die Fahrerseite)
    void DrawCop(Graphics g, CopCar c)
    {
        float s = S;
        // red flips sign every π/16 ≈ 0.196 units of fallTime. It drives both the glow side and
        // which beacon half is bright.
        bool red = Math.Sin(fallTime * 16) > 0;
        g.TranslateTransform(c.X, c.Y);
        g.ScaleTransform(c.Dir, 1f);
        // A translucent glow above the roof jumps between the left and right of center as red
        // flips.
        using (SolidBrush flash = new SolidBrush(Color.FromArgb(70, 60, 120, 255)))
            g.FillEllipse(flash, (red ? -12 : 0) * s, -36f * s, 12f * s, 12f * s);

        Color weiss = Color.FromArgb(232, 236, 242);
        Color blau = Color.FromArgb(30, 80, 170);
        Color fenster = Color.FromArgb(70, 95, 120);

        using (GraphicsPath body = new GraphicsPath())
        {
            // The cabin trapezoid spans y −24s to −15s and is drawn first, so the body below
            // overlaps its base.
            body.AddPolygon(new[] {
                new PointF(-20 * s, -15 * s), new PointF(-14 * s, -24 * s),
                new PointF(9 * s, -24 * s), new PointF(18 * s, -15 * s)
            });
            using (SolidBrush wb = new SolidBrush(weiss)) g.FillPath(wb, body);
            using (Pen outline = new Pen(Color.FromArgb(70, 80, 95), Math.Max(1f, 0.8f * s))) g.DrawPath(outline, body);
        }
        using (SolidBrush fb = new SolidBrush(fenster))
        {
            g.FillPolygon(fb, new[] { new PointF(-17.5f * s, -15.8f * s), new PointF(-13 * s, -22.4f * s), new PointF(-3 * s, -22.4f * s), new PointF(-3 * s, -15.8f * s) });
            // The gap between x = −3s and −1s leaves a pillar between the two windows.
            g.FillPolygon(fb, new[] { new PointF(-1 * s, -15.8f * s), new PointF(-1 * s, -22.4f * s), new PointF(8.3f * s, -22.4f * s), new PointF(15.5f * s, -15.8f * s) });
        }
        // Wagenkörper darueber
        {
            // The main body covers y −16s to −5s. It is created outside a using block and disposed
            // by hand after it is drawn.
            GraphicsPath roof = RoundRect(-34f * s, -16f * s, 68f * s, 11f * s, 3.5f * s);
            using (SolidBrush wb = new SolidBrush(weiss)) g.FillPath(wb, roof);
            using (SolidBrush stripe = new SolidBrush(blau)) g.FillRectangle(stripe, -33.5f * s, -12f * s, 67f * s, 3.4f * s);
            using (Pen outline = new Pen(Color.FromArgb(70, 80, 95), Math.Max(1f, 0.8f * s))) g.DrawPath(outline, roof);
            roof.Dispose();

            // Frontlicht
            using (SolidBrush lamp = new SolidBrush(Color.FromArgb(255, 240, 150))) g.FillEllipse(lamp, 30.5f * s, -15f * s, 3.5f * s, 2.6f * s);
            // Ruecklicht
            using (SolidBrush rear = new SolidBrush(Color.FromArgb(220, 40, 40))) g.FillRectangle(rear, -34f * s, -15f * s, 2f * s, 2.6f * s);
            // Raeder
            float angle = c.Stopped ? 0f : fallTime * 900f * c.Dir;
            for (int i = -1; i <= 1; i += 2)
            {
                // Wheels sit at x = ±21s with their centers 5s above Y and a radius of 5s, so c.Y
                // is the ground line the tires touch.
                float wx = i * 21 * s, wy = -5 * s;
                using (SolidBrush tire = new SolidBrush(Color.FromArgb(25, 25, 28)))
                    g.FillEllipse(tire, wx - 5 * s, wy - 5 * s, 10 * s, 10 * s);
                using (SolidBrush rim = new SolidBrush(Color.FromArgb(170, 175, 185)))
                    g.FillEllipse(rim, wx - 2.4f * s, wy - 2.4f * s, 4.8f * s, 4.8f * s);
                using (Pen spoke = new Pen(Color.FromArgb(90, 90, 95), 0.8f * s))
                {
                    double a = angle * Math.PI / 180.0;
                    // A single spoke, as long as the 2.4s rim radius, shows the rotation.
                    g.DrawLine(spoke, wx, wy, wx + (float)Math.Cos(a) * 2.4f * s, wy + (float)Math.Sin(a) * 2.4f * s);
                }
            }
            // Blaulicht oben
            using (SolidBrush left = new SolidBrush(Color.FromArgb(80, 150, 255)))
            using (SolidBrush right = new SolidBrush(Color.FromArgb(30, 50, 110)))
            {
                // Each time red flips, the two beacon halves swap the bright and dark brushes.
                g.FillRectangle(red ? left : right, -6 * s, -27 * s, 6 * s, 3 * s);
                g.FillRectangle(red ? right : left, 0 * s, -27 * s, 6 * s, 3 * s);
            }
            // POLIZEI-Schrift
            g.ResetTransform();
            using (Font f = new Font("Arial", 4.6f * s, FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush wht = new SolidBrush(Color.White))
            {
                SizeF sz = g.MeasureString("POLIZEI", f);
                g.DrawString("POLIZEI", f, wht, c.X - sz.Width / 2f, c.Y - 10.3f * s - sz.Height / 2f);
            }
            // Sprechblase, wenn das Auto dem Gauner "zuruft"
            if (c.SeenT >= 0f && c.T - c.SeenT < 2.2f && !c.HasThief)
                DrawBubble(g, c.X, c.Y - 36f * s, "Halt, Polizei!");
        }
    }

    void DrawBubble(Graphics g, float x, float y, string text)
    {
        using (Font f = new Font("Segoe UI", 11f * S, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            SizeF sz = g.MeasureString(text, f);
            // The box is the measured text plus 10·S of width and 4·S of height. Its bottom edge
            // sits at y, centered on x, with the text 2·S below its top.
            float bw = sz.Width + 10f * S, bh = sz.Height + 4f * S;
            using (GraphicsPath bp = RoundRect(x - bw / 2, y - bh, bw, bh, 6f * S))
            using (SolidBrush back = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
            using (Pen border = new Pen(Color.FromArgb(160, 40, 40, 40), Math.Max(1f, 0.8f * S)))
            {
                g.FillPath(back, bp); g.DrawPath(border, bp);
            }
            using (SolidBrush t = new SolidBrush(Color.FromArgb(30, 30, 30)))
                g.DrawString(text, f, t, x - sz.Width / 2f, y - bh + 2f * S);
        }
    }

    // ---------------------------------------------------------------
    //  Der Sturm — eigene Physik
    // ---------------------------------------------------------------
    void ClearStormState()
    {
        drops.Clear();
        splashes.Clear();
        ripples.Clear();
        bolts.Clear();
        flash = 0f;
        // A negative nextStrike makes the next StormFrame schedule the first strike 3 time units
        // after its t.
        nextStrike = -1;
    }

    void StormFrame(float dt, double t)
    {
        InitFireBrushes();
        // The pens and brush are built once. Their widths use S at that moment and are not rebuilt
        // afterward.
        if (rainNear == null)
        {
            rainNear = new Pen(Color.FromArgb(150, 190, 210, 235), Math.Max(1f, 1.2f * S));
            rainFar = new Pen(Color.FromArgb(75, 170, 190, 220), Math.Max(1f, 0.9f * S));
            splashBrush = new SolidBrush(Color.FromArgb(170, 200, 220, 245));
        }
        zIndex.Clear();

        if (nextStrike < 0) nextStrike = t + 3;
        if (t > nextGust)
        {
            // The target is a random sign times a magnitude of 0.35–1.0, so it stays within (−1,
            // 1). A new target is chosen every 3–9 time units.
            gustTarget = (float)((rnd.NextDouble() * 2 - 1) * (0.35 + rnd.NextDouble() * 0.65));
            nextGust = t + 3 + rnd.NextDouble() * 6;
        }
        // gust moves a dt·0.7 fraction of the remaining gap each frame, capped at 1. At dt = 1/60
        // that is about 1.2% per frame, a smooth ease rather than a jump.
        gust += (gustTarget - gust) * Math.Min(1f, dt * 0.7f);
        // windVx is the horizontal drop speed, up to 280·S at full gust.
        windVx = gust * 280f * S;

        // Regen
        int wantDrops = (int)(RainCounts[intensity] * ((double)surf.W * surf.H) / (1920.0 * 1080.0));
        while (drops.Count < wantDrops) drops.Add(NewDrop(true));
        if (drops.Count > wantDrops) drops.RemoveRange(wantDrops, drops.Count - wantDrops);

        // Positions are advanced before anything is drawn, so this frame shows the updated state.
        UpdateDrops(dt);
        UpdateStormWindows(dt);

        if (t > nextStrike)
        {
            StrikeRandom();
            // The base wait is 18 at intensity 0, 6 at intensity 2 and 11 otherwise, scaled by
            // 0.5–1.5. At intensity 1 the next strike falls 5.5–16.5 later.
            double wait = intensity == 0 ? 18 : (intensity == 2 ? 6.0 : 11.0);
            nextStrike = t + wait * (0.5 + rnd.NextDouble());
        }
        // flash2At is armed by Strike 0.12 after the hit. It lifts the flash back to at least 0.7
        // once, then is disarmed with −1.
        if (flash2At > 0 && t > flash2At)
        {
            flash = Math.Max(flash, 0.7f);
            flash2At = -1;
        }
        // The decay is frame-rate independent: over 0.5 time units the factor is 0.0008^0.5 ≈
        // 0.028, so a full flash is almost gone in half a unit.
        flash *= (float)Math.Pow(0.0008, dt);

        // ---- Zeichnen ----
        Graphics cg = surf.G;
        cg.Clear(Color.Transparent);
        targets.Clear(); occluders.Clear(); drawOrder = 0;
        DrawClouds(cg, t);
        // erst alle Fensterflaechen durchsichtig (Reihenfolge Unten->Oben)
        for (int i = wins.Count - 1; i >= 0; i--)
        {
            Win w = wins[i];
            Rectangle rr = w.R; rr.Offset(-virt.X, -virt.Y);
            // SourceCopy replaces pixels, alpha included, instead of blending, and antialiasing is
            // off so the edges stay hard. Both settings are restored before the wet edge is drawn.
            cg.CompositingMode = CompositingMode.SourceCopy;
            cg.SmoothingMode = SmoothingMode.None;
            cg.FillRectangle(clearBrush, rr);
            cg.CompositingMode = CompositingMode.SourceOver;
            cg.SmoothingMode = SmoothingMode.AntiAlias;
            // Windows are cleared from last to first. A window cleared later wipes any wet edge a
            // previous one drew where the two overlap.
            if (w.Capped && !w.Taskbar && !w.Maximized)
                DrawWetEdge(cg, rr, false);
        }
        // Zuletzt die Taskleiste
        for (int i = 0; i < wins.Count; i++)
        {
            // Taskbar edges are drawn after every window has been cleared, so no window's clearing
            // removes them.
            if (!wins[i].Taskbar) continue;
            Rectangle rr = wins[i].R; rr.Offset(-virt.X, -virt.Y);
            DrawWetEdge(cg, rr, true);
        }
        // Effects are drawn in this order so that bolts, sparks and debris land on top of the
        // rain, and all of them sit over the cleared window areas.
        DrawRipples(cg, dt);
        DrawDrops(cg);
        DrawSplashes(cg, dt);
        DrawBolts(cg, dt);
        UpdateAndDrawSparks(cg, dt);
        UpdateAndDrawDebris(cg, dt);

        if (flash > 0.01f)
        {
            // The flash tints the whole surface white-blue with alpha up to 85.
            int a = (int)(Math.Min(1f, flash) * 85);
            using (SolidBrush wb = new SolidBrush(Color.FromArgb(a, 235, 240, 255)))
                cg.FillRectangle(wb, 0, 0, surf.W, surf.H);
        }
        if (!fsRect.IsEmpty)
        {
            // The fsRect area is wiped after the flash and every effect, so none of them cover it.
            // DrawWinFx runs after this wipe.
            Rectangle rr = fsRect; rr.Offset(-virt.X, -virt.Y);
            cg.CompositingMode = CompositingMode.SourceCopy;
            cg.FillRectangle(clearBrush, rr);
            cg.CompositingMode = CompositingMode.SourceOver;
        }

        DrawWinFx(cg, dt);

        if (building)
            DrawSimpleBuildUi(cg, "⚡ Blitze schleudern:  Klick = Blitz einschlagen lassen  ·  Esc = fertig",
                              Color.FromArgb(215, 25, 35, 60));
        Present();
    }

    Drop NewDrop(bool anywhere)
    {
        Drop d = new Drop();
        // Far drops (45%) are shorter (8–16 vs 14–28) and slower (700–950 vs 1000–1400), and
        // UpdateDrops never lets them hit title bars.
        d.Far = rnd.NextDouble() < 0.45;
        d.Len = S * (float)(d.Far ? 8 + rnd.NextDouble() * 8 : 14 + rnd.NextDouble() * 14);
        d.Vy = S * (float)(d.Far ? 700 + rnd.NextDouble() * 250 : 1000 + rnd.NextDouble() * 400);
        // With anywhere set, drops start at any height to fill the screen at once. Otherwise they
        // start up to 60·S above the top.
        d.Y = anywhere ? (float)(rnd.NextDouble() * surf.H) : -(float)(rnd.NextDouble() * 60 * S);
        // driftDy is how far the wind carries a drop while it falls the full height. With windVx
        // 140, height 1080 and Vy 1080 it is 140. The spawn range is widened by that amount and
        // shifted left when the wind blows right, so the upwind edge still gets rain.
        float driftDy = windVx * (surf.H / d.Vy);
        d.X = (float)(rnd.NextDouble() * (surf.W + Math.Abs(driftDy))) - (driftDy > 0 ? driftDy : 0);
        return d;
    }

    // Oberste Stelle (kleinste Y) einer sichtbaren Titelleiste bei x
    // (virt-relativ) zwischen y0 und y1.
    float RainSurface(float x, float y0, float y1, out bool isFloor)
    {
        // This returns float.MaxValue when no title bar's top edge lies within [y0, y1] under x.
        // The smallest qualifying Y wins, and isFloor takes that window's Taskbar flag.
        isFloor = false;
        float best = float.MaxValue;
        for (int i = 0; i < wins.Count; i++)
        {
            Win w = wins[i];
            if (!w.Capped || w.Maximized) continue;
            // x is virt-relative, so it is turned back into absolute coordinates to compare
            // against w.R. Both edges are inclusive.
            int absX = (int)x + virt.X;
            if (absX < w.R.Left || absX > w.R.Right) continue;
            float capY = w.R.Top - virt.Y;
            if (capY < y0 || capY > y1) continue;
            // A window is skipped when CapVisibleAt reports false one pixel above its top edge.
            if (!CapVisibleAt(i, x, capY - 1)) continue;
            if (capY < best)
            {
                best = capY;
                isFloor = w.Taskbar;
            }
        }
        return best;
    }

    void UpdateDrops(float dt)
    {
        for (int i = 0; i < drops.Count; i++)
        {
            Drop d = drops[i];
            // py keeps the old Y, so the whole path py..Y is tested. A drop at Vy 1200 moving 20
            // px per frame at dt 1/60 can't skip over a title bar.
            float py = d.Y;
            float fx = windVx * (d.Far ? 0.8f : 1f);
            d.X += fx * dt;
            d.Y += d.Vy * dt;
            // Titelleisten
            if (!d.Far)
            {
                bool isFloor;
                float surfY = RainSurface(d.X, py, d.Y, out isFloor);
                if (surfY < float.MaxValue)
                {
                    // The taskbar always gets 2 splash particles. A title bar gets 2 with a 60%
                    // chance, otherwise 1. The drop is then replaced in place by a new one at the
                    // top.
                    int eff = isFloor ? 2 : (rnd.NextDouble() < 0.6 ? 2 : 1);
                    SplashAt(d.X, surfY, eff, isFloor);
                    drops[i] = NewDrop(false);
                    continue;
                }
            }
            if (d.Y > surf.H)
            {
                if (!d.Far)
                {
                    // A near drop leaving the bottom splashes, with a ripple, at the bottom of the
                    // monitor found at its x. Far drops only respawn.
                    Rectangle mb = Screen.FromPoint(new Point((int)d.X + virt.X, surf.H - 2 + virt.Y)).Bounds;
                    SplashAt(d.X, mb.Bottom - virt.Y, 1, true);
                }
                drops[i] = NewDrop(false);
            }
        }
    }

    void SplashAt(float x, float y, int n, bool ripple)
    {
        for (int k = 0; k < n; k++)
        {
            // The 900 limit caps the total number of splashes. Ripples are capped at 120 and added
            // only half the time.
            if (splashes.Count > 900) break;
            Splash sp = new Splash();
            sp.X = x; sp.Y = y - 1;
            // Particles spread ±70·S sideways plus 20% of the wind, and jump upward at 60–200·S.
            // They last 0.25–0.5.
            sp.Vx = (float)(rnd.NextDouble() - 0.5) * 140 * S + windVx * 0.2f;
            sp.Vy = -(float)(60 + rnd.NextDouble() * 140) * S;
            sp.Life = (float)(0.25 + rnd.NextDouble() * 0.25);
            sp.R = S * (float)(0.8 + rnd.NextDouble() * 0.8);
            splashes.Add(sp);
        }
        if (ripple && ripples.Count < 120 && rnd.NextDouble() < 0.5)
        {
            Ripple r = new Ripple();
            r.X = x; r.Y = y - 1.5f * S;
            r.Life = r.MaxLife = (float)(0.5 + rnd.NextDouble() * 0.4);
            r.R = S * (float)(7 + rnd.NextDouble() * 9);
            ripples.Add(r);
        }
    }

    // Wasser läuft die Fensterkanten hinab.
    void UpdateStormWindows(float dt)
    {
        for (int i = 0; i < wins.Count; i++)
        {
            Win w = wins[i];
            if (!w.Capped || w.Taskbar || w.Maximized) continue;
            Rectangle r = w.R; r.Offset(-virt.X, -virt.Y);
            float acc;
            // The accumulator is keyed by w.H, and a missing key starts at 0. The rate is 1.2 +
            // 0.8·intensity drips per unit, so intensity 2 gives 2.8. The loop emits whole drips
            // and keeps the fraction for the next frame.
            dripAcc.TryGetValue(w.H, out acc);
            acc += dt * (1.2f + intensity * 0.8f);
            while (acc >= 1f)
            {
                acc -= 1f;
                // A strong wind to the right (over 40·S) sends 75% of drips off the right edge,
                // and a strong left wind sends 75% off the left. Otherwise the split is even.
                bool left = windVx > 40 * S ? rnd.NextDouble() < 0.25 : (windVx < -40 * S ? rnd.NextDouble() < 0.75 : rnd.NextDouble() < 0.5);
                Splash sp = new Splash();
                sp.X = left ? r.Left + 1 : r.Right - 1;
                sp.Y = r.Top + 1;
                sp.Vx = (left ? -1 : 1) * (float)(5 + rnd.NextDouble() * 15) * S;
                sp.Vy = (float)(20 + rnd.NextDouble() * 40) * S;
                sp.Life = 1.6f;
                sp.R = S * (float)(1.4 + rnd.NextDouble() * 0.8);
                // A drip starts at a top corner, creeping outward and sliding down. It is kept
                // only where CapVisibleAt says that corner is visible.
                if (CapVisibleAt(i, sp.X, r.Top - 1)) splashes.Add(sp);
            }
            dripAcc[w.H] = acc;

            // Fenster im Ziehen schleudert Wasser hinterher
            if (w.Moving)
            {
                float spd = (float)Math.Sqrt(w.Dx * w.Dx + w.Dy * w.Dy);
                // The particle count grows with Dx/Dy speed in steps of 3·S, capped at 25. At S =
                // 1 and a speed of 30, that gives 10.
                int n = (int)Math.Min(25, spd / (3 * S));
                for (int k = 0; k < n; k++)
                {
                    Splash sp = new Splash();
                    sp.X = r.Left + (float)rnd.NextDouble() * r.Width;
                    sp.Y = r.Top;
                    // Particles fly opposite to the window's motion (ten times Dx/Dy), with
                    // jitter, and are thrown upward.
                    sp.Vx = -w.Dx * 10 + (float)(rnd.NextDouble() - 0.5) * 120 * S;
                    sp.Vy = -w.Dy * 10 - (float)(rnd.NextDouble() * 160) * S;
                    sp.Life = (float)(0.5 + rnd.NextDouble() * 0.5);
                    sp.R = S * (float)(1 + rnd.NextDouble());
                    if (splashes.Count < 900) splashes.Add(sp);
                }
            }
        }
    }

    void StrikeRandom()
    {
        // Ziel: eine Titelleiste (sichtbarer Teil)
        List<PointF> cands = new List<PointF>();
        for (int i = 0; i < wins.Count; i++)
        {
            Win w = wins[i];
            if (!w.Capped || w.Maximized) continue;
            Rectangle r = w.R; r.Offset(-virt.X, -virt.Y);
            // Three random x samples per window are kept only where the title bar is visible.
            // Windows showing more title bar therefore tend to hold more candidates.
            for (int k = 0; k < 3; k++)
            {
                float px = r.Left + (float)rnd.NextDouble() * r.Width;
                if (CapVisibleAt(i, px, r.Top - 1))
                    cands.Add(new PointF(px, r.Top));
            }
        }
        // Without candidates, the target is a random x at 60% of the surface height.
        PointF tgt = cands.Count > 0 ? cands[rnd.Next(cands.Count)] : new PointF((float)rnd.NextDouble() * surf.W, surf.H * 0.6f);
        // Nicht in Vollbild/Videos einschlagen
        if (!fsRect.IsEmpty && fsRect.Contains((int)tgt.X + virt.X, (int)tgt.Y + virt.Y)) return;
        Strike(tgt.X, tgt.Y);
    }

    void Strike(float tx, float ty)
    {
        // The main bolt starts at the top of the monitor holding the target, up to ±130·S sideways
        // from it.
        Rectangle mon = Screen.FromPoint(new Point((int)tx + virt.X, (int)ty + virt.Y)).Bounds;
        float top = mon.Top - virt.Y;
        float sx = tx + (float)(rnd.NextDouble() - 0.5) * 260 * S;
        Bolt bo = new Bolt();
        bo.Life = bo.MaxLife = 0.5f;
        // Hauptblitz von oben
        PointF[] mainP = Jagged(sx, top, tx, ty, 22 * S, 20 * S);
        bo.Paths.Add(mainP);
        // Aeste von den Knickpunkten der mittleren Haelfte
        int forks = 2 + rnd.Next(3);
        for (int f = 0; f < forks; f++)
        {
            // The Max keeps the upper bound above the lower one for short paths, so Random.Next
            // never gets an empty range. With 3 points it picks index 0 or 1, and with 1 or 2
            // points it picks 0.
            PointF p = mainP[rnd.Next(mainP.Length / 4, Math.Max(mainP.Length / 4 + 1, mainP.Length * 3 / 4))];
            float len = (float)(60 + rnd.NextDouble() * 140) * S;
            // π/2 ± 0.8 rad points the branches downward within about 46° of vertical, with
            // lengths of 60–200·S.
            double ang = Math.PI / 2 + (rnd.NextDouble() - 0.5) * 1.6;
            bo.Paths.Add(Jagged(p.X, p.Y, p.X + (float)Math.Cos(ang) * len, p.Y + (float)Math.Sin(ang) * len, 16 * S, 12 * S));
        }
        bolts.Add(bo);
        flash = 1f;
        // This arms the second flash that StormFrame fires 0.12 time units after curT.
        flash2At = (float)curT + 0.12f;

        // Funkenregen aus dem Einschlag
        for (int k = 0; k < 40; k++)
        {
            // The shower stops adding once sparks holds more than 1500.
            if (sparks.Count > 1500) break;
            Spark sp = new Spark();
            sp.Kind = 1; sp.Color = rnd.NextDouble() < 0.5 ? 1 : 4;
            sp.X = tx; sp.Y = ty;
            // −π/2 ± 1.4 rad fans the sparks upward from the hit at 120–440·S.
            double a = -Math.PI / 2 + (rnd.NextDouble() - 0.5) * 2.8;
            float sp2 = S * (float)(120 + rnd.NextDouble() * 320);
            sp.Vx = (float)Math.Cos(a) * sp2; sp.Vy = (float)Math.Sin(a) * sp2;
            sp.Life = sp.MaxLife = (float)(0.4 + rnd.NextDouble() * 0.6);
            sp.R = S * (float)(0.9 + rnd.NextDouble() * 1.1);
            sp.Phase = (float)(rnd.NextDouble() * 10);
            sparks.Add(sp);
        }
        // The hit also throws 10 splash particles without a ripple, and a smoke puff 6·S above it.
        SplashAt(tx, ty, 10, false);
        // Rauchwölkchen
        Puff pf = new Puff();
        pf.X = tx; pf.Y = ty - 6 * S; pf.R = 10 * S;
        pf.Life = pf.MaxLife = 0.6f;
        puffs.Add(pf);
    }
}
