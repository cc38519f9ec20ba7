using System;
using System.Drawing;
using System.Drawing.Drawing2D;

internal partial class SnowApp
{
  /// <summary>
  /// Paints one preview hull for the variant v, centred vertically on cy and laid out along a span
  /// about 300 units wide that u scales to pixels. For example, u = 2 makes the span about 600
  /// pixels. Most variants of 22 or more go straight to DrawGeneratedHull. Most lower variants, and
  /// 47, first get a shared base bar from HullRect. The switch then draws each shape from the
  /// helpers HullRect, FillHull, Sphere and Glow, together with direct GDI+ calls that reuse the
  /// light, dark and edge colours or fixed ones. The random source r is read only by variants 11
  /// and 12, so it must be non-null for them, and the draw order puts later shapes on top.
  /// </summary>
  private void DrawGenHull(Graphics g, int v, float u, float cy, Color light, Color dark, Pen edge, Random r)
  {
    // This test runs before everything else, so 47 and the values equal to LinerDesign or
    // FireDesign are the only ones of 22 or more that reach the switch.
    if (v >= 22 && v != 47 && v != LinerDesign && v != FireDesign)
    {
      DrawGeneratedHull(g, v, u, cy, edge);
      return;
    }
    // Because && binds tighter than ||, this reads as (v below 20 and not 15 or 16) or v is 47. So
    // v = 5 gets the base bar under its spheres, while 15, 16, 20 and 21 draw their own full
    // bodies without it.
    if (v != 15 && v != 16 && v < 20 || v == 47) HullRect(g, 50f * u, cy - 5f * u, 215f * u, 10f * u, 4f * u, light, dark, edge);
    switch (v)
    {
      case 4:
      {
        using (GraphicsPath fin = new GraphicsPath())
        {
          // The two mirrored Beziers meet at the nose, x = 297. CloseFigure joins the tail ends,
          // so the outline forms one symmetric lens.
          fin.AddBezier(60f * u, cy - 9f * u, 140f * u, cy - 13f * u, 230f * u, cy - 8f * u, 297f * u, cy);
          fin.AddBezier(297f * u, cy, 230f * u, cy + 8f * u, 140f * u, cy + 13f * u, 60f * u, cy + 9f * u);
          fin.CloseFigure();
          FillHull(g, fin, new RectangleF(60f * u, cy - 13f * u, 237f * u, 26f * u), light, dark, edge);
        }
        // The fins are filled after the body, so they sit on top of its rear edge, one above and
        // one below the centre line.
        using (SolidBrush fin = new SolidBrush(Color.FromArgb(105, 115, 134)))
        {
          g.FillPolygon(fin, new PointF[] { new PointF(70f * u, cy - 10f * u), new PointF(62f * u, cy - 36f * u), new PointF(112f * u, cy - 11f * u) });
          g.FillPolygon(fin, new PointF[] { new PointF(70f * u, cy + 10f * u), new PointF(62f * u, cy + 36f * u), new PointF(112f * u, cy + 11f * u) });
        }
        break;
      }
      case 5:
        // Six equal spheres spaced 34 units apart, centred from x = 84 to x = 254. The glow lands
        // on the last one.
        for (int i = 0; i < 6; i++) Sphere(g, (84 + i * 34) * u, cy, 14 * u, 14 * u, light, dark, edge);
        Glow(g, 254f * u, cy, 5f * u);
        return;
      case 6:
        for (int i = 0; i < 8; i++)
        {
          // The block heights shrink by 4.5 units per block, from 50 to 18.5. Blocks are 31 wide
          // on a 27 step, so neighbours overlap by 4 units.
          float h = (50f - i * 4.5f) * u;
          HullRect(g, (62 + i * 27) * u, cy - h / 2f, 31f * u, h, 7f * u, light, dark, edge);
        }
        return;
      case 7:
        Sphere(g, 96f * u, cy, 30f * u, 30f * u, light, dark, edge);
        Sphere(g, 248f * u, cy, 24f * u, 24f * u, light, dark, edge);
        Glow(g, 248f * u, cy, 7f * u);
        return;
      case 8:
        foreach (float x in new float[] { 105f, 195f })
        {
          // Each ring is stroked twice on the same ellipse: a wide grey band, then a thin
          // highlight on top.
          using (Pen scar = new Pen(Color.FromArgb(125, 135, 152), 6f * u)) g.DrawEllipse(scar, (x - 16f) * u, cy - 35f * u, 32f * u, 70f * u);
          using (Pen hi = new Pen(Color.FromArgb(120, 230, 255), 1.3f * u)) g.DrawEllipse(hi, (x - 16f) * u, cy - 35f * u, 32f * u, 70f * u);
        }
        Sphere(g, 270f * u, cy, 20f * u, 12f * u, light, dark, edge);
        return;
      case 9:
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(150, 50, 110, 190)))
        using (Pen glass = new Pen(Color.FromArgb(170, 150, 235, 255), 1f * u))
        {
          // side flips the panel above (−1) or below (+1) the centre line, so one set of points
          // yields both mirrored panels.
          foreach (int side in new int[] { -1, 1 })
          {
            PointF[] top = new PointF[] { new PointF(95f * u, cy + side * 6f * u), new PointF(120f * u, cy + side * 38f * u), new PointF(215f * u, cy + side * 38f * u), new PointF(238f * u, cy + side * 6f * u) };
            g.FillPolygon(fill, top);
            g.DrawPolygon(glass, top);
            // Each slat runs from the inner edge, stepping 24 units from x = 95, to the outer
            // edge, stepping 18 units from x = 112. Slats 1 to 5 stay inside the trapezoid.
            for (int i = 1; i < 6; i++) g.DrawLine(glass, (95 + i * 24) * u, cy + side * 6f * u, (112 + i * 18) * u, cy + side * 38f * u);
          }
        }
        Sphere(g, 272f * u, cy, 20f * u, 10f * u, light, dark, edge);
        return;
      case 10:
        for (int i = 0; i < 5; i++)
        {
          float x = (85 + i * 44) * u;
          // Diamond heights peak at the middle one. For i = 0, 2 and 4 the height is 20, 34 and
          // 20. They are 52 wide on a 44 step, so they overlap by 8 units.
          float h = (34 - Math.Abs(i - 2) * 7) * u;
          float w = 26f * u;
          PointF[] pts = new PointF[] { new PointF(x - w, cy), new PointF(x, cy - h), new PointF(x + w, cy), new PointF(x, cy + h) };
          // The gradient box matches the diamond's bounds with one unit of margin. The 70-degree
          // angle tilts the shading from a pale upper colour to a deeper lower one.
          using (LinearGradientBrush fill = new LinearGradientBrush(new RectangleF(x - w, cy - h - 1, w * 2f, h * 2f + 2f), Color.FromArgb(235, 180, 245, 255), Color.FromArgb(235, 45, 105, 190), 70f)) g.FillPolygon(fill, pts);
          using (Pen line = new Pen(Color.FromArgb(200, 225, 250, 255), 1f * u)) { g.DrawPolygon(line, pts); g.DrawLine(line, x, cy - h, x, cy + h); }
        }
        return;
      case 11:
        for (int i = 0; i < 13; i++)
        {
          // Each of the 13 blocks draws one value from r, so the same seed rebuilds the same
          // skyline. Heights run from 8 up to, but not including, 34 units.
          float bh = (8f + (float)r.NextDouble() * 26f) * u;
          float x = (72 + i * 14) * u;
          HullRect(g, x, cy - 4f * u - bh, 12f * u, bh + 4f * u, 1.5f * u, light, dark, edge);
          using (SolidBrush win = new SolidBrush(Color.FromArgb(255, 225, 140)))
            for (float y = cy - 4f * u - bh + 3f * u; y < cy - 6f * u; y += 6f * u) g.FillRectangle(win, x + 4f * u, y, 3f * u, 2.5f * u);
        }
        // The ground bar is drawn last and starts at cy − 7u, so it covers the bottoms of the
        // blocks, which extend down to cy − 4u.
        HullRect(g, 58f * u, cy - 7f * u, 225f * u, 20f * u, 8f * u, light, dark, edge);
        return;
      case 12:
        HullRect(g, 62f * u, cy - 11f * u, 205f * u, 22f * u, 8f * u, light, dark, edge);
        using (Pen leg = new Pen(Color.FromArgb(150, 160, 178), 1.6f * u))
          for (int i = 0; i < 12; i++)
          {
            float x = (76 + i * 15) * u;
            // Each leg pair takes one random value from r. The lower leg is offset 7 units to the
            // right and is 0.7 times the length of the upper one.
            float dl = (14f + (float)r.NextDouble() * 18f) * u;
            g.DrawLine(leg, x, cy - 11f * u, x, cy - 11f * u - dl);
            g.DrawLine(leg, x + 7f * u, cy + 11f * u, x + 7f * u, cy + 11f * u + dl * 0.7f);
          }
        // GDI+ measures angles clockwise from the x-axis with y pointing down, so a 0-to-180 sweep
        // fills the lower half of the ellipse. Its flat edge sits at cy − 19u, just above the
        // glow.
        using (SolidBrush mono = new SolidBrush(Color.FromArgb(205, 215, 228))) g.FillPie(mono, 205f * u, cy - 36f * u, 42f * u, 34f * u, 0f, 180f);
        Glow(g, 226f * u, cy - 20f * u, 3f * u);
        return;
      case 13:
        HullRect(g, 54f * u, cy - 28f * u, 238f * u, 56f * u, 26f * u, light, dark, edge);
        using (Pen tube = new Pen(Color.FromArgb(225, 110, 235, 255), 3f * u))
          for (int i = 0; i < 5; i++) g.DrawLine(tube, (98 + i * 34) * u, cy - 26f * u, (98 + i * 34) * u, cy + 26f * u);
        // Nothing follows the switch, so break and return end the method alike.
        break;
      case 15:
      {
        using (GraphicsPath body = new GraphicsPath())
        {
          // Three Beziers and a straight base line trace the body from the tail round over the top
          // to the nose and back along the bottom. CloseFigure then joins the base to the start
          // point.
          body.AddBezier(8f * u, cy + 18f * u, 8f * u, cy - 8f * u, 70f * u, cy - 14f * u, 120f * u, cy - 16f * u);
          body.AddBezier(120f * u, cy - 16f * u, 190f * u, cy - 38f * u, 215f * u, cy - 14f * u, 292f * u, cy + 8f * u);
          body.AddBezier(292f * u, cy + 8f * u, 292f * u, cy + 20f * u, 280f * u, cy + 24f * u, 265f * u, cy + 24f * u);
          body.AddLine(265f * u, cy + 24f * u, 24f * u, cy + 24f * u);
          body.CloseFigure();
          FillHull(g, body, new RectangleF(8f * u, cy - 34f * u, 284f * u, 58f * u), Color.FromArgb(225, 70, 95), Color.FromArgb(105, 22, 48), edge);
        }
        using (GraphicsPath bubble = new GraphicsPath())
        {
          // The canopy is one closed curve: CloseFigure adds the straight chord back from x = 226
          // to x = 128.
          bubble.AddBezier(128f * u, cy - 14f * u, 165f * u, cy - 33f * u, 195f * u, cy - 26f * u, 226f * u, cy - 7f * u);
          bubble.CloseFigure();
          using (SolidBrush glass = new SolidBrush(Color.FromArgb(240, 95, 205, 240))) g.FillPath(glass, bubble);
        }
        using (Pen stripe = new Pen(Color.FromArgb(235, 130, 245, 255), 2f * u)) g.DrawLine(stripe, 28f * u, cy + 8f * u, 268f * u, cy + 8f * u);
        foreach (float x in new float[] { 66f, 228f })
        {
          // Each of the two pads draws a wide translucent ellipse first and a smaller opaque plate
          // over it. Both are filled below the body's base at cy + 24u.
          using (SolidBrush spout = new SolidBrush(Color.FromArgb(110, 40, 220, 255))) g.FillEllipse(spout, (x - 30f) * u, cy + 22f * u, 60f * u, 13f * u);
          using (SolidBrush plate = new SolidBrush(Color.FromArgb(235, 170, 245, 255))) g.FillEllipse(plate, (x - 20f) * u, cy + 24f * u, 40f * u, 6f * u);
        }
        using (SolidBrush headlight = new SolidBrush(Color.FromArgb(255, 255, 245, 190))) g.FillEllipse(headlight, 279f * u, cy + 7f * u, 10f * u, 5f * u);
        break;
      }
      case 16:
      {
        // The top edge runs from 26 to 296 and the bottom from 4 to 274. Both ends slant by the
        // same 22 units, giving a parallelogram.
        PointF[] pts = new PointF[] { new PointF(26f * u, cy - 16f * u), new PointF(296f * u, cy - 16f * u), new PointF(274f * u, cy + 10f * u), new PointF(4f * u, cy + 10f * u) };
        using (LinearGradientBrush body = new LinearGradientBrush(new RectangleF(0f, cy - 17f * u, 300f * u, 28f * u), light, dark, 90f)) g.FillPolygon(body, pts);
        g.DrawPolygon(edge, pts);
        using (SolidBrush melt = new SolidBrush(Color.FromArgb(52, 58, 74))) g.FillRectangle(melt, 4f * u, cy + 10f * u, 270f * u, 14f * u);
        using (Pen ridge = new Pen(Color.FromArgb(110, 40, 46, 60), 1f * u))
          for (int i = 1; i < 9; i++) g.DrawLine(ridge, (26 + i * 30) * u, cy - 16f * u, (4 + i * 30) * u, cy + 10f * u);
        using (Pen rail = new Pen(Color.FromArgb(230, 130, 245, 255), 1.6f * u)) g.DrawLine(rail, 12f * u, cy + 17f * u, 266f * u, cy + 17f * u);
        break;
      }
      case 17:
        // The hoop box is 72 wide from x = 141, so it is centred at x = 177 with radius 36. The
        // spokes and the hub sphere use that same centre.
        using (Pen hoop = new Pen(Color.FromArgb(150, 160, 178), 8f * u)) g.DrawEllipse(hoop, 141f * u, cy - 36f * u, 72f * u, 72f * u);
        using (Pen hi = new Pen(Color.FromArgb(120, 230, 255), 1.3f * u)) g.DrawEllipse(hi, 141f * u, cy - 36f * u, 72f * u, 72f * u);
        using (Pen spoke = new Pen(dark, 3f * u))
          for (int i = 0; i < 4; i++)
          {
            // The angles 0, 45, 90 and 135 degrees give four full-diameter lines, so eight spoke
            // ends meet the hoop.
            double a = i * Math.PI / 4.0;
            float dx = (float)Math.Cos(a) * 36f * u, dy = (float)Math.Sin(a) * 36f * u;
            g.DrawLine(spoke, 177f * u - dx, cy - dy, 177f * u + dx, cy + dy);
          }
        Sphere(g, 177f * u, cy, 11f * u, 11f * u, light, dark, edge);
        Sphere(g, 272f * u, cy, 20f * u, 10f * u, light, dark, edge);
        return;
      case 18:
        HullRect(g, 58f * u, cy - 21f * u, 232f * u, 42f * u, 15f * u, Color.FromArgb(235, 240, 248), Color.FromArgb(150, 160, 178), edge);
        // A 10-unit blue band is drawn first, then a 2-unit light line inside it at cy + 4u. This
        // order leaves blue edges on both sides of the line.
        using (SolidBrush stripe = new SolidBrush(Color.FromArgb(35, 75, 175))) g.FillRectangle(stripe, 66f * u, cy + 1f * u, 214f * u, 10f * u);
        using (SolidBrush stripe = new SolidBrush(Color.FromArgb(235, 240, 248))) g.FillRectangle(stripe, 66f * u, cy + 4f * u, 214f * u, 2f * u);
        using (SolidBrush pane = new SolidBrush(Color.FromArgb(55, 115, 165))) g.FillRectangle(pane, 238f * u, cy - 15f * u, 38f * u, 10f * u);
        using (Font f = new Font("Arial", 11f * u, FontStyle.Bold, GraphicsUnit.Pixel))
        using (SolidBrush text = new SolidBrush(Color.FromArgb(25, 55, 135))) g.DrawString("POLIZEI", f, text, 105f * u, cy - 17f * u);
        using (SolidBrush sirens = new SolidBrush(Color.FromArgb(60, 66, 80))) g.FillRectangle(sirens, 150f * u, cy - 28f * u, 40f * u, 7f * u);
        break;
      case 19:
        using (GraphicsPath f = new GraphicsPath())
        {
          // A seven-point outline with the nose at x = 297. Its widest point is at x = 120, where
          // it spans cy − 22u to cy + 24u.
          f.AddPolygon(new PointF[] { new PointF(56f * u, cy - 15f * u), new PointF(120f * u, cy - 22f * u), new PointF(250f * u, cy - 16f * u), new PointF(296f * u, cy + 2f * u), new PointF(250f * u, cy + 20f * u), new PointF(120f * u, cy + 24f * u), new PointF(56f * u, cy + 15f * u) });
          FillHull(g, f, new RectangleF(56f * u, cy - 22f * u, 240f * u, 46f * u), Color.FromArgb(112, 124, 92), Color.FromArgb(52, 60, 44), edge);
        }
        using (Pen seam = new Pen(Color.FromArgb(90, 30, 34, 26), 1f * u))
          for (int i = 0; i < 7; i++) g.DrawLine(seam, (88 + i * 28) * u, cy - 20f * u, (88 + i * 28) * u, cy + 22f * u);
        HullRect(g, 140f * u, cy - 36f * u, 42f * u, 16f * u, 2f * u, Color.FromArgb(100, 112, 84), Color.FromArgb(58, 66, 48), edge);
        using (Pen leg = new Pen(Color.FromArgb(58, 62, 58), 7f * u))
        using (SolidBrush wheel = new SolidBrush(Color.FromArgb(78, 86, 68)))
          foreach (float wx in new float[] { 92f, 206f, 240f }) { g.DrawLine(leg, wx * u, cy - 26f * u, (wx + 44f) * u, cy - 36f * u); g.FillPie(wheel, (wx - 12f) * u, cy - 33f * u, 24f * u, 24f * u, 180f, 180f); }
        break;
      case 20:
        // This call has four arguments, so 120 is the alpha of the pad's ellipse.
        using (SolidBrush pool = new SolidBrush(Color.FromArgb(120, 40, 220, 255))) g.FillEllipse(pool, 30f * u, cy + 16f * u, 240f * u, 13f * u);
        using (SolidBrush fin = new SolidBrush(Color.FromArgb(200, 205, 218)))
        {
          // The tail fins are drawn before the body so that the body covers their bases.
          g.FillPolygon(fin, new PointF[] { new PointF(16f * u, cy - 2f * u), new PointF(28f * u, cy - 30f * u), new PointF(48f * u, cy - 12f * u) });
          g.FillPolygon(fin, new PointF[] { new PointF(34f * u, cy - 6f * u), new PointF(44f * u, cy - 26f * u), new PointF(62f * u, cy - 14f * u) });
        }
        using (GraphicsPath f = new GraphicsPath())
        {
          // Four Beziers and one straight line close a rounded teardrop from the tail at x = 10 to
          // the nose at x = 297.
          f.AddBezier(10f * u, cy + 6f * u, 30f * u, cy - 16f * u, 120f * u, cy - 22f * u, 200f * u, cy - 18f * u);
          f.AddBezier(200f * u, cy - 18f * u, 255f * u, cy - 15f * u, 290f * u, cy - 6f * u, 297f * u, cy + 4f * u);
          f.AddBezier(297f * u, cy + 4f * u, 290f * u, cy + 16f * u, 250f * u, cy + 20f * u, 200f * u, cy + 20f * u);
          f.AddLine(200f * u, cy + 20f * u, 40f * u, cy + 20f * u);
          f.AddBezier(40f * u, cy + 20f * u, 22f * u, cy + 20f * u, 10f * u, cy + 14f * u, 10f * u, cy + 6f * u);
          f.CloseFigure();
          FillHull(g, f, new RectangleF(10f * u, cy - 22f * u, 287f * u, 42f * u), Color.FromArgb(250, 250, 253), Color.FromArgb(168, 175, 192), edge);
        }
        using (GraphicsPath cabin = new GraphicsPath())
        {
          cabin.AddBezier(72f * u, cy - 17f * u, 112f * u, cy - 35f * u, 192f * u, cy - 35f * u, 236f * u, cy - 15f * u);
          cabin.CloseFigure();
          using (LinearGradientBrush glass = new LinearGradientBrush(new RectangleF(72f * u, cy - 36f * u, 165f * u, 22f * u), Color.FromArgb(70, 95, 130), Color.FromArgb(12, 16, 28), 90f)) g.FillPath(glass, cabin);
        }
        using (Pen stripe = new Pen(Color.FromArgb(235, 215, 175, 80), 2f * u)) g.DrawBezier(stripe, 22f * u, cy + 6f * u, 100f * u, cy + 2f * u, 200f * u, cy + 2f * u, 290f * u, cy + 6f * u);
        // The same line is stroked wide and translucent, then narrow and bright. Round caps keep
        // both ends soft.
        using (Pen halo = new Pen(Color.FromArgb(85, 40, 225, 255), 6f * u)) using (Pen hi = new Pen(Color.FromArgb(245, 170, 248, 255), 1.5f * u))
        {
          halo.StartCap = halo.EndCap = hi.StartCap = hi.EndCap = LineCap.Round;
          g.DrawLine(halo, 40f * u, cy + 16f * u, 260f * u, cy + 16f * u);
          g.DrawLine(hi, 40f * u, cy + 16f * u, 260f * u, cy + 16f * u);
        }
        using (SolidBrush lamp = new SolidBrush(Color.FromArgb(245, 250, 255))) g.FillEllipse(lamp, 284f * u, cy - 1f * u, 10f * u, 4f * u);
        break;
      case 21:
      {
        // One point array serves both the body fill and, later, the red and neon outlines, so the
        // two stay aligned.
        PointF[] pts = new PointF[] { new PointF(10f * u, cy - 22f * u), new PointF(70f * u, cy - 14f * u), new PointF(150f * u, cy - 20f * u), new PointF(215f * u, cy - 12f * u), new PointF(296f * u, cy + 2f * u), new PointF(215f * u, cy + 14f * u), new PointF(150f * u, cy + 22f * u), new PointF(70f * u, cy + 16f * u), new PointF(10f * u, cy + 22f * u) };
        // The fins come first so the body, filled next, covers their inner edges.
        using (SolidBrush fin = new SolidBrush(Color.FromArgb(24, 25, 31)))
        {
          g.FillPolygon(fin, new PointF[] { new PointF(112f * u, cy - 17f * u), new PointF(146f * u, cy - 40f * u), new PointF(192f * u, cy - 15f * u) });
          g.FillPolygon(fin, new PointF[] { new PointF(112f * u, cy + 18f * u), new PointF(146f * u, cy + 38f * u), new PointF(192f * u, cy + 15f * u) });
        }
        using (GraphicsPath f = new GraphicsPath()) { f.AddPolygon(pts); FillHull(g, f, new RectangleF(10f * u, cy - 22f * u, 286f * u, 44f * u), Color.FromArgb(58, 60, 70), Color.FromArgb(10, 10, 14), edge); }
        using (Pen red = new Pen(Color.FromArgb(85, 255, 40, 50), 5f * u))
        using (Pen neon = new Pen(Color.FromArgb(245, 255, 80, 85), 1.4f * u))
        {
          // Round joins stop the 5-unit red stroke from spiking at the sharp nose vertex.
          red.LineJoin = neon.LineJoin = LineJoin.Round;
          g.DrawPolygon(red, pts);
          g.DrawPolygon(neon, pts);
          g.DrawLine(red, 40f * u, cy + 9f * u, 118f * u, cy + 9f * u);
          g.DrawLine(neon, 40f * u, cy + 9f * u, 118f * u, cy + 9f * u);
          g.DrawLine(red, 182f * u, cy + 4f * u, 270f * u, cy + 3f * u);
          g.DrawLine(neon, 182f * u, cy + 4f * u, 270f * u, cy + 3f * u);
        }
        using (Pen skull = new Pen(Color.FromArgb(235, 235, 228), 2.6f * u))
        {
          skull.StartCap = skull.EndCap = LineCap.Round;
          // The crossed bones are drawn before the skull, so the skull and jaw painted next lie
          // over them.
          g.DrawLine(skull, 132f * u, cy + 13f * u, 164f * u, cy + 18f * u);
          g.DrawLine(skull, 164f * u, cy + 13f * u, 132f * u, cy + 18f * u);
        }
        using (SolidBrush white = new SolidBrush(Color.FromArgb(240, 240, 235)))
        {
          g.FillEllipse(white, 137f * u, cy - 15f * u, 22f * u, 21f * u);
          g.FillRectangle(white, 142f * u, cy + 3f * u, 12f * u, 8f * u);
        }
        using (SolidBrush black = new SolidBrush(Color.FromArgb(14, 14, 18)))
        {
          g.FillEllipse(black, 141f * u, cy - 9f * u, 6f * u, 7f * u);
          g.FillEllipse(black, 149f * u, cy - 9f * u, 6f * u, 7f * u);
          g.FillPolygon(black, new PointF[] { new PointF(148f * u, cy - 2f * u), new PointF(146f * u, cy + 2f * u), new PointF(150f * u, cy + 2f * u) });
          // Three 1-unit bars at x = 144.5, 147.5 and 150.5 split the 12-unit jaw into teeth.
          for (int i = 0; i < 3; i++) g.FillRectangle(black, (144.5f + i * 3) * u, cy + 5f * u, 1f * u, 6f * u);
        }
        break;
      }
      case FireDesign:
        // The dark block at the left is drawn first, and the main body starting at x = 44 overlaps
        // it by 6 units.
        HullRect(g, 8f * u, cy - 24f * u, 42f * u, 48f * u, 6f * u, Color.FromArgb(60, 42, 38), Color.FromArgb(22, 14, 14), edge);
        HullRect(g, 44f * u, cy - 19f * u, 214f * u, 38f * u, 12f * u, Color.FromArgb(214, 60, 30), Color.FromArgb(82, 18, 14), edge);
        using (SolidBrush stripe = new SolidBrush(Color.FromArgb(250, 190, 40)))
          for (int i = 0; i < 6; i++) g.FillPolygon(stripe, new PointF[] { new PointF((64 + i * 30) * u, cy + 18f * u), new PointF((76 + i * 30) * u, cy - 7f * u), new PointF((90 + i * 30) * u, cy + 18f * u) });
        foreach (float x in new float[] { 92f, 140f, 188f })
          HullRect(g, x * u, cy - 35f * u, 34f * u, 15f * u, 7f * u, Color.FromArgb(235, 165, 45), Color.FromArgb(120, 62, 18), edge);
        HullRect(g, 252f * u, cy - 11f * u, 26f * u, 22f * u, 4f * u, Color.FromArgb(80, 84, 94), Color.FromArgb(28, 30, 38), edge);
        HullRect(g, 276f * u, cy - 6f * u, 21f * u, 12f * u, 2f * u, Color.FromArgb(150, 155, 165), Color.FromArgb(55, 58, 68), edge);
        Glow(g, 294f * u, cy, 3.5f * u);
        return;
      case LinerDesign:
        // The translucent ellipse under the hull is filled first so everything after it draws on
        // top.
        using (SolidBrush rails = new SolidBrush(Color.FromArgb(115, 60, 190, 255))) g.FillEllipse(rails, 22f * u, cy + 27f * u, 256f * u, 12f * u);
        foreach (float x in new float[] { 90f, 125f, 160f, 195f })
        {
          PointF[] arm = new PointF[] { new PointF((x - 8f) * u, cy - 12f * u), new PointF((x - 12f) * u, cy - 36f * u), new PointF((x + 3f) * u, cy - 36f * u), new PointF((x + 7f) * u, cy - 12f * u) };
          using (SolidBrush fin = new SolidBrush(Color.FromArgb(30, 31, 38))) g.FillPolygon(fin, arm);
          using (SolidBrush tip = new SolidBrush(Color.FromArgb(25, 25, 30))) g.FillRectangle(tip, (x - 12f) * u, cy - 36f * u, 15f * u, 6f * u);
          using (Pen glow = new Pen(Color.FromArgb(235, 90, 225, 255), 1.3f * u)) g.DrawLine(glow, (x - 11.5f) * u, cy - 29f * u, (x + 3.5f) * u, cy - 29f * u);
        }
        using (Pen strut = new Pen(Color.FromArgb(150, 150, 160), 1.6f * u))
        {
          g.DrawLine(strut, 48f * u, cy - 2f * u, 42f * u, cy - 38f * u);
          g.DrawLine(strut, 252f * u, cy - 2f * u, 246f * u, cy - 38f * u);
          g.DrawLine(strut, 42f * u, cy - 38f * u, 246f * u, cy - 38f * u);
        }
        // The gradient box spans the full 300-unit width, so the shading runs only top to bottom
        // across the narrower pod.
        using (LinearGradientBrush pod = new LinearGradientBrush(new RectangleF(0f, cy - 15f * u, 300f * u, 19f * u), Color.FromArgb(52, 54, 64), Color.FromArgb(20, 21, 28), 90f)) g.FillRectangle(pod, 58f * u, cy - 12f * u, 186f * u, 15f * u);
        using (GraphicsPath f = new GraphicsPath())
        {
          // The body outline rises to a raised prow at x = 297 and drops to a flat bottom at cy +
          // 30u.
          f.AddPolygon(new PointF[] { new PointF(10f * u, cy), new PointF(286f * u, cy - 3f * u), new PointF(297f * u, cy - 11f * u), new PointF(278f * u, cy + 30f * u), new PointF(24f * u, cy + 30f * u) });
          FillHull(g, f, new RectangleF(10f * u, cy - 11f * u, 287f * u, 41f * u), Color.FromArgb(48, 50, 60), Color.FromArgb(14, 14, 20), edge);
        }
        using (SolidBrush skirt = new SolidBrush(Color.FromArgb(150, 40, 40))) g.FillRectangle(skirt, 26f * u, cy + 25f * u, 250f * u, 5f * u);
        using (Pen glow = new Pen(Color.FromArgb(90, 60, 200, 255), 5f * u)) using (Pen hi = new Pen(Color.FromArgb(245, 150, 235, 255), 1.4f * u)) { g.DrawLine(glow, 16f * u, cy + 3f * u, 284f * u, cy + 1f * u); g.DrawLine(hi, 16f * u, cy + 3f * u, 284f * u, cy + 1f * u); }
        using (SolidBrush warm = new SolidBrush(Color.FromArgb(255, 225, 140)))
        {
          // There are 36 dots per row on a 7-unit step, the first row from x = 28 to 273. The
          // second row is shifted 4 units so the dots stagger.
          for (int i = 0; i < 36; i++) g.FillEllipse(warm, (28 + i * 7) * u, cy + 8f * u, 2.6f * u, 2.6f * u);
          for (int i = 0; i < 36; i++) g.FillEllipse(warm, (32 + i * 7) * u, cy + 15f * u, 2.6f * u, 2.6f * u);
        }
        using (SolidBrush cool = new SolidBrush(Color.FromArgb(70, 130, 190)))
          for (int i = 0; i < 25; i++) g.FillRectangle(cool, (64 + i * 7) * u, cy - 8f * u, 4f * u, 5f * u);
        break;
      case 47:
        // This bar is drawn over the shared base bar that the earlier test also gives 47, so the
        // two overlap.
        HullRect(g, 58f * u, cy - 11f * u, 188f * u, 22f * u, 10f * u, light, dark, edge);
        using (Pen maker = new Pen(Color.FromArgb(150, 160, 178), 3f * u))
        {
          g.DrawLine(maker, 240f * u, cy - 6f * u, 294f * u, cy - 6f * u);
          g.DrawLine(maker, 240f * u, cy + 6f * u, 294f * u, cy + 6f * u);
        }
        Glow(g, 150f * u, cy, 5f * u);
        return;
      default:
        // The default covers any variant without a case, such as 0 to 3 and 14.
        using (GraphicsPath f = new GraphicsPath())
        {
          // Both Beziers share their ends at x = 258. The outer one bulges to x = 95 and the inner
          // one only to x = 165, so the closed path is a crescent open to the right.
          f.AddBezier(258f * u, cy - 37f * u, 95f * u, cy - 45f * u, 95f * u, cy + 45f * u, 258f * u, cy + 37f * u);
          f.AddBezier(258f * u, cy + 37f * u, 165f * u, cy + 20f * u, 165f * u, cy - 20f * u, 258f * u, cy - 37f * u);
          f.CloseFigure();
          FillHull(g, f, new RectangleF(95f * u, cy - 40f * u, 165f * u, 80f * u), light, dark, edge);
        }
        Glow(g, 232f * u, cy, 9f * u);
        break;
    }
  }
}
