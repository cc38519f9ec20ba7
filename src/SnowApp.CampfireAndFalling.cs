/*
 * Runs the falling-objects themes and the campfire effects on one shared drawing surface.
 * FallFrame is the per-frame entry point: it builds the sprites and fire brushes once, tops up the
 * falling list, advances wind, falling items, landed items, piles and, in the "geld" theme,
 * thieves. It then clears the surface, cuts out window rectangles and redraws everything back to
 * front before presenting. The targets, occluders and drawOrder fields are reset in FallFrame and
 * refilled while drawing, so campfire hit areas and window occluders share one rising order
 * sequence. Firework removes a campfire and fills the shared sparks and puffs lists, which later
 * frames animate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal partial class SnowApp
{
    // ---- Lagerfeuer malen + Funken ----
    private void DrawCampfire(Graphics g, Campfire c, double t, bool target)
    {
        // K comes from CampFire's CampK(c) and multiplies every size below, so the whole campfire
        // scales as one.
        float K = CampK(c), cx = c.X, cy = c.Y, lt = (float)t;
        // weicher Feuer-Schein
        float r = 34f * K;
        using (GraphicsPath path0 = new GraphicsPath())
        {
            path0.AddEllipse(cx - r, cy - 14 * K - r, r * 2, r * 2);
            using (PathGradientBrush glow = new PathGradientBrush(path0))
            {
                // The glow alpha pulses between 93 and 110 (110 × 0.85 to 1.0). The per-fire Phase
                // keeps neighbouring fires from pulsing in step.
                float gf = 0.85f + 0.15f * (float)Math.Sin(lt * 9f + c.Phase);
                glow.CenterColor = Color.FromArgb((int)(110 * gf), 255, 150, 50);
                glow.SurroundColors = new[] { Color.FromArgb(0, 255, 120, 30) };
                g.FillPath(glow, path0);
            }
        }
        // Steinkranz
        using (SolidBrush s1 = new SolidBrush(Color.FromArgb(255, 95, 95, 105)),
                         s2 = new SolidBrush(Color.FromArgb(255, 125, 125, 135)))
            for (int i = -2; i <= 2; i++)
                g.FillEllipse(i % 2 == 0 ? s1 : s2, cx + i * 5.5f * K - 3.5f * K, cy - 3.5f * K, 7 * K, 4.5f * K);
        // gekreuzte Holzscheite
        using (Pen lo = new Pen(Color.FromArgb(255, 120, 70, 35), 4.2f * K),
                   dk = new Pen(Color.FromArgb(255, 80, 45, 22), 4.2f * K))
        {
            // Round caps are set before drawing so the log ends look rounded. The dark log is
            // drawn first so the lighter one crosses over it.
            lo.StartCap = lo.EndCap = LineCap.Round; dk.StartCap = dk.EndCap = LineCap.Round;
            g.DrawLine(dk, cx - 12 * K, cy - 2.5f * K, cx + 11 * K, cy - 8.5f * K);
            g.DrawLine(lo, cx - 11 * K, cy - 8.5f * K, cx + 12 * K, cy - 2.5f * K);
        }
        // fünf getrennte Flammen-Zungen (unabhängig wehend), innen zunehmend heißer
        using (GraphicsPath outer = new GraphicsPath(FillMode.Winding), mid = new GraphicsPath(FillMode.Winding), core = new GraphicsPath(FillMode.Winding))
        {
            // Five tongues at i = -2..2. Base height is 22·K in the middle, 17·K at ±1 and 12·K at
            // ±2, giving a peaked outline.
            for (int i = -2; i <= 2; i++)
            {
                // The phase offset of 2.1 per tongue de-synchronises their flicker and sway.
                float ph = c.Phase + i * 2.1f;
                // h stays between 0.4 and 1.0 (0.7 ± 0.2 ± 0.1). The two sine frequencies keep the
                // flicker from looking periodic.
                float h = 0.7f + 0.2f * (float)Math.Sin(lt * 7.1f + ph) + 0.1f * (float)Math.Sin(lt * 13.3f + ph * 1.7f);
                float tal = (22f - Math.Abs(i) * 5f) * K * h;
                float bg = 8.5f * K;
                // seitlicher Winddrift, jede Zunge eigene Bewegung
                float w = (float)Math.Sin(lt * 3.1f + ph) * bg * 0.35f;
                float bx = cx + i * 4.2f * K, by = cy - 5f * K;
                // Each tongue is added to three paths at shrinking sizes. Winding fill merges
                // overlapping tongues into one shape without holes.
                AddTongue(outer, bx, by, bg, tal, w);
                AddTongue(mid, bx, by, bg * 0.66f, tal * 0.68f, w * 0.7f);
                AddTongue(core, bx, by, bg * 0.36f, tal * 0.40f, w * 0.5f);
            }
            using (SolidBrush bOut = new SolidBrush(Color.FromArgb(215, 240, 70, 20)),
                     bMid = new SolidBrush(Color.FromArgb(235, 255, 150, 30)),
                     bCore = new SolidBrush(Color.FromArgb(245, 255, 240, 160)))
            {
                // Fill order runs outer, then mid, then core, so the brightest layer lands on top.
                g.FillPath(bOut, outer); g.FillPath(bMid, mid); g.FillPath(bCore, core);
            }
            // Klickbereich grob um die Flamme
            if (target)
            {
                HitTarget ht = new HitTarget();
                ht.B = new RectangleF(cx - 15 * K, cy - 30 * K, 30 * K, 33 * K);
                // Takes the next value of the drawOrder counter that FallFrame resets each frame.
                // targets is also cleared there, so a fire is clickable only if it was drawn this
                // frame.
                ht.Order = ++drawOrder; ht.Fire = c;
                targets.Add(ht);
            }
        }
    }
    // ---- Lagerfeuer-Feuerwerk (Feuer verschwindet → großes Feuerwerk) ----
    private void Firework(Campfire c)
    {
        // The fire is removed before any sparks are spawned, so it disappears in the same frame
        // its fireworks start.
        fires.Remove(c);   // das getroffene Lagerfeuer ist weg
        float K = CampK(c), cx = c.X, cy = c.Y - 12 * K;   // Funken starten aus der Flamme
        // kurzer Blitz am Feuer
        Puff fl = new Puff(); fl.X = cx; fl.Y = cy; fl.R = 10 * K; fl.Life = fl.MaxLife = 0.35f; puffs.Add(fl);
        // Funkenregen aus der Flamme
        for (int i = 0; i < 40; i++)
        {
            // Speed is 80 to 340 times S in a random direction. The -60·S on Vy pushes the whole
            // burst slightly upward.
            double a = rnd.NextDouble() * Math.PI * 2; float s = S * (float)(80 + rnd.NextDouble() * 260);
            AddSpark(cx, cy, (float)Math.Cos(a) * s, (float)Math.Sin(a) * s - 60 * S,
                     (float)(0.5 + rnd.NextDouble() * 0.7), IntPtr.Zero);
        }
        // danach 2–3 Salven, strahlenförmig in den Feuerwerksfarben
        int salvos = 2 + (c.Level >= 3 ? 1 : 0);
        // Three salvos when Level is 3 or more, otherwise two. Each salvo starts 50·S higher than
        // the one before, plus a random offset.
        for (int k = 0; k < salvos; k++)
        {
            int col = rnd.Next(FwColors.Length);
            float px = cx + (float)(rnd.NextDouble() - 0.5) * 120 * S, py = cy - (float)(60 + rnd.NextDouble() * 120) * S - k * 50 * S;
            // Spark count grows with level, e.g. Level 3 gives 50 + 36 = 86 sparks. Base speed
            // also rises by 30·S per level.
            int n = 50 + c.Level * 12; float @base = S * (float)(220 + rnd.NextDouble() * 120 + c.Level * 30);
            for (int i = 0; i < n; i++)
            {
                // Angles are spaced evenly around the circle with up to 0.1 rad of jitter, so each
                // salvo reads as a ring.
                double a = i * Math.PI * 2 / n + rnd.NextDouble() * 0.1; float s = @base * (float)(0.75 + rnd.NextDouble() * 0.35);
                // Once the sparks list holds more than 1500 entries, this salvo stops adding
                // sparks. Its flash puff is still added, and later salvos stop at once.
                if (sparks.Count > 1500) break;
                Spark f = new Spark(); f.Kind = 1; f.Color = col; f.X = px; f.Y = py;
                f.Vx = (float)Math.Cos(a) * s; f.Vy = (float)Math.Sin(a) * s;
                // Later salvos live 0.15 s longer per index, so they fade after the earlier ones.
                f.Life = f.MaxLife = (float)(1.3 + rnd.NextDouble() * 0.9 + k * 0.15);
                f.R = S * (float)(1.4 + rnd.NextDouble() * 0.9); f.Phase = (float)(rnd.NextDouble() * 10);
                sparks.Add(f);
            }
            Puff p = new Puff(); p.X = px; p.Y = py; p.R = 6 * S; p.Life = p.MaxLife = 0.3f; puffs.Add(p);
        }
    }
    // Anleitung + Feuerspitze unter dem Mauszeiger im Modus „Feuer setzen“
    private void DrawFireBuildUi(Graphics g, double t)
    {
        // Cursor.Position is in screen coordinates. Subtracting virt's origin converts it to
        // surface coordinates.
        Point initPt = Cursor.Position;
        float mx = initPt.X - virt.X, my = initPt.Y - virt.Y;
        // kleine Feuerspitze am Zeiger zeigen
        using (GraphicsPath tip = new GraphicsPath(FillMode.Winding))
        {
            // The tip's height flickers between 0.7 and 1.0 of 16·S, and it sways ±2·S sideways.
            AddTongue(tip, mx + 14f * S, my + 24 * S, 9 * S, 16 * S * (0.85f + 0.15f * (float)Math.Sin(t * 9)), (float)Math.Sin(t * 3) * 2 * S);
            using (SolidBrush tb = new SolidBrush(Color.FromArgb(220, 255, 130, 30))) g.FillPath(tb, tip);
        }
        // Anleitungstext am Bildschirmrand, auf dem gerade gebaut wird
        Rectangle cur = Screen.FromPoint(initPt).Bounds;
        const string txt = "🔥 Lagerfeuer:  Klick = Feuer setzen / größer machen  "
            + "·  Rechtsklick = löschen  ·  Esc = fertig  ·  Doppelklick (danach) = Feuerwerk";
        using (Font f = new Font("Segoe UI", 13f * S, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            SizeF ms = g.MeasureString(txt, f);
            float pw = ms.Width + 24 * S, ph = ms.Height + 12 * S;
            // The panel is centred horizontally on the monitor under the cursor and sits 48·S
            // below that monitor's top edge, converted to surface coordinates.
            float px = cur.Left - virt.X + (cur.Width - pw) / 2f, py = cur.Top - virt.Y + 48 * S;
            using (GraphicsPath rp = RoundRect(px, py, pw, ph, 10 * S))
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(210, 45, 22, 12))) g.FillPath(bg, rp);
            using (SolidBrush tr = new SolidBrush(Color.White)) g.DrawString(txt, f, tr, px + 12 * S, py + 6 * S);
        }
    }
    // ---- Fallthemen: Geld / Herbst ----
    public static bool IsFallTheme(string th) { return th == "geld" || th == "herbst"  || th == "kirsch";}

    // Sprites der Fallthemen: Geld (Scheine/Münzen), Herbst (Blätter), Kirsche (Blüten),
    // passend zur Skalierung S zur Laufzeit gerendert.
    private void InitFallSprites()
    {
        // All sprite arrays are built together, so checking noteSpr alone is enough. Every call
        // after the first returns immediately, keeping the sizes from that first call.
        if (noteSpr != null) return;
        // drei Scheinfarben (100/500/50) und zwei Münzen (Gold/Silber)
        noteSpr = new[] {
            NoteSprite(Color.FromArgb(150,205,140),Color.FromArgb(70,140,80),  Color.FromArgb(35,85,45),  "100"),
            NoteSprite(Color.FromArgb(150,175,230),Color.FromArgb(80,105,180), Color.FromArgb(40,55,110), "500"),
            NoteSprite(Color.FromArgb(235,200,140),Color.FromArgb(190,130,60), Color.FromArgb(110,70,25), "50") };
        // CoinSprite(false) sits at index 0, so Var 0 is the gold coin and Var 1 is silver.
        coinSpr = new[] { CoinSprite(false), CoinSprite(true) };
        leafSpr  = new[] {
            LeafSprite(Color.FromArgb(245,175,45),  Color.FromArgb(215,85,30)),
            LeafSprite(Color.FromArgb(225,70,40),   Color.FromArgb(150,30,25)),
            LeafSprite(Color.FromArgb(250,215,70),  Color.FromArgb(220,160,40)),
            LeafSprite(Color.FromArgb(170,110,55),  Color.FromArgb(110,65,30)) };
        petalSpr = new[] {
            PetalSprite(Color.FromArgb(255,205,225),Color.FromArgb(245,150,190)),
            PetalSprite(Color.FromArgb(255,235,242),Color.FromArgb(250,180,210)) };
    }
    // Geldschein im Querformat mit Wert in der Ecke und €-Zeichen in der Mitte
    private Bitmap NoteSprite(Color c1, Color c2, Color dark, string val)
    {
        // Sizes are truncated to whole pixels, e.g. S = 1.5 gives a 54×25 bitmap.
        int w = (int)(36 * S), h = (int)(17 * S);
        Bitmap bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // The half-pixel inset keeps the anti-aliased border fully inside the bitmap.
            RectangleF r = new RectangleF(0.5f, 0.5f, w - 1, h - 1);
            using (GraphicsPath p = RoundRect(r.X, r.Y, r.Width, r.Height, 2 * S))
            {
                using (LinearGradientBrush b = new LinearGradientBrush(r, c1, c2, 20f)) g.FillPath(b, p);
                // Pen widths are clamped to a minimum, so lines stay visible when S is small.
                using (Pen pn = new Pen(dark, Math.Max(1, 0.9f * S))) g.DrawPath(pn, p);
            }
            using (Pen inner = new Pen(Color.FromArgb(120, dark), Math.Max(0.8f, 0.6f * S))) g.DrawRectangle(inner, 2.2f * S, 2.2f * S, w - 4.4f * S, h - 4.4f * S);
            using (SolidBrush hi = new SolidBrush(Color.FromArgb(110, 255, 255, 255)))
                g.FillEllipse(hi, w * 0.36f, h * 0.18f, w * 0.30f, h * 0.64f);
            using (Pen mo = new Pen(Color.FromArgb(160, dark), Math.Max(0.8f, 0.7f * S)))
                g.DrawEllipse(mo, w * 0.08f, h * 0.25f, h * 0.5f, h * 0.5f);
            using (Font f = new Font("Arial", 6.5f * S, FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush tb = new SolidBrush(dark))
            {
                SizeF s = g.MeasureString(val, f);
                // The value is right- and bottom-aligned from its measured size, with a small
                // margin scaled by S.
                g.DrawString(val, f, tb, w - s.Width - 2.5f * S, h - s.Height - 1.8f * S);
                // The € is centred horizontally at 51 % of the width. It is centred vertically
                // using the value string's height, not its own.
                g.DrawString("€", f, tb, w * 0.51f - g.MeasureString("€", f).Width / 2f,
                             h / 2f - s.Height / 2f);
            }
        }
        return bmp;
    }
    private Bitmap CoinSprite(bool silver)
    {
        int d = (int)(14 * S); Bitmap bmp = new Bitmap(d, d, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        Color hi = silver ? Color.FromArgb(245, 245, 250) : Color.FromArgb(255, 230, 110);
        Color lo = silver ? Color.FromArgb(160, 165, 175) : Color.FromArgb(205, 145, 25);
        Color sy = silver ? Color.FromArgb(110, 115, 125) : Color.FromArgb(150, 100, 15);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            RectangleF r = new RectangleF(0.5f, 0.5f, d - 1, d - 1);
            using (LinearGradientBrush b = new LinearGradientBrush(r, hi, lo, 45f)) g.FillEllipse(b, r);
            using (Pen p = new Pen(sy, Math.Max(1, 0.8f * S))) g.DrawEllipse(p, r);
            // The inner ring covers the middle 64 % of the coin and is drawn semi-transparent.
            using (Pen p = new Pen(Color.FromArgb(150, sy), Math.Max(0.7f, 0.6f * S))) g.DrawEllipse(p, d * 0.18f, d * 0.18f, d * 0.64f, d * 0.64f);
            using (Font f = new Font("Arial", 7f * S, FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush s = new SolidBrush(sy))
            {
                SizeF t = g.MeasureString("€", f);
                // The glyph is centred from its measured size and then nudged right by 0.3·S.
                g.DrawString("€", f, s, (d - t.Width) / 2f + 0.3f * S, (d - t.Height) / 2f);
            }
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(150, 255, 255, 255)))
                g.FillEllipse(sh, d * 0.22f, d * 0.14f, d * 0.25f, d * 0.18f);
        }
        return bmp;
    }
    private Bitmap LeafSprite(Color a, Color b)
    {
        int n = (int)(22 * S); Bitmap bmp = new Bitmap(n, n, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        // The leaf is designed on a 32-unit grid. u maps one unit to pixels, and the translate on
        // the next line puts the origin at the grid centre.
        float u = n / 32f;
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias; g.TranslateTransform(16 * u, 16 * u);
            using (GraphicsPath p = new GraphicsPath())
            {
                PointF[] pts = new PointF[22];
                for (int i = 0; i < 22; i++)
                {
                    // The first point starts at the top (-π/2), and the 22 points go once around
                    // the circle.
                    double an = -Math.PI / 2 + i * Math.PI * 2 / pts.Length;
                    // Even points use radius 13.5 and odd points 10.5, which serrates the edge.
                    // |cos(2.5·an)| scales the radius between 0.62 and 1.0 to form the lobes. The
                    // largest radius, 13.5u, stays inside the 16u half-width.
                    double rad = 0.62 + 0.38 * Math.Abs(Math.Cos(an * 2.5)), rn = (i % 2 == 0 ? 13.5 : 10.5) * rad;
                    // Y is squashed to 95 %, so the leaf is slightly wider than tall.
                    pts[i] = new PointF((float)(Math.Cos(an) * rn * u), (float)(Math.Sin(an) * rn * u * .95));
                }
                p.AddPolygon(pts);
                using (LinearGradientBrush br = new LinearGradientBrush(new RectangleF(-14 * u, -14 * u, 28 * u, 28 * u), a, b, 60f)) g.FillPath(br, p);
            }
            using (Pen v = new Pen(Color.FromArgb(150, 90, 40, 15), Math.Max(0.8f, 1f * u)))
            {
                g.DrawLine(v, 0, 14 * u, 0, -11 * u);
                g.DrawLine(v, 0, 2 * u, 8 * u, -6 * u); g.DrawLine(v, 0, 2 * u, -8 * u, -6 * u);
                g.DrawLine(v, 0, 7 * u, 7 * u, 4 * u); g.DrawLine(v, 0, 7 * u, -7 * u, 4 * u);
            }
        }
        return bmp;
    }
    private Bitmap PetalSprite(Color a, Color b)
    {
        int w = (int)(11 * S), h = (int)(9 * S);
        Bitmap bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = new GraphicsPath())
            {
                float cx = w / 2f;
                // Four cubic Béziers form one closed loop. It starts and ends at (cx, 0.25h),
                // which leaves a notch at the top centre of the petal.
                p.AddBezier(cx, h * 0.25f, cx - w * 0.1f, 0, 0, h * 0.05f, w * 0.05f, h * 0.55f);
                p.AddBezier(w * 0.05f, h * 0.55f, w * 0.12f, h * 0.9f, cx - w * 0.1f, h, cx, h - 0.5f);
                p.AddBezier(cx, h - 0.5f, cx + w * 0.1f, h, w * 0.88f, h * 0.9f, w * 0.95f, h * 0.55f);
                p.AddBezier(w * 0.95f, h * 0.55f, w, h * 0.05f, cx + w * 0.1f, 0, cx, h * 0.25f);
                using (LinearGradientBrush br = new LinearGradientBrush(new RectangleF(0, 0, w, h), a, b, 90f)) g.FillPath(br, p);
            }
        }
        return bmp;
    }
    private Bitmap SpriteOf(FallItem it)
    {
        // Var is reduced modulo each array's length, so an out-of-range Var still picks a sprite.
        // Any Kind above 2 falls through to the petals.
        switch (it.Kind)
        {
            case 0: return noteSpr[it.Var % noteSpr.Length];
            case 1: return coinSpr[it.Var % coinSpr.Length];
            case 2: return leafSpr[it.Var % leafSpr.Length];
            default: return petalSpr[it.Var % petalSpr.Length];
        }
    }
    private FallItem NewFallItem(bool anywhere)
    {   // Geld: Schein oder Münze; Herbst: Blätter; Kirsche: Blüten
        FallItem f = new FallItem();
        if (theme == "geld")
        {
            f.Kind = rnd.NextDouble() < 0.6 ? 0 : 1;
            // Notes draw 0–2. Coins draw 0–3 mod 2, so gold and silver are equally likely before
            // the next line.
            f.Var = rnd.Next(f.Kind == 0 ? 3 : 4) % (f.Kind == 0 ? 3 : 2);
            // With this override, a coin is gold with probability 0.7 + 0.3 × 0.5 = 0.85.
            if (f.Kind == 1 && rnd.NextDouble() < 0.7) f.Var = 0;   // hauptsächlich goldene Münzen
        }
        else if (theme =="herbst")
        { f.Kind = 2; f.Var = rnd.Next(4); }   // Herbstblätter
        else { f.Kind = 3; f.Var = rnd.Next(2); }   // Kirschblüten (rosa/weiß)
        f.Size = 0.75f + (float)rnd.NextDouble() * 0.5f;
        f.X = (float)(rnd.NextDouble() * surf.W);
        // With anywhere set, the item starts at a random height on screen. Otherwise it starts
        // 25·S above the top edge.
        f.Y = anywhere ? (float)(rnd.NextDouble() * surf.H) : -25 * S;
        f.Phase = (float)(rnd.NextDouble() * 6.28);
        switch (f.Kind)
        {
            case 0: // Scheine sinken langsam und schaukeln
                f.BaseV = S * (float)(45 + rnd.NextDouble() * 35);
                f.Freq = 1.4f + (float)rnd.NextDouble(); f.Sway = S * (float)(25 + rnd.NextDouble() * 25); f.Thick = 2.4f * S; break;
            case 1: // Münzen stürzen steil hinab
                // Coins start with a direct downward speed and BaseV 0. UpdateFalling accelerates
                // them instead of easing toward BaseV.
                f.BaseV = 0f; f.Vy = S * (float)(60 + rnd.NextDouble() * 80);
                f.Freq = 6f + (float)rnd.NextDouble() * 6f; f.Thick = 2.2f * S; break;
            case 2: // Blätter schaukeln beim Fallen
                f.BaseV = S * (float)(40 + rnd.NextDouble() * 35);
                f.Freq = 1.0f + (float)rnd.NextDouble() * 0.9f; f.Sway = S * (float)(30 + rnd.NextDouble() * 30); f.Thick = 2.0f * S; break;
            default: // Blüten sinken langsam und schaukeln
                f.BaseV = S * (float)(28 + rnd.NextDouble() * 25);
                f.Freq = 1.6f + (float)rnd.NextDouble() * 1.4f; f.Sway = S * (float)(20 + rnd.NextDouble() * 25); f.Thick = 1.0f * S; break;
        }
        // Non-coins start already at their base sink speed, so they do not ease in from zero.
        if (f.Kind != 1) f.Vy = f.BaseV;
        return f;
    }
    private void FallFrame(float dt, double t)
    {
        // Both initialisers run every frame but only build on the first call.
        InitFallSprites(); InitFireBrushes();
        fallTime = (float)t; zIndex.Clear();
        // Zielanzahl nach Intensität und Bildschirmfläche
        int target = (int)(FallCounts[intensity] * (theme == "kirsch" ? 1.6 : 1.0) * ((double)surf.W * surf.H / (1920.0 * 1080.0)));
        bool spread = falling.Count == 0 && landed.Count == 0;
        while (falling.Count < target) falling.Add(NewFallItem(spread));
        // Simulation runs in full before any drawing, so everything drawn below shows this frame's
        // positions.
        UpdateWind(dt);
        KnockOffByWindows();
        UpdateFalling(dt, target);
        UpdateLanded(t);
        UpdatePiles(dt);
        ScatterPilesByMouse(dt);
        if (theme == "geld") UpdateThieves(dt);
        Graphics g = surf.G;
        g.Clear(Color.Transparent); targets.Clear(); occluders.Clear(); drawOrder = 0;
        // Fensterflächen freiräumen und darauf Liegengebliebenes zeichnen
        for (int i = wins.Count - 1; i >= 0; i--)
        {
            Win w = wins[i]; Rectangle lr = w.R; lr.Offset(-virt.X, -virt.Y);
            occluders.Add(new KeyValuePair<Rectangle, int>(lr, ++drawOrder));
            // SourceCopy with clearBrush replaces the pixels instead of blending them. The modes
            // are switched back immediately so later drawing blends normally.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.SmoothingMode = SmoothingMode.None; g.FillRectangle(clearBrush, lr);
            g.CompositingMode = CompositingMode.SourceOver;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (w.Capped && !w.Taskbar) { DrawLanded(g, w.H); DrawAnchoredPiles(g, w.H); if (theme == "geld") DrawThievesAndCops(g, w.H); }
        }
        // Taskbar contents are drawn after all ordinary windows, so they are never cleared by a
        // window rectangle.
        for (int i = 0; i < wins.Count; i++)
            if (wins[i].Taskbar) { DrawLanded(g, wins[i].H); DrawAnchoredPiles(g, wins[i].H); if (theme == "geld") DrawThievesAndCops(g, wins[i].H); }
        DrawLanded(g, IntPtr.Zero);
        // Piles anchored to a window were drawn in the loops above. Here only ground piles and
        // piles that are not Resting are drawn.
        for (int i = 0; i < piles.Count; i++) if (piles[i].Ground || !piles[i].Resting) DrawPile(g, piles[i], true);
        if (theme == "geld") DrawThievesAndCops(g, IntPtr.Zero);
        for (int i = 0; i < falling.Count; i++) DrawItem(g, falling[i], false);
        UpdateAndDrawSparks(g, dt);
        UpdateAndDrawDebris(g, dt);
        // Vollbild-Fenster freihalten
        if (!fsRect.IsEmpty)
        {
            // The full-screen window's rectangle is cleared after items, sparks and debris, so
            // none of those show over it. The window effects and build UI are drawn afterwards.
            Rectangle lr = fsRect; lr.Offset(-virt.X, -virt.Y);
            g.CompositingMode = CompositingMode.SourceCopy; g.FillRectangle(clearBrush, lr);
            g.CompositingMode = CompositingMode.SourceOver;
        }
        DrawWinFx(g, dt);
        if (building) DrawPileBuildUi(g, t);
        Present();
    }
    /// <summary>
    /// thiefTimer is reset to 15 together with the lists.
    /// </summary>
    private void ClearFallState() { falling.Clear(); landed.Clear(); piles.Clear(); pileH.Clear(); thieves.Clear(); cops.Clear(); thiefTimer = 15; }
    // ---- Fallthemen-Teilchen ----
    private void UpdateFalling(float dt, int target)
    {
        // The loop runs backwards so RemoveAt does not skip an item. Replacements appended at the
        // end are not moved until the next frame.
        for (int i = falling.Count - 1; i >= 0; i--)
        {
            FallItem f = falling[i]; float prev = f.Y;
            f.Phase += f.Freq * dt;
            if (f.Kind == 1)
            { // Münzen: steiler, beschleunigter Fall statt Gleitbahn
                // Coins accelerate at 800·S per second² up to 420·S. From 60·S they reach the cap
                // after 0.45 s.
                f.Vy = Math.Min(f.Vy + 800 * S * dt, 420 * S);
                f.Vx *= (float)Math.Pow(0.5, dt);
                f.X += f.Vx * dt; f.Y += f.Vy * dt;
                f.Rot += f.Vx * 0.5f * dt;
            }
            else
            { // Scheine/Blätter/Blüten: eigene Geschwindigkeit
                // Vy eases toward 65–100 % of BaseV, following |cos(Phase)|. At dt = 0.016 it
                // closes about 2.9 % of the gap per frame. The blend is capped at 1, so a long
                // frame jumps straight to the target.
                f.Vy += (f.BaseV * (0.65f + 0.35f * Math.Abs((float)Math.Cos(f.Phase))) - f.Vy) * Math.Min(1f, dt * 1.8f);
                f.Vx *= (float)Math.Pow(0.3, dt);
                float sway = (float)Math.Cos(f.Phase) * f.Sway;   // wehende Blätter
                f.X += (f.Vx + sway) * dt; f.Y += f.Vy * dt;
                // Rotation is set directly rather than accumulated: it swings ±35° for notes and
                // ±55° for leaves and petals.
                f.Rot = (float)Math.Sin(f.Phase) * (f.Kind == 0 ? 35f : 55f) + f.Vx * 0.05f;
            }
            // Items that leave the surface are swapped for a fresh one from the top, but only
            // while below target. This lets the count shrink when target drops.
            if (f.Y > surf.H + 40 || f.X < -80 * S || f.X > surf.W + 80 * S || f.Y < -400 * S)
            { // weit unten / zur Seite → frischer Ersatz von oben
                falling.RemoveAt(i);
                if (falling.Count < target) falling.Add(NewFallItem(false));
            }
            else if (f.Vy > 0 && TryLand(f, prev))
            {
                falling.RemoveAt(i);
                if (falling.Count < target) falling.Add(NewFallItem(false));
            }
        }
    }
}
