/*
 * Runs one animation frame of the overlay per call and draws it into a shared surface that is then
 * presented. Each frame it rebuilds the list of visible top-level windows, finds any fullscreen
 * app, and keeps per-window snow state that outlives single frames. Other themes then either take
 * over the frame, or the snow simulation runs. In the snow simulation, pushed-away snow regrows,
 * moving windows clear caps below them, and snowballs fall and land. Drawing walks windows from
 * bottom to top, so each window erases what lies beneath it. Hit targets and their draw order are
 * collected while drawing.
 */
using System; using System.Collections.Generic;
using System.Drawing; using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

partial class SnowApp {
    void Frame() {
        // dt is capped at 0.1 s, so after a 0.5 s stall the physics advance only 0.1 s. curT is
        // the clock that GetState, GetCapGeo and the snowman respawn read.
        double now = sw.Elapsed.TotalSeconds; float dt = (float)Math.Min(0.1, now - lastT); lastT = now; curT = now;
        if (paused) {
            // Pausiert: nur die Fenstereffekte laufen weiter
            if (winFx) { fsRect = FullscreenRect(); CollectWindows(now); ProcessPendingFx(); UpdateSnapshot(now); }
            // With nothing to show, the surface is cleared and presented only once; wasHidden
            // stops an already empty overlay from being cleared again every frame.
            if (!winFx || (fxList.Count == 0 && fxParts.Count == 0)) {
                if (!wasHidden) { surf.G.Clear(Color.Transparent); Present(); wasHidden = true; }
                return;
            }
            surf.G.Clear(Color.Transparent);
            DrawWinFx(surf.G, dt);
            Present(); wasHidden = false;
            return;
        }
        wasHidden = false;
        fsRect = FullscreenRect();
        // Bit 0x8000 of GetAsyncKeyState is set while the key is down, so holding Escape ends
        // build mode even when the overlay has no focus.
        if (building && (Native.GetAsyncKeyState(Native.VK_ESCAPE) & 0x8000) != 0) SetBuilding(false);
        // Windows are collected before any theme branch, so every theme sees this frame's window
        // list and move offsets.
        CollectWindows(now);
        ProcessPendingFx();
        UpdateSnapshot(now);
        // These themes return early and draw the whole frame themselves, so snow regrowth, pushing
        // and ball physics stand still while one is selected.
        if (theme == "feuer") { FireFrame(dt, now); return; }
        if (IsFallTheme(theme)) { FallFrame(dt, now); return; }
        if (theme == "sturm") { StormFrame(dt, now); return; }
        if (theme == "fische") { FishFrame(dt, now); return; }
        if (theme == "flotte") { FleetFrame(dt, now); return; }
        if (theme == "neon") { NeonFrame(dt, now); return; }
        if (theme == "dinos") { DinoFrame(dt, now); return; }
        // Schnee verteilt sich von selbst neu
        RegrowSnow(dt);
        PushSnow();
        if (building) UpdateRolling(dt);
        UpdateBalls(dt);

        Graphics g = surf.G;
        g.Clear(Color.Transparent);
        targets.Clear(); occluders.Clear(); drawOrder = 0;
        // Index 0 of wins is treated as topmost, so this loop paints from the bottom up. Each
        // window's rectangle is first cleared, which erases lower caps and balls it covers; then
        // its own cap is drawn. drawOrder grows upward, so later hit targets lie above earlier
        // ones.
        for (int i = wins.Count - 1; i >= 0; i--) {
            Win w = wins[i]; Rectangle r = w.R; r.Offset(-virt.X, -virt.Y);
            occluders.Add(new KeyValuePair<Rectangle, int>(r, ++drawOrder));
            // SourceCopy with antialiasing off writes the clear brush's pixels, alpha included,
            // instead of blending them. The blend modes are restored before the cap is drawn.
            g.CompositingMode = CompositingMode.SourceCopy; g.SmoothingMode = SmoothingMode.None;
            g.FillRectangle(clearBrush, r);
            g.CompositingMode = CompositingMode.SourceOver; g.SmoothingMode = SmoothingMode.AntiAlias;
            if (w.Capped && !w.Taskbar) { DrawCap(g, w, now); DrawAnchoredBalls(g, w.H); }
        }
        // Taskbar immer obenauf
        for (int i = 0; i < wins.Count; i++) if (wins[i].Taskbar) { DrawCap(g, wins[i], now); DrawAnchoredBalls(g, wins[i].H); }
        // Only stack roots are handled here, because DrawStack draws the children. Resting balls
        // anchored to a window were already drawn with that window; this covers balls on the
        // ground and balls in flight.
        for (int i = 0; i < balls.Count; i++) { Ball b = balls[i]; if (b.Parent != null) continue; if (b.Ground || !b.Resting) { DrawStack(g, b); AddStackTarget(b); } }
        UpdateAndDrawChunks(g, dt);
        UpdateAndDrawDebris(g, dt);
        UpdateAndDrawFlakes(g, dt);
        // A fullscreen app's monitor area is cleared after the snow, so snow never covers it,
        // while window effects and the build UI drawn afterwards still show.
        if (!fsRect.IsEmpty) {
            Rectangle r = fsRect; r.Offset(-virt.X, -virt.Y);
            g.CompositingMode = CompositingMode.SourceCopy; g.FillRectangle(clearBrush, r); g.CompositingMode = CompositingMode.SourceOver;
        }
        DrawWinFx(g, dt);
        if (building) DrawBuildUi(g);
        Present();
    }

    /// <summary>
    /// Returns the monitor bounds only when the foreground window has no caption and covers its
    /// whole monitor. For example, a borderless window at 0,0–1920,1080 on a 1920×1080 monitor
    /// qualifies, while a maximized window with a title bar does not. The desktop, the taskbar and
    /// the overlay itself always give Empty.
    /// </summary>
    Rectangle FullscreenRect() {
        IntPtr h = Native.GetForegroundWindow();
        if (h == IntPtr.Zero || h == hwnd) return Rectangle.Empty;
        string c = ClassName(h);
        if (c == "Progman" || c == "WorkerW" || c == "Shell_TrayWnd") return Rectangle.Empty;
        // GWL_STYLE, WS_CAPTION: Fenster mit Titelleiste gelten nicht als Vollbild
        int style = Native.GetWindowLong(h, -16);
        // Both caption bits must be set for a title bar; a window with only the border bit counts
        // as captionless.
        if ((style & 0x00C00000) == 0x00C00000) return Rectangle.Empty;
        Native.RECT rc;
        if (!Native.GetWindowRect(h, out rc)) return Rectangle.Empty;
        IntPtr mon = Native.MonitorFromWindow(h, Native.MONITOR_DEFAULTTONEAREST);
        // cbSize must be filled in before GetMonitorInfo, or the call fails.
        var mi = new Native.MONITORINFO(); mi.cbSize = Marshal.SizeOf(typeof(Native.MONITORINFO));
        if (!Native.GetMonitorInfo(mon, ref mi)) return Rectangle.Empty;
        if (rc.L <= mi.rcMonitor.L && rc.T <= mi.rcMonitor.T && rc.R >= mi.rcMonitor.R && rc.B >= mi.rcMonitor.B)
            return Rectangle.FromLTRB(mi.rcMonitor.L, mi.rcMonitor.T, mi.rcMonitor.R, mi.rcMonitor.B);
        return Rectangle.Empty;
    }

    /// <summary>
    /// Reuses one StringBuilder to avoid an allocation per window; class names longer than its
    /// capacity come back truncated.
    /// </summary>
    string ClassName(IntPtr h) { clsBuf.Length = 0; Native.GetClassName(h, clsBuf, clsBuf.Capacity); return clsBuf.ToString(); }

    // ─── Fenster ──────────────────────────────────────────────

    void CollectWindows(double t) {
        // EnumWindows calls the callback synchronously, so wins and newRects are complete when it
        // returns.
        wins.Clear(); newRects.Clear();
        Native.EnumWindows(enumProc, IntPtr.Zero);
        // aktuelle Rechtecke werden zu den vorherigen
        { var swp = prevRects; prevRects = newRects; newRects = swp; }
        SwapWinFxState();
        if (states.Count > 0) {
            List<IntPtr> gone = null;
            // State is dropped after more than 3 s unseen; removal is deferred because a
            // Dictionary cannot change while it is enumerated. LastSeen is refreshed only through
            // GetState, which only capped windows reach.
            foreach (var kv in states) if (t - kv.Value.LastSeen > 3) { if (gone == null) gone = new List<IntPtr>(); gone.Add(kv.Key); }
            if (gone != null) foreach (var k in gone) states.Remove(k);
        }
    }

    /// <summary>
    /// Always returns true, so enumeration never stops early. Skipped windows simply leave no entry
    /// in wins or newRects.
    /// </summary>
    bool OnEnum(IntPtr h, IntPtr l) {
        if (h == hwnd) return true;
        if (!Native.IsWindowVisible(h) || Native.IsIconic(h)) return true;
        int cloaked; if (Native.DwmGetWindowAttribute(h, Native.DWMWA_CLOAKED, out cloaked, 4) == 0 && cloaked != 0) return true;
        int ex = Native.GetWindowLong(h, Native.GWL_EXSTYLE);
        if ((ex & WS_EX_TRANSPARENT) != 0) return true;
        int tlen = Native.GetWindowTextLength(h);
        // WS_EX_LAYERED ohne Titel
        if ((ex & 0x80000) != 0 && tlen == 0) return true;
        string cls = ClassName(h);
        if (cls == "Progman" || cls == "WorkerW") return true;
        Native.RECT r;
        // Extended frame bounds leave out the invisible resize border; when the DWM call fails,
        // the plain window rectangle is used.
        if (Native.DwmGetWindowAttribute(h, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out r, 16) != 0) Native.GetWindowRect(h, out r);
        Rectangle rc = Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
        if (rc.Width <= 0 || rc.Height <= 0) return true;
        bool isTray = cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd";
        // Taskbars are always capped. Other windows need no tool-window style, a title, and at
        // least 150×80 px. A titled 140×300 window gets no snow but still hides lower caps and can
        // push snow.
        bool capped = isTray || ((ex & Native.WS_EX_TOOLWINDOW) == 0 && tlen > 0 && rc.Width >= 150 && rc.Height >= 80);

        Win w = new Win { H = h, R = rc, Capped = capped, Taskbar = isTray, Maximized = !isTray && Native.IsZoomed(h) };
        Rectangle prev;
        // Moving means the rectangle changed since last frame, with Dx/Dy the per-frame shift. A
        // window seen for the first time is never Moving.
        if (prevRects.TryGetValue(h, out prev) && prev != rc) { w.Moving = true; w.Dx = rc.X - prev.X; w.Dy = rc.Y - prev.Y; }
        newRects[h] = rc;
        // Uncapped windows keep S null, which makes GetCapGeo return false for them.
        if (capped) w.S = GetState(h, isTray);
        TrackWinFxState(w);
        wins.Add(w);
        return true;
    }

    WinState GetState(IntPtr h, bool taskbar) {
        WinState s;
        if (!states.TryGetValue(h, out s)) {
            // Phases are random in 0–2π. Taskbars always get a snowman, other windows half the
            // time. The pop is scheduled 10 s after birth, when the cap is fully grown. The
            // snowman sits at 0.1 of the width on the taskbar, otherwise at 0.15–0.85. A hat is
            // given 40 % of the time.
            s = new WinState { Born = curT, P1 = (float)(rnd.NextDouble() * 6.28), P2 = (float)(rnd.NextDouble() * 6.28), P3 = (float)(rnd.NextDouble() * 6.28),
                               Snowman = taskbar || rnd.NextDouble() < 0.5,
                               PopStart = curT + 10, SnowmanFrac = taskbar ? 0.1f : (float)(0.15 + rnd.NextDouble() * 0.7),
                               Hat = rnd.NextDouble() < 0.4 };
            states[h] = s;
        }
        s.LastSeen = curT;
        return s;
    }

    // ─── Schneedecke ──────────────────────────────────────────

    bool GetCapGeo(Win w, out CapGeo cg) {
        cg = default(CapGeo);
        WinState s = w.S; if (s == null) return false;
        // Growth eases out over 10 s as 1−(1−t)². After 5 s, t=0.5 gives 0.75; below 0.02, about
        // the first 0.1 s, no cap exists at all.
        float grow = (float)Math.Min(1, (curT - s.Born) / 10.0); grow = 1 - (1 - grow) * (1 - grow);
        if (grow <= 0.02f) return false;
        Rectangle wr = w.R; wr.Offset(-virt.X, -virt.Y);
        // At full growth the cap is 10·S high on windows and 6·S on taskbars.
        float baseH = S * (w.Taskbar ? 6 : 10) * grow;
        // The base of a maximized window's cap moves down by baseH+1 px, so the snow lies inside
        // the window's rectangle instead of above its top edge.
        if (w.Maximized) wr.Offset(0, (int)(baseH + 1));
        cg.R = wr; cg.Grow = grow; cg.BaseH = baseH;
        // The cap overhangs the window by 2.5·S on each side; scoop cells and landing tests span
        // this wider range.
        cg.Left = wr.Left - 2.5f * S; cg.Right = wr.Right + 2.5f * S;
        return true;
    }

    float[] EnsureScoop(WinState s, CapGeo cg) {
        // One cell covers 4·S px of cap width, plus 3 spare cells. Cells hold how much snow was
        // removed, from 0 (full) to 0.95. When the width changes, the array is replaced and all
        // scoops are lost.
        int n = (int)((cg.Right - cg.Left) / (4 * S)) + 3;
        if (s.Scoop == null || s.Scoop.Length != n) s.Scoop = new float[n];
        return s.Scoop;
    }
    int ScoopIndex(WinState s, CapGeo cg, float x) {
        // Uses the same cell count as EnsureScoop when no array exists yet, and clamps so pushing
        // near the overhang ends still hits a valid cell.
        int n = s.Scoop != null ? s.Scoop.Length : (int)((cg.Right - cg.Left) / (4 * S)) + 3;
        int i = (int)((x - cg.Left) / (4 * S));
        return Math.Max(0, Math.Min(n - 1, i));
    }
    float ScoopAt(WinState s, CapGeo cg, float x) {
        if (s.Scoop == null) return 0;
        // Interpolates linearly between neighbouring cells: f=2.25 gives
        // 0.75·Scoop[2]+0.25·Scoop[3]. Beyond either end the edge cell is used.
        float f = (x - cg.Left) / (4 * S);
        int i = (int)f;
        if (i < 0) return s.Scoop[0];
        if (i >= s.Scoop.Length - 1) return s.Scoop[s.Scoop.Length - 1];
        float k = f - i; return s.Scoop[i] * (1 - k) + s.Scoop[i + 1] * k;
    }

    float CapNoise(WinState s, float lx) {
        float a = 1f / S;
        // Three sines with the window's random phases make a stable wavy outline between 0.50 and
        // 1.06 of baseH. The factor a stretches the waves along with S.
        return 0.78f + 0.14f * (float)Math.Sin(lx * 0.019f * a + s.P1)
                     + 0.09f * (float)Math.Sin(lx * 0.051f * a + s.P2)
                     + 0.05f * (float)Math.Sin(lx * 0.13f * a + s.P3);
    }

    // Obergrenze der Schneedecke an Bildschirm-X (nach oben = kleinere y). Rundet zum Rand hin ab.
    float CapTopAt(Win w, CapGeo cg, float x) {
        // roundIn is a square-root ramp over a distance of 1.6·baseH+1 from either end; with
        // baseH=10, a point 8.5 px in gets sqrt(0.5)≈0.71 of the height. A scoop of 0.95 leaves 5
        // % of the height.
        WinState s = w.S;
        float edge = Math.Min(x - cg.Left, cg.Right - x);
        float roundIn = (float)Math.Sqrt(Math.Max(0, Math.Min(1, edge / (cg.BaseH * 1.6f + 1))));
        float scoop = 1 - ScoopAt(s, cg, x);
        return cg.R.Top - cg.BaseH * CapNoise(s, x - cg.R.Left) * roundIn * scoop;
    }

    // Liegt die Stelle frei, oder verdeckt sie ein darüberliegendes Fenster bzw. eine Vollbildanwendung?
    bool CapVisibleAt(int idx, float x, float y) {
        // Takes overlay coordinates and tests in screen coordinates. Taskbar snow counts as always
        // on top. Any other cap is hidden by a window earlier in wins.
        int px = (int)x + virt.X, py = (int)y + virt.Y;
        if (!fsRect.IsEmpty && fsRect.Contains(px, py)) return false;
        if (wins[idx].Taskbar) return true;
        for (int k = 0; k < idx; k++) if (wins[k].R.Contains(px, py)) return false;
        return true;
    }

    // Weggeschobener Schnee wächst langsam nach
    void RegrowSnow(float dt) {
        foreach (var s in states.Values) {
            if (s.Scoop == null) continue;
            // Removed snow shrinks by 0.02 per second, so a fully pushed cell at 0.95 refills in
            // 47.5 s.
            for (int i = 0; i < s.Scoop.Length; i++) if (s.Scoop[i] > 0f) s.Scoop[i] = Math.Max(0f, s.Scoop[i] - dt * 0.02f);
        }
    }

    // Bewegte Fenster schieben den Schnee von den Fenstern darunter
    void PushSnow() {
        for (int mi = 0; mi < wins.Count; mi++) {
            Win m = wins[mi];
            // Only windows after the mover in wins, which lie below it, lose snow. A taskbar never
            // pushes and is never pushed.
            if (!m.Moving || m.Taskbar) continue;
            Rectangle mr = m.R; mr.Offset(-virt.X, -virt.Y);
            for (int fi = mi + 1; fi < wins.Count; fi++) {
                Win f = wins[fi];
                if (!f.Capped || f.Taskbar) continue;
                CapGeo cg; if (!GetCapGeo(f, out cg)) continue;
                // The mover must overlap a band reaching from above the tallest possible cap down
                // to 2·S below the window top.
                float top0 = cg.R.Top - cg.BaseH * 1.3f - 2, top1 = cg.R.Top + 2 * S;
                if (mr.Bottom < top0 || mr.Top > top1) continue;
                float lo = Math.Max(cg.Left, mr.Left), hi = Math.Min(cg.Right, mr.Right);
                if (hi <= lo) continue;
                float[] sc = EnsureScoop(f.S, cg);
                float x = lo;
                while (x <= hi) {
                    int idx = ScoopIndex(f.S, cg, x);
                    // f0 is the snow still left to knock off. Example: 0 removed gives 0.95 and
                    // two chunks; 0.5 removed gives 0.45 and one chunk; 0.9 removed gives 0.05, so
                    // nothing happens and the cell keeps regrowing.
                    float f0 = 0.95f - sc[idx];
                    if (f0 > 0.1f) {
                        // The surface height is read before the cell is set to 0.95, so the chunks
                        // start at the old snow line.
                        float cy = CapTopAt(f, cg, x);
                        sc[idx] = 0.95f;
                        int nn = f0 > 0.5f ? 2 : 1;
                        for (int k = 0; k < nn; k++)
                            AddChunk(x + (float)(rnd.NextDouble() * 4 * S), cy + (float)(rnd.NextDouble() * cg.BaseH),
                                     m.Dx * 6 + (float)(rnd.NextDouble() - 0.5) * 120 * S, -(float)(rnd.NextDouble() * 120 * S) + m.Dy * 4);
                    }
                    x += 4 * S;
                }
                if (snowmen && f.S.Snowman && curT > f.S.PopStart && !f.Taskbar) {
                    float sx = cg.R.Left + cg.R.Width * f.S.SnowmanFrac;
                    if (sx >= mr.Left && sx <= mr.Right) {
                        // Only a snowman that is drawn can be knocked off. It bursts into 16 chunks
                        // and comes back 45 s later through the respawn check in DrawCap.
                        f.S.Snowman = false; f.S.RespawnAt = curT + 45;
                        float ty = CapTopAt(f, cg, sx);
                        for (int k = 0; k < 16; k++)
                            AddChunk(sx, ty - (float)(rnd.NextDouble() * 25 * S), m.Dx * 6 + (float)(rnd.NextDouble() - 0.5) * 160 * S, -(float)(rnd.NextDouble() * 160 * S));
                    }
                }
                for (int k = 0; k < balls.Count; k++) {
                    Ball b = balls[k];
                    // Balls anchored to this cap within the mover's horizontal span are thrown up.
                    // Balls stacked on them are detached later by UpdateBalls, because their
                    // parent no longer rests.
                    if (!b.Resting || b.AnchorH != f.H || b.X + b.R * 0.5f < mr.Left || b.X - b.R * 0.5f > mr.Right) continue;
                    b.Resting = false; b.AnchorH = IntPtr.Zero; b.Vx = m.Dx * 8; b.Vy = -120 * S;
                }
            }
        }
    }

    // ─── Zeichnen ─────────────────────────────────────────────

    void DrawCap(Graphics g, Win w, double t) {
        // The cap is one closed polygon: the top edge follows CapTopAt from left to right, and the
        // bottom edge is stored reversed, so the path returns right to left.
        CapGeo gg; if (!GetCapGeo(w, out gg)) return;
        WinState s = w.S;
        Rectangle wr = gg.R; float grow = gg.Grow;
        float baseH = gg.BaseH; float left = gg.Left, right = gg.Right;

        // At least 8 segments, otherwise one segment per 3·S px.
        int n = Math.Max(8, (int)((right - left) / (3f * S)));
        PointF[] top = new PointF[n + 1], bot = new PointF[n + 1];
        for (int i = 0; i <= n; i++) {
            float x = left + (right - left) * i / n;
            top[i] = new PointF(x, CapTopAt(w, gg, x));
            float lx = (x - wr.Left) / S;
            float scoop = 1 - ScoopAt(s, gg, x);
            // sin raised to the 10th power makes rare narrow drips up to 4·S deep. The drips, like
            // the bottom edge, shrink with growth and with scooped snow.
            float lip = (float)Math.Pow(Math.Max(0, Math.Sin(lx * 0.09f + s.P2 * 3)), 10) * 4 * S * grow * scoop;
            bot[n - i] = new PointF(x, wr.Top + 1.3f * S * grow * scoop + lip);
        }
        using (GraphicsPath p = new GraphicsPath()) {
            p.AddLines(top); p.AddLines(bot); p.CloseFigure();
            // The gradient box spans from the highest possible cap top to below the drips, so the
            // white-to-blue fade covers the whole shape.
            RectangleF br = new RectangleF(left, wr.Top - baseH * 1.3f - 1, right - left, baseH * 1.3f + 6 * S + 2);
            using (var lb = new LinearGradientBrush(br, Color.FromArgb(255, 255, 255, 255), Color.FromArgb(255, 212, 226, 245), 90f))
                g.FillPath(lb, p);
        }
        using (var shade = new Pen(Color.FromArgb(80, 110, 135, 175), Math.Max(1, S))) g.DrawLines(shade, bot);

        // The respawn is checked only here, so a snowman returns only once its cap is drawn again.
        // The snowmen flag hides snowmen without changing their state.
        if (!s.Snowman && s.RespawnAt > 0 && t >= s.RespawnAt) { s.Snowman = true; s.PopStart = t; s.RespawnAt = 0; }
        if (snowmen && s.Snowman) {
            float age = (float)((t - s.PopStart) / 0.5);
            if (age > 0) {
                // The pop lasts 0.5 s and overshoots: at age 0.5 the scale is sin(π/4)·1.15≈0.81,
                // and at 0.9 it is about 1.14−0.075≈1.06. From age 1 on, it is exactly 1.
                float pop = age >= 1 ? 1 : (float)(Math.Sin(age * Math.PI * 0.5) * 1.15 - (age > 0.8 ? (age - 0.8) * 0.75 : 0));
                float sx = wr.Left + wr.Width * s.SnowmanFrac;
                float by = CapTopAt(w, gg, sx) + 1.5f * S;
                float sc = pop * (w.Taskbar ? 0.85f : 1f);
                DrawSnowman(g, sx, by, sc, s.Hat);
                float k = S * sc;
                // The hit box is 32×38 units standing on the base point, sized with the current
                // pop scale.
                targets.Add(new HitTarget { B = new RectangleF(sx - 16 * k, by - 38 * k, 32 * k, 38 * k), Order = ++drawOrder, Auto = s, Cx = sx, BaseY = by, K = k, Hat = s.Hat });
            }
        }
    }

    void FillBall(Graphics g, float cx, float cy, float rad, float k) {
        var r = new RectangleF(cx - rad, cy - rad, rad * 2, rad * 2);
        using (var br = new LinearGradientBrush(r, Color.FromArgb(255, 255, 255, 255), Color.FromArgb(255, 196, 212, 236), 55f))
            g.FillEllipse(br, r);
        // k scales the outline width, which never drops below 0.8 px.
        using (var pen = new Pen(Color.FromArgb(110, 120, 140, 175), Math.Max(0.8f, 0.8f * k))) g.DrawEllipse(pen, r);
    }

    void DrawFace(Graphics g, float cx, float cy, float r, bool hat) {
        // All face parts are measured in a=r/6.5. The hat brim sits just inside the top of the
        // head, with the crown and band above it, and the nose points right.
        float a = r / 6.5f;
        using (var dark = new SolidBrush(Color.FromArgb(255, 35, 35, 45))) {
            g.FillEllipse(dark, cx - 3.1f * a, cy - 2.6f * a, 1.9f * a, 1.9f * a);
            g.FillEllipse(dark, cx + 1.2f * a, cy - 2.6f * a, 1.9f * a, 1.9f * a);
            if (hat) {
                float brim = cy - r + 1.2f * a;
                g.FillRectangle(dark, cx - r * 1.05f, brim - 1.6f * a, r * 2.1f, 1.6f * a);
                g.FillRectangle(dark, cx - r * 0.65f, brim - 7.5f * a, r * 1.3f, 6.2f * a);
                using (var band = new SolidBrush(Color.FromArgb(255, 200, 40, 50))) g.FillRectangle(band, cx - r * 0.65f, brim - 3.2f * a, r * 1.3f, 1.4f * a);
            }
        }
        using (var orange = new SolidBrush(Color.FromArgb(255, 245, 130, 30)))
            g.FillPolygon(orange, new PointF[] { new PointF(cx, cy - 0.4f * a), new PointF(cx + 5.5f * a, cy + 0.5f * a), new PointF(cx, cy + 1.4f * a) });
        using (var scarf = new SolidBrush(Color.FromArgb(255, 210, 40, 50))) {
            float sy = cy + r - 2.2f * a;
            g.FillEllipse(scarf, cx - r * 0.95f, sy, r * 1.9f, 2.6f * a);
            g.FillRectangle(scarf, cx + r * 0.25f, sy + 1.5f * a, 2.2f * a, 5.5f * a);
        }
    }

    void DrawArms(Graphics g, float cx, float cy, float r) {
        // The twigs start at 0.75·r from the centre, so their inner ends are hidden behind the
        // body drawn after them.
        float a = r / 9f;
        using (var arm = new Pen(Color.FromArgb(255, 110, 72, 40), Math.Max(1, 1.4f * a))) {
            arm.StartCap = LineCap.Round; arm.EndCap = LineCap.Round;
            g.DrawLine(arm, cx - r * 0.75f, cy - r * 0.35f, cx - r * 1.7f, cy - r * 1.05f);
            g.DrawLine(arm, cx - r * 1.35f, cy - r * 0.8f, cx - r * 1.55f, cy - r * 1.35f);
            g.DrawLine(arm, cx + r * 0.75f, cy - r * 0.35f, cx + r * 1.7f, cy - r * 0.9f);
            g.DrawLine(arm, cx + r * 1.35f, cy - r * 0.7f, cx + r * 1.65f, cy - r * 0.45f);
        }
    }

    void DrawButtons(Graphics g, float cx, float cy, float r) {
        float a = r / 9f;
        using (var dark = new SolidBrush(Color.FromArgb(255, 35, 35, 45))) {
            g.FillEllipse(dark, cx - 0.9f * a, cy - 3.5f * a, 1.8f * a, 1.8f * a);
            g.FillEllipse(dark, cx - 0.9f * a, cy + 0.5f * a, 1.8f * a, 1.8f * a);
        }
    }

    void DrawSnowman(Graphics g, float cx, float baseY, float sc, bool hat) {
        // Scales below 0.05 are skipped, which covers the first moments of the pop. The head
        // overlaps the body by 2.5 units, and arms are drawn first so the body covers their roots.
        float k = S * sc;
        if (k <= 0.05f) return;
        float R1 = 9f * k, R2 = 6.5f * k;
        float cyB = baseY - R1, cyH = cyB - R1 - R2 + 2.5f * k;
        DrawArms(g, cx, cyB, R1);
        FillBall(g, cx, cyB, R1, k);
        FillBall(g, cx, cyH, R2, k);
        DrawButtons(g, cx, cyB, R1);
        DrawFace(g, cx, cyH, R2, hat);
    }

    // ─── Schneekugeln ─────────────────────────────────────────

    void UpdateBalls(float dt) {
        for (int i = 0; i < balls.Count; i++) {
            Ball b = balls[i];
            // Resting balls follow their parent or their anchor window, and ground balls stay put.
            // If the parent or window is gone, Detach makes the ball fall through to the physics
            // below in the same iteration.
            if (b.Resting) {
                if (b.Parent != null) {
                    if (!balls.Contains(b.Parent) || !b.Parent.Resting) Detach(b);
                    else {
                        b.X = b.Parent.X + b.ParentDx;
                        // A child sits 0.8 of the parent's radius plus 0.85 of its own radius
                        // above the parent's centre, so the two overlap slightly.
                        b.Y = b.Parent.Y - b.Parent.R * 0.8f - b.R * 0.85f;
                        continue;
                    }
                }
                else if (b.AnchorH != IntPtr.Zero) {
                    Win w = FindWin(b.AnchorH); CapGeo gg;
                    if (w == null || !GetCapGeo(w, out gg)) Detach(b);
                    else {
                        b.X = gg.R.Left + b.AnchorDx;
                        b.Y = CapTopAt(w, gg, b.X) - b.R * 0.85f;
                        continue;
                    }
                }
                else continue;
            }
            float prevBottom = b.Y + b.R;
            b.Vy += 1400 * S * dt;
            // Gravity is 1400·S px/s². Horizontal speed keeps 20 % per second: dt=0.1 multiplies
            // it by about 0.85.
            float drag = (float)Math.Pow(0.20, dt); b.Vx *= drag;
            b.X += b.Vx * dt; b.Y += b.Vy * dt;
            float newBottom = b.Y + b.R;
            LandBall(b, prevBottom, newBottom);
            // Balls more than 50 px below the surface are removed; i-- keeps the loop from
            // skipping the next ball.
            if (b.Y - b.R > surf.H + 50) { balls.RemoveAt(i); i--; }
        }
    }

    /// <summary>
    /// Clearing Vy makes the ball start falling from rest; Vx is kept.
    /// </summary>
    void Detach(Ball b) { b.Resting = false; b.Parent = null; b.AnchorH = IntPtr.Zero; b.Ground = false; b.Vy = 0; }

    Win FindWin(IntPtr h) { for (int i = 0; i < wins.Count; i++) if (wins[i].H == h) return wins[i]; return null; }

    /// <summary>
    /// Picks the highest surface that is not above the ball's previous bottom, with 2 px slack.
    /// Candidates are visible caps, childless resting balls, and the bottom of the monitor under
    /// the ball. The ball lands only if this frame's new bottom reached that surface. Caps and
    /// balls let the ball sink 0.15 of its radius.
    /// </summary>
    void LandBall(Ball b, float prevBottom, float newBottom) {
        float best = float.MaxValue; Win target = null; CapGeo tg = default(CapGeo); Ball tball = null;
        for (int i = 0; i < wins.Count; i++) {
            Win w = wins[i]; if (!w.Capped) continue;
            CapGeo gg; if (!GetCapGeo(w, out gg)) continue;
            if (b.X < gg.Left || b.X > gg.Right) continue;
            float lt = CapTopAt(w, gg, b.X) + b.R * 0.15f;
            if (lt < prevBottom - 2) continue;
            // Nur sichtbare Schneedecken fangen die Kugel auf; ein darüberliegendes Fenster verdeckt sie.
            if (!CapVisibleAt(i, b.X, lt - b.R * 0.15f - 1)) continue;
            if (lt < best) { best = lt; target = w; tg = gg; tball = null; }
        }
        for (int i = 0; i < balls.Count; i++) {
            Ball o = balls[i];
            // Only the top ball of a stack accepts a child, and only if the centres are within
            // 0.75 of the summed radii.
            if (o == b || !o.Resting || FirstChild(o) != null) continue;
            if (Math.Abs(o.X - b.X) > (o.R + b.R) * 0.75f) continue;
            float nt = o.Y - o.R * 0.8f + b.R * 0.15f;
            if (nt < prevBottom - 2) continue;
            if (nt < best) { best = nt; tball = o; target = null; }
        }
        // y is clamped to 0 so a ball thrown above the surface still maps to a monitor.
        Rectangle db = Screen.FromPoint(new Point((int)b.X + virt.X, (int)Math.Max(0, b.Y) + virt.Y)).Bounds;
        float desktopTop = db.Bottom - virt.Y;
        if (desktopTop < best) { best = desktopTop; tball = null; target = null; }

        if (newBottom < best) return;
        b.Resting = true; b.Vy = 0; b.Vx = 0;
        // ParentDx keeps 30 % of the offset, so the ball snaps near the centre of the ball below.
        // Cap anchors store the offset from the window's left edge, so the ball rides along when
        // the window moves. Only a ground landing sets Y here.
        if (tball != null) { b.Parent = tball; b.ParentDx = (b.X - tball.X) * 0.3f; }
        else if (target != null) { b.AnchorH = target.H; b.AnchorDx = b.X - tg.R.Left; }
        else { b.Ground = true; b.Y = desktopTop - b.R; }
    }

    void DrawAnchoredBalls(Graphics g, IntPtr h) {
        for (int i = 0; i < balls.Count; i++) {
            Ball b = balls[i];
            // Called during the window pass, so windows higher up erase these balls like the cap
            // beneath them.
            if (!b.Resting || b.Parent != null || b.AnchorH != h) continue;
            DrawStack(g, b);
            AddStackTarget(b);
        }
    }

    void AddStackTarget(Ball root) {
        float l = float.MaxValue, t = float.MaxValue, r = float.MinValue, bm = float.MinValue;
        // The hit box is the union of every ball along the FirstChild chain, registered once for
        // the root.
        for (Ball c = root; c != null; c = FirstChild(c)) {
            l = Math.Min(l, c.X - c.R); r = Math.Max(r, c.X + c.R);
            t = Math.Min(t, c.Y - c.R); bm = Math.Max(bm, c.Y + c.R);
        }
        targets.Add(new HitTarget { B = RectangleF.FromLTRB(l, t, r, bm), Order = ++drawOrder, Root = root });
    }

    void DrawStack(Graphics g, Ball b) {
        Ball ch = FirstChild(b);
        // Arms and buttons go on the ball just below the top, and a face on a top ball that has a
        // parent. A two-ball stack therefore looks like a snowman, while a single ball stays
        // plain.
        bool top = ch != null && FirstChild(ch) == null;
        if (top) DrawArms(g, b.X, b.Y, b.R);
        FillBall(g, b.X, b.Y, b.R, b.R / (9f * S));
        if (top) DrawButtons(g, b.X, b.Y, b.R);
        if (ch == null && b.Parent != null) DrawFace(g, b.X, b.Y, b.R, b.Hat);
        if (ch != null) DrawStack(g, ch);
    }

    // ─── Schneemann-Bauen ─────────────────────────────────────

    void DrawBuildUi(Graphics g) {
        Point cp = Cursor.Position;
        float mx = cp.X - virt.X, my = cp.Y - virt.Y;
        // A held ball hangs just below the cursor; otherwise a small ring next to the pointer
        // marks build mode.
        if (heldV > 0) {
            float r = HeldRadius();
            FillBall(g, mx, my + r * 0.6f, r, r / (9f * S));
        } else {
            using (var pen = new Pen(Color.FromArgb(200, 255, 255, 255), 1.5f * S))
                g.DrawEllipse(pen, mx + 8 * S, my + 10 * S, 8 * S, 8 * S);
        }
        Rectangle sb = Screen.FromPoint(cp).Bounds;
        string text = "⛄ Schneemann bauen:  Maus über den Schnee rollen  ·  Klick = Kugel absetzen / aufheben  ·  Rechtsklick = wegwerfen  ·  Esc = fertig";
        using (var font = new Font("Segoe UI", 13f * S, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            SizeF ts = g.MeasureString(text, font);
            float w = ts.Width + 24 * S, h = ts.Height + 12 * S;
            // The help banner is centred on the cursor's monitor, 48·S below its top, in overlay
            // coordinates.
            float x = sb.Left - virt.X + (sb.Width - w) / 2f, y = sb.Top - virt.Y + 48 * S;
            using (GraphicsPath rr = RoundRect(x, y, w, h, 10 * S))
            using (var bg = new SolidBrush(Color.FromArgb(200, 20, 30, 50))) g.FillPath(bg, rr);
            using (var tb = new SolidBrush(Color.White)) g.DrawString(text, font, tb, x + 12 * S, y + 6 * S);
        }
    }

    /// <summary>
    /// Four 90° arcs run clockwise from the top-left corner. r must not exceed half of w or h, or
    /// the arcs cross. The caller owns the returned path and must dispose it.
    /// </summary>
    static GraphicsPath RoundRect(float x, float y, float w, float h, float r) {
        GraphicsPath p = new GraphicsPath();
        float d = r * 2;
        p.AddArc(x, y, d, d, 180, 90); p.AddArc(x + w - d, y, d, d, 270, 90);
        p.AddArc(x + w - d, y + h - d, d, d, 0, 90); p.AddArc(x, y + h - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }
}
