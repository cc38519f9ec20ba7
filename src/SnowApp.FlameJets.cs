/*
 * Draws a layered flame jet behind every ship whose JetOn flag is set, animated by the time t.
 * Each jet is drawn in a coordinate system moved to the ship and turned to its jet angle, and is
 * built from three nested tongue shapes that shrink in width and length, filled from a dim red
 * outer layer to a pale yellow core.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

// Motorflammen ziehen sich langgestreckt nach hinten
partial class SnowApp
{
    void DrawFlameJets(Graphics g, double t)
    {
        foreach (Capital c in ships)
        {
            if (!c.JetOn) continue;
            // The jet's base lies half a scaled sprite width from the ship's X, on the side given
            // by Dir.
            float baseX = c.X + c.Dir * shipSpr[c.V, 0].Width * c.Scale * 0.5f;
            // The length swings between 350 and 430 before scaling by S.
            float len = (390f + 40f * (float)Math.Sin(t * 19.0)) * S;
            float width = 46f * S;
            g.TranslateTransform(baseX, c.Y);
            g.RotateTransform(c.JetA + 90f);
            using (GraphicsPath outer = new GraphicsPath())
            using (GraphicsPath mid = new GraphicsPath())
            using (GraphicsPath core = new GraphicsPath())
            {
                float fl = (float)(Math.Sin(t * 13.0) * 10.0 * S);
                AddTongue(outer, 0, 0, width, len, fl);
                AddTongue(mid, 0, 0, width * 0.62f, len * 0.74f, fl * 0.7f);
                AddTongue(core, 0, 0, width * 0.30f, len * 0.45f, fl * 0.40f);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(205, 235, 65, 20))) g.FillPath(b, outer);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(225, 255, 150, 30))) g.FillPath(b, mid);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(240, 255, 238, 150))) g.FillPath(b, core);
            }
            // Translate and rotate accumulate on g, so the transform must be reset before the next
            // ship; this also clears any transform the caller had set.
            g.ResetTransform();
        }
    }
}
