/*
 * Builds and animates the dinosaur layer: creature bitmaps are drawn from vector shapes with every
 * coordinate multiplied by S, and each frame DinoFrame advances every subsystem by dt before
 * repainting the shared surface. Window rectangles are walked from the end of the list to the
 * start, each cleared, recorded as an occluder with a rising draw order, and given its own
 * creatures. Taskbars, flyers and effects are painted after that, and a full-screen rectangle is
 * wiped before the window effects, feeding hint and Present. SpawnDino appends to dinos, so
 * callers such as UpdateRaptors adjust the newest entry right after the call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

// Hier liegt nur der Vektorkram: Quetzalcoatlus, Raptor, Ankylosaurus,
// Raptoren in Rudeln.
partial class SnowApp {
    void DrawQuetzal(Graphics g, Ptero p) {
        float s = p.Scale * S;
        double fl = Math.Sin(p.Phase * 0.35);
        // Only the positive half of the sine lifts the wings, and cubing it keeps them low for
        // most of the cycle; fl = 1 gives 10*s, fl = 0.5 gives -0.5*s, and any fl at or below zero
        // gives the resting -2*s.
        float wing = (float)(fl > 0 ? Math.Pow(fl, 3) : 0) * 12f * s - 2f * s;
        int dir = p.Vx > 0 ? 1 : -1;
        // Flips the x axis when Vx is zero or negative, so the same shapes face the direction of
        // travel.
        g.TranslateTransform(p.X, p.Y); g.ScaleTransform(dir, 1f);
        using (var head = new SolidBrush(Color.FromArgb(135, 105, 85))) {
            // This polygon also moves by wing, so it acts as the far wing drawn behind the body,
            // while the wing2 polygon at the end lies over it.
            g.FillPolygon(head, new[] { new PointF(6 * s, -4 * s), new PointF(-8 * s, -19 * s - wing),
                new PointF(-40 * s, -16 * s - wing * 1.3f), new PointF(-26 * s, -4 * s), new PointF(-4 * s, 0) });
        }
        using (var fiber = new Pen(Color.FromArgb(150, 125, 100), 1.6f * s)) {
            g.DrawLine(fiber, -8 * s, 2 * s, -20 * s, 5 * s);
            g.DrawLine(fiber, -6 * s, 2.5f * s, -18 * s, 7 * s);
        }
        using (var cream = new SolidBrush(Color.FromArgb(215, 205, 190))) {
            g.FillEllipse(cream, -12 * s, -4 * s, 24 * s, 8 * s);
            using (var neck = new Pen(Color.FromArgb(215, 205, 190), 3.6f * s) {
                StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(neck, 9 * s, -1 * s, 23 * s, -11 * s);
            g.FillPolygon(cream, new[] { new PointF(20 * s, -13.5f * s), new PointF(27 * s, -14.5f * s),
                new PointF(54 * s, -7.5f * s), new PointF(27 * s, -8.5f * s) });
        }
        using (var bill = new SolidBrush(Color.FromArgb(215, 85, 55)))
            g.FillPolygon(bill, new[] { new PointF(20 * s, -13 * s), new PointF(15 * s, -24 * s),
                new PointF(27 * s, -14.5f * s) });
        using (var crest = new Pen(Color.FromArgb(120, 90, 70, 55), Math.Max(1f, 0.6f * s)))
            g.DrawLine(crest, 28 * s, -10.5f * s, 52 * s, -7.6f * s);
        using (var eyeB = new SolidBrush(Color.Black))
            g.FillEllipse(eyeB, 23.5f * s, -12.6f * s, 2.2f * s, 2.2f * s);
        using (var wing2 = new SolidBrush(Color.FromArgb(190, 150, 115)))
        using (var flight = new Pen(Color.FromArgb(120, 110, 80, 60), Math.Max(1f, 0.8f * s))) {
            g.FillPolygon(wing2, new[] { new PointF(8 * s, -1 * s), new PointF(-10 * s, -14 * s - wing),
                new PointF(-50 * s, -9 * s - wing * 1.4f), new PointF(-32 * s, 1 * s), new PointF(-6 * s, 3 * s) });
            g.DrawLines(flight, new[] { new PointF(8 * s, -1 * s), new PointF(-10 * s, -14 * s - wing),
                new PointF(-50 * s, -9 * s - wing * 1.4f) });
        }
        // Clears the whole transform rather than restoring an earlier one, so callers must not
        // rely on a transform set before this call.
        g.ResetTransform();
    }

    Bitmap MakeRaptor() {
        Graphics g; float sc = S;
        // DinoCanvas hands back the bitmap and a Graphics on it; the Graphics is disposed here and
        // the bitmap is owned by the caller.
        var b = DinoCanvas(74, 38, out g);
        using (var body = new LinearGradientBrush(new RectangleF(0, 0, b.Width, b.Height),
            Color.FromArgb(190, 150, 175), Color.FromArgb(120, 85, 110), 90f))
        using (var pen = new Pen(Color.FromArgb(75, 50, 70), Math.Max(1f, sc))) {
            // Three Bezier segments (back, belly, tail underside) meet end to start, and
            // CloseFigure joins the last point back to the first.
            using (var gp = new GraphicsPath()) {
                gp.AddBezier(1 * sc, 13 * sc, 18 * sc, 12 * sc, 28 * sc, 11 * sc, 40 * sc, 13 * sc);
                gp.AddBezier(40 * sc, 13 * sc, 52 * sc, 15 * sc, 50 * sc, 31 * sc, 38 * sc, 32 * sc);
                gp.AddBezier(38 * sc, 32 * sc, 26 * sc, 32 * sc, 14 * sc, 22 * sc, 1 * sc, 13 * sc);
                gp.CloseFigure();
                g.FillPath(body, gp); g.DrawPath(pen, gp);
            }
            using (var neck = new Pen(Color.FromArgb(165, 125, 150), 8f * sc))
                g.DrawLine(neck, 42 * sc, 19 * sc, 53 * sc, 10 * sc);
            // The head reuses the body gradient and outline, so it shades the same way as the
            // body.
            using (var hd = RoundRect(48 * sc, 3 * sc, 25 * sc, 11 * sc, 5 * sc)) {
                g.FillPath(body, hd); g.DrawPath(pen, hd);
            }
            using (var feather = new Pen(Color.FromArgb(95, 62, 90), 2f * sc))
                for (int i = 0; i < 4; i++)
                    g.DrawLine(feather, (18 + i * 7) * sc, 13 * sc, (21 + i * 7) * sc, 22 * sc);
            using (var teeth = new SolidBrush(Color.White))
                for (int i = 0; i < 4; i++)
                    g.FillPolygon(teeth, new[] { new PointF((60 + i * 3) * sc, 13 * sc),
                        new PointF((62.5f + i * 3) * sc, 13 * sc), new PointF((61 + i * 3) * sc, 16 * sc) });
            // Drawn after the head so the eye stays on top.
            Eye(g, 58, 7, 2.6f);
        }
        g.Dispose();
        return b;
    }

    Bitmap MakeAnkylo() {
        Graphics g; float sc = S;
        var b = DinoCanvas(100, 46, out g);
        using (var body = new LinearGradientBrush(new RectangleF(0, 0, b.Width, b.Height),
            Color.FromArgb(150, 165, 125), Color.FromArgb(85, 95, 75), 90f))
        using (var pen = new Pen(Color.FromArgb(55, 62, 48), Math.Max(1f, sc))) {
            // Tail and club come first so the body and head drawn later cover where they join.
            using (var club = new Pen(Color.FromArgb(110, 122, 95), 6f * sc))
                g.DrawLine(club, 22 * sc, 30 * sc, 7 * sc, 28 * sc);
            g.FillEllipse(body, 0, 22 * sc, 15 * sc, 13 * sc);
            g.DrawEllipse(pen, 0, 22 * sc, 15 * sc, 13 * sc);
            using (var gp = new GraphicsPath()) {
                gp.AddBezier(16 * sc, 38 * sc, 24 * sc, 6 * sc, 66 * sc, 4 * sc, 82 * sc, 28 * sc);
                gp.AddBezier(82 * sc, 28 * sc, 70 * sc, 45 * sc, 28 * sc, 45 * sc, 16 * sc, 38 * sc);
                gp.CloseFigure();
                g.FillPath(body, gp); g.DrawPath(pen, gp);
            }
            using (var hd = RoundRect(74 * sc, 18 * sc, 25 * sc, 16 * sc, 6 * sc)) {
                g.FillPath(body, hd); g.DrawPath(pen, hd);
            }
        }
        using (var scute = new SolidBrush(Color.FromArgb(205, 195, 150))) {
            // Spot coordinates are in unscaled units; each becomes a triangle 10 wide and 9 tall
            // around its point once multiplied by sc.
            var spots = new[] { new PointF(28, 20), new PointF(40, 14), new PointF(52, 13), new PointF(64, 17),
                new PointF(34, 30), new PointF(47, 26), new PointF(60, 28) };
            foreach (var p in spots)
                g.FillPolygon(scute, new[] { new PointF((p.X - 5) * sc, (p.Y + 4) * sc),
                    new PointF(p.X * sc, (p.Y - 5) * sc), new PointF((p.X + 5) * sc, (p.Y + 4) * sc) });
        }
        Eye(g, 90, 23, 3f);
        g.Dispose();
        return b;
    }

    void UpdateRaptors(float dt) {
        raptorTimer -= dt;
        if (raptorTimer > 0) return;
        // The timer is reset before the taskbar check, so with no taskbar the next attempt waits a
        // fresh 30 to 70 seconds.
        raptorTimer = (float)(30 + rnd.NextDouble() * 40);
        var taskbars = new List<Win>();
        foreach (var w in wins) if (w.Taskbar) taskbars.Add(w);
        if (taskbars.Count == 0) return;
        var w2 = taskbars[rnd.Next(taskbars.Count)];
        int dir = rnd.Next(2) == 0 ? 1 : -1;
        // Packs hold 4 to 6 raptors.
        int n = 4 + rnd.Next(3);
        for (int i = 0; i < n; i++) {
            // Start just past the left edge when heading right, or just past the right edge when
            // heading left.
            SpawnDino(w2, dir > 0 ? -55 * S : w2.R.Width + 55 * S, false);
            // SpawnDino appends, so the last entry is the raptor just created.
            var d = dinos[dinos.Count - 1];
            // Undoes the kindCycle++ in SpawnDino so packs do not advance the rotation of regular
            // kinds.
            kindCycle--;
            d.Kind = 4; d.Pack = true; d.Scale = 0.72f; d.Dir = dir;
            d.Speed = S * (float)(185 + rnd.NextDouble() * 45);
            // Each raptor is pushed back against the travel direction by its index times 42 to 60;
            // for example i = 2 with spacing 50 starts 100*S behind the first.
            d.Dx -= dir * i * (42f + (float)rnd.NextDouble() * 18f) * S;
            // Sets TurnT far above the 3 to 12 seconds SpawnDino gives.
            d.TurnT = 1000;
        }
    }

    void DinoFrame(float dt, double t) {
        InitDinos();
        UpdateDinos(dt, t);
        UpdateJeeps(dt); UpdateChase(dt); UpdateHaulers(dt); UpdateRaptors(dt);
        UpdatePteros(dt); UpdateMeteors(dt); UpdateEggs(dt); UpdateVolcano(dt); UpdateFoods(dt);
        UpdateFights(dt); UpdateHerd(dt); UpdateSnatch(dt); UpdateDinoDrops(dt); UpdateSmallStuff(dt);
        Graphics g = surf.G;
        g.Clear(Color.Transparent); targets.Clear(); occluders.Clear(); drawOrder = 0;
        // Later clears overwrite earlier drawing, so an entry with a lower index wipes creatures
        // drawn for higher-index windows that it overlaps.
        for (int i = wins.Count - 1; i >= 0; i--) {
            var w = wins[i]; var r = w.R; r.Offset(-virt.X, -virt.Y);
            occluders.Add(new KeyValuePair<Rectangle, int>(r, ++drawOrder));
            // SourceCopy makes the fill replace pixels instead of blending, and antialiasing is
            // off so the cleared edge stays sharp.
            g.CompositingMode = CompositingMode.SourceCopy; g.SmoothingMode = SmoothingMode.None;
            g.FillRectangle(clearBrush, r);
            g.CompositingMode = CompositingMode.SourceOver; g.SmoothingMode = SmoothingMode.AntiAlias;
            if (w.Capped && !w.Taskbar && !w.Maximized) DrawDinosOn(g, w, t);
        }
        // Taskbars are drawn after the clearing loop, so no window rectangle can erase their
        // creatures.
        for (int i = 0; i < wins.Count; i++) if (wins[i].Taskbar) DrawDinosOn(g, wins[i], t);
        DrawVolcano(g, t);
        DrawJeeps(g); DrawHaulers(g, t); DrawHearts(g); DrawDinoDrops(g);
        for (int k = 0; k < pteros.Count; k++) DrawPtero(g, pteros[k]);
        DrawMeteors(g); DrawLavaBombs(g); DrawFireflies(g);
        UpdateAndDrawSparks(g, dt);
        UpdateAndDrawDebris(g, dt);
        // This runs after all creature drawing, so nothing stays inside the full-screen rectangle,
        // while window effects and the hint drawn afterwards are still shown.
        if (!fsRect.IsEmpty) {   // Vollbild-Spiel: dort KEINE Dinos
            var r = fsRect; r.Offset(-virt.X, -virt.Y);
            g.CompositingMode = CompositingMode.SourceCopy;
            g.FillRectangle(clearBrush, r);
            g.CompositingMode = CompositingMode.SourceOver;
        }
        DrawWinFx(g, dt);
        if (building) DrawSimpleBuildUi(g, "Füttern:  Linksklick = Fleisch für Fleischfresser  ·  Rechtsklick = Blätter für Pflanzenfresser  ·  Esc = fertig", Color.FromArgb(220, 30, 60, 30));
        Present();
    }

    Win RandomDinoWin() {
        var taskbars = new List<Win>(); var big = new List<Win>();
        for (int i = 0; i < wins.Count; i++) {
            // Only capped, non-maximized windows qualify, and a non-taskbar window must be wider
            // than 300*S.
            var w = wins[i]; if (!w.Capped || w.Maximized) continue;
            if (w.Taskbar) taskbars.Add(w); else if (w.R.Width > 300 * S) big.Add(w);
        }
        // If both lists have entries, a taskbar is chosen 65% of the time; with no wide window a
        // taskbar is always chosen, and with neither the result is null.
        if (taskbars.Count > 0 && (big.Count == 0 || rnd.NextDouble() < 0.65)) return taskbars[rnd.Next(taskbars.Count)];
        if (big.Count > 0) return big[rnd.Next(big.Count)];
        return null;
    }

    void SpawnDino(Win w, float dx, bool baby) {
        var d = new Dino { Kind = baby
            ? BabyKinds[rnd.Next(BabyKinds.Length)]
            : RegularKinds[kindCycle++ % RegularKinds.Length] };
        d.Tame = rnd.NextDouble() < (baby ? 0.7 : 0.4);
        d.H = w.H; d.Dx = dx; d.Baby = baby;
        // Adults get a scale from 0.65 to 1.05, and babies are fixed at 0.42.
        d.Scale = baby ? 0.42f : (float)(0.65 + rnd.NextDouble() * 0.4);
        d.Dir = rnd.Next(2) == 0 ? 1 : -1;
        // The base speed is 18 to 44 times S, and babies move 1.4 times faster.
        d.Speed = S * (float)(18 + rnd.NextDouble() * 26) * (baby ? 1.4f : 1f);
        d.Phase = (float)(rnd.NextDouble() * 6.28);
        d.TurnT = (float)(3 + rnd.NextDouble() * 9);
        dinos.Add(d);
    }
}
