/*
 * Builds the tray menu and runs snowball building and the double-click explosions for a
 * full-screen overlay that covers the whole virtual desktop. A low-level mouse hook sends clicks
 * either to the active theme's build handler or to the snow logic, which picks up, rolls, places
 * and crumbles balls, or to `TargetAt` and `Explode`. Everything works in surface coordinates,
 * which are screen coordinates minus the origin of `virt`, so `SetupSurface` must run before any
 * hit test or drawing. Explosions only create puffs, chunks and debris; `UpdateAndDrawDebris`
 * animates them each frame before `Present` copies the surface to the layered window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal partial class SnowApp
{
    /// <summary>
    /// Creates the context menu and the tray icon, then syncs the check marks; the menu items kept
    /// in fields are used later by `UpdateMenuChecks`, so that method must not run before this one.
    /// </summary>
    void BuildTray()
    {
        ContextMenuStrip menu = new ContextMenuStrip();

        // Update-Eintrag: zunächst unsichtbar
        updateItem = new ToolStripMenuItem("Neue Version laden …");
        updateItem.Font = new Font(updateItem.Font, FontStyle.Bold);
        updateItem.ForeColor = Color.FromArgb(0, 120, 60);
        updateItem.Visible = false;
        // The same load action is reachable here and by clicking the update balloon.
        updateItem.Click += delegate { UpdateLaden(); };
        menu.Items.Add(updateItem);

        ToolStripMenuItem themesItem = new ToolStripMenuItem("Theme-Zentrale öffnen …");
        themesItem.Font = new Font(themesItem.Font, FontStyle.Bold);
        themesItem.Click += delegate { ShowThemes(); };
        menu.Items.Add(themesItem);
        menu.Items.Add(new ToolStripSeparator());

        // The label is replaced by `UpdateMenuChecks` with the active theme's name, so this text
        // only shows until the first sync.
        onItem = new ToolStripMenuItem("Schnee an   (Strg+Alt+S)");
        onItem.Click += delegate { TogglePause(false); };
        menu.Items.Add(onItem);

        buildItem = new ToolStripMenuItem("Schneemann bauen   (Strg+Alt+B)");
        buildItem.Click += delegate { SetBuilding(!building); };
        menu.Items.Add(buildItem);

        ToolStripMenuItem cleanUp = new ToolStripMenuItem("Gebaute Schneemänner wegräumen");
        // Removes every placed ball at once; automatic snowmen are separate objects and stay.
        cleanUp.Click += delegate { balls.Clear(); };
        menu.Items.Add(cleanUp);

        menu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem intensityMenu = new ToolStripMenuItem("Schneefall");
        // Builds one entry per snowfall level; `intensity` is an index from 0 to 2 into
        // `IntensityNames` and `intensityItems`.
        for (int i = 0; i < 3; i++)
        {
            // Copies the loop variable so that each click handler keeps its own index instead of
            // sharing the loop counter, which would be 3 when a click happens.
            int idx = i;
            intensityItems[i] = new ToolStripMenuItem(IntensityNames[i]);
            // Saves first, then refreshes the checks, then adjusts the flake count to the new
            // level.
            intensityItems[i].Click += delegate { intensity = idx; SaveSettings(); UpdateMenuChecks(); EnsureFlakes(); };
            intensityMenu.DropDownItems.Add(intensityItems[i]);
        }
        menu.Items.Add(intensityMenu);

        // This item gets a handler and a check state in `UpdateMenuChecks`, but it is not added to
        // the menu.
        winFxItem = new ToolStripMenuItem("Fenster-Animationen");
        winFxItem.Click += delegate { SetWinFx(!winFx); };

        snowmanItem = new ToolStripMenuItem("Automatische Schneemänner");
        snowmanItem.Click += delegate { snowmen = !snowmen; SaveSettings(); UpdateMenuChecks(); };
        menu.Items.Add(snowmanItem);

        autostartItem = new ToolStripMenuItem("Mit Windows starten");
        // Reads the real autostart state and flips it, instead of toggling a cached flag.
        autostartItem.Click += delegate { SetAutostart(!AutostartOn()); UpdateMenuChecks(); };
        menu.Items.Add(autostartItem);

        menu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem quit = new ToolStripMenuItem("Beenden");
        quit.Click += delegate
        {
            // Stops the frame timer first so that no frame draws while the hooks and the icon are
            // being torn down.
            timer.Stop();
            // Leaving build mode here drops a held ball and clears the pending right-button
            // swallow before the hook goes away.
            SetBuilding(false);
            if (hook != IntPtr.Zero) { Native.UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
            UninstallWinEventHooks();
            // Hides the icon before exiting so that it does not linger in the notification area.
            tray.Visible = false;
            Application.Exit();
        };
        menu.Items.Add(quit);
        // Check marks and texts are refreshed every time the menu opens, so changes made by
        // hotkeys or the theme window show up.
        menu.Opening += delegate { UpdateMenuChecks(); };

        tray = new NotifyIcon();
        tray.Icon = Icon.FromHandle(ThemeIcons.For(theme, 32).GetHicon());  // Symbol passend zum aktiven Theme
        tray.Text = "Schnee-Desktop";
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += delegate { ShowThemes(); };  // Doppelklick holt die Theme-Zentrale
        // `updateBlase` marks that the current balloon is the update notice, since `TogglePause`
        // also shows balloons whose click must not start a load.
        tray.BalloonTipClicked += delegate
        {
            if (updateBlase) UpdateLaden();  // auf die Update-Mitteilung klicken = direkt laden
            updateBlase = false;
        };
        tray.BalloonTipClosed += delegate { updateBlase = false; };
        tray.Visible = true;
        UpdateMenuChecks();
    }

    /// <summary>
    /// Toggles the overlay on or off; `announce` controls whether a balloon confirms the new state.
    /// </summary>
    void TogglePause(bool announce)
    {
        // A paused theme that `Erlaubt` rejects is not switched on; the theme window opens instead
        // and the pause stays.
        if (paused && !Erlaubt(theme)) { ShowThemes(); return; }
        paused = !paused;
        // Pausing also ends build mode, so a held ball is placed and no clicks stay captured while
        // nothing is drawn.
        if (paused) SetBuilding(false);
        AfterThemeChange();
        if (announce) tray.ShowBalloonTip(2500, ThemeName + (paused ? " aus" : " an"),
            paused ? "Nochmal Strg+Alt+S oder „Desktop-Themes“ zum Einschalten." : "Strg+Alt+S schaltet es wieder aus.", ToolTipIcon.None);
    }

    /// <summary>
    /// Syncs the item texts and checks with the current state; it relies on the items created in
    /// `BuildTray`.
    /// </summary>
    void UpdateMenuChecks()
    {
        onItem.Text = ThemeName + " an   (Strg+Alt+S)";
        buildItem.Text = BuildName + "   (Strg+Alt+B)";
        onItem.Checked = !paused;
        // The autostart check queries the actual setting each time rather than a stored flag.
        winFxItem.Checked = winFx; buildItem.Checked = building; snowmanItem.Checked = snowmen; autostartItem.Checked = AutostartOn();
        // Exactly one snowfall entry is checked, the one whose index equals `intensity`.
        for (int i = 0; i < 3; i++) intensityItems[i].Checked = (i == intensity);
    }

    // Schneeflocke: sechs Strahlen mit je zwei Seitenästen
    internal static Bitmap MakeFlakeBitmap(int size)
    {
        Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        // `c` is the centre and `u` is one unit of a 32-unit design grid, so the flake scales with
        // `size`; at 64 px, `u` is 2 and each ray reaches 26 px from the centre, which stays
        // inside the bitmap.
        float c = size / 2f;
        float u = size / 32f;
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Color.FromArgb(255, 150, 210, 255), 2.6f * u))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                for (int i = 0; i < 6; i++)
                {
                    // The six rays lie 60 degrees apart.
                    double a = i * Math.PI / 3;
                    g.DrawLine(pen, c, c, c + (float)Math.Cos(a) * 13f * u, c + (float)Math.Sin(a) * 13f * u);
                    // Side branches start at 8 of the 13 ray units out.
                    float bx = c + (float)Math.Cos(a) * 8f * u;
                    float by = c + (float)Math.Sin(a) * 8f * u;
                    // `s` takes only the values -1 and +1, which gives one branch on each side,
                    // tilted 0.75 rad from the ray.
                    for (int s = -1; s <= 1; s += 2)
                    {
                        double b = a + s * 0.75;
                        g.DrawLine(pen, bx, by, bx + (float)Math.Cos(b) * 5f * u, by + (float)Math.Sin(b) * 5f * u);
                    }
                }
            }
        }
        return bmp;
    }

    // Schneemann-Symbol aus drei Kugeln mit Armen, Knöpfen und Gesicht
    Bitmap MakeSnowmanBitmap(int size)
    {
        Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        // `u` is one unit of a 64-unit grid; for a 64 px icon it equals 1.
        float u = size / 64f;
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float cx = 32f * u;
            // Arms are drawn first so that the balls painted afterwards cover their inner ends.
            DrawArms(g, cx, 40f * u, 13f * u);
            // Balls are drawn bottom, middle and then head, so each higher ball overlaps the one
            // below.
            FillBall(g, cx, 47f * u, 15f * u, u);
            FillBall(g, cx, 40f * u, 13f * u, u);
            FillBall(g, cx, 19f * u, 10.5f * u, u);
            // Buttons and face come last so that they sit on top of the filled balls.
            DrawButtons(g, cx, 40f * u, 13f * u);
            DrawFace(g, cx, 19f * u, 10.5f * u, true);
        }
        return bmp;
    }

    // schnee.ico = Flocke, schneemann.ico = Schneemann, themes.ico = Kachel-Raster
    void WriteIcons()
    {
        // The icons are written next to the executable; any failure, such as a folder that cannot
        // be written, is ignored and the icons are simply not created.
        try
        {
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            SaveIco(MakeFlakeBitmap(64), Path.Combine(dir, "schnee.ico"));
            SaveIco(MakeSnowmanBitmap(64), Path.Combine(dir, "schneemann.ico"));
            SaveIco(ThemeIcons.Grid(64), Path.Combine(dir, "themes.ico"));  // Kachel-Raster: die Zentrale verschiedener Themes
        }
        catch { }
    }

    // einfacher .ico-Container mit eingebettetem PNG (von Windows breit unterstützt)
    static void SaveIco(Bitmap bmp, string path)
    {
        // The PNG is encoded in memory first because its byte length is needed for the directory
        // entry that precedes it in the file.
        byte[] png;
        using (MemoryStream ms = new MemoryStream())
        {
            bmp.Save(ms, ImageFormat.Png);
            png = ms.ToArray();
        }
        using (FileStream fs = new FileStream(path, FileMode.Create))
        using (BinaryWriter w = new BinaryWriter(fs))
        {
            // ICO header: reserved word 0, image type 1 for an icon, and one image.
            w.Write((short)0);
            w.Write((short)1);
            w.Write((short)1);
            // Width and height are single bytes, so sizes up to 255 fit as they are; in this
            // format 0 stands for 256.
            w.Write((byte)bmp.Width);
            w.Write((byte)bmp.Height);
            // No palette and a reserved byte; the entry then gives 1 colour plane at 32 bits per
            // pixel.
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write((short)1);
            w.Write((short)32);
            // The image data length is followed by its offset: 22 is the 6-byte header plus one
            // 16-byte directory entry, so the PNG starts directly after them.
            w.Write(png.Length);
            w.Write(22);
            w.Write(png);
        }
    }

    public bool Building { get { return building; } }

    /// <summary>
    /// Switches build mode; calling it with the current state does nothing.
    /// </summary>
    public void SetBuilding(bool on)
    {
        if (on == building) return;
        // Building needs visible drawing, so switching it on also ends a pause; a paused theme
        // that `Erlaubt` rejects stays paused and the theme window opens instead.
        if (on && paused && !Erlaubt(theme)) { ShowThemes(); return; }
        if (on && paused) paused = false;
        building = on;
        // -1 marks "no previous cursor position", so the first `UpdateRolling` frame only records
        // the position and does not count a jump.
        if (on) { lastMx = lastMy = -1f; }
        else
        {
            // eine gehaltene Kugel wird beim Verlassen des Bau-Modus abgesetzt
            if (heldV > 0f) PlaceHeldBall(Cursor.Position);
            // Clears a pending right-button swallow, because without build mode no handler would
            // reset it.
            swallowRUp = false;
        }
        // The null check allows calls before `BuildTray` has created the menu.
        if (onItem != null) UpdateMenuChecks();
        if (themeWin != null && !themeWin.IsDisposed) themeWin.RefreshState();
    }

    /// <summary>
    /// Maps the held snow volume to a radius: radius = S × (3 + 6 × √heldV). For example, heldV
    /// 0.25 gives 6 S, heldV 1 gives 9 S, and radius 20 S, the cap used while rolling, is reached
    /// near heldV 8.
    /// </summary>
    float HeldRadius()
    {
        return S * (3f + 6f * (float)Math.Sqrt(heldV));
    }

    // Maus-Hook: Strg+Mittelklick schaltet den Bau-Modus, Doppelklick sprengt Ziele, im Bau-Modus gehen Klicks an das aktive Theme
    IntPtr OnMouseHook(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // Returning a nonzero value from a low-level mouse hook stops the message from reaching
        // other applications; every path that does not swallow ends in `CallNextHookEx`.
        if (nCode >= 0)
        {
            int msg = wParam.ToInt32();
            // Ctrl plus middle click toggles build mode in any state; the high bit of
            // `GetAsyncKeyState` means the key is down now.
            if (msg == 0x0207 /* WM_MBUTTONDOWN */ && (Native.GetAsyncKeyState(Native.VK_CONTROL) & 0x8000) != 0)
            {
                SetBuilding(!building);
                swallowMUp = true;
                return new IntPtr(1);
            }
            // The middle-button release that belongs to that toggle is swallowed too, so the
            // window under the cursor never sees a lone button-up.
            if (msg == 0x0208 /* WM_MBUTTONUP */ && swallowMUp)
            {
                swallowMUp = false;
                return new IntPtr(1);
            }
        }
        // Doppelklick auf ein Ziel (nicht im Bau-Modus): sprengen
        if (nCode >= 0 && !paused && !building)
        {
            // Outside build mode, a left press on a target is caught, and two presses on the same
            // target within the system double-click time explode it.
            int msg = wParam.ToInt32();
            if (msg == Native.WM_LBUTTONDOWN)
            {
                // The hook struct gives the cursor position in screen pixels and a message time in
                // milliseconds.
                Native.MSLLHOOKSTRUCT info = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
                HitTarget hitD = TargetAt(new Point(info.x, info.y));
                if (hitD != null)
                {
                    // Automatic snowmen are keyed by their object and built ones by their root
                    // ball, so two clicks on different balls of one snowman still count as a
                    // double-click.
                    object key = hitD.Auto != null ? (object)hitD.Auto : hitD.Root;
                    // Example: with a double-click time of 500 ms, a second press 400 ms after the
                    // first on the same key explodes the target; one at 600 ms starts a new pair.
                    if (key == lastClickKey && info.time - lastClickTime <= Native.GetDoubleClickTime())
                    {
                        Explode(hitD);
                        // Clearing the key means that a third quick click starts a new pair
                        // instead of exploding again.
                        lastClickKey = null;
                    }
                    else
                    {
                        lastClickKey = key;
                        lastClickTime = info.time;
                    }
                    // Klick auf ein Ziel wird samt Button-Release verschluckt
                    swallowUp = true;
                    // The press is swallowed even when it is only the first click, so the window
                    // under the target is never activated.
                    return new IntPtr(1);
                }
            }
            else if (msg == Native.WM_LBUTTONUP && swallowUp)
            {
                swallowUp = false;
                return new IntPtr(1);
            }
        }
        else if (nCode >= 0 && building && (theme == "neon" || theme == "dinos"))
        {
            int msg = wParam.ToInt32();
            Native.MSLLHOOKSTRUCT info = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
            Point p = new Point(info.x, info.y);
            // The theme handlers return true when they used the message, and only then is it
            // blocked.
            if (theme == "neon" ? NeonBuildHook(msg, p) : DinoBuildHook(msg, p)) return new IntPtr(1);
        }
        else if (nCode >= 0 && building && theme == "flotte")
        {
            int msg = wParam.ToInt32();
            Native.MSLLHOOKSTRUCT info = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
            if (FleetBuildHook(msg, new Point(info.x, info.y))) return new IntPtr(1);
        }
        else if (nCode >= 0 && building && (theme == "sturm" || theme == "fische"))
        {
            int msg = wParam.ToInt32();
            Native.MSLLHOOKSTRUCT info = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
            Point p = new Point(info.x, info.y);
            if (theme == "sturm" ? StormBuildHook(msg, p) : FishBuildHook(msg, p)) return new IntPtr(1);
        }
        else if (nCode >= 0 && building && IsFallTheme(theme))
        {
            int msg = wParam.ToInt32();
            Native.MSLLHOOKSTRUCT info = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
            if (PileBuildHook(msg, new Point(info.x, info.y))) return new IntPtr(1);
        }
        else if (nCode >= 0 && building && theme == "feuer")
        {
            int msg = wParam.ToInt32();
            Native.MSLLHOOKSTRUCT info = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
            if (FireBuildHook(msg, new Point(info.x, info.y))) return new IntPtr(1);
        }
        // im Bau-Modus (Schnee): Linksklick setzt die Kugel ab oder nimmt eine auf, Rechtsklick zerbröselt sie
        else if (nCode >= 0 && building)
        {
            // Snow build handling: this branch applies to every theme not matched by the branches
            // above.
            int msg = wParam.ToInt32();
            Native.MSLLHOOKSTRUCT info = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
            Point p = new Point(info.x, info.y);
            if (msg == Native.WM_LBUTTONDOWN)
            {
                // While a ball is held, a left press places it at the cursor.
                if (heldV > 0f)
                {
                    PlaceHeldBall(p);
                    swallowUp = true;
                    return new IntPtr(1);
                }
                // With nothing held, a left press picks up the ball under the cursor; `BallAt`
                // returns the end of its child chain, so a stack is taken from its end.
                Ball b = BallAt(p);
                if (b != null)
                {
                    balls.Remove(b);
                    // Turns the radius back into volume with the inverse of `HeldRadius`, so
                    // picking up and placing keeps the size. For example, R = 9 S gives heldV 1;
                    // balls at 3 S or less are raised to 0.05, which is about 4.3 S.
                    float rs = b.R / S;
                    heldV = Math.Max(0.05f, (rs - 3f) / 6f * ((rs - 3f) / 6f));
                    swallowUp = true;
                    return new IntPtr(1);
                }
            }
            else
            {
                if (msg == Native.WM_LBUTTONUP && swallowUp)
                {
                    swallowUp = false;
                    return new IntPtr(1);
                }
                // A right press crumbles the held ball into 12 chunks at the spot where it would
                // have been placed, thrown sideways and upward.
                if (msg == 0x0204 /* WM_RBUTTONDOWN */ && heldV > 0f)
                {
                    float r = HeldRadius();
                    for (int i = 0; i < 12; i++)
                        AddChunk(p.X - virt.X, p.Y - virt.Y + r * 0.6f, (float)(rnd.NextDouble() - 0.5) * 200f * S, -(float)rnd.NextDouble() * 150f * S);
                    // The ball is gone for good; the matching right release is swallowed next.
                    heldV = 0f;
                    swallowRUp = true;
                    return new IntPtr(1);
                }
                if (msg == 0x0205 /* WM_RBUTTONUP */ && swallowRUp)
                {
                    swallowRUp = false;
                    return new IntPtr(1);
                }
            }
        }
        else if (nCode >= 0 && swallowUp && wParam.ToInt32() == Native.WM_LBUTTONUP)
        {
            // Swallows a release whose press was caught just before the state changed, for example
            // by pausing between press and release.
            swallowUp = false;
            return new IntPtr(1);
        }
        return Native.CallNextHookEx(hook, nCode, wParam, lParam);
    }

    // oberstes Ziel unter dem Bildschirmpunkt — verdeckte und im Vollbild liegende werden ausgelassen
    HitTarget TargetAt(Point screenPt)
    {
        // Hit tests run in surface coordinates, measured from the virtual screen origin.
        float dx = screenPt.X - virt.X;
        float dy = screenPt.Y - virt.Y;
        HitTarget best = null;
        for (int i = 0; i < targets.Count; i++)
        {
            HitTarget t = targets[i];
            if (!t.B.Contains(dx, dy)) continue;
            bool coveredOrFs = false;
            // An occluder with a higher `Order` than the target that covers the point hides the
            // target there.
            for (int j = 0; j < occluders.Count; j++)
                if (occluders[j].Value > t.Order && occluders[j].Key.Contains((int)dx, (int)dy)) { coveredOrFs = true; break; }
            if (coveredOrFs) continue;
            // `fsRect` is tested against the raw screen point, so it is kept in screen
            // coordinates; targets inside a full-screen area are never hit.
            if (!fsRect.IsEmpty && fsRect.Contains(screenPt)) continue;
            // Of all targets that are hit and visible, the one with the highest `Order` wins.
            if (best == null || t.Order > best.Order) best = t;
        }
        return best;
    }

    // Doppelklick auf ein Ziel: Feuerwerk, Haufen, Fisch, Schiff, Dino, Flugsaurier oder Schneemann reagieren
    void Explode(HitTarget tg)
    {
        // Checks each target kind in turn and stops at the first field that is set, so only one
        // reaction ever runs.
        if (tg.Fire != null) { Firework(tg.Fire); return; }
        if (tg.Pile != null) { BurstPile(tg.Pile); return; }
        if (tg.FishT != null) { ScareFish(tg.FishT); return; }
        if (tg.ShipT != null) { DestroyShip(tg.ShipT); return; }
        if (tg.DinoT != null) { RoarDino(tg.DinoT); return; }
        if (tg.PteroT != null) { DropFromPtero(tg.PteroT); return; }
        if (tg.Auto != null)
        {
            // Hides the automatic snowman and lets it come back 45 seconds of `curT` later.
            tg.Auto.Snowman = false;
            tg.Auto.RespawnAt = curT + 45.0;
            float k = tg.K, cx = tg.Cx;
            float hb = 9f * k, hh = 6.5f * k;
            // Rebuilds the ball centres from the base line and the scale `k`. For example, k = 1
            // and BaseY = 100 give a body centre at 91 and a head centre at 91 − 9 − 6.5 + 2.5 =
            // 78.
            float bodyY = tg.BaseY - hb, headY = bodyY - hb - hh + 2.5f * k;
            BurstBall(cx, bodyY, hb);
            BurstBall(cx, headY, hh);
            BurstParts(cx, bodyY, headY, k, tg.Hat, true);
            return;
        }
        if (tg.Root != null)
        {
            List<Ball> chain = new List<Ball>();
            // Walks from the root through `FirstChild` to collect the whole stack before removing
            // anything, since removing balls would break the parent links that the walk follows.
            for (Ball c = tg.Root; c != null; c = FirstChild(c)) chain.Add(c);
            for (int i = 0; i < chain.Count; i++)
            {
                BurstBall(chain[i].X, chain[i].Y, chain[i].R);
                balls.Remove(chain[i]);
            }
            // Accessories only fly for stacks of two or more balls; the last ball's radius divided
            // by 6.5 gives the scale, so R = 13 gives k = 2.
            if (chain.Count >= 2)
            {
                Ball body = chain[chain.Count - 1], head = chain[chain.Count - 2];
                BurstParts(body.X, head.Y, body.Y, body.R / 6.5f, body.Hat, true);
            }
        }
    }

    // kleine Kugeln fliegen aus einer gesprengten
    void BurstBall(float cx, float cy, float r)
    {
        // Adds a short-lived expanding cloud of 0.55 s in addition to the chunks.
        Puff p = new Puff();
        p.X = cx; p.Y = cy; p.R = r; p.Life = p.MaxLife = 0.55f;
        puffs.Add(p);
        // The chunk count grows with size: a ball of radius 10 S gives 10 + 22 = 32 chunks.
        int n = (int)(10f + r / S * 2.2f);
        for (int i = 0; i < n; i++)
        {
            double a = rnd.NextDouble() * Math.PI * 2.0;
            // Chunks fly outward at 140 to 460 S pixels per second, starting at 60 % of the
            // radius, with an extra upward push of 180 S.
            float spd = S * (float)(140.0 + rnd.NextDouble() * 320.0);
            float dx = (float)Math.Cos(a), dy = (float)Math.Sin(a);
            Chunk c = new Chunk();
            c.X = cx + dx * r * 0.6f;
            c.Y = cy + dy * r * 0.6f;
            c.Vx = dx * spd;
            c.Vy = dy * spd - 180f * S;
            c.R = S * (float)(1.2 + rnd.NextDouble() * (1.5 + r / S * 0.18));
            c.Life = (float)(1.8 + rnd.NextDouble() * 1.4);
            // The chunk list is capped at 900; chunks beyond the cap are dropped while the loop
            // goes on, so large bursts can be partial.
            if (chunks.Count < 900) chunks.Add(c);
        }
    }

    // Nase, Augen, Knöpfe, Schal, Arme und Hut eines gesprengten Schneemanns fliegen als Trümmer
    void BurstParts(float cx, float bodyY, float headY, float k, bool hat, bool face)
    {
        // The kinds are 0 nose, 1 eye or button, 2 hat, 3 scarf and 4 arm; offsets are in units of
        // `k` around the two centres.
        AddDebris(0, cx + 3f * k, headY, k);   // Nase
        AddDebris(1, cx - 2f * k, headY - 2f * k, k);
        AddDebris(1, cx + 2f * k, headY - 2f * k, k);
        AddDebris(1, cx, bodyY - 3f * k, k);
        AddDebris(1, cx, bodyY + 1f * k, k);   // Knöpfe
        AddDebris(3, cx - 3f * k, headY + 5f * k, k);
        AddDebris(3, cx + 3f * k, headY + 5f * k, k);
        AddDebris(4, cx - 10f * k, bodyY - 4f * k, k);
        AddDebris(4, cx + 10f * k, bodyY - 4f * k, k);
        if (hat) AddDebris(2, cx, headY - 8f * k, k);
    }

    /// <summary>
    /// Launches one flying part; its position, scale and kind go to `UpdateAndDrawDebris`.
    /// </summary>
    void AddDebris(int kind, float x, float y, float k)
    {
        Debris d = new Debris();
        d.Kind = kind;
        d.X = x; d.Y = y; d.K = k;
        // The launch angle is straight up ±1.2 rad, so parts spray upward in a cone of about ±69
        // degrees.
        double a = -Math.PI / 2.0 + (rnd.NextDouble() - 0.5) * 2.4;
        // Hats launch 25 % faster than other parts.
        float spd = S * (float)(220.0 + rnd.NextDouble() * 280.0) * (kind == 2 ? 1.25f : 1f);
        d.Vx = (float)Math.Cos(a) * spd;
        d.Vy = (float)Math.Sin(a) * spd;   // negativ = nach oben
        d.Rot = (float)(rnd.NextDouble() * 360.0);
        // Spin is up to ±700 degrees per second, and each part lives 2.2 to 3.2 seconds.
        d.VRot = (float)((rnd.NextDouble() - 0.5) * 1400.0);
        d.Life = d.MaxLife = (float)(2.2 + rnd.NextDouble() * 1.0);
        debris.Add(d);
    }

    // expandierende Schneewolken + fliegende Trümmer (Schwerkraft)
    void UpdateAndDrawDebris(Graphics g, float dt)
    {
        // Both lists are walked backward so that `RemoveAt` does not skip the next entry.
        for (int i = puffs.Count - 1; i >= 0; i--)
        {
            Puff p = puffs[i];
            p.Life -= dt;
            if (p.Life <= 0f) { puffs.RemoveAt(i); continue; }
            // `t` runs from 0 at spawn to 1 at the end; the cloud grows to 2.6 times the radius
            // while its alpha falls from 170 to 0.
            float t = 1f - p.Life / p.MaxLife;
            float rr = p.R * (1f + 1.6f * (float)Math.Sqrt(t));
            int alpha = (int)(170f * (1f - t));
            using (SolidBrush br = new SolidBrush(Color.FromArgb(Math.Max(0, alpha), 255, 255, 255)))
            {
                g.FillEllipse(br, p.X - rr, p.Y - rr, rr * 2f, rr * 2f);
                float rr2 = rr * 0.6f;
                g.FillEllipse(br, p.X - rr * 0.9f - rr2, p.Y - rr2 * 0.4f, rr2 * 2f, rr2 * 2f);
                g.FillEllipse(br, p.X + rr * 0.9f - rr2, p.Y - rr2 * 0.6f, rr2 * 2f, rr2 * 2f);
            }
            // The outer ring expands faster, to 4.2 times the radius, and fades from 220.
            using (Pen ring = new Pen(Color.FromArgb(Math.Max(0, (int)(220f * (1f - t))), 230, 242, 255), 2f * S))
            {
                float rr3 = p.R * (1f + 3.2f * t);
                g.DrawEllipse(ring, p.X - rr3, p.Y - rr3, rr3 * 2f, rr3 * 2f);
            }
        }
        for (int i = debris.Count - 1; i >= 0; i--)
        {
            Debris d = debris[i];
            // Gravity is 1100 S pixels per second squared, added to the downward speed.
            d.Vy += 1100f * S * dt;
            // Horizontal speed halves every second no matter the frame rate, because the factor is
            // 0.5 raised to `dt`.
            d.Vx *= (float)Math.Pow(0.5, dt);
            d.X += d.Vx * dt;
            d.Y += d.Vy * dt;
            d.Rot += d.VRot * dt;   // grad pro Sekunde
            d.Life -= dt;
            // Parts are removed when their life ends or when they fall 40 px below the surface.
            if (d.Life <= 0f || d.Y > surf.H + 40) { debris.RemoveAt(i); continue; }
            // Parts fade over their last 0.6 s: with 0.3 s left, alpha is 127.
            int a = (int)(255f * Math.Min(1f, d.Life / 0.6f));
            // Saving and restoring the graphics state keeps each part's translation and rotation
            // from affecting the next one.
            GraphicsState st = g.Save();
            g.TranslateTransform(d.X, d.Y);
            g.RotateTransform(d.Rot);  // grad
            float k = d.K;
            switch (d.Kind)
            {
                case 0: // orange Karottennase
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(a, 245, 130, 30)))
                        g.FillPolygon(br, new PointF[] { new PointF(-1.5f * k, -1.0f * k), new PointF(5.0f * k, 0f), new PointF(-1.5f * k, 1.0f * k) });
                    break;
                case 1: // Auge/Knopf
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(a, 35, 35, 45)))
                        g.FillEllipse(br, -1f * k, -1f * k, 2f * k, 2f * k);
                    break;
                case 2: // Zylinder + Krempe
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(a, 35, 35, 45)))
                    {
                        g.FillRectangle(br, -7f * k, 2f * k, 14f * k, 1.6f * k);
                        g.FillRectangle(br, -4.3f * k, -4.2f * k, 8.6f * k, 6.2f * k);
                    }
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(a, 200, 40, 50)))
                        g.FillRectangle(br, -4.3f * k, 0.2f * k, 8.6f * k, 1.4f * k);
                    break;
                case 3: // Schal
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(a, 210, 40, 50)))
                        g.FillRectangle(br, -3.5f * k, -1.1f * k, 7f * k, 2.2f * k);
                    break;
                default: // Ast-Arm (Stiel + Zweig, braun)
                    // The arm stroke scales like the other parts and never gets thinner than 1 px.
                    using (Pen pen = new Pen(Color.FromArgb(a, 110, 72, 40), Math.Max(1f, 1.4f * k * 9f / 6.5f)))
                    {
                        pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                        g.DrawLine(pen, -6f * k, 0f, 6f * k, 0f);
                        g.DrawLine(pen, 2f * k, 0f, 4f * k, -2.5f * k);
                    }
                    break;
            }
            g.Restore(st);
        }
    }

    // Kugel unter dem Cursor (oberste/jüngste zuerst); liefert die tiefste im Zweig
    Ball BallAt(Point screenPt)
    {
        float mx = screenPt.X - virt.X;
        float my = screenPt.Y - virt.Y;
        // Searches from the end of the list, so the most recently added ball wins where balls
        // overlap.
        for (int i = balls.Count - 1; i >= 0; i--)
        {
            Ball b = balls[i];
            float ddx = b.X - mx, ddy = b.Y - my;
            // The hit area is slightly larger than the ball, because its squared radius is
            // multiplied by 1.1, which is about 5 % more radius.
            if (ddx * ddx + ddy * ddy <= b.R * b.R * 1.1f)
            {
                // Follows `FirstChild` links to the end of the chain and returns that ball, not
                // the one that was clicked.
                Ball c = b;
                while (FirstChild(c) != null) c = FirstChild(c);
                return c;
            }
        }
        return null;
    }

    /// <summary>
    /// Places the held ball at the cursor in surface coordinates and empties the hand.
    /// </summary>
    void PlaceHeldBall(Point screenPt)
    {
        float r = HeldRadius();
        Ball b = new Ball();
        b.R = r;
        b.X = screenPt.X - virt.X;
        // The centre sits 0.6 radii below the cursor, the same offset used when a held ball is
        // crumbled.
        b.Y = screenPt.Y - virt.Y + r * 0.6f;
        // About 35 % of placed balls get a hat.
        b.Hat = (rnd.NextDouble() < 0.35);
        balls.Add(b);
        heldV = 0f;
    }

    /// <summary>
    /// Returns the first ball whose `Parent` is `b`, or null; this is a linear scan, and if several
    /// balls share a parent only the earliest in the list counts.
    /// </summary>
    Ball FirstChild(Ball b)
    {
        for (int i = 0; i < balls.Count; i++)
            if (balls[i].Parent == b) return balls[i];
        return null;
    }

    // eine gehaltene Kugel wächst beim Rollen über eine Schneekappe und hinterlässt dort eine Mulde
    void UpdateRolling(float dt)
    {
        // Runs each frame while a ball is held; it turns cursor movement over a snow cap into
        // growth.
        Point pt = Cursor.Position;
        float mx = pt.X - virt.X, my = pt.Y - virt.Y;
        if (lastMx < 0f) { lastMx = mx; lastMy = my; return; }
        float dx = mx - lastMx, dy = my - lastMy;
        float dist = (float)Math.Sqrt(dx * dx + dy * dy);
        lastMx = mx; lastMy = my;
        // Moves under half a pixel are treated as standing still, and moves over 400 S as a jump,
        // for example to another monitor; neither adds snow.
        if (dist < 0.5f || dist > 400f * S) return;  // stehen / Sprung (Monitor-Wechsel)

        float r = HeldRadius();
        for (int wi = 0; wi < wins.Count; wi++)
        {
            Win w = wins[wi];
            CapGeo g;
            // Only windows with a snow cap and valid cap geometry can feed the ball.
            if (!w.Capped || !GetCapGeo(w, out g)) continue;
            if (mx < g.Left || mx > g.Right) continue;
            float capTop = CapTopAt(w, g, mx);
            // The cursor must be in a band from about 1.6 ball radii above the cap surface down to
            // just below the window top.
            if (my < capTop - r * 1.6f - 6f * S || my > g.R.Top + 4f * S) continue;
            // Parts of a cap that are hidden behind other windows give no snow.
            if (!CapVisibleAt(wi, mx, capTop - 1f)) continue;

            // The cap is split into slots; each slot's value is how much snow has been scooped
            // out, from 0 to at most 0.95.
            int idx = ScoopIndex(w.S, g, mx);
            float[] scoop = EnsureScoop(w.S, g);
            float room = Math.Max(0f, 1f - scoop[idx]);
            // A spot that is almost empty stops the search for this frame instead of moving on to
            // other windows.
            if (room < 0.05f) return;

            // aufgenommener Schnee proportional zum Weg und zum verbliebenen Schnee
            float eat = Math.Min(dist / S * 0.0045f * room, 0.4f);
            // The amount taken is proportional to the distance moved and to the snow left: 20 S of
            // movement over untouched snow adds 0.09, and a single frame never adds more than 0.4.
            // Once the radius reaches 20 S, nothing more is added.
            if (HeldRadius() >= 20f * S) return;  // Kugel hat ihre Höchstgröße erreicht
            heldV += eat;

            // Mulde entlang der Rollspur, zur Mitte hin tiefer
            for (int k = -2; k <= 2; k++)
            {
                int j = idx + k;
                if (j < 0 || j >= scoop.Length) continue;
                // The hollow is deepened over five slots, with weights 1.6 in the centre, 0.9 next
                // to it and 0.35 at the edges, and each slot stops at 0.95.
                scoop[j] = Math.Min(0.95f, scoop[j] + eat * (k == 0 ? 1.6f : (Math.Abs(k) == 1 ? 0.9f : 0.35f)));
            }
            // Only the first matching window feeds the ball in a frame.
            return;
        }
    }

    void SetupSurface()
    {
        // The virtual screen spans all monitors, and its origin can be negative, which is why
        // every coordinate is taken relative to it.
        virt = SystemInformation.VirtualScreen;
        // The old surface is released before a new one is made at the current desktop size.
        if (surf != null) surf.Dispose();
        surf = new Surface(virt.Width, virt.Height);
        // Flakes are regenerated for the new size instead of keeping positions from the old
        // layout.
        flakes.Clear();
        EnsureFlakes();
    }

    void Present()
    {
        // A synchronous flush makes sure GDI+ has finished drawing into the memory DC before that
        // DC is read.
        surf.G.Flush(FlushIntention.Sync);
        Native.POINT dst = new Native.POINT(virt.X, virt.Y);
        Native.SIZE sz = new Native.SIZE(surf.W, surf.H);
        Native.POINT src = new Native.POINT(0, 0);
        Native.BLENDFUNCTION blend = new Native.BLENDFUNCTION();
        blend.Op = Native.AC_SRC_OVER;
        blend.Flags = 0;
        // A constant alpha of 255 together with `AC_SRC_ALPHA` means only the surface's own
        // per-pixel alpha decides transparency.
        blend.Alpha = 255;
        blend.Format = Native.AC_SRC_ALPHA;
        // Puts the whole surface at the virtual screen origin in one call, so position, size and
        // content change together.
        Native.UpdateLayeredWindow(hwnd, IntPtr.Zero, ref dst, ref sz, surf.MemDC, ref src, 0, ref blend, Native.ULW_ALPHA);
    }
}
