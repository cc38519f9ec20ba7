/*
 * Runs the overlay's central controller. The constructor loads saved settings, then creates an
 * overlay window covering the whole virtual screen, the tray, the hotkeys, a 30 ms frame timer and
 * a global mouse hook, and it listens for signals from a second instance. Every theme choice goes
 * through SetTheme: it checks the license or a running preview, clears the effect state of all
 * themes on a real switch, then saves settings and refreshes the tray icon, menu and theme window.
 * A preview is limited to one per theme per day through a registry value, and a one-second timer
 * ends it. Events raised on other threads are passed to the form's thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal partial class SnowApp {
    const string RegPath = @"Software\SchneeDesktop";
    const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Preview length in seconds, which the preview balloon text calls two minutes.
    /// </summary>
    const int VorschauSekunden = 120;
    const int LinerDesign = 5142;
    const int FireDesign = 5143;
    const int ShipDesigns = 5144;
    const float HoleLife = 13f;
    const float DinoLegLen = 14f;
    const int FireDino = 6;

    /// <summary>
    /// The overlay is sized to the virtual screen, so it spans every monitor.
    /// </summary>
    Overlay form;
    IntPtr hwnd;
    Surface surf;
    Rectangle virt;
    NotifyIcon tray;
    System.Windows.Forms.Timer timer;
    System.Windows.Forms.Timer topTimer;
    double lastT;
    double curT;
    int drawOrder;
    object lastClickKey;
    uint lastClickTime;
    ThemeWindow themeWin;
    /// <summary>
    /// These delegates are kept in fields so they stay alive while native code holds callbacks
    /// built from them.
    /// </summary>
    Native.EnumProc enumProc;
    Native.HookProc hookProc;
    /// <summary>
    /// System display scale, read once in the constructor and updated nowhere in this code.
    /// </summary>
    float S;
    /// <summary>
    /// When true the overlay is off and ActiveTheme reports "", while theme still holds the last
    /// chosen theme for resuming.
    /// </summary>
    bool paused;
    bool wasHidden;
    bool building;
    float heldV;
    bool swallowUp;
    bool swallowRUp;
    bool swallowMUp;
    ToolStripMenuItem onItem;
    ToolStripMenuItem buildItem;
    ToolStripMenuItem snowmanItem;
    ToolStripMenuItem autostartItem;
    ToolStripMenuItem winFxItem;
    System.Windows.Forms.Timer vorschauTimer;
    ToolStripMenuItem updateItem;
    bool updateBlase;
    SolidBrush[] fireBrushes;
    SolidBrush[,] fwBrushes;
    Bitmap[] noteSpr;
    Bitmap[] coinSpr;
    Bitmap[] leafSpr;
    Bitmap[] petalSpr;
    float fallTime;
    float pileMy;
    float flash;
    float gust;
    float gustTarget;
    float windVx;
    double nextGust;
    Pen rainNear;
    Pen rainFar;
    SolidBrush splashBrush;
    Native.WinEventProc winEventProc;
    IntPtr weHook1;
    IntPtr weHook2;
    Bitmap snapImg;
    IntPtr snapH;
    Bitmap[,] shipSpr;
    Bitmap[,] fighterSpr;
    Bitmap shuttleSpr;
    SolidBrush engGlow;
    SolidBrush engCore;
    SolidBrush starBrush;
    Pen[] laserPens;
    float shipTimer;
    int convoyCount;
    Bitmap monaSpr;
    float curioY;
    float curioVx;
    Ufo ufo;
    Bitmap ufoSpr;
    Bitmap cowSpr;
    int ufoCount;
    int bagSeed;
    bool ringShown;
    bool newCarShown;
    Bitmap goghSpr;
    Bitmap curioSpr;
    DuelPainting duelA;
    DuelPainting duelB;
    Bitmap[] paintingPool;
    int oddCount;
    Bitmap donutSpr;
    BlackHole hole;
    Bitmap[,] hoverSpr;
    Pen neonRainC;
    Pen neonRainM;
    float glitchLeft;
    float holoLeft;
    float holoX;
    float holoY;
    Bitmap[] dinoSpr;
    Bitmap jeepSpr;
    Bitmap haulerSpr;
    int kindCycle;
    int volPhase;
    float volPhaseT;
    float volDur;
    float volFlow;
    float volHeat;
    float volSmokeT;
    float volBombT;
    float volSkyT;
    float dinoMy;

    /// <summary>
    /// Runs from construction and serves as the clock for frame timing.
    /// </summary>
    Stopwatch sw = Stopwatch.StartNew();
    Dictionary<IntPtr, WinState> states = new Dictionary<IntPtr, WinState>();
    Dictionary<IntPtr, Rectangle> prevRects = new Dictionary<IntPtr, Rectangle>();
    Dictionary<IntPtr, Rectangle> newRects = new Dictionary<IntPtr, Rectangle>();
    List<Win> wins = new List<Win>();
    List<Flake> flakes = new List<Flake>();
    List<Chunk> chunks = new List<Chunk>();
    List<Ball> balls = new List<Ball>();
    List<Debris> debris = new List<Debris>();
    List<Puff> puffs = new List<Puff>();
    List<HitTarget> targets = new List<HitTarget>();
    List<KeyValuePair<Rectangle, int>> occluders = new List<KeyValuePair<Rectangle, int>>();
    Random rnd = new Random();
    IntPtr hook = IntPtr.Zero;
    System.Text.StringBuilder clsBuf = new System.Text.StringBuilder(256);
    bool snowmen = true;
    int intensity = 1;
    float lastMx = -1f;
    float lastMy = -1f;
    /// <summary>
    /// False when Ctrl+Alt+B could not be registered; the constructor then points the user to Ctrl
    /// plus a middle click instead.
    /// </summary>
    bool hotkeyBOk = true;
    /// <summary>
    /// Fully transparent brush.
    /// </summary>
    SolidBrush clearBrush = new SolidBrush(Color.FromArgb(0, 0, 0, 0));
    SolidBrush[] flakeBrushes = new SolidBrush[8];
    SolidBrush chunkBrush = new SolidBrush(Color.FromArgb(245, 250, 252, 255));
    ToolStripMenuItem[] intensityItems = new ToolStripMenuItem[3];
    Rectangle fsRect = Rectangle.Empty;
    string theme = "schnee";
    /// <summary>
    /// Theme id of the current preview, or "" when none runs; it pairs with vorschauEnde, a UTC
    /// instant.
    /// </summary>
    string vorschauId = "";
    DateTime vorschauEnde = DateTime.MinValue;
    List<Spark> sparks = new List<Spark>();
    List<Spark> embers = new List<Spark>();
    List<Campfire> fires = new List<Campfire>();
    Dictionary<IntPtr, int> zIndex = new Dictionary<IntPtr, int>();
    Dictionary<IntPtr, float> tilt = new Dictionary<IntPtr, float>();
    Dictionary<IntPtr, float> sparkAcc = new Dictionary<IntPtr, float>();
    float trailX = -1f;
    float trailY = -1f;
    List<FallItem> falling = new List<FallItem>();
    List<FallItem> landed = new List<FallItem>();
    List<Pile> piles = new List<Pile>();
    Dictionary<IntPtr, float[]> pileH = new Dictionary<IntPtr, float[]>();
    float windX = -1f;
    float windY = -1f;
    float pileMx = -1f;
    List<Thief> thieves = new List<Thief>();
    List<CopCar> cops = new List<CopCar>();
    float thiefTimer = 15f;
    List<Drop> drops = new List<Drop>();
    List<Splash> splashes = new List<Splash>();
    List<Ripple> ripples = new List<Ripple>();
    List<Bolt> bolts = new List<Bolt>();
    Dictionary<IntPtr, float> dripAcc = new Dictionary<IntPtr, float>();
    float flash2At = -1f;
    double nextStrike = -1d;
    List<Fish> fish = new List<Fish>();
    List<Food> food = new List<Food>();
    List<Bubble> bubbles = new List<Bubble>();
    List<FloorInfo> floors = new List<FloorInfo>();
    PointF[] schoolLead = new PointF[3];
    PointF[] schoolTarget = new PointF[3];
    bool winFx = true;
    List<Fx> fxList = new List<Fx>();
    List<FxP> fxParts = new List<FxP>();
    List<PendingFx> pendingFx = new List<PendingFx>();
    Dictionary<IntPtr, bool> zoomPrev = new Dictionary<IntPtr, bool>();
    Dictionary<IntPtr, bool> zoomNew = new Dictionary<IntPtr, bool>();
    HashSet<IntPtr> cappedPrev = new HashSet<IntPtr>();
    HashSet<IntPtr> cappedNew = new HashSet<IntPtr>();
    SolidBrush fxBrush = new SolidBrush(Color.White);
    Pen fxPen = new Pen(Color.White);
    double snapT = -10d;
    List<Capital> ships = new List<Capital>();
    List<Fighter> fighters = new List<Fighter>();
    List<LaserShot> shots = new List<LaserShot>();
    List<Shuttle> shuttles = new List<Shuttle>();
    List<StarDot> starDots = new List<StarDot>();
    float squadTimer = 3f;
    float shuttleTimer = 4f;
    float ufoTimer = 25f;
    float crashTimer = 30f;
    float curioTimer = 45f;
    List<Wreck> wrecks = new List<Wreck>();
    float convoyTimer = 900f;
    float patrolTimer = 40f;
    float curioX = float.NaN;
    float fireShipTimer = 120f;
    float linerTimer = 10f;
    List<int> loadedGenerated = new List<int>();
    int bagPos = -1;
    List<int> shipBag = new List<int>();
    float duelTimer = 60f;
    List<HeavyShell> heavies = new List<HeavyShell>();
    List<PaintShot> paints = new List<PaintShot>();
    float paintCd = 0.4f;
    List<Oddity> oddities = new List<Oddity>();
    float oddTimer = 8f;
    float holeTimer = 20f;
    List<IceComet> ice = new List<IceComet>();
    Dictionary<FloorInfo, Bitmap> skylines = new Dictionary<FloorInfo, Bitmap>();
    Dictionary<FloorInfo, List<SignLight>> signLights = new Dictionary<FloorInfo, List<SignLight>>();
    List<HoverCar> hovers = new List<HoverCar>();
    List<NDrop> ndrops = new List<NDrop>();
    List<Emp> emps = new List<Emp>();
    float glitchTimer = 2f;
    float holoTimer = 4f;
    float neonX = -1f;
    float neonY = -1f;
    string holoWord = "";
    SolidBrush starBrushNeon = new SolidBrush(Color.White);
    List<Dino> dinos = new List<Dino>();
    List<Ptero> pteros = new List<Ptero>();
    List<Meteor> meteors = new List<Meteor>();
    List<Egg> eggs = new List<Egg>();
    float meteorTimer = 20f;
    float chaseTimer = 25f;
    List<Jeep> jeeps = new List<Jeep>();
    List<Hauler> haulers = new List<Hauler>();
    float haulerTimer = 12f;
    float raptorTimer = 18f;
    float volT = 30f;
    List<LavaBomb> bombs = new List<LavaBomb>();
    List<Smoke> smokes = new List<Smoke>();
    List<DinoFood> foods = new List<DinoFood>();
    List<Heart> hearts = new List<Heart>();
    List<Print> prints = new List<Print>();
    List<DinoFight> fights = new List<DinoFight>();
    List<DropItem> dinoDrops = new List<DropItem>();
    List<Firefly> fireflies = new List<Firefly>();
    float fightTimer = 50f;
    float herdTimer = 90f;
    float snatchTimer = 70f;
    float dinoMx = -10000f;

    [STAThread]
    static void Main(string[] args) {
        Native.MakeDpiAware();
        string arg = args.Length > 0 ? args[0] : "";
        bool first;
        using (Mutex one = new Mutex(true, "SchneeDesktop_Instanz", out first)) {
            // A second start hands its argument to the running instance and ends.
            if (!first) {
                string signal = arg == "/bauen" ? "SchneeDesktop_Bauen" : arg == "/themes" ? "SchneeDesktop_Themes" : "SchneeDesktop_AnAus";
                try { EventWaitHandle.OpenExisting(signal).Set(); } catch { }
                return;
            }
            new SnowApp(arg);
            Application.Run();
        }
    }

    public float Scale {
        get { return S; }
    }

    public string ActiveTheme {
        // Pausing hides the theme from callers without losing it, so resuming can return to the
        // same theme.
        get { return paused ? "" : theme; }
    }

    public bool Gekauft(string id) {
        return Lizenz.Freigeschaltet(id);
    }

    public bool VorschauLaeuft(string id) {
        return vorschauId == id && DateTime.UtcNow < vorschauEnde;
    }

    public int VorschauRest {
        // Remaining preview seconds, rounded up and never negative: 119.2 s left gives 120, and
        // after the end it gives 0.
        get { return Math.Max(0, (int)Math.Ceiling((vorschauEnde - DateTime.UtcNow).TotalSeconds)); }
    }

    bool Erlaubt(string id) {
        // The empty id means "off" and is always allowed; any other theme needs a license or a
        // preview that is still running.
        return id == "" || Gekauft(id) || VorschauLaeuft(id);
    }

    // Eine Vorschau je Theme und Tag
    public bool VorschauMoeglich(string id) {
        try {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath)) {
                // The value for each theme holds the day of its last preview in yyyyMMdd form. A
                // missing key or a different day allows a new preview.
                return k == null || k.GetValue("Vorschau_" + id) as string != DateTime.Today.ToString("yyyyMMdd");
            }
        } catch {
            // If the registry cannot be read, a preview is allowed rather than blocked.
            return true;
        }
    }

    public void StartVorschau(string id) {
        // A theme that is already bought needs no preview, and a second preview on the same day is
        // refused.
        if (Gekauft(id) || !VorschauMoeglich(id)) return;
        try {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath)) {
                // The day is recorded before the preview starts. If this write fails, the preview
                // still runs but is not counted for today.
                k.SetValue("Vorschau_" + id, DateTime.Today.ToString("yyyyMMdd"));
            }
        } catch { }
        // vorschauId must be set before SetTheme: Erlaubt accepts the theme only through
        // VorschauLaeuft, and SetTheme clears vorschauId for any other id.
        vorschauId = id;
        vorschauEnde = DateTime.UtcNow.AddSeconds(VorschauSekunden);
        // The timer is created once and reused by later previews; it checks every second whether
        // the preview should end.
        if (vorschauTimer == null) {
            vorschauTimer = new System.Windows.Forms.Timer();
            vorschauTimer.Interval = 1000;
            vorschauTimer.Tick += delegate { VorschauTick(); };
        }
        vorschauTimer.Start();
        SetTheme(id);
        // ThemeName already reflects the new theme here because SetTheme has just run.
        tray.ShowBalloonTip(3000, ThemeName + " – Vorschau",
            "Du kannst " + ThemeName + " jetzt 2 Minuten lang ausprobieren.", ToolTipIcon.None);
    }

    void VorschauTick() {
        // SetTheme clears vorschauId when the user switches to another theme, so this stops the
        // timer on the next tick.
        if (vorschauId == "") {
            vorschauTimer.Stop();
            return;
        }
        // The preview ends when its time is up, or when the active theme has changed, which
        // includes pausing because ActiveTheme is then "".
        if (DateTime.UtcNow >= vorschauEnde || ActiveTheme != vorschauId) {
            string id = vorschauId;
            vorschauId = "";
            vorschauTimer.Stop();
            // Only a still-active, unbought preview theme is switched off and promoted. A purchase
            // made during the preview keeps the theme running.
            if (ActiveTheme == id && !Gekauft(id)) {
                SetTheme("");
                tray.ShowBalloonTip(5000, "Vorschau vorbei",
                    "Gefällt es dir? In der Theme-Zentrale kannst du " + Lizenz.Name(id) + " kaufen.", ToolTipIcon.None);
                ShowThemes();
            }
        }
        // The open theme window is refreshed every tick, so its state follows the remaining
        // preview time.
        if (themeWin != null && !themeWin.IsDisposed && themeWin.Visible) themeWin.RefreshState();
    }

    public void ShopOeffnen(string id) {
        MessageBox.Show("Der Shop ist bald online.", "Desktop-Themes", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }

    void LizenzGeaendert() {
        // Runs on the form's thread after a license change; it pauses the overlay if the active
        // theme is no longer allowed.
        if (ActiveTheme != "" && !Erlaubt(ActiveTheme)) SetTheme("");
        if (themeWin != null && !themeWin.IsDisposed) themeWin.RefreshState();
    }

    public void SetTheme(string id) {
        // Choosing the theme that is already active does nothing, which includes asking for ""
        // while already paused.
        if (id == ActiveTheme) return;
        if (!Erlaubt(id)) {
            // A theme that is neither bought nor in preview opens the theme window instead of
            // switching.
            ShowThemes();
            return;
        }
        // Switching away from the previewed theme drops the preview, so VorschauTick stops its
        // timer.
        if (id != vorschauId) vorschauId = "";
        // Build mode is left before any change so it never carries over into another theme or into
        // the paused state.
        SetBuilding(false);
        if (id == "") {
            // Pausing keeps theme and all effect state. Only a real switch clears the effect lists
            // of every theme, so no leftovers from one theme are drawn in the next.
            paused = true;
        } else {
            theme = id;
            paused = false;
            chunks.Clear();
            debris.Clear();
            puffs.Clear();
            sparks.Clear();
            ClearFallState();
            ClearStormState();
            ClearFishState();
            ClearFleetState();
            ClearNeonState();
            ClearDinoState();
        }
        AfterThemeChange();
    }

    void AfterThemeChange() {
        SaveSettings();
        if (tray != null) {
            // The icon follows theme, the last chosen theme, even while paused; this block is
            // skipped while tray is null. The handle of the icon it replaces, made by GetHicon as
            // well, is freed with it.
            Icon alt = tray.Icon;
            using (Bitmap b = ThemeIcons.For(theme, 32)) tray.Icon = Icon.FromHandle(b.GetHicon());
            if (alt != null) { Native.DestroyIcon(alt.Handle); alt.Dispose(); }
            UpdateMenuChecks();
        }
        if (themeWin != null && !themeWin.IsDisposed) themeWin.RefreshState();
    }

    string ThemeName {
        get {
            // Unknown ids fall back to "Schnee", matching the fallback to "schnee" in
            // LoadSettings.
            switch (theme) {
                case "feuer": return "Feuer";
                case "geld": return "Geldregen";
                case "herbst": return "Herbstlaub";
                case "kirsch": return "Kirschblüten";
                case "sturm": return "Sturm";
                case "fische": return "Aquarium";
                case "flotte": return "Raumflotte";
                case "neon": return "Neon-City";
                case "dinos": return "Dinos";
                default: return "Schnee";
            }
        }
    }

    string BuildName {
        get {
            // Menu label of the per-theme action that Ctrl+Alt+B or a second instance's build
            // signal triggers.
            switch (theme) {
                case "feuer": return "Lagerfeuer setzen";
                case "geld": return "Geldsack setzen";
                case "herbst": return "Laubhaufen setzen";
                case "kirsch": return "Blütenhaufen setzen";
                case "sturm": return "Blitze schleudern";
                case "fische": return "Futter streuen";
                case "flotte": return "Verstärkung rufen";
                case "neon": return "EMP auslösen";
                case "dinos": return "Dinos füttern";
                default: return "Schneemann bauen";
            }
        }
    }

    public void ShowThemes() {
        // A single theme window is reused until it has been disposed; it is restored if minimized
        // and brought to the front.
        if (themeWin == null || themeWin.IsDisposed) themeWin = new ThemeWindow(this);
        themeWin.RefreshState();
        themeWin.Show();
        if (themeWin.WindowState == FormWindowState.Minimized) themeWin.WindowState = FormWindowState.Normal;
        themeWin.Activate();
    }

    public SnowApp(string startArg) {
        // "/bauen" starts in build mode, and "/themes" opens the theme window.
        bool bauen = startArg == "/bauen";
        Lizenz.Starten();
        LoadSettings();
        // A saved active theme that is not bought starts paused, and a preview from an earlier run
        // is not resumed.
        if (!paused && !Gekauft(theme)) paused = true;
        S = Native.SystemScale();
        for (int i = 0; i < flakeBrushes.Length; i++)
            flakeBrushes[i] = new SolidBrush(Color.FromArgb(120 + i * 19, 255, 255, 255));
        enumProc = new Native.EnumProc(OnEnum);
        hookProc = new Native.HookProc(OnMouseHook);
        form = new Overlay();
        virt = SystemInformation.VirtualScreen;
        form.Bounds = virt;
        // The form must be shown before its Handle is read and the drawing surface is set up.
        form.Show();
        hwnd = form.Handle;
        SetupSurface();
        BuildTray();
        WriteIcons();

        // Strg+Alt (ohne Wiederholung) + S / B
        Native.RegisterHotKey(hwnd, 1, 0x4003, 83);
        // Only the result for B is kept, because only that key has a fallback to tell the user
        // about.
        hotkeyBOk = Native.RegisterHotKey(hwnd, 2, 0x4003, 66);
        // Hotkey 1 toggles the overlay, and hotkey 2 toggles build mode.
        form.HotKey += delegate (int id) {
            if (id == 1) TogglePause(true);
            else if (id == 2) SetBuilding(!building);
        };
        StartSignalThread();

        Lizenz.Geaendert += delegate {
            // Both events may arrive on other threads, so their work is posted to the form's
            // thread. Errors such as a form that is already gone are ignored.
            try { form.BeginInvoke(new MethodInvoker(LizenzGeaendert)); } catch { }
        };
        Update.NeueVersion += delegate (string v) {
            try { form.BeginInvoke(new MethodInvoker(delegate { UpdateMelden(v); })); } catch { }
        };
        Update.Starten();

        timer = new System.Windows.Forms.Timer();
        timer.Interval = 30;
        // Drives animation at an interval of about 33 frames per second.
        timer.Tick += delegate { Frame(); };
        timer.Start();

        topTimer = new System.Windows.Forms.Timer();
        topTimer.Interval = 2000;
        // HWND_TOPMOST, ohne Verschieben/Groesse/Aktivieren
        topTimer.Tick += delegate { Native.SetWindowPos(hwnd, new IntPtr(-1), 0, 0, 0, 0, 19); };
        topTimer.Start();

        // A change in monitor layout rebuilds the surface on the form's thread.
        SystemEvents.DisplaySettingsChanged += delegate {
            try { form.BeginInvoke(new MethodInvoker(SetupSurface)); } catch { }
        };
        // WH_MOUSE_LL
        hook = Native.SetWindowsHookEx(14, hookProc, Native.GetModuleHandle(null), 0);
        InstallWinEventHooks();

        bool themes = startArg == "/themes";
        // A paused start also opens the theme window, so the user sees why nothing is drawn.
        themes |= paused;
        if (bauen) {
            SetBuilding(true);
        } else if (themes) {
            ShowThemes();
        } else {
            tray.ShowBalloonTip(4000, "Es schneit! ❄",
                "Strg+Alt+S = an/aus · Strg+Alt+B = Schneemann bauen · Doppelklick auf Schneemann = Puff!", ToolTipIcon.None);
        }
        // Shown after the welcome balloon, which it then replaces.
        if (!hotkeyBOk) {
            tray.ShowBalloonTip(6000, "Strg+Alt+B ist belegt",
                "Ein anderes Programm nutzt Strg+Alt+B. Starte die Aktion stattdessen mit Strg + Klick aufs Mausrad.", ToolTipIcon.Info);
        }
    }

    // Signale einer zweiten Instanz: an/aus, bauen, Theme-Zentrale
    void StartSignalThread() {
        // These named auto-reset events are shared across processes. Each Set from another
        // instance wakes this thread exactly once.
        EventWaitHandle evToggle = new EventWaitHandle(false, EventResetMode.AutoReset, "SchneeDesktop_AnAus");
        EventWaitHandle evBuild = new EventWaitHandle(false, EventResetMode.AutoReset, "SchneeDesktop_Bauen");
        EventWaitHandle evThemes = new EventWaitHandle(false, EventResetMode.AutoReset, "SchneeDesktop_Themes");
        new Thread(delegate () {
            WaitHandle[] handles = new WaitHandle[] { evToggle, evBuild, evThemes };
            while (true) {
                // The index follows the array order: 0 toggles the overlay, 1 enters build mode,
                // and anything else opens the theme window.
                int i = WaitHandle.WaitAny(handles);
                try {
                    if (i == 0) form.BeginInvoke(new MethodInvoker(delegate { TogglePause(true); }));
                    else if (i == 1) form.BeginInvoke(new MethodInvoker(delegate { SetBuilding(true); }));
                    else form.BeginInvoke(new MethodInvoker(ShowThemes));
                } catch { }
            }
        }) { IsBackground = true }.Start();
    }

    void LoadSettings() {
        try {
            // CreateSubKey creates the key when it is missing, so a first start reads the
            // defaults.
            RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath);
            // The intensity is clamped to 0..2; a stored 5 becomes 2, and -1 becomes 0.
            intensity = Math.Max(0, Math.Min(2, (int)k.GetValue("Staerke", 1)));
            snowmen = (int)k.GetValue("Schneemaenner", 1) == 1;
            winFx = (int)k.GetValue("FensterAnimationen", 1) == 1;
            winFx = false;
            // A failed cast or read here leaves this field and the ones after it at their
            // defaults, because the catch swallows the error.
            string aktiv = (string)k.GetValue("Theme", "schnee");
            // LetztesTheme falls back to the active theme, or to "schnee" if the overlay was saved
            // as paused.
            theme = (string)k.GetValue("LetztesTheme", aktiv == "" ? "schnee" : aktiv);
            // Any id that is not a known theme and that IsFallTheme rejects falls back to snow.
            if (theme != "feuer" && theme != "sturm" && theme != "fische" && theme != "flotte" &&
                theme != "neon" && theme != "dinos" && !IsFallTheme(theme))
                theme = "schnee";
            // An empty saved Theme means the overlay was off; this mirrors SaveSettings writing
            // ActiveTheme.
            paused = aktiv == "";
            k.Close();
        } catch { }
    }

    void SaveSettings() {
        try {
            RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath);
            k.SetValue("Staerke", intensity, RegistryValueKind.DWord);
            k.SetValue("Schneemaenner", snowmen ? 1 : 0, RegistryValueKind.DWord);
            // Theme holds "" when paused, and LetztesTheme keeps the theme to resume; LoadSettings
            // reads both back.
            k.SetValue("Theme", ActiveTheme);
            k.SetValue("LetztesTheme", theme);
            k.SetValue("FensterAnimationen", winFx ? 1 : 0, RegistryValueKind.DWord);
            k.Close();
        } catch { }
    }

    bool AutostartOn() {
        try {
            RegistryKey k = Registry.CurrentUser.OpenSubKey(RunPath);
            // Autostart counts as on when a value under this name exists in the current user's Run
            // key.
            bool on = k != null && k.GetValue("SchneeDesktop") != null;
            if (k != null) k.Close();
            return on;
        } catch {
            return false;
        }
    }

    void SetAutostart(bool on) {
        try {
            RegistryKey k = Registry.CurrentUser.CreateSubKey(RunPath);
            // The path is quoted so that spaces in it do not split the command. Deleting with
            // false does not throw when the value is already gone.
            if (on) k.SetValue("SchneeDesktop", "\"" + Application.ExecutablePath + "\"");
            else k.DeleteValue("SchneeDesktop", false);
            k.Close();
        } catch { }
    }

    void UpdateMelden(string v) {
        // Reveals the update entry in the tray menu with the new version and shows a longer
        // notice.
        updateItem.Text = "⬇ Neue Version " + v + " laden …";
        updateItem.Visible = true;
        updateBlase = true;
        tray.ShowBalloonTip(10000, "Neue Version " + v + " verfügbar",
            "Klick hier, um sie zu laden. Deine Lizenzschlüssel bleiben gültig.", ToolTipIcon.Info);
    }

    void UpdateLaden() {
        // Opens the download page in the default browser through the shell; failures are ignored.
        try { Process.Start("https://snow-desktop.example/#download"); } catch { }
    }
}
