/*
 * Draws the aquarium pieces (a sand band with floor decorations, food pellets, bubbles and
 * animated fish) and runs animations for other programs' windows, driven by Win32 event hooks.
 * OnWinEvent starts minimize and close effects at once, and queues restore and open effects in
 * pendingFx until ProcessPendingFx finds them due. TrackWinFxState and SwapWinFxState keep two
 * generations of per-window state, so a maximize or restore is noticed when a window's maximized
 * flag differs between passes. UpdateSnapshot keeps a recent capture of the foreground window for
 * the minimize effect to use. At most six effects are started while six are running, and switching
 * the feature off disposes all of them.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;

internal partial class SnowApp
{
    #region Boden

    /// <summary>
    /// Paints a sand band ending at fl.FloorY, then each weed according to Kind: 0 is three swaying
    /// blades, 1 a branched stick, 2 a shaded ellipse, and any other value a half disc with ribs; t
    /// drives the sway through Math.Sin.
    /// </summary>
    void DrawFloor(Graphics g, FloorInfo fl, double t)
    {
        float top = fl.FloorY;
        // The gradient rectangle starts 7 units above the floor line and the fill starts 6 above
        // it, so the band fades from almost transparent at its top edge to mostly opaque where it
        // meets the floor line.
        using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(fl.Screen.Left, top - 7*S, fl.Screen.Width, 8*S),
            Color.FromArgb(0,230,205,150), Color.FromArgb(200,225,200,145), 90))
            g.FillRectangle(b, fl.Screen.Left, top-6*S, fl.Screen.Width, 6*S);
        foreach (Weed w in fl.Weeds)
        {
            if (w.Kind == 0)
            {
                for (int b = 0; b < 3; b++)
                {
                    // Blades b = 0, 1, 2 sit 5·S left of, at, and 5·S right of w.X; the middle one
                    // gets full height and the side ones 75 %.
                    float x0 = w.X + (b-1)*5*S;
                    float h = w.H * (b==1?1f:0.75f);
                    int segs = 7;
                    PointF[] le = new PointF[segs+1], ri = new PointF[segs+1];
                    for (int i=0;i<=segs;i++)
                    {
                        float f = i / (float)segs;
                        // Sway grows with f, so the root (f = 0) stays planted and only the tip
                        // swings, by up to 9·S; adding b gives each blade its own phase.
                        float sway = (float)Math.Sin(t*1.4 + w.Phase + b + f*2.2)*9*S*f;
                        // Half-width tapers from 3.2·S at the root to 0.15 of that at the tip (1 -
                        // 0.85).
                        float hw = 3.2f*S*(1 - f*0.85f);
                        float cx = x0 + sway;
                        float cy = top - h*f;
                        le[i] = new PointF(cx - hw, cy);
                        // The right edge is stored in reverse, so the two curves run up the left
                        // side and down the right, forming one outline that CloseFigure turns into
                        // a fillable shape.
                        ri[segs-i] = new PointF(cx + hw, cy);
                    }
                    using (GraphicsPath p = new GraphicsPath())
                    {
                        p.AddCurve(le); p.AddCurve(ri); p.CloseFigure();
                        using (SolidBrush br = new SolidBrush(Color.FromArgb(215, w.C))) g.FillPath(br, p);
                    }
                }
            }
            else if (w.Kind == 1)
            {
                using (Pen pen = new Pen(Color.FromArgb(225, w.C), 3.2f*S))
                {
                    pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                    float h = w.H;
                    // A trunk from the floor to height h, two side branches leaving at 40 % and 55
                    // % of h and reaching 0.35·h sideways, and one short twig.
                    g.DrawLine(pen, w.X, top, w.X, top - h);
                    g.DrawLine(pen, w.X, top - h*0.4f, w.X - h*0.35f, top - h*0.8f);
                    g.DrawLine(pen, w.X, top - h*0.55f, w.X + h*0.35f, top - h*0.95f);
                    g.DrawLine(pen, w.X - h*0.2f, top - h*0.62f, w.X - h*0.15f, top - h*0.95f);
                }
            }
            else if (w.Kind == 2)
            {
                // The ellipse is 1.6·H tall but starts only H above the floor line, so its lower
                // 0.6·H lies below the floor line.
                using (LinearGradientBrush gb = new LinearGradientBrush(
                    new RectangleF(w.X - w.H*1.6f, top - w.H, w.H*3.2f, w.H+1),
                    Color.FromArgb(240,150,155,165), Color.FromArgb(240,85,90,100), 70))
                    g.FillEllipse(gb, w.X - w.H*1.5f, top - w.H, w.H*3f, w.H*1.6f);
            }
            else
            {
                // FillPie from 180° sweeping 180° gives the upper half of a circle of radius H
                // centred on the floor line.
                using (SolidBrush br = new SolidBrush(Color.FromArgb(240, w.C)))
                    g.FillPie(br, w.X - w.H, top - w.H, w.H*2, w.H*2, 180, 180);
                using (Pen p = new Pen(Color.FromArgb(160,200,160,130), Math.Max(1f,0.8f*S)))
                    for (int i=1;i<5;i++)
                    {
                        // i runs 1 to 4, so the ribs avoid the flat edges: i = 1 gives 1.2π, where
                        // cos and sin are both negative, pointing up and to the left in screen
                        // coordinates.
                        double ang = Math.PI + i*Math.PI/5;
                        g.DrawLine(p, w.X, top, w.X + (float)Math.Cos(ang)*w.H, top + (float)Math.Sin(ang)*w.H);
                    }
            }
        }
    }

    #endregion

    void DrawFood(Graphics g, Food fd)
    {
        // An oval 3.2·S wide and 2.4·S tall centred on the food position.
        using (SolidBrush b = new SolidBrush(Color.FromArgb(230, 200, 120, 60)))
            g.FillEllipse(b, fd.X - 1.6f*S, fd.Y - 1.2f*S, 3.2f*S, 2.4f*S);
    }

    #region Luftblasen

    void DrawBubbles(Graphics g)
    {
        using (Pen p = new Pen(Color.FromArgb(170, 210, 240, 255), Math.Max(1f, 0.9f*S)))
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, 200, 235, 255)))
        using (SolidBrush hi = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
        {
            foreach (Bubble b in bubbles)
            {
                // Each bubble is a faint filled disc, an outline, and a small highlight.
                g.FillEllipse(fill, b.X - b.R, b.Y - b.R, b.R*2, b.R*2);
                g.DrawEllipse(p, b.X - b.R, b.Y - b.R, b.R*2, b.R*2);
                // The highlight spans X - 0.5R to X and Y - 0.6R to Y - 0.2R, so it sits in the
                // bubble's upper-left quarter.
                g.FillEllipse(hi, b.X - b.R*0.5f, b.Y - b.R*0.6f, b.R*0.50f, b.R*0.4f);
            }
        }
    }

    #endregion

    #region Fische

    /// <summary>
    /// Scales the color's own alpha by a/255 instead of replacing it; for example fin alpha 220
    /// with a = 128 gives 220·128/255 = 110 after integer division, while a = 255 leaves c.A
    /// unchanged.
    /// </summary>
    static Color Alpha(Color c, int a) { return Color.FromArgb(a * c.A / 255, c.R, c.G, c.B); }

    /// <summary>
    /// Draws in a local frame whose origin is the fish position and whose nose points to +x at (18,
    /// 0); alpha fades every part, and the transform saved first is restored at the end.
    /// </summary>
    void DrawFish(Graphics g, Fish f, int alpha)
    {
        float sp = (float)Math.Sqrt(f.Vx*f.Vx + f.Vy*f.Vy);
        // The horizontal speed is raised to at least 10 before atan2, so slow or vertical motion
        // cannot tip the fish upright, and only 60 % of the angle is used; Vx = 0, Vy = 10 gives
        // atan2(10, 10) = 45°, then 27°.
        float targetDeg = (float)(Math.Atan2(f.Vy, Math.Max(10f, Math.Abs(f.Vx))) * 180 / Math.PI) * 0.6f;
        // Wiggle amplitude is 0.5, plus up to 0.5 more as speed approaches 150·S, plus f.Wiggle,
        // all multiplied by the sine of f.Phase.
        float wig = (float)Math.Sin(f.Phase) * (0.5f + Math.Min(1f, sp/(150f*S))*0.5f + f.Wiggle);
        GraphicsState st = g.Save();
        g.TranslateTransform(f.X, f.Y);
        // Facing values closer to zero than 0.15 are pushed out to ±0.15, so the horizontal scale
        // never reaches zero during a turn; a Facing of exactly 0 counts as positive.
        float fac = Math.Abs(f.Facing) < 0.15f ? (f.Facing < 0 ? -0.15f : 0.15f) : f.Facing;
        g.ScaleTransform(fac * f.Size, f.Size);
        g.RotateTransform(targetDeg);

        Color body, dark, fin, stripe;
        // halfH is half the body height in local units; type 2 raises it to 12 and the default
        // type lowers it to 6.
        float halfH = 9f;
        switch (f.Type)
        {
            case 0: // Clownfisch
                body = Color.FromArgb(255,245,120,30); dark = Color.FromArgb(255,255,160,60); fin = body; stripe = body; break;
            case 1: // Doktorfisch
                body = Color.FromArgb(255,40,90,210); dark = Color.FromArgb(255,70,140,240); fin = Color.FromArgb(255,255,210,40); stripe = Color.FromArgb(255,30,60,160); break;
            case 2: // Schmetterlingsfisch
                body = Color.FromArgb(255,250,215,40); dark = Color.FromArgb(255,255,240,110); fin = body; stripe = Color.FromArgb(255,240,190,20); halfH = 12; break;
            case 3: // Segelfisch
                body = Color.FromArgb(255,245,150,40); dark = Color.FromArgb(255,255,200,90);
                fin = Color.FromArgb(220,255,170,70); stripe = fin; break;
            case 4:
                body = Color.FromArgb(255,170,70,200); dark = Color.FromArgb(255,230,120,220); fin = Color.FromArgb(230,120,60,210); stripe = fin; break;
            default: // Neon-Tetra
                body = Color.FromArgb(255,60,170,255); dark = Color.FromArgb(255,120,230,255); fin = Color.FromArgb(220,120,200,255); stripe = fin; halfH = 6; break;
        }
        // Tail length: 15 for type 3, otherwise 10.
        float tailLen = f.Type == 3 ? 15f : 10f;
        // Schwanz (hinten, links)
        using (GraphicsPath pf = new GraphicsPath())
        {
            // Only the tail tips move by wig·4, so the tail flaps while its joint at (-12, 0)
            // stays fixed to the body.
            float ty = wig*4f;
            pf.AddPolygon(new PointF[]{ new PointF(-12, 0), new PointF(-12-tailLen, -tailLen*0.8f+ty),
                new PointF(-12-tailLen*0.7f, ty), new PointF(-12-tailLen, tailLen*0.8f+ty) });
            using (SolidBrush b = new SolidBrush(Alpha(fin, alpha))) g.FillPath(b, pf);
        }
        // Rückenflosse
        using (GraphicsPath pd = new GraphicsPath())
        {
            pd.AddPolygon(new PointF[]{ new PointF(-6, -halfH*0.8f), new PointF(2, -halfH*1.55f), new PointF(7, -halfH*0.8f) });
            using (SolidBrush b = new SolidBrush(Alpha(stripe, alpha))) g.FillPath(b, pd);
        }
        // Körper
        using (GraphicsPath pb = new GraphicsPath())
        {
            // The body runs from the nose at (18, 0) along a top curve to a flat tail end at x =
            // -13, 0.7·halfH tall, and back along a mirrored bottom curve.
            pb.AddBezier(18,0, 16,-halfH, 0,-halfH*1.05f, -13,-halfH*0.35f);
            pb.AddLine(-13,-halfH*0.35f, -13, halfH*0.35f);
            pb.AddBezier(-13,halfH*0.35f, 0,halfH*1.05f, 16,halfH, 18,0);
            pb.CloseFigure();
            using (LinearGradientBrush lb = new LinearGradientBrush(
                new RectangleF(-14, -halfH-1, 33, halfH*2+2), Alpha(dark, alpha), Alpha(body, alpha), 90))
                g.FillPath(lb, pb);
            // Types 0, 1 and 5 get markings clipped to the body outline, so shapes drawn larger
            // than the body end at its edge; the else branch below is reached only by type 5.
            if (f.Type == 0 || f.Type == 1 || f.Type == 5)
            {
                Region oldClip = g.Clip;
                // The previous clip is put back afterwards, so the fin and eye drawn next are not
                // cut to the body outline.
                g.SetClip(pb, CombineMode.Intersect);
                if (f.Type == 0)
                {
                    using (SolidBrush w = new SolidBrush(Color.FromArgb(alpha, 255, 255, 255)))
                    using (Pen bp = new Pen(Color.FromArgb(alpha, 30, 30, 30), 1.2f))
                    {
                        // Three white bands centred at x = 9, -1 and -10, each 5 wide and
                        // 2.4·halfH tall with dark edge lines; they overshoot the body and the
                        // clip trims them. These markings use alpha directly, not through Alpha.
                        foreach (float x0 in new float[]{ 9, -1, -10 })
                        {
                            g.FillRectangle(w, x0 - 2.5f, -halfH*1.2f, 5, halfH*2.4f);
                            g.DrawLine(bp, x0-2.5f, -halfH*1.2f, x0-2.5f, halfH*1.2f);
                            g.DrawLine(bp, x0+2.5f, -halfH*1.2f, x0+2.5f, halfH*1.2f);
                        }
                    }
                }
                else if (f.Type == 1)
                {
                    // A dark ellipse over the upper half of the body.
                    using (SolidBrush d = new SolidBrush(Color.FromArgb(alpha, 20, 25, 50)))
                        g.FillEllipse(d, -8f, -halfH*0.9f, 20, halfH*0.9f);
                }
                else // Neon-Tetra: roter Leuchtstreifen im Bauch
                {
                    // A red band from the tail end forward 18 units, lying just below the centre
                    // line.
                    using (SolidBrush r = new SolidBrush(Color.FromArgb(alpha, 240, 50, 70)))
                        g.FillRectangle(r, -13f, 1f, 18f, halfH);
                }
                g.Clip = oldClip;
                oldClip.Dispose();
            }
        }
        // Brustflosse (seitlich, Wackeln)
        using (SolidBrush fn = new SolidBrush(Alpha(stripe, Math.Min(alpha, 200))))
        {
            // The fin tip's y follows wig, so the fin flaps in step with the tail.
            float fy = 2 + wig*1.2f;
            g.FillPolygon(fn, new PointF[]{ new PointF(5, 1f), new PointF(-2, fy+5), new PointF(1, 1) });
        }
        // Auge (vorne)
        using (SolidBrush w = new SolidBrush(Color.FromArgb(alpha,255,255,255))) g.FillEllipse(w, 9.5f, -4.5f, 5, 5);
        // The pupil lies inside the white of the eye (x 9.5 to 14.5), shifted toward the nose.
        using (SolidBrush pupil = new SolidBrush(Color.FromArgb(alpha, 15,15,20))) g.FillEllipse(pupil, 11.3f, -3.3f, 2.6f, 2.6f);
        // Pairs with the Save above; no path in this method returns between the two.
        g.Restore(st);
    }

    #endregion

    #region Fenster-Effekte (Theme-Zierde)
    // Eigenständige Animationen für Minimieren/Maximieren/Schließen/Öffnen von
    // Anwendungsfenstern.

    const int WS_EX_TRANSPARENT = 0x20;
    const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016, EVENT_SYSTEM_MINIMIZEEND = 0x0017;
    const uint EVENT_OBJECT_SHOW = 0x8002, EVENT_OBJECT_HIDE = 0x8003;
    const uint WINEVENT_OUTOFCONTEXT = 0x0000, WINEVENT_SKIPOWNPROCESS = 0x0002;
    const int OBJID_WINDOW = 0;
    const uint GA_ROOT = 2;

    public bool WinFxOn { get { return winFx; } }

    /// <summary>
    /// Switching off disposes every running effect and drops queued ones, so nothing keeps drawing;
    /// the setting is then saved and the tray menu and theme window are refreshed when they exist.
    /// </summary>
    public void SetWinFx(bool on)
    {
        winFx = on;
        if (!on)
        {
            foreach (Fx f in fxList) f.Dispose();
            fxList.Clear(); fxParts.Clear(); pendingFx.Clear();
        }
        SaveSettings();
        if (tray != null) UpdateMenuChecks();
        if (themeWin != null && !themeWin.IsDisposed) themeWin.RefreshState();
    }

    void InstallWinEventHooks()
    {
        // The delegate is kept in a field so it stays alive for as long as the native hooks may
        // call it.
        winEventProc = OnWinEvent;
        // One hook covers the minimize start/end range and the other the object show/hide range;
        // with WINEVENT_OUTOFCONTEXT the callback arrives through this thread's message loop, and
        // events from this process are skipped.
        weHook1 = Native.SetWinEventHook(EVENT_SYSTEM_MINIMIZESTART, EVENT_SYSTEM_MINIMIZEEND, IntPtr.Zero, winEventProc, 0, 0, WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);
        weHook2 = Native.SetWinEventHook(EVENT_OBJECT_SHOW, EVENT_OBJECT_HIDE, IntPtr.Zero, winEventProc, 0, 0, WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);
    }

    void UninstallWinEventHooks()
    {
        if (weHook1 != IntPtr.Zero) Native.UnhookWinEvent(weHook1);
        if (weHook2 != IntPtr.Zero) Native.UnhookWinEvent(weHook2);
    }

    void OnWinEvent(IntPtr hook, uint ev, IntPtr h, int idObj, int idChild, uint thread, uint time)
    {
        // Only whole-window events count (OBJID_WINDOW, child 0); null handles, this app's own
        // window, and everything while the feature is off are ignored.
        if (!winFx || idObj != OBJID_WINDOW || idChild != 0 || h == IntPtr.Zero || h == hwnd)
            return;
        // With six effects running, new events are dropped, not queued.
        if (fxList.Count >= 6) return;
        try
        {
            double now = sw.Elapsed.TotalSeconds;
            if (ev == EVENT_SYSTEM_MINIMIZESTART)
            {
                // Only windows seen as capped in the previous tracking pass get a minimize effect.
                if (cappedPrev.Contains(h)) StartMinimizeFx(h);
            }
            else if (ev == EVENT_SYSTEM_MINIMIZEEND)              // Wiederherstellen: verzögert
            {
                // Restore (Kind 1) and open (Kind 0) are queued 0.15 and 0.10 time units ahead, so
                // the window's rectangle is read only when ProcessPendingFx handles them; Kind 1
                // becomes its restored flag.
                PendingFx pf = new PendingFx { H = h, At = now + 0.15, Kind = 1 };
                pendingFx.Add(pf);
            }
            else if (ev == EVENT_OBJECT_SHOW)                      // öffnen: verzögert
            {
                if (IsFxAppWindow(h))
                {
                    PendingFx pf = new PendingFx { H = h, At = now + 0.10, Kind = 0 };
                    pendingFx.Add(pf);
                }
            }
            else if (ev == EVENT_OBJECT_HIDE)                     // schließen
            {
                // Counts as a close only when the tracked window is now neither visible nor
                // minimized; its rectangle comes from prevRects, the last pass's stored bounds,
                // shifted by virt into surface coordinates.
                if (cappedPrev.Contains(h) && !Native.IsIconic(h) && !Native.IsWindowVisible(h))
                {
                    Rectangle r;
                    if (prevRects.TryGetValue(h, out r))
                    {
                        r.Offset(-virt.X, -virt.Y);
                        if (OkForFx(r)) StartCloseFx(r);
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Accepts only visible, non-minimized top-level windows that are neither tool windows nor
    /// click-through, have a title, and are not the desktop or taskbar shell windows listed.
    /// </summary>
    bool IsFxAppWindow(IntPtr h)
    {
        if (!Native.IsWindowVisible(h) || Native.IsIconic(h)) return false;
        if (Native.GetAncestor(h, GA_ROOT) != h) return false;   // nur eigenständige Fenster
        int ex = Native.GetWindowLong(h, Native.GWL_EXSTYLE);
        if ((ex & Native.WS_EX_TOOLWINDOW) != 0 || (ex & WS_EX_TRANSPARENT) != 0) return false;
        if (Native.GetWindowTextLength(h) == 0) return false;    // ohne Titel: Popups/Eingabeaufforderungen, keine App-Fenster
        string cls = ClassName(h);
        if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd")
            return false;
        return true;
    }

    bool OkForFx(Rectangle surfRect)
    {
        // surfRect is in surface coordinates; a 100×300 window fails here on width, as does
        // anything under 70 tall.
        if (surfRect.Width < 120 || surfRect.Height < 70) return false;
        if (surfRect.Left < -20000 || surfRect.Top < -20000) return false;
        if (!fsRect.IsEmpty)
        {
            // fsRect is stored in screen coordinates and is shifted the same way before the
            // overlap test; any overlap blocks the effect.
            Rectangle fs = fsRect; fs.Offset(-virt.X, -virt.Y);
            if (fs.IntersectsWith(surfRect)) return false;
        }
        return true;
    }

    Rectangle ScreenRectOf(IntPtr h)
    {
        Native.RECT r;
        // A nonzero result from DwmGetWindowAttribute means the query failed, and GetWindowRect
        // fills r instead.
        if (Native.DwmGetWindowAttribute(h, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf(typeof(Native.RECT))) != 0) Native.GetWindowRect(h, out r);
        return Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
    }

    void TrackWinFxState(Win w)
    {
        // Runs once per tracked window per pass; taskbars and windows that are not capped are left
        // out of both sets.
        if (!w.Capped || w.Taskbar) return;
        cappedNew.Add(w.H);
        bool was;
        // An effect starts only when the window was seen in the previous pass with a different
        // maximized flag, so a window's first sighting never animates; false then true starts the
        // maximize effect.
        if (zoomPrev.TryGetValue(w.H, out was) && was != w.Maximized && winFx && fxList.Count < 6)
        {
            Rectangle r = w.R; r.Offset(-virt.X, -virt.Y);
            if (OkForFx(r))
            {
                if (w.Maximized) StartMaximizeFx(r); else StartRestoreFx(r);
            }
        }
        zoomNew[w.H] = w.Maximized;
    }

    void SwapWinFxState()
    {
        // Swaps the two generations instead of allocating: this pass's sets become "previous" and
        // the old ones are cleared to collect the next pass. It must run once after all
        // TrackWinFxState calls of a pass, or comparisons use stale data.
        Dictionary<IntPtr,bool> tz = zoomPrev; zoomPrev = zoomNew; zoomNew = tz; zoomNew.Clear();
        HashSet<IntPtr> tc = cappedPrev; cappedPrev = cappedNew; cappedNew = tc; cappedNew.Clear();
    }

    void ProcessPendingFx()
    {
        // Walking backwards keeps RemoveAt from skipping entries; a due entry is removed even if
        // the feature is off or the window has vanished, so none lingers.
        for (int i = pendingFx.Count - 1; i >= 0; i--)
        {
            PendingFx p = pendingFx[i];
            if (curT < p.At) continue;
            pendingFx.RemoveAt(i);
            if (!winFx) continue;
            if (!Native.IsWindowVisible(p.H) || Native.IsIconic(p.H)) continue;
            Rectangle r = ScreenRectOf(p.H);
            r.Offset(-virt.X, -virt.Y);
            if (OkForFx(r) && fxList.Count < 6) StartOpenFx(r, p.Kind == 1);
        }
    }

    /// <summary>
    /// Renders the window with PrintWindow into a bitmap the size of its window rectangle, crops to
    /// the DWM frame rectangle (the window rectangle if that query fails), and scales so the longer
    /// side is at most 1300: a 2600×1400 crop gives k = 0.5 and a 1300×700 result. Returns null on
    /// a failed render or on sizes out of range.
    /// </summary>
    Bitmap CaptureWindow(IntPtr h, out Rectangle frame)
    {
        frame = Rectangle.Empty;
        Native.RECT wr; if (!Native.GetWindowRect(h, out wr)) return null;
        Native.RECT dr; if (Native.DwmGetWindowAttribute(h, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out dr, Marshal.SizeOf(typeof(Native.RECT))) != 0) dr = wr;
        int ww = wr.R - wr.L, wh = wr.B - wr.T;
        if (ww <= 0 || wh <= 0 || ww > 9000 || wh > 9000) return null;
        frame = Rectangle.FromLTRB(dr.L, dr.T, dr.R, dr.B);
        using (Bitmap full = new Bitmap(ww, wh, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
        {
            using (Graphics g = Graphics.FromImage(full))
            {
                IntPtr hdc = g.GetHdc();
                bool ok = Native.PrintWindow(h, hdc, 0x2 /*PW_RENDERFULLCONTENT*/);
                g.ReleaseHdc(hdc);
                if (!ok) return null;
            }
            // The crop is the frame's offset inside the window rectangle, limited to the bitmap;
            // below 10 pixels on either side nothing is returned.
            Rectangle crop = new Rectangle(dr.L - wr.L, dr.T - wr.T, dr.R - dr.L, dr.B - dr.T);
            crop.Intersect(new Rectangle(0, 0, ww, wh));
            if (crop.Width < 10 || crop.Height < 10) return null;
            float k = Math.Min(1f, 1300f / Math.Max(crop.Width, crop.Height));
            int tw = Math.Max(1, (int)(crop.Width * k)), th = Math.Max(1, (int)(crop.Height * k));
            Bitmap result = new Bitmap(tw, th, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics gx = Graphics.FromImage(result))
            {
                gx.InterpolationMode = InterpolationMode.Bilinear;
                gx.DrawImage(full, new Rectangle(0,0,tw,th), crop, GraphicsUnit.Pixel);
            }
            return result;
        }
    }

    /// <summary>
    /// Captures only a foreground window that was tracked in the last pass, and recaptures the held
    /// window at most once per time unit.
    /// </summary>
    void UpdateSnapshot(double t)
    {
        if (!winFx) return;
        IntPtr fg = Native.GetForegroundWindow();
        if (fg == IntPtr.Zero || !cappedPrev.Contains(fg)) return;
        if (fg == snapH && (t - snapT) < 1.0) return;
        Rectangle fr; Bitmap b = null;
        try { b = CaptureWindow(fg, out fr); } catch { }
        // snapT moves even when capture fails, but snapH changes only on success, so the wait
        // applies only while the foreground is the window already held.
        snapT = t;
        if (b == null) return;
        // The previous capture is disposed here because snapImg holds the only kept reference to
        // it.
        if (snapImg != null) snapImg.Dispose();
        snapImg = b; snapH = fg;
    }

    /// <summary>
    /// Copies the screen at screenRect (screen coordinates) with BitBlt, so whatever is on top
    /// there is copied too, then scales down by the same 1300 rule as CaptureWindow.
    /// </summary>
    Bitmap ScreenGrab(Rectangle screenRect)
    {
        int w = screenRect.Width, h = screenRect.Height;
        if (w < 10 || h < 10 || w > 9000 || h > 9000) return null;
        using (Bitmap full = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
        {
            using (Graphics gw = Graphics.FromImage(full))
            {
                IntPtr dst = gw.GetHdc();
                IntPtr src = Native.GetDC(IntPtr.Zero);
                Native.BitBlt(dst, 0, 0, w, h, src, screenRect.X, screenRect.Y, 0x00CC0020); // SRCCOPY
                Native.ReleaseDC(IntPtr.Zero, src);
                gw.ReleaseHdc(dst);
            }
            float k = Math.Min(1f, 1300f / Math.Max(w, h));
            int tw = Math.Max(1, (int)(w * k)), th = Math.Max(1, (int)(h * k));
            Bitmap result = new Bitmap(tw, th, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics gx = Graphics.FromImage(result))
            {
                gx.InterpolationMode = InterpolationMode.Bilinear;
                gx.DrawImage(full, 0, 0, tw, th);
            }
            return result;
        }
    }

    #endregion

    void StartMinimizeFx(IntPtr h)
    {
        Rectangle rect;
        // Uses the bounds stored in the last pass: the raw rectangle for grabbing the screen and a
        // virt-shifted copy for drawing.
        if (!prevRects.TryGetValue(h, out rect)) return;
        Rectangle r = rect;
        r.Offset(-virt.X, -virt.Y);
        if (!OkForFx(r)) return;
        Bitmap shot = null;
        // A held snapshot is used only if it belongs to this window and is under 6 time units old;
        // cloning gives the effect its own bitmap, which UpdateSnapshot cannot dispose.
        if (h == snapH && snapImg != null && (curT - snapT) < 6.0) shot = (Bitmap)snapImg.Clone();
        else { try { shot = ScreenGrab(rect); } catch { } }
        // Without any image, the collapse effect runs, as it needs no bitmap.
        if (shot == null) { AddFx(new CollapseFx(this, r)); return; }
        string th = ActiveTheme;
        Fx fx = null;
        if (th != "" && rnd.NextDouble() < 0.7)   // ~70 %: passend zum Jahreszeiten-Thema; sonst eigener Zufallseffekt
        {
            switch (th)
            {
                case "schnee": fx = new ShatterFx(this, shot, r, 1); break;
                case "feuer": fx = new BurnFx(this, shot, r); break;
                case "sturm": fx = new ShatterFx(this, shot, r, 2); break;
                default: fx = new DustFx(this, shot, r, th); break;   // herbst / geld / kirsch / fische
            }
        }
        // fx is still null when no theme is active or the theme roll failed; then one of four
        // effects is chosen with equal odds.
        if (fx == null)
        {
            switch (rnd.Next(4))
            {
                case 0: fx = new ShatterFx(this, shot, r, 0); break;          // Zufallsscherben
                case 1: fx = new VortexFx(this, shot, r, TaskbarTarget(r)); break; // Sog in die Taskleiste
                case 2: fx = new DustFx(this, shot, r, ""); break;           // Staub
                default: fx = new TvOffFx(this, shot, r); break;             // TV abschalten
            }
        }
        AddFx(fx);
    }

    void StartOpenFx(Rectangle r, bool restored)
    {
        // Three equally likely variants; the restored flag affects only TraceFx.
        switch (rnd.Next(3))
        {
            case 0: AddFx(new TraceFx(this, r, restored)); break;          // elektronische Umrisslinie zieht auf
            case 1: AddFx(new PortalFx(this, r)); break;                   // Portal-Durchbruch
            default: EdgeBurst(r, false); AddFx(new FlashFrameFx(this, r, 0.45f)); break; // Aufblitzen + Partikel aus der Mitte
        }
    }

    void StartMaximizeFx(Rectangle r)
    {
        // Maximizing picks the shockwave or an edge burst plus flash, 50/50.
        if (rnd.Next(2) == 0) AddFx(new ShockwaveFx(this, r));
        else { EdgeBurst(r, true); AddFx(new FlashFrameFx(this, r, 0.5f)); }
    }

    void StartRestoreFx(Rectangle r)
    {
        AddFx(new TraceFx(this, r, true));
    }

    void StartCloseFx(Rectangle r)
    {
        // Three equally likely close variants.
        switch (rnd.Next(3))
        {
            case 0: AddFx(new CollapseFx(this, r)); break;                  // einfaches Zusammenziehen + Flecken
            case 1: GhostDust(r); AddFx(new FlashFrameFx(this, r, 0.35f)); break; // Geisterflecken + dunkler Nachblitz
            default: AddFx(new ImplodeFx(this, r)); break;                 // Kanten ziehen sich zusammen (Iris zu)
        }
    }

    /// <summary>
    /// Ignores null; the six-effect cap is checked by the callers, not here.
    /// </summary>
    void AddFx(Fx f) { if (f != null) fxList.Add(f); }

    /// <summary>Liegt das Fenster über einer Taskleisten-Fläche, Sogziel dort; sonst unterer Bildschirmrand.</summary>
    PointF TaskbarTarget(Rectangle r)
    {
        // The window's horizontal centre in surface coordinates.
        float ctr = r.Left + r.Width / 2f;
        for (int i = 0; i < wins.Count; i++)
        {
            if (!wins[i].Taskbar) continue;
            Rectangle tb = wins[i].R; tb.Offset(-virt.X, -virt.Y);
            // The first taskbar whose horizontal span contains the centre wins; its vertical
            // position is not compared.
            if (ctr < tb.Left || ctr > tb.Right) continue;
            // Kept 20 units inside the taskbar's ends: a taskbar spanning 0 to 1920 with centre
            // 1910 gives x = 1900.
            float tx = Math.Max(tb.Left + 20f, Math.Min(tb.Right - 20f, ctr));
            return new PointF(tx, tb.Top + tb.Height / 2f);
        }
        // Without a matching taskbar, the monitor containing the window's top centre (shifted back
        // to screen coordinates) is used, aiming 20 units above its bottom edge.
        Rectangle sr = Screen.FromPoint(new Point((int)ctr + virt.X, r.Top + virt.Y)).Bounds;
        return new PointF(ctr, sr.Bottom - virt.Y - 20);
    }

    Color ThemeColor(string th)
    {
        // Theme names not listed fall to the default light blue.
        switch (th)
        {
            case "schnee": return Color.FromArgb(170, 220, 255);
            case "feuer": return Color.FromArgb(255, 150, 40);
            case "geld": return Color.FromArgb(255, 210, 70);
            case "herbst": return Color.FromArgb(240, 140, 40);
            case "kirsch": return Color.FromArgb(255, 160, 205);
            case "fische": return Color.FromArgb(90, 215, 240);
            case "sturm": return Color.FromArgb(160, 190, 255);
            default: return Color.FromArgb(150, 225, 255);
        }
    }
}
