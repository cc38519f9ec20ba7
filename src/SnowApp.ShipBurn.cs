/*
 * Covers a burning ship with a row of nine flickering flame tongues. All outer tongues go into one
 * path and all cores into another, so each layer is filled with one call, red first and yellow on
 * top.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

// Flammen auf einem brennenden Schiff
partial class SnowApp
{
    void DrawBurn(Graphics g, Capital c, float x, float y, float w, double t)
    {
        using (GraphicsPath outer = new GraphicsPath())
        using (GraphicsPath core = new GraphicsPath())
        {
            float ft = (float)t;
            for (int i = 0; i < 9; i++)
            {
                // For i from 0 to 8 the tongues run from x - 0.42w to x + 0.42w in steps of
                // 0.105w, centred on x.
                float sx = x - w * 0.42f + i * w * 0.105f;
                float ph = i * 1.9f + c.Life;
                // The Min factor lets flames grow with BurnT: at BurnT 0 they have 0.3 of full
                // height, and they reach full height once BurnT is about 0.47.
                float hh = (24f + 12f * (float)Math.Sin(ft * 9f + ph)) * S * c.Scale * Math.Min(1f, c.BurnT * 1.5f + 0.3f);
                float tongueW = 22f * S * c.Scale;
                float sy = y + 6f * S * c.Scale;
                float fl = (float)(Math.Sin(ft * 4f + ph) * 6f * S);
                AddTongue(outer, sx, sy, tongueW, hh, fl);
                AddTongue(core, sx, sy, tongueW * 0.55f, hh * 0.62f, fl * 0.7f);
            }
            using (SolidBrush b = new SolidBrush(Color.FromArgb(215, 240, 70, 20))) g.FillPath(b, outer);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(235, 255, 190, 60))) g.FillPath(b, core);
        }
    }
}
