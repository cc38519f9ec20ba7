/*
 * Drops falling onto window tops are animated and drawn here, along with egg shapes and lava eggs
 * placed on a taskbar, the per-level tables, and the farewell effects for closing windows. Each
 * frame, every entry in dinoDrops gains gravity and lands on the highest visible capped window
 * edge it crossed. It then becomes an Egg, or a Dino with a heart, plus a puff. Window rectangles
 * are always offset by -virt, so every comparison happens in surface coordinates. Each Fx subclass
 * owns a window snapshot and a target rectangle, draws itself from its elapsed time T and releases
 * its bitmaps in Dispose.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Generic;

internal partial class SnowApp
{
    // ---------------- Abgeworfene Dinos und Eier ----------------

    // Sieger-Spielzeug rollt über die Obergrenzen und plumpst dort herunter
    private void UpdateDinoDrops(float dt)
    {
        // Walking backwards lets RemoveAt(i) drop a landed or lost item without skipping the next
        // one.
        for (int i = dinoDrops.Count - 1; i >= 0; i--)
        {
            DropItem d = dinoDrops[i];
            // prevY keeps last frame's height so the landing test covers the whole stretch swept
            // in this frame; a fast drop could otherwise pass a thin edge between two frames.
            float prevY = d.Y;
            // Velocity is updated before position, with gravity of 900*S pixels per second
            // squared.
            d.Vy += 900f * S * dt;
            d.Y += d.Vy * dt;
            d.Rot += 280f * dt;
            // A drop that falls 40*S below the bottom of the surface without landing is discarded.
            if (d.Y > surf.H + 40f * S) { dinoDrops.RemoveAt(i); continue; }
            Win lander = null;
            // landTop keeps the smallest top crossed, so where several edges are crossed in one
            // frame the drop lands on the one highest on screen.
            float landTop = float.MaxValue;
            for (int k = 0; k < wins.Count; k++)
            {
                Win w = wins[k];
                // Only capped windows catch drops, and never maximized ones.
                if (!w.Capped || w.Maximized) continue;
                Rectangle lr = w.R;
                lr.Offset(-virt.X, -virt.Y);
                if (d.X < lr.Left || d.X > lr.Right) continue;
                // The edge must lie between prevY-2 and the new Y. Example: prevY 100 and Y 118
                // land on a top at 110, but a top at 120 waits for the next frame.
                if (lr.Top < prevY - 2 || lr.Top > d.Y) continue;
                if (lr.Top > landTop) continue;
                if (!CapVisibleAt(k, d.X, lr.Top - 1)) continue;   // nicht verdeckte Kante
                landTop = lr.Top; lander = w;
            }
            if (lander != null)
            {
                Rectangle wr = lander.R;
                wr.Offset(-virt.X, -virt.Y);
                // The egg is stored relative to the window, through its H and the offset Dx from
                // the left edge, rather than in screen coordinates.
                if (d.Egg) { Egg e = new Egg(); e.H = lander.H; e.Dx = d.X - wr.Left; e.T = 1.5f; eggs.Add(e); }
                else if (dinos.Count < 40)
                {
                    // Once 40 dinos exist, a toy that lands only leaves the puff below.
                    SpawnDino(lander, d.X - wr.Left, true);
                    // Reads the last entry as the new dino, so SpawnDino has to append to the end
                    // of dinos.
                    Dino nd = dinos[dinos.Count - 1];         // hüpft raus wie beim Mond, startet Trink-Timer
                    // Kind and Scale are copied from the drop so the landed dino matches the
                    // sprite drawn while falling; the negative JumpV starts it moving upward.
                    nd.Kind = d.Kind; nd.Scale = d.Scale; nd.JumpV = -200f * S; nd.JumpY = -1f;
                    if (nd.Kind == FireDino) nd.Tame = true;   // abgeworfener Drachen ist von Anfang an zahm
                    Heart hh = new Heart(); hh.X = d.X; hh.Y = landTop - 30f * S; hh.Life = 1.3f; hearts.Add(hh);
                }
                // The puff is added for eggs, for dinos, and when the dino limit blocks spawning.
                Puff pp = new Puff(); pp.X = d.X; pp.Y = landTop - 8f * S; pp.R = 9f * S; pp.Life = pp.MaxLife = 0.35f; puffs.Add(pp);
                dinoDrops.RemoveAt(i);
            }
        }
    }
    /// <summary>
    /// Every drop gets its own translate and rotate, and ResetTransform afterwards returns g to
    /// identity for the next drop, which also discards any transform g carried into the call.
    /// </summary>
    private void DrawDinoDrops(Graphics g)
    {
        foreach (DropItem d in dinoDrops)
        {
            g.TranslateTransform(d.X, d.Y);
            // Eggs spin steadily at 0.3 of Rot, while toys only rock within ±25°. Rot grows by 280
            // per second, so one rock takes 2π/(0.05*280) ≈ 0.45 s.
            g.RotateTransform(d.Egg ? d.Rot * 0.3f : (float)Math.Sin(d.Rot * 0.05) * 25f);
            // The egg's base is passed as 11*S below the drop centre; at k=1 the egg is 22*S tall,
            // so it spans -11*S to +11*S and turns around its middle.
            if (d.Egg) DrawEggShape(g, 0, 11 * S, 1f, false);
            else
            {
                Bitmap b = dinoSpr[d.Kind];
                g.ScaleTransform(d.Scale, d.Scale);
                // The sprite is centred on the origin and scaled by d.Scale around that centre.
                g.DrawImage(b, -b.Width / 2f, -b.Height / 2f, b.Width, b.Height);
            }
            g.ResetTransform();
        }
    }

    /// <summary>
    /// (x, y) is the bottom centre of the egg, which is 16*S*k wide and 22*S*k tall and carries two
    /// green spots.
    /// </summary>
    private void DrawEggShape(Graphics g, float x, float y, float k, bool lava)
    {
        RectangleF er = new RectangleF(x - 8 * S * k, y - 22 * S * k, 16 * S * k, 22 * S * k);
        // The 90° gradient runs from top to bottom, pale at the top and darker at the base.
        using (LinearGradientBrush gb = new LinearGradientBrush(er, Color.FromArgb(250, 245, 225), Color.FromArgb(205, 190, 150), 90f))
            g.FillEllipse(gb, er);
        using (SolidBrush sb = new SolidBrush(Color.FromArgb(120, 170, 110)))
        { g.FillEllipse(sb, x - 5 * S * k, y - 16 * S * k, 4 * S * k, 4 * S * k); g.FillEllipse(sb, x + 1 * S * k, y - 10 * S * k, 5 * S * k, 5 * S * k); }
    }

    /// <summary>
    /// Adds at most one lava egg to the first taskbar whose top lies within 8*S of by, at a spot
    /// 22*S left of a vw-wide span centred on cx.
    /// </summary>
    private void SpawnLavaEgg(float cx, float by, float vw)
    {
        int n = 0;
        foreach (Dino d in dinos) if (d.Kind == FireDino) n++;
        foreach (Egg e in eggs) if (e.Lava) n++;
        // Hatched kind-6 dinos and pending lava eggs count together; for example, 2 dinos and 1
        // egg reach 3, so nothing is added.
        if (n >= 3) return;
        // Example: cx 500, vw 200 and S 1 give wx = 500 - 100 - 22 = 378.
        float wx = cx - vw * 0.5f - 22f * S;
        foreach (Win w in wins)
        {
            if (!w.Taskbar) continue;
            Rectangle r = w.R; r.Offset(-virt.X, -virt.Y);
            if (wx < r.Left || wx > r.Right || Math.Abs(r.Top - by) > 8 * S) continue;
            Egg el = new Egg(); el.H = w.H; el.Dx = wx - r.Left; el.Lava = true; eggs.Add(el);
            // Only the first matching taskbar gets an egg.
            return;
        }
    }

    // ---------------- Tabellen je Stärke und Art ----------------
    // (Konstanten vorgezogen, damit der statische Konstruktor sie schon kennt)
    static readonly int[] FlakeCounts = { 70, 160, 330 };
    /// <summary>
    /// FlakeCounts and each other count table below have three entries, one per entry of
    /// IntensityNames.
    /// </summary>
    static readonly string[] IntensityNames = { "Leicht", "Mittel", "Stark" };
    static readonly Color[] FwColors = { Color.FromArgb(255, 215, 90), Color.FromArgb(90, 220, 255), Color.FromArgb(255, 90, 200), Color.FromArgb(120, 255, 120), Color.FromArgb(255, 255, 255), Color.FromArgb(255, 120, 60) };
    static readonly int[] FallCounts = { 25, 50, 95 };
    static readonly int[] RainCounts = { 220, 450, 850 };
    static readonly int[] FishCounts = { 6, 11, 18 };
    static readonly int[] ShipCounts = { 1, 2, 3 };
    static readonly Color[] GoghColors = { Color.FromArgb(250, 215, 60), Color.FromArgb(50, 95, 195), Color.FromArgb(120, 175, 235), Color.FromArgb(245, 170, 40) };
    static readonly Color[] PaintColors = { Color.FromArgb(235, 60, 70), Color.FromArgb(60, 130, 240), Color.FromArgb(250, 205, 50), Color.FromArgb(70, 200, 110), Color.FromArgb(225, 90, 215), Color.FromArgb(250, 140, 40) };
    static readonly Color[] RingColors = { Color.FromArgb(0, 235, 255), Color.FromArgb(255, 60, 190), Color.FromArgb(250, 225, 60) };
    static readonly int[] HoverCounts = { 8, 16, 28 };
    static readonly int[] NeonRainCounts = { 100, 200, 380 };
    static readonly Color[] NeonColors = { Color.FromArgb(0, 235, 255), Color.FromArgb(255, 40, 190), Color.FromArgb(250, 230, 40), Color.FromArgb(150, 90, 255) };
    static readonly string[] NeonWords = { "RAMEN", "NOODLE", "HOTEL", "SYNTH", "NEON", "CAFE", "ARCADE", "24H", "CHROME", "BAR" };

    // Ziele je Stufe (legendäre Dinos kommen je Stufe dazu, siehe NextInfo-Text)
    static readonly int[] DinoCounts = { 4, 7, 12 };
    static readonly int[] PteroCounts = { 1, 2, 4 };
    // Beine je Art: k = Abstand vom Körper-Mittelpunkt, g = Start der freien Länge,
    // w = sichtbare Länge. Der Fuß berechnet sich hieraus, das Bein endet genau dort.
    static readonly float[][] DinoLegs = {
        new float[] { -6, 7, 8 },                                   // Compy
        new float[] { -24, -12, 14, 26, 7 }, new float[] { -30, -16, 16, 30, 9 },  // Raptor / Rex
        new float[] { -24, -12, 12, 24, 6 }, new float[] { -3, 8, 4.5f },          // Triceratops / Stegosaurus
        new float[] { -26, -12, 14, 28, 7 },                        // Brachio
        new float[] { -6, 7, 8 }, new float[] { -5, 8, 7 }, new float[] { -9, 7, 9 }, new float[] { -4, 8, 6.5f } };
    /// <summary>
    /// DinoLegs, DinoEyes and DinoLegColor each hold ten entries, one per species index, so adding
    /// a species means extending all three in the same order.
    /// </summary>
    static readonly Color[] DinoLegColor = { Color.FromArgb(50, 110, 55), Color.FromArgb(175, 105, 45), Color.FromArgb(55, 115, 130), Color.FromArgb(125, 95, 45), Color.FromArgb(120, 85, 110), Color.FromArgb(85, 95, 75), Color.FromArgb(150, 40, 25), Color.FromArgb(95, 120, 55), Color.FromArgb(55, 82, 92), Color.FromArgb(80, 95, 120) };
    /// <summary>
    /// BabyKinds holds every index from 0 to 9 except 6; RegularKinds below also leaves out 4.
    /// </summary>
    static readonly int[] BabyKinds = { 0, 1, 2, 3, 4, 5, 7, 8, 9 };

    // Auge je Art: x relativ zum Mittelpunkt, y = Höhe vom Fuß, r = Radius
    static readonly float[][] DinoEyes = {
        new float[] { 62, 13, 4 },    // Compy
        new float[] { 76, 23, 3.5f }, new float[] { 112, 8, 3 }, new float[] { 80, 30, 3 },  // Raptor / Rex / Tric
        new float[] { 58, 7, 2.6f },  // Steg
        new float[] { 90, 23, 3 },    // Brachio
        new float[] { 62, 13, 4 }, new float[] { 77, 10, 2.8f }, new float[] { 74, 19, 3.2f }, new float[] { 70, 14, 2.4f } };
    static readonly int[] JeepCounts = { 1, 2, 3 };
    static readonly Color[] HeadColors = { Color.FromArgb(120, 190, 95), Color.FromArgb(235, 165, 85), Color.FromArgb(120, 200, 215) }; // Löwe, Tiger, Panda
    static readonly int[] RegularKinds = { 0, 1, 2, 3, 5, 7, 8, 9 };

    // ---------------- Fenster-Effekte: Warteschlange und Teilchen ----------------
    class PendingFx { public IntPtr H; public double At; public int Kind; }
    class FxP
    {
        public int Kind;   // 0 Punkt: X/Y/VX/VY/Size/C : 1 Rotation: X/Y/R/Size/OX/OY : 2 Tröpfchen: X/Y/VX/VY/Spr
        /// <summary>
        /// Drag is the only field with a preset value of 0.5; every other field starts at zero or
        /// null until the creator sets it.
        /// </summary>
        public float X, Y, Vx, Vy, Drag = 0.5f, Life, MaxLife, Size, Rot, VRot, Grav;
        public Color C; public Bitmap Spr;
    }

    // ---------------- Fenster-Effekte ----------------
    // Kurz nachdem die Richtung feststeht, wird eine Wetterfläche auf ein Fenster gelegt
    abstract class Fx
    {
        /// <summary>
        /// T is elapsed seconds and Dur the length of the effect; Draw reads T but never advances
        /// it, so the caller has to step T and end the effect.
        /// </summary>
        public float T, Dur;
        /// <summary>
        /// A gives each effect the shared random source, the scale S, virt and the particle
        /// spawners.
        /// </summary>
        public SnowApp A;
        public abstract void Draw(Graphics g, float dt);
        /// <summary>
        /// The base Dispose does nothing; each effect overrides it to free the bitmaps it owns.
        /// </summary>
        public virtual void Dispose() { }
    }

    class Shard
    {
        public Bitmap B;
        /// <summary>
        /// X and Y are the centroid on the surface. OX and OY are the offset, in image pixels, of
        /// the shard bitmap's corner from that centroid, so rotation turns around the centroid.
        /// Dist is the centroid's distance from the impact point and times the crack front.
        /// </summary>
        public float X, Y, Vx, Vy, Rot, VRot, OX, OY, Dist;
        /// <summary>
        /// Tri is the triangle in surface coordinates and is used only to draw crack lines.
        /// </summary>
        public PointF[] Tri;
    }
    // Zerspringt in Dreiecke, die die Schwerkraft zeigen darf
    class ShatterFx : Fx
    {
        /// <summary>
        /// sx maps image pixels to surface pixels, crackT is the length of the crack phase, and
        /// maxDist is the image diagonal.
        /// </summary>
        Bitmap img; RectangleF R; float sx, crackT, maxDist;
        /// <summary>
        /// Mode 1 lays ice over the snapshot and mode 2 adds a lightning bolt. burst makes the
        /// particle burst happen only once.
        /// </summary>
        int mode; bool burst;
        PointF impact;
        PointF[] bolt;
        List<Shard> shards = new List<Shard>();
        public ShatterFx(SnowApp a, Bitmap image, Rectangle r, int mode)
        {
            // The effect takes ownership of the image: it paints on it in ice mode and disposes it
            // at the end.
            A = a; img = image; R = r; this.mode = mode; Dur = 1.9f;
            // Lightning mode keeps the crack phase longer, 0.25 s instead of 0.16 s.
            crackT = mode == 2 ? 0.25f : 0.16f;
            // One factor serves both axes, so R is expected to keep the image's aspect ratio.
            sx = R.Width / img.Width;
            if (mode == 1) // Eis: Eisschicht darauflegen, bevor es bricht
                using (Graphics g = Graphics.FromImage(img))
                { using (SolidBrush sb = new SolidBrush(Color.FromArgb(120, 200, 232, 255))) g.FillRectangle(sb, 0, 0, img.Width, img.Height);
                    // The frost is painted before the shards are cut, so every shard carries it.
                    using (Pen p = new Pen(Color.FromArgb(150, 255, 255, 255), 1.2f))
                        for (int k = 0; k < 60; k++)
                        { float cx = (float)A.rnd.NextDouble() * img.Width, cy = (float)A.rnd.NextDouble() * img.Height;
                            for (int j = 0; j < 3; j++) { double ang = A.rnd.NextDouble() * Math.PI * 2; float len = (float)(6 + A.rnd.NextDouble() * 18); g.DrawLine(p, cx, cy, cx + (float)Math.Cos(ang) * len, cy + (float)Math.Sin(ang) * len); } } }
            // The grid aims at one cell per 110*S on screen, clamped to 4–9 columns and 3–7 rows.
            // Example: 1000 px wide at S=1 gives 9, and 300 px gives 2, which is raised to 4.
            int nx = Math.Max(4, Math.Min(9, (int)(img.Width * sx / (110f * A.S))));
            int ny = Math.Max(3, Math.Min(7, (int)(img.Height * sx / (110f * A.S))));
            PointF[,] p2 = new PointF[nx + 1, ny + 1];
            float cw = (float)img.Width / nx, ch = (float)img.Height / ny;
            for (int u = 0; u <= nx; u++)
                for (int v = 0; v <= ny; v++)
                {
                    // Inner corners shift by up to ±30% of a cell, while border corners stay
                    // fixed, so the shards still cover the image edges exactly.
                    float jx = (u == 0 || u == nx) ? 0 : (float)(A.rnd.NextDouble() - 0.5) * cw * 0.6f;
                    float jy = (v == 0 || v == ny) ? 0 : (float)(A.rnd.NextDouble() - 0.5) * ch * 0.6f;
                    p2[u, v] = new PointF(u * cw + jx, v * ch + jy);
                }
            // The impact point lands in the middle band, at 35–65% of the width and 30–70% of the
            // height.
            impact = new PointF(img.Width * (float)(0.35 + A.rnd.NextDouble() * 0.30), img.Height * (float)(0.30 + A.rnd.NextDouble() * 0.40));
            maxDist = (float)Math.Sqrt(img.Width * img.Width + img.Height * img.Height);
            for (int u = 0; u < nx; u++)
                for (int v = 0; v < ny; v++)
                {
                    PointF p1 = p2[u, v], p2r = p2[u + 1, v], p3 = p2[u + 1, v + 1], p4 = p2[u, v + 1];
                    // Each grid cell is split along a random diagonal into two triangles, giving
                    // 2*nx*ny shards; a 9×7 grid makes 126.
                    if (A.rnd.Next(2) == 0) { MakeShard(p1, p2r, p3); MakeShard(p1, p3, p4); }
                    else { MakeShard(p1, p2r, p4); MakeShard(p2r, p3, p4); }
                }
            if (mode == 2)
            {
                // Screen.FromPoint needs desktop coordinates, so virt is added back here; the bolt
                // then starts at the top of the screen above the impact point.
                Rectangle scr = Screen.FromPoint(new Point((int)(R.X + impact.X * sx) + A.virt.X, (int)R.Y + A.virt.Y)).Bounds;
                float tx = R.X + impact.X * sx, fy = R.Y + impact.Y * sx;
                // The bolt ends on the impact point and starts up to ±100*S to the side of it.
                bolt = A.Jagged(tx + (float)(A.rnd.NextDouble() - 0.5) * 200 * A.S, scr.Top - A.virt.Y, tx, fy, 22 * A.S, 20 * A.S);
            }
        }
        void MakeShard(PointF p1, PointF p2, PointF p3)
        {
            float minx = Math.Min(p1.X, Math.Min(p2.X, p3.X)), miny = Math.Min(p1.Y, Math.Min(p2.Y, p3.Y));
            float maxx = Math.Max(p1.X, Math.Max(p2.X, p3.X)), maxy = Math.Max(p1.Y, Math.Max(p2.Y, p3.Y));
            int x = (int)Math.Floor(minx), y = (int)Math.Floor(miny);
            // The +1 and the minimum of 1 keep partial edge pixels and degenerate triangles inside
            // a bitmap of at least 1×1.
            int w = Math.Max(1, (int)Math.Ceiling(maxx) - x + 1), h = Math.Max(1, (int)Math.Ceiling(maxy) - y + 1);
            Bitmap b = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(b))
            using (GraphicsPath gp = new GraphicsPath())
            { g.SmoothingMode = SmoothingMode.AntiAlias; gp.AddPolygon(new PointF[] { new PointF(p1.X - x, p1.Y - y), new PointF(p2.X - x, p2.Y - y), new PointF(p3.X - x, p3.Y - y) });
                // Drawing the whole snapshot at (-x, -y) inside the triangle clip leaves only this
                // shard's pixels.
                g.SetClip(gp); g.DrawImage(img, new Rectangle(-x, -y, img.Width, img.Height)); g.ResetClip();
                using (Pen p = new Pen(Color.FromArgb(150, 255, 255, 255), 1.2f)) g.DrawPath(p, gp); }
            float ccx = (p1.X + p2.X + p3.X) / 3, ccy = (p1.Y + p2.Y + p3.Y) / 3;
            Shard s = new Shard(); s.B = b; s.OX = x - ccx; s.OY = y - ccy;
            s.X = R.X + ccx * sx; s.Y = R.Y + ccy * sx;
            float ddx = ccx - impact.X, ddy = ccy - impact.Y, d = (float)Math.Sqrt(ddx * ddx + ddy * ddy);
            // The direction points away from the impact; a centroid within 0.1 px of it flies
            // straight up.
            s.Dist = d; float nx = d > 0.1f ? ddx / d : 0, ny = d > 0.1f ? ddy / d : -1;
            // The speed of 160–500*S is scaled from 1.4 at the impact down to 0.6 at maxDist. At
            // d=0 that gives 224–700*S.
            float v = A.S * (float)(160 + A.rnd.NextDouble() * 340) * (1.4f - 0.8f * d / maxDist);
            // Each shard also gets an upward kick of 80–300*S.
            s.Vx = nx * v; s.Vy = ny * v - A.S * (float)(80 + A.rnd.NextDouble() * 220);
            s.VRot = (float)((A.rnd.NextDouble() - 0.5) * 700);
            s.Tri = new PointF[] { new PointF(R.X + p1.X * sx, R.Y + p1.Y * sx), new PointF(R.X + p2.X * sx, R.Y + p2.Y * sx), new PointF(R.X + p3.X * sx, R.Y + p3.Y * sx) };
            shards.Add(s);
        }
        public override void Draw(Graphics g, float dt)
        {
            if (T < crackT)
            {
                g.DrawImage(img, R);
                // The crack radius reaches 1.1*maxDist at crackT, so every shard is outlined by
                // then. At T=0.08 with crackT 0.16 it is 0.55*maxDist.
                float rad = maxDist * T / crackT * 1.1f;
                using (Pen p = new Pen(Color.FromArgb(220, 255, 255, 255), Math.Max(1, A.S)))
                    foreach (Shard s in shards) if (s.Dist <= rad) g.DrawPolygon(p, s.Tri);
                if (mode == 2 && bolt != null)
                {
                    using (Pen wb = new Pen(Color.FromArgb(120, 150, 180, 255), 9 * A.S))
                    using (Pen wp = new Pen(Color.White, 2 * A.S)) { wb.LineJoin = wp.LineJoin = LineJoin.Round; g.DrawLines(wb, bolt); g.DrawLines(wp, bolt); }
                    // The flash fades from alpha 120 to 0 over the crack phase.
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb((int)(120 * (1f - T / crackT)), 235, 240, 255))) g.FillRectangle(sb, R);
                }
                return;
            }
            // The burst runs once, in the first frame after the crack phase.
            if (!burst)
            {
                burst = true;
                float cx = R.X + impact.X * sx, cy = R.Y + impact.Y * sx;
                for (int i = 0; i < 40; i++)
                {
                    double ang = A.rnd.NextDouble() * Math.PI * 2;
                    float v = A.S * (float)(100 + A.rnd.NextDouble() * 400);
                    if (mode == 1) A.SpawnThemeP("schnee", cx, cy, (float)Math.Cos(ang) * v, (float)Math.Sin(ang) * v, 1.2f);
                    else A.SpawnStar(cx, cy, (float)Math.Cos(ang) * v, (float)Math.Sin(ang) * v, (float)(0.4 + A.rnd.NextDouble() * 0.5),
                        mode == 2 ? Color.FromArgb(180, 210, 255) : Color.White, A.S * (float)(1.5 + A.rnd.NextDouble() * 2));
                }
            }
            // outA stays 1 until the last 0.45 s and then falls to 0 at Dur, so shards shrink away
            // rather than fade. With Dur 1.9, T=1.675 gives 0.5.
            float outA = 1f - Clamp01((T - (Dur - 0.45f)) / 0.45f);
            foreach (Shard s in shards)
            {
                // Motion is updated before the size check, so shards too small to draw still move.
                s.Vy += 1500f * A.S * dt;
                s.X += s.Vx * dt; s.Y += s.Vy * dt; s.Rot += s.VRot * dt;
                float sc = sx * outA;
                if (sc <= 0.01f) continue;
                g.TranslateTransform(s.X, s.Y); g.RotateTransform(s.Rot); g.ScaleTransform(sc, sc);
                g.DrawImage(s.B, s.OX, s.OY, s.B.Width, s.B.Height);
                g.ResetTransform();
            }
        }
        public override void Dispose()
        { foreach (Shard s in shards) s.B.Dispose(); img.Dispose(); }
    }

    // Sog: saugt in einem spiralförmigen Bogen in den Papierkorb und leuchtet auf
    class VortexFx : Fx
    {
        Bitmap img; RectangleF R; PointF target;
        public VortexFx(SnowApp a, Bitmap image, Rectangle r, PointF tgt)
        { A = a; img = image; R = r; target = tgt; Dur = 0.9f; }
        public override void Draw(Graphics g, float dt)
        {
            float t = Clamp01(T / (Dur - 0.1f));
            float e = EaseIn(t);
            // The image shrinks to 3% of its size by t=1.
            float sc = 1f - 0.97f * e;
            float cx = R.X + R.Width / 2, cy = R.Y + R.Height / 2;
            // The sin(tπ) bulge peaks at 18% of the width halfway and is zero at both ends, so the
            // arc leaves the centre and ends exactly on target.
            float x = cx + (target.X - cx) * e + (float)Math.Sin(t * Math.PI) * R.Width * 0.18f;
            float y = cy + (target.Y - cy) * e;
            // Rotation grows with e² up to 900°, two and a half turns.
            float rot = 900f * e * e;
            // Opaque until t=0.75, then a linear fade; t=0.875 gives 0.5.
            float a = t < 0.75f ? 1f : 1f - (t - 0.75f) / 0.25f;
            g.TranslateTransform(x, y); g.RotateTransform(rot); g.ScaleTransform(sc, sc);
            DrawImageAlpha(g, img, new RectangleF(-R.Width / 2, -R.Height / 2, R.Width, R.Height), a);
            g.ResetTransform();
            // Three stars are added per frame around the shrinking image, so their total depends
            // on the frame rate.
            for (int i = 0; i < 3; i++) A.SpawnStar(x + (float)(A.rnd.NextDouble() - 0.5) * R.Width * sc, y + (float)(A.rnd.NextDouble() - 0.5) * R.Height * sc,
                (float)(A.rnd.NextDouble() - 0.5) * 60 * A.S, (float)(A.rnd.NextDouble() - 0.5) * 60 * A.S, 0.5f, A.ThemeColor(A.ActiveTheme), A.S * (float)(1.5 + A.rnd.NextDouble() * 2));
            // The final burst of 18 white stars fires in the frame whose step reaches Dur.
            if (T + dt >= Dur)
                for (int i = 0; i < 18; i++)
                { double ang = A.rnd.NextDouble() * Math.PI * 2; float v = A.S * (float)(60 + A.rnd.NextDouble() * 160);
                    A.SpawnStar(target.X, target.Y, (float)Math.Cos(ang) * v, (float)Math.Sin(ang) * v, 0.6f, Color.White, A.S * 2.5f); }
        }
        public override void Dispose() { img.Dispose(); }
    }

    // Kacheln (Drachenei, Buntes Stadtchaos, Kristallmeer, Fische) pixeln sich in einer
    // Welle stückweise ab und fliegen auseinander
    class Tile
    {
        /// <summary>
        /// Dst is the tile's place on the surface, Delay is its wait before it leaves, and C is its
        /// centre colour.
        /// </summary>
        public Bitmap B; public RectangleF Dst; public float Delay, Vx, Vy, Age;
        public Color C; public bool Emitted; public int Row;
    }
    class DustFx : Fx
    {
        Bitmap img; RectangleF R;
        List<Tile> tiles = new List<Tile>();
        string th;
        public DustFx(SnowApp a, Bitmap image, Rectangle r, string theme)
        {
            A = a; img = image; R = r; th = theme;
            // Tiles are about 48*S in size, clamped to 8–20 columns and 6–14 rows. Example:
            // 1200×800 at S=1 gives 25 and 16, which are cut to 20 and 14.
            int cols = Math.Max(8, Math.Min(20, (int)(R.Width / (48f * A.S))));
            int rows = Math.Max(6, Math.Min(14, (int)(R.Height / (48f * A.S))));
            float cw = (float)img.Width / cols, ch = (float)img.Height / rows;
            float sx = R.Width / img.Width;
            for (int c = 0; c < cols; c++)
                for (int j = 0; j < rows; j++)
                {
                    // Integer edges come from shared float boundaries, so neighbouring tiles meet
                    // without gaps.
                    Rectangle sr = Rectangle.FromLTRB((int)(c * cw), (int)(j * ch), (int)((c + 1) * cw), (int)((j + 1) * ch));
                    if (sr.Width < 1 || sr.Height < 1) continue;
                    Tile t = new Tile();
                    // Each tile clones its own bitmap, which Dispose frees.
                    t.B = img.Clone(sr, PixelFormat.Format32bppPArgb);
                    t.C = t.B.GetPixel(t.B.Width / 2, t.B.Height / 2);
                    // The extra 0.5 px overlap hides seams between scaled tiles.
                    t.Dst = new RectangleF(R.X + sr.X * sx, R.Y + sr.Y * sx, sr.Width * sx + 0.5f, sr.Height * sx + 0.5f);
                    // The delay rises by column, so the wave runs from left to right. With 20
                    // columns, column 0 leaves at 0.08–0.33 s and the last column at about
                    // 0.60–0.85 s.
                    t.Delay = 0.08f + (float)c / cols * 0.55f + (float)A.rnd.NextDouble() * 0.25f;
                    t.Vx = A.S * (float)(60 + A.rnd.NextDouble() * 200);
                    t.Vy = -A.S * (float)(40 + A.rnd.NextDouble() * 180);
                    // For these two themes Vy lies between -120*S and -40*S, not between -220*S
                    // and -40*S.
                    if (th == "geld" || th == "herbst") t.Vy = A.S * (float)(-120 + A.rnd.NextDouble() * 80);
                    t.Row = j; tiles.Add(t);
                }
            Dur = 1.75f;
        }
        public override void Draw(Graphics g, float dt)
        {
            foreach (Tile t in tiles)
            {
                float a = T - t.Delay;
                RectangleF dst = t.Dst;
                if (th == "fische" && a < 0) dst.X += (float)Math.Sin(T * 18f + t.Row) * 3f * A.S;   // Schuppen zittern
                // A tile that has not left yet is drawn in place.
                if (a < 0) { g.DrawImage(t.B, dst); continue; }
                // Particles are emitted only once per tile, when it starts to leave.
                if (!t.Emitted)
                {
                    t.Emitted = true;
                    float cx = dst.X + dst.Width / 2, cy = dst.Y + dst.Height / 2;
                    if (th == "")    // Drachenei: Blöcke bröseln als bunter Staub
                        for (int k = 0; k < 2; k++) A.SpawnDot(cx, cy, t.Vx * 1.2f + (float)(A.rnd.NextDouble() - 0.5) * 40 * A.S,
                            t.Vy * 1.2f, 1f, t.C, A.S * (float)(1.2 + A.rnd.NextDouble() * 1.5), -20 * A.S);
                    else if (A.rnd.NextDouble() < 0.6) A.SpawnThemeP(th, cx, cy, t.Vx * 0.8f, t.Vy, (float)(0.9 + A.rnd.NextDouble() * 0.6));
                }
                t.Age = a;
                // A tile shrinks to nothing within 0.6 s of leaving and is then skipped. The
                // latest start, 0.88 s, plus 0.6 s still ends before Dur at 1.75 s.
                float la = 1f - a / 0.6f;
                if (la <= 0) continue;
                // The 120*S*a² term accelerates tiles to the right at 240*S; vertical motion stays
                // linear.
                float x = t.Vx * a + 120f * A.S * a * a, y = t.Vy * a;
                float mw = dst.Width * la, mh = dst.Height * la;
                // The tile shrinks around its own centre while it moves.
                g.DrawImage(t.B, dst.X + x + (dst.Width - mw) / 2, dst.Y + y + (dst.Height - mh) / 2, mw, mh);
            }
        }
        public override void Dispose()
        { foreach (Tile t in tiles) t.B.Dispose(); img.Dispose(); }
    }

    // Fernseh-Ausklang: zieht auf die waagerechte Mitte zusammen und blinkt aus
    partial class TvOffFx : Fx
    {
        Bitmap img; RectangleF R;
        /// <summary>
        /// Takes ownership of the snapshot and its rectangle, for a 0.65 s effect.
        /// </summary>
        public TvOffFx(SnowApp a, Bitmap image, Rectangle r) { A = a; img = image; R = r; Dur = 0.65f; }
    }
}
