/*
 * Draws ship hulls from a design number. DrawGeneratedHull splits v - 22 into fields that choose
 * the body colour pair, an accent colour and the shapes of the section near x 8 to 52, the middle
 * from 40 to 240 and the far section from 232 to 297, plus stripe or dots. A Random seeded from v
 * decides fins, cabin, half-dome, antennas and window lights, so a number always gives the same
 * hull. Coordinates are multiples of u, with cy as the centre line. Shapes go to Sphere, HullRect
 * and FillHull with both body colours and the edge pen.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

partial class SnowApp
{
    /// <summary>
    /// Adds an ellipse with radii rx and ry around the centre and passes its bounding box to
    /// FillHull.
    /// </summary>
    void Sphere(Graphics g, float cx, float cy, float rx, float ry, Color top, Color bot, Pen edge)
    {
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddEllipse(cx - rx, cy - ry, rx * 2, ry * 2);
            FillHull(g, path, new RectangleF(cx - rx, cy - ry, rx * 2, ry * 2),
                top, bot, edge);
        }
    }

    void DrawGeneratedHull(Graphics g, int v, float u, float cy, Pen edge)
    {
        Color[,] bodyT = new Color[8, 2] {
            {Color.FromArgb(235,238,245),Color.FromArgb(135,145,165)},
            {Color.FromArgb( 70, 74, 88),Color.FromArgb( 22, 24, 32)},
            {Color.FromArgb(205,72 , 62),Color.FromArgb(105, 28, 30)},
            {Color.FromArgb( 70, 170,165),Color.FromArgb(22 , 85, 90)},
            {Color.FromArgb( 34, 34, 40),Color.FromArgb( 6 ,  6, 10)},
            {Color.FromArgb(135, 95, 205),Color.FromArgb(62 , 40,115)},
            {Color.FromArgb( 40, 44, 62),Color.FromArgb( 8 , 10, 20)},
            {Color.FromArgb( 95, 140,215),Color.FromArgb(32 , 60,125)} };
        Color[] tri = new Color[] {
            Color.FromArgb(  0,235,255),Color.FromArgb(255, 60,190),
            Color.FromArgb(250,225, 60),Color.FromArgb(120,255,150)};
        // Example: v = 1256 gives c = 1234, id = 34, so bg = 4, ml = 1, rn = 1. It also gives bl =
        // 12 % 8 = 4, pn = 0, and accent index 1234 / 800 % 4 = 1. Because id is below 100, rn
        // only takes 0 to 3.
        int c = v - 22, id = c % 100;
        int bl = c / 100 % 8, pn = c / 3200 & 1;
        int bg = id % 5, ml = id / 5 % 5, rn = id / 25 % 4;
        // The rg calls below run in a fixed order. Adding, removing or reordering any of them
        // changes how every existing design looks.
        Random rg = new Random(1000 + v * 37);
        Color bodyCol = bodyT[bl, 0], bodyCol2 = bodyT[bl, 1];
        Color tricol = tri[c / 800 % tri.Length];
        using (SolidBrush cb = new SolidBrush(bodyCol2))
        {
            // Each optional fin is drawn first, so the body shapes painted after it cover its
            // inner edge.
            if (rg.Next(2) == 0) g.FillPolygon(cb, new[] {
                new PointF(92 * u, cy - 10 * u), new PointF(112 * u, cy - 40 * u),
                new PointF(150 * u, cy - 10 * u) });
            if (rg.Next(2) == 0) g.FillPolygon(cb, new[] {
                new PointF(92 * u, cy + 10 * u), new PointF(112 * u, cy + 40 * u),
                new PointF(150 * u, cy + 10 * u) });
        }
        // rn picks the section near x 8: 0 one block, 1 three bars, 2 a trapezoid widening toward
        // x 8, 3 a rounded block with an accent ring.
        switch (rn)
        {
            case 0: HullRect(g, 8 * u, cy - 24 * u, 40 * u, 48 * u, 5 * u, bodyCol, bodyCol2, edge); break;
            case 1: foreach (float side in new[] { -18f, 0f, 18f }) {
                    // Subtracting 7 centres each 14-unit bar on its offset of -18, 0 or 18.
                    float t = side; HullRect(g, 8 * u, cy + (t - 7) * u, 44 * u, 14 * u, 5 * u, bodyCol, bodyCol2, edge); } break;
            case 2:
                using (GraphicsPath t = new GraphicsPath())
                {
                    t.AddPolygon(new[] {
                        new PointF(8 * u, cy - 29 * u), new PointF(48 * u, cy - 14 * u),
                        new PointF(48 * u, cy + 14 * u), new PointF(8 * u, cy + 29 * u) });
                    FillHull(g, t, new RectangleF(8 * u, cy - 29 * u, 40 * u, 58 * u), bodyCol, bodyCol2, edge);
                }
                break;
            default: HullRect(g, 8 * u, cy - 22 * u, 38 * u, 44 * u, 11 * u, bodyCol, bodyCol2, edge);
                using (Pen bp = new Pen(Color.FromArgb(230, tricol), 3 * u)) g.DrawEllipse(bp, 28 * u, cy - 28 * u, 15 * u, 56 * u); break;
        }
        // ml picks the middle: 0 one thick body, 1 a thin keel with bars above and below, 2 five
        // blocks, 3 two rails around an ellipse, 4 an eight-sided body.
        switch (ml)
        {
            case 0: HullRect(g, 40 * u, cy - 19 * u, 200 * u, 38 * u, 17 * u, bodyCol, bodyCol2, edge); break;
            case 1: HullRect(g, 40 * u, cy - 6 * u, 200 * u, 12 * u, 5 * u, bodyCol, bodyCol2, edge);
                HullRect(g, 80 * u, cy - 27 * u, 124 * u, 14 * u, 6 * u, bodyCol, bodyCol2, edge);
                HullRect(g, 80 * u, cy + 13 * u, 124 * u, 14 * u, 6 * u, bodyCol, bodyCol2, edge); break;
            case 2: for (int q = 0; q < 5; q++)
                {
                    // Blocks alternate 46 and 26 tall. They start every 39 units but are 43 wide,
                    // so neighbours overlap by 4 and the last ends at x 241.
                    float hh = (q % 2 == 0 ? 46 : 26) * u;
                    HullRect(g, (42 + q * 39) * u, cy - hh / 2, 43 * u, hh, 5 * u, bodyCol, bodyCol2, edge);
                }
                break;
            case 3: HullRect(g, 40 * u, cy - 25 * u, 200 * u, 11 * u, 5 * u, bodyCol, bodyCol2, edge);
                HullRect(g, 40 * u, cy + 14 * u, 200 * u, 11 * u, 5 * u, bodyCol, bodyCol2, edge);
                Sphere(g, 140 * u, cy, 27 * u, 17 * u, bodyCol, bodyCol2, edge); break;
            default: using (GraphicsPath mp = new GraphicsPath())
                {
                    mp.AddPolygon(new[] {
                        new PointF(40 * u, cy - 14 * u), new PointF(90 * u, cy - 27 * u),
                        new PointF(200 * u, cy - 27 * u), new PointF(240 * u, cy - 12 * u),
                        new PointF(240 * u, cy + 12 * u), new PointF(200 * u, cy + 27 * u),
                        new PointF(90 * u, cy + 27 * u), new PointF(40 * u, cy + 14 * u) });
                    FillHull(g, mp, new RectangleF(40 * u, cy - 27 * u, 200 * u, 54 * u),
                        bodyCol, bodyCol2, edge);
                }
                break;
        }
        // bg picks the far section: 0 an ellipse, 1 a point at x 297, 2 a tall block, 3 two swept
        // fins with a glow, 4 a neck, sphere and glow.
        switch (bg)
        {
            case 0: Sphere(g, 252 * u, cy, 42 * u, 16 * u, bodyCol, bodyCol2, edge); break;
            case 1: using (GraphicsPath t = new GraphicsPath())
                {
                    t.AddPolygon(new[] { new PointF(232 * u, cy - 12 * u),
                        new PointF(297 * u, cy), new PointF(232 * u, cy + 12 * u) });
                    FillHull(g, t, new RectangleF(232 * u, cy - 12 * u, 65 * u, 24 * u),
                        bodyCol, bodyCol2, edge);
                }
                break;
            case 2: HullRect(g, 236 * u, cy - 29 * u, 42 * u, 58 * u, 8 * u, bodyCol, bodyCol2, edge); break;
            case 3: foreach (int side in new[] { -1, 1 })
                {
                    using (GraphicsPath t = new GraphicsPath())
                    {
                        t.AddPolygon(new[] {
                            new PointF(232 * u, cy + side * 18 * u),
                            new PointF(296 * u, cy + side * 26 * u),
                            new PointF(240 * u, cy + side *  5 * u) });
                        FillHull(g, t, new RectangleF(232 * u, cy - 26 * u, 64 * u, 52 * u),
                            bodyCol, bodyCol2, edge);
                    }
                }
                Glow(g, 262 * u, cy, 4 * u); break;
            default: HullRect(g, 232 * u, cy - 6 * u, 24 * u, 12 * u, 4 * u, bodyCol, bodyCol2, edge);
                Sphere(g, 268 * u, cy, 19 * u, 19 * u, bodyCol, bodyCol2, edge); Glow(g, 268 * u, cy, 7 * u); break;
        }
        // pn 0 draws a wide faint line with a thin bright one over it at cy + 2. pn 1 draws twelve
        // dots from x 56 to 221, each an 8-unit halo with a 3.4-unit core, both centred at cy + 2.
        if (pn == 0)
            using (Pen stripe = new Pen(Color.FromArgb(85, tricol), 5 * u),
                        sharp = new Pen(Color.FromArgb(245, tricol), 1.5f * u))
            {
                g.DrawLine(stripe, 52 * u, cy + 2 * u, 228 * u, cy + 2 * u);
                g.DrawLine(sharp, 52 * u, cy + 2 * u, 228 * u, cy + 2 * u);
            }
        else using (SolidBrush sd = new SolidBrush(Color.FromArgb(245, tricol)),
                                sbr = new SolidBrush(Color.FromArgb(85, tricol)))
            {
                for (int q = 0; q < 12; q++)
                {
                    float ux = (56 + q * 15) * u;
                    g.FillEllipse(sbr, ux - 4 * u, cy - 2 * u, 8 * u, 8 * u);
                    g.FillEllipse(sd, ux - 1.7f * u, cy + .3f * u, 3.4f * u, 3.4f * u);
                }
            }
        // Optional raised block with a light strip set 6 units in from its left and 4 below its
        // top.
        if (rg.Next(2) == 0)
        {
            HullRect(g, 158 * u, cy - 38 * u, 34 * u, 18 * u, 4 * u, bodyCol, bodyCol2, edge);
            using (SolidBrush gl = new SolidBrush(Color.FromArgb(240, 130, 220, 250)))
                g.FillRectangle(gl, 164 * u, cy - 34 * u, 22 * u, 5 * u);
        }
        // The sweep from 0 to 180 degrees fills the lower half of the ellipse in screen
        // coordinates.
        if (rg.Next(2) == 0)
            using (SolidBrush st = new SolidBrush(Color.FromArgb(215, 222, 232)))
                g.FillPie(st, 96 * u, cy - 42 * u, 34 * u, 28 * u, 0, 180);
        if (rg.Next(2) == 0)
            using (Pen sk = new Pen(Color.FromArgb(160, 170, 188), 1.6f * u))
                for (int q = 0; q < 4; q++)
                    g.DrawLine(sk, (205 + q * 10) * u, cy - 16 * u, (205 + q * 10) * u, cy - (29 + q * 3) * u);
        // 26 lights, each using two rg draws: x from 56 to 226, y in the band cy - 11 to cy - 3.
        using (SolidBrush l = new SolidBrush(Color.FromArgb(255, 255, 225, 140)))
            for (int q = 0; q < 26; q++)
                g.FillRectangle(l, (56f + (float)rg.NextDouble() * 170f) * u,
                    cy + ((float)rg.NextDouble() - .5f) * 8 * u - 7 * u, 2.2f * u, 1.6f * u);
    }

    /// <summary>
    /// Paints a faint disc of radius 1.7r and then a bright disc of radius r on top.
    /// </summary>
    void Glow(Graphics g, float x, float y, float r)
    {
        using (SolidBrush a = new SolidBrush(Color.FromArgb(80, 40, 220, 255)))
            g.FillEllipse(a, x - r * 1.7f, y - r * 1.7f, r * 3.4f, r * 3.4f);
        using (SolidBrush b = new SolidBrush(Color.FromArgb(245, 185, 248, 255)))
            g.FillEllipse(b, x - r, y - r, r * 2, r * 2);
    }
}
