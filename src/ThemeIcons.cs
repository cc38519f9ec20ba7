/*
 * Draws the theme icons for the tray, the theme window's cards and the icon files. Each icon is
 * painted with GDI+ on a transparent 32-bit bitmap of the asked size, on a 32-unit design grid
 * that u scales to pixels. For picks a theme id's icon and falls back to the snowflake, as
 * ThemeName falls back to snow; Dim gives a faded grey copy for a theme that is not available.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

/// <summary>
/// Every icon method except Flake and Dim hands a drawing delegate to Paint, which creates the
/// bitmap, turns on antialiasing and disposes the Graphics, so each delegate only fills shapes
/// whose design-unit coordinates it multiplies by u. Points and Rounded build scaled polygon points
/// and rounded-rectangle paths from the same design units. Each call returns a new bitmap that the
/// caller owns and must dispose; nothing is cached between calls. Dim takes any bitmap and draws it
/// once through a color matrix into a new bitmap of the same size.
/// </summary>
internal static class ThemeIcons
{
    public static Bitmap For(string theme, int size)
    {
        // Matching is exact and case-sensitive; any other id, including null, an empty string or
        // differently cased text, reaches default and gets the snowflake.
        switch (theme)
        {
            case "feuer": return Flame(size);
            case "geld": return Money(size);
            case "herbst": return Leaf(size);
            case "kirsch": return Blossom(size);
            case "sturm": return Storm(size);
            case "fische": return FishIcon(size);
            case "flotte": return Fleet(size);
            case "neon": return Neon(size);
            case "dinos": return Dino(size);
            default: return Flake(size);
        }
    }

    public static Bitmap Flake(int size)
    {
        return SnowApp.MakeFlakeBitmap(size);
    }

    static Bitmap Paint(int size, Action<Graphics, float> draw)
    {
        // A freshly created 32bpp ARGB bitmap starts fully transparent, so only the shapes the
        // delegate paints are visible in the icon.
        Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The float divisor keeps small sizes from truncating to zero: size 16 gives u = 0.5
            // and size 48 gives u = 1.5, so design coordinate 16 lands on pixel 8 or 24, the
            // middle of the icon.
            draw(g, size / 32f);
        }
        return bmp;
    }

    static PointF[] Points(float u, params float[] xy)
    {
        // Values are read as x,y pairs; an odd trailing value is dropped by the integer division.
        // Points(u, 4, 8, 10, 16, 4, 24) yields three points.
        PointF[] p = new PointF[xy.Length / 2];
        for (int i = 0; i < p.Length; i++) p[i] = new PointF(xy[i * 2] * u, xy[i * 2 + 1] * u);
        return p;
    }

    // Kachel-Raster: drei mal drei abgerundete Kacheln in den Farben der Themes
    public static Bitmap Grid(int size)
    {
        Color[] tiles = {
            Color.FromArgb(120, 190, 255), Color.FromArgb(255, 140, 50), Color.FromArgb(240, 200, 60),
            Color.FromArgb(230, 140, 40), Color.FromArgb(255, 160, 200), Color.FromArgb(140, 170, 230),
            Color.FromArgb(80, 200, 230), Color.FromArgb(255, 60, 190), Color.FromArgb(130, 200, 95) };
        return Paint(size, delegate (Graphics g, float u)
        {
            // i % 3 picks the column and i / 3 the row, each tile starting at 2 + 10 steps: i = 5
            // is column 2, row 1, an 8-unit tile at (22, 12) with a 2-unit gap to its neighbours.
            for (int i = 0; i < 9; i++)
                using (GraphicsPath p = Rounded((2 + (i % 3) * 10) * u, (2 + (i / 3) * 10) * u, 8 * u, 8 * u, 2 * u))
                using (SolidBrush b = new SolidBrush(tiles[i]))
                    g.FillPath(b, p);
        });
    }

    static GraphicsPath Rounded(float x, float y, float w, float h, float r)
    {
        GraphicsPath p = new GraphicsPath();
        // Corner arcs are added clockwise from the top-left; GraphicsPath joins consecutive arcs
        // with straight sides, and CloseFigure adds the left side. The radius must be at most half
        // of w and h for the corners not to overlap; Grid uses r = 2 on 8-unit tiles.
        p.AddArc(x, y, r * 2, r * 2, 180, 90);
        p.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
        p.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
        p.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
        p.CloseFigure();
        return p;
    }

    public static Bitmap Flame(int size)
    {
        return Paint(size, delegate (Graphics g, float u)
        {
            using (GraphicsPath outer = new GraphicsPath())
            using (GraphicsPath inner = new GraphicsPath())
            {
                // Each Bezier starts where the previous one ended, so the three curves form one
                // closed outline with its tip at (16, 2); the inner path repeats the shape,
                // smaller and lower, from (16, 13).
                outer.AddBezier(16 * u, 2 * u, 24 * u, 10 * u, 28 * u, 16 * u, 26 * u, 22 * u);
                outer.AddBezier(26 * u, 22 * u, 24 * u, 30 * u, 8 * u, 30 * u, 6 * u, 22 * u);
                outer.AddBezier(6 * u, 22 * u, 4 * u, 15 * u, 11 * u, 12 * u, 16 * u, 2 * u);
                inner.AddBezier(16 * u, 13 * u, 21 * u, 18 * u, 22 * u, 22 * u, 20 * u, 25 * u);
                inner.AddBezier(20 * u, 25 * u, 18 * u, 29 * u, 13 * u, 29 * u, 12 * u, 25 * u);
                inner.AddBezier(12 * u, 25 * u, 11 * u, 21 * u, 14 * u, 19 * u, 16 * u, 13 * u);
                using (SolidBrush red = new SolidBrush(Color.FromArgb(240, 80, 30))) g.FillPath(red, outer);
                // The inner core is filled after the outer flame so the yellow lies on top of the
                // red.
                using (SolidBrush yellow = new SolidBrush(Color.FromArgb(255, 210, 70))) g.FillPath(yellow, inner);
            }
        });
    }

    // ein Geldschein mit einer Goldmünze davor
    public static Bitmap Money(int size)
    {
        return Paint(size, delegate (Graphics g, float u)
        {
            using (SolidBrush note = new SolidBrush(Color.FromArgb(110, 180, 100)))
            using (Pen edge = new Pen(Color.FromArgb(50, 110, 50), 1.2f * u))
            {
                g.FillRectangle(note, 2 * u, 6 * u, 24 * u, 14 * u);
                g.DrawRectangle(edge, 2 * u, 6 * u, 24 * u, 14 * u);
                g.DrawEllipse(edge, 10 * u, 9 * u, 8 * u, 8 * u);
            }
            using (SolidBrush gold = new SolidBrush(Color.FromArgb(245, 200, 50)))
            using (Pen rim = new Pen(Color.FromArgb(180, 130, 20), 1.5f * u))
            using (Font f = new Font("Arial", 9 * u, FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush mark = new SolidBrush(Color.FromArgb(150, 100, 10)))
            {
                // The coin is drawn after the note so it overlaps the note's lower right corner,
                // spanning 14 to 30 units on both axes.
                g.FillEllipse(gold, 14 * u, 13 * u, 16 * u, 16 * u);
                g.DrawEllipse(rim, 14 * u, 13 * u, 16 * u, 16 * u);
                StringFormat c = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString("€", f, mark, new RectangleF(14 * u, 13 * u, 16 * u, 16 * u), c);
            }
        });
    }

    public static Bitmap Leaf(int size)
    {
        return Paint(size, delegate (Graphics g, float u)
        {
            using (GraphicsPath leaf = new GraphicsPath())
            {
                leaf.AddBezier(6 * u, 26 * u, 4 * u, 14 * u, 14 * u, 4 * u, 28 * u, 4 * u);
                leaf.AddBezier(28 * u, 4 * u, 28 * u, 18 * u, 18 * u, 28 * u, 6 * u, 26 * u);
                // At 45 degrees the gradient runs from the top-left of the leaf's bounds in
                // yellow-orange to the bottom-right in dark red.
                using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(4 * u, 4 * u, 24 * u, 24 * u), Color.FromArgb(240, 170, 40), Color.FromArgb(200, 70, 30), 45f))
                    g.FillPath(b, leaf);
            }
            using (Pen vein = new Pen(Color.FromArgb(130, 50, 20), 1.5f * u))
            {
                // The midrib runs past the leaf's lower tip at (6, 26) to (3, 29), where it reads
                // as the stem.
                g.DrawLine(vein, 3 * u, 29 * u, 24 * u, 8 * u);
                g.DrawLine(vein, 12 * u, 20 * u, 12 * u, 12 * u);
                g.DrawLine(vein, 17 * u, 15 * u, 23 * u, 15 * u);
            }
        });
    }

    // fünf Blütenblätter um eine gelbe Mitte
    public static Bitmap Blossom(int size)
    {
        return Paint(size, delegate (Graphics g, float u)
        {
            using (SolidBrush petal = new SolidBrush(Color.FromArgb(255, 175, 205)))
            using (Pen edge = new Pen(Color.FromArgb(225, 110, 150), 1f * u))
                for (int i = 0; i < 5; i++)
                {
                    // Angles step by 72 degrees starting at -90; with y growing downwards, the
                    // first petal centre sits straight above the middle at (16, 8). Petals 14
                    // units wide on an 8-unit radius overlap one another.
                    double a = i * Math.PI * 2 / 5 - Math.PI / 2;
                    float x = 16 * u + (float)Math.Cos(a) * 8 * u, y = 16 * u + (float)Math.Sin(a) * 8 * u;
                    g.FillEllipse(petal, x - 7 * u, y - 7 * u, 14 * u, 14 * u);
                    g.DrawEllipse(edge, x - 7 * u, y - 7 * u, 14 * u, 14 * u);
                }
            // The centre is filled last so it covers the inner edges of all five petals.
            using (SolidBrush heart = new SolidBrush(Color.FromArgb(250, 215, 80))) g.FillEllipse(heart, 12 * u, 12 * u, 8 * u, 8 * u);
        });
    }

    // Gewitterwolke mit Blitz
    public static Bitmap Storm(int size)
    {
        return Paint(size, delegate (Graphics g, float u)
        {
            // The bolt is filled before the cloud, so the cloud hides its top and the bolt seems
            // to come out from under it.
            using (SolidBrush bolt = new SolidBrush(Color.FromArgb(255, 225, 60)))
                g.FillPolygon(bolt, Points(u, 17, 14, 11, 24, 16, 24, 13, 31, 22, 20, 17, 20, 20, 14));
            using (SolidBrush cloud = new SolidBrush(Color.FromArgb(120, 135, 165)))
            {
                g.FillEllipse(cloud, 3 * u, 9 * u, 12 * u, 10 * u);
                g.FillEllipse(cloud, 9 * u, 3 * u, 14 * u, 13 * u);
                g.FillEllipse(cloud, 18 * u, 8 * u, 12 * u, 10 * u);
                // The rectangle fills the gap between the lower edges of the three ellipses,
                // giving the cloud a flat base.
                g.FillRectangle(cloud, 8 * u, 12 * u, 16 * u, 6 * u);
            }
        });
    }

    public static Bitmap FishIcon(int size)
    {
        return Paint(size, delegate (Graphics g, float u)
        {
            using (SolidBrush body = new SolidBrush(Color.FromArgb(250, 150, 50)))
            {
                // The tail triangle's point at x = 10 lies inside the body ellipse, which spans 8
                // to 30, so the two fills merge into one shape facing right.
                g.FillPolygon(body, Points(u, 4, 8, 10, 16, 4, 24));
                g.FillEllipse(body, 8 * u, 8 * u, 22 * u, 16 * u);
            }
            // GDI+ angles run clockwise from the x axis, so starting at 270 and sweeping 180 draws
            // the right half of the ellipse, a stripe bulging towards the head.
            using (Pen stripe = new Pen(Color.White, 2f * u)) g.DrawArc(stripe, 13 * u, 9 * u, 6 * u, 14 * u, 270, 180);
            using (SolidBrush eye = new SolidBrush(Color.FromArgb(30, 30, 40))) g.FillEllipse(eye, 23 * u, 13 * u, 3 * u, 3 * u);
        });
    }

    // Raumschiff mit Triebwerksglut
    public static Bitmap Fleet(int size)
    {
        return Paint(size, delegate (Graphics g, float u)
        {
            // The glow sits at the far left behind the fins and hull, because the ship points
            // right with its nose at x = 31.
            using (SolidBrush glow = new SolidBrush(Color.FromArgb(120, 200, 255))) g.FillEllipse(glow, 0, 13 * u, 8 * u, 6 * u);
            using (SolidBrush fin = new SolidBrush(Color.FromArgb(90, 100, 140)))
            {
                g.FillPolygon(fin, Points(u, 6, 14, 4, 5, 14, 13));
                g.FillPolygon(fin, Points(u, 6, 18, 4, 27, 14, 19));
            }
            // At 90 degrees the hull's gradient runs top to bottom, light above and dark below.
            using (LinearGradientBrush hull = new LinearGradientBrush(new RectangleF(4 * u, 10 * u, 27 * u, 12 * u), Color.FromArgb(220, 228, 245), Color.FromArgb(120, 130, 170), 90f))
                g.FillPolygon(hull, Points(u, 5, 12, 20, 11, 31, 16, 20, 21, 5, 20));
            using (SolidBrush cabin = new SolidBrush(Color.FromArgb(130, 150, 255))) g.FillEllipse(cabin, 17 * u, 13 * u, 7 * u, 4 * u);
        });
    }

    // Skyline mit leuchtenden Kanten und Fenstern
    public static Bitmap Neon(int size)
    {
        return Paint(size, delegate (Graphics g, float u)
        {
            // Index i describes one building: left edge x, height h and width w in design units,
            // all standing on a base line at y = 30.
            float[] x = { 2, 9, 15, 23 }, h = { 16, 26, 12, 20 }, w = { 7, 6, 8, 7 };
            Color[] glow = { Color.FromArgb(255, 60, 190), Color.FromArgb(60, 230, 255), Color.FromArgb(255, 60, 190), Color.FromArgb(170, 90, 255) };
            using (SolidBrush wall = new SolidBrush(Color.FromArgb(30, 30, 55)))
            using (SolidBrush lit = new SolidBrush(Color.FromArgb(255, 230, 120)))
                for (int i = 0; i < 4; i++)
                {
                    g.FillRectangle(wall, x[i] * u, (30 - h[i]) * u, w[i] * u, h[i] * u);
                    using (Pen edge = new Pen(glow[i], 1.4f * u)) g.DrawRectangle(edge, x[i] * u, (30 - h[i]) * u, w[i] * u, h[i] * u);
                    // Windows start 3 units below the roof and repeat every 4 units while above y
                    // = 27: the 26-unit building has its roof at 4 and gets windows at 7, 11, 15,
                    // 19 and 23, the 12-unit one only at 21 and 25.
                    for (float y = 33 - h[i]; y < 27; y += 4) g.FillRectangle(lit, (x[i] + 2) * u, y * u, 2 * u, 1.6f * u);
                }
        });
    }

    // Langhals-Saurier im Profil
    public static Bitmap Dino(int size)
    {
        return Paint(size, delegate (Graphics g, float u)
        {
            using (SolidBrush skin = new SolidBrush(Color.FromArgb(110, 185, 80)))
            using (Pen neck = new Pen(Color.FromArgb(110, 185, 80), 4f * u))
            {
                // Round caps let the thick neck stroke blend into the body ellipse and the head
                // without square ends.
                neck.StartCap = neck.EndCap = LineCap.Round;
                g.FillEllipse(skin, 6 * u, 13 * u, 18 * u, 11 * u);
                g.DrawBezier(neck, 20 * u, 16 * u, 24 * u, 12 * u, 24 * u, 6 * u, 26 * u, 5 * u);
                g.FillEllipse(skin, 24 * u, 2 * u, 7 * u, 5 * u);
                g.FillPolygon(skin, Points(u, 8, 16, 1, 24, 10, 21));
                // Four legs stand at x = 8, 12, 16 and 20, each reaching from 21 down to 29, below
                // the body.
                for (int i = 0; i < 4; i++) g.FillRectangle(skin, (8 + i * 4) * u, 21 * u, 3 * u, 8 * u);
            }
            using (SolidBrush eye = new SolidBrush(Color.FromArgb(30, 40, 30))) g.FillEllipse(eye, 28 * u, 3.5f * u, 1.5f * u, 1.5f * u);
        });
    }

    // Gedimmte Kopie: grau und halb durchsichtig
    public static Bitmap Dim(Bitmap src)
    {
        // The source is only read; the caller keeps ownership of both the source and the returned
        // copy.
        Bitmap bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
        // Rows are the input R, G, B, A and bias, columns the output: every colour channel becomes
        // 0.3 R + 0.59 G + 0.11 B and alpha is multiplied by 0.45. An opaque pure red (255, 0, 0)
        // comes out as grey 76.5 at alpha about 115.
        ColorMatrix m = new ColorMatrix(new float[][] {
            new float[] { 0.3f, 0.3f, 0.3f, 0, 0 },
            new float[] { 0.59f, 0.59f, 0.59f, 0, 0 },
            new float[] { 0.11f, 0.11f, 0.11f, 0, 0 },
            new float[] { 0, 0, 0, 0.45f, 0 },
            new float[] { 0, 0, 0, 0, 1 } });
        using (Graphics g = Graphics.FromImage(bmp))
        using (ImageAttributes a = new ImageAttributes())
        {
            a.SetColorMatrix(m);
            // Source and destination rectangles are the same size, so the image is copied without
            // scaling and only the color matrix changes it.
            g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, a);
        }
        return bmp;
    }
}
