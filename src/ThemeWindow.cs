/*
 * Builds a fixed-size settings form that lists theme cards in a two-column grid and keeps their
 * buttons and labels in step with the state held by the SnowApp instance. The constructor lays out
 * every control from top to bottom by advancing a running y offset. MakeCard registers each card's
 * controls in dictionaries keyed by theme Id. Click handlers call into app and then RefreshState,
 * which rereads app and rewrites text, colours and enabled flags on every card. All sizes pass
 * through P, so S must be set before any layout happens.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal class ThemeWindow : Form
{
    private SnowApp app;
    private static readonly Color Bg = Color.FromArgb(20, 24, 34);
    private static readonly Color Card = Color.FromArgb(32, 38, 52);
    private static readonly Color CardActive = Color.FromArgb(30, 52, 70);
    private static readonly Color TextMain = Color.FromArgb(240, 244, 250);
    private static readonly Color TextDim = Color.FromArgb(150, 160, 178);
    private List<ThemeInfo> themes = new List<ThemeInfo>();
    /// <summary>
    /// These four dictionaries are keyed by ThemeInfo.Id and filled by MakeCard. buttons, status
    /// and cards get an entry for every theme. extraBtns gets one only when ExtraText is non-null.
    /// </summary>
    private Dictionary<string, Button> buttons = new Dictionary<string, Button>();
    private Dictionary<string, Label> status = new Dictionary<string, Label>();
    private Dictionary<string, Panel> cards = new Dictionary<string, Panel>();
    private Dictionary<string, Button> extraBtns = new Dictionary<string, Button>();
    /// <summary>
    /// Scale factor copied from app.Scale. Every pixel size and font size is multiplied by it.
    /// </summary>
    private float S;
    private Button winFxBtn;
    private Button lizenzBtn;

    public ThemeWindow(SnowApp app)
    {
        this.app = app;
        // S must be assigned before the first P call below, because P multiplies by it.
        S = app.Scale;
        themes.Add(new ThemeInfo { Id = "schnee", Name = "Schnee", Available = true, Icon = ThemeIcons.Flake,
            Accent = Color.FromArgb(120, 190, 255), ExtraText = "Schneemann bauen",
            Desc = "Schnee auf den Fenstern. Schneemänner bauen – Doppelklick macht Puff!" });
        themes.Add(new ThemeInfo { Id = "feuer", Name = "Feuer", Available = true, Icon = ThemeIcons.Flame,
            Accent = Color.FromArgb(255, 140, 50), ExtraText = "Lagerfeuer setzen",
            Desc = "Brennende Fensterkanten, Funken und Glut. Doppelklick aufs Lagerfeuer = Feuerwerk!" });
        themes.Add(new ThemeInfo { Id = "geld", Name = "Geldregen", Available = true, Icon = ThemeIcons.Money,
            Accent = Color.FromArgb(240, 200, 60), ExtraText = "Geldsack setzen",
            Desc = "Scheine und Münzen regnen und stapeln sich. Doppelklick auf den Geldsack = Fontäne!" });
        themes.Add(new ThemeInfo { Id = "herbst", Name = "Herbstlaub", Available = true, Icon = ThemeIcons.Leaf,
            Accent = Color.FromArgb(230, 140, 40), ExtraText = "Laubhaufen setzen",
            Desc = "Bunte Blätter segeln herab. Doppelklick auf den Laubhaufen wirbelt alles auf!" });
        themes.Add(new ThemeInfo { Id = "kirsch", Name = "Kirschblüten", Available = true, Icon = ThemeIcons.Blossom,
            Accent = Color.FromArgb(255, 160, 200), ExtraText = "Blütenhaufen setzen",
            Desc = "Rosa Blütenblätter tanzen im Wind. Doppelklick auf den Blütenhaufen = Wirbel!" });
        themes.Add(new ThemeInfo { Id = "sturm", Name = "Sturm", Available = true, Icon = ThemeIcons.Storm,
            Accent = Color.FromArgb(140, 170, 230), ExtraText = "Blitze schleudern",
            Desc = "Peitschender Regen, Pfützen und Blitze. Per Klick selbst Blitze einschlagen lassen!" });
        themes.Add(new ThemeInfo { Id = "fische", Name = "Aquarium", Available = true, Icon = ThemeIcons.FishIcon,
            Accent = Color.FromArgb(80, 200, 230), ExtraText = "Futter streuen",
            Desc = "Bunte Fische, Seegras und Blasen. Fische fliehen vor der Maus und fressen Futter." });
        themes.Add(new ThemeInfo { Id = "flotte", Name = "Raumflotte", Available = true, Icon = ThemeIcons.Fleet,
            Accent = Color.FromArgb(130, 150, 255), ExtraText = "Verstärkung rufen",
            Desc = "Große Raumschiffe, Jäger und Laser-Gefechte. Doppelklick auf ein großes Schiff sprengt es!" });
        themes.Add(new ThemeInfo { Id = "neon", Name = "Neon-City", Available = true, Icon = ThemeIcons.Neon,
            Accent = Color.FromArgb(255, 60, 190), ExtraText = "EMP auslösen",
            Desc = "Neon-Skyline, leuchtende Fensterrahmen, Schwebe-Verkehr und Glitches. Per Klick legt ein EMP alles lahm!" });
        themes.Add(new ThemeInfo { Id = "dinos", Name = "Dinos", Available = true, Icon = ThemeIcons.Dino,
            Accent = Color.FromArgb(130, 200, 95), ExtraText = "Füttern",
            Desc = "Saurier laufen auf deinen Fenstern, Meteoriten schlagen ein, ein Vulkan bricht aus. Füttern, zahme Dinos streicheln, Doppelklick = Gebrüll!" });

        Text = "Desktop-Themes";
        BackColor = Bg;
        ForeColor = TextMain;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Fonts use GraphicsUnit.Pixel times S, so text grows by the same factor as the P-scaled
        // layout.
        Font = new Font("Segoe UI", 10f * S, GraphicsUnit.Pixel);
        // The form keeps a copy of the icon, so the handle from GetHicon is freed at once.
        using (Bitmap grid = ThemeIcons.Grid(32))
        {
            IntPtr symbol = grid.GetHicon();
            Icon = (Icon)Icon.FromHandle(symbol).Clone();
            Native.DestroyIcon(symbol);
        }

        int pad = P(24);
        int w = P(1136);
        int y = P(20);

        Label title = new Label();
        title.Text = "Desktop-Themes";
        title.Font = new Font("Segoe UI Semibold", 24f * S, GraphicsUnit.Pixel);
        title.ForeColor = TextMain;
        title.AutoSize = true;
        title.Location = new Point(pad, y);
        Controls.Add(title);

        y += P(40);

        winFxBtn = new Button();
        winFxBtn.FlatStyle = FlatStyle.Flat;
        winFxBtn.FlatAppearance.BorderSize = 1;
        winFxBtn.Font = new Font("Segoe UI Semibold", 12.5f * S, GraphicsUnit.Pixel);
        winFxBtn.Size = new Size(P(230), P(36));
        winFxBtn.Location = new Point(w - pad - P(230), P(22));
        winFxBtn.Cursor = Cursors.Hand;
        // Toggles app.WinFxOn and then repaints the button's text and colours through
        // RefreshState.
        winFxBtn.Click += delegate { app.SetWinFx(!app.WinFxOn); RefreshState(); };

        lizenzBtn = new Button();
        lizenzBtn.FlatStyle = FlatStyle.Flat;
        lizenzBtn.FlatAppearance.BorderSize = 1;
        lizenzBtn.FlatAppearance.BorderColor = Color.FromArgb(90, 110, 140);
        lizenzBtn.BackColor = Color.FromArgb(40, 48, 64);
        lizenzBtn.ForeColor = TextMain;
        lizenzBtn.Font = new Font("Segoe UI Semibold", 12.5f * S, GraphicsUnit.Pixel);
        lizenzBtn.Size = new Size(P(230), P(36));
        lizenzBtn.Location = new Point(w - pad - P(230), P(22));
        lizenzBtn.Cursor = Cursors.Hand;
        lizenzBtn.Text = "Lizenzschlüssel eingeben";
        lizenzBtn.Click += delegate
        {
            // The dialog is modal, so RefreshState only runs after it closes and the cards show
            // whatever app reports after key entry.
            using (LizenzFenster lf = new LizenzFenster(S)) lf.ShowDialog(this);
            RefreshState();
        };
        Controls.Add(lizenzBtn);

        Label hint = new Label();
        hint.Text = "Wähle ein Theme aus. Gesperrte Themes kannst du einmal am Tag 2 Minuten lang ansehen.";
        hint.Font = new Font("Segoe UI", 13f * S, GraphicsUnit.Pixel);
        hint.ForeColor = TextDim;
        hint.AutoSize = true;
        hint.Location = new Point(pad, y);
        Controls.Add(hint);

        y += P(36);

        // Card width for two columns with a P(16) gap. At S = 1: (1136 − 48 − 16) / 2 = 536, so
        // the columns start at x = 24 and x = 576.
        int cw = (w - pad * 2 - P(16)) / 2;
        int i = 0;
        foreach (ThemeInfo t in themes)
        {
            Panel card = MakeCard(t, pad + (i % 2) * (cw + P(16)), y, cw);
            Controls.Add(card);
            // y advances after each right-hand card (odd i), and also after the last card so that
            // an odd count still ends a row. With ten themes that gives five rows.
            if (i % 2 == 1 || i == themes.Count - 1) y += card.Height + P(8);
            i++;
        }

        y += P(4);

        Label help = new Label();
        help.Text = "Tastenkürzel: Strg+Alt+S = Theme an/aus   ·   Strg+Alt+B oder Strg + Mausrad-Klick = Aktion (bauen / setzen / streuen)\n" +
                    "Mehr Optionen (Schneefall-Stärke, Autostart): Rechtsklick auf die Schneeflocke unten rechts";
        help.Font = new Font("Segoe UI", 12f * S, GraphicsUnit.Pixel);
        help.ForeColor = TextDim;
        help.AutoSize = true;
        help.Location = new Point(pad, y);
        Controls.Add(help);

        y += P(52);
        // The client height is the final running y, so the form fits its content exactly.
        ClientSize = new Size(w, y);

        // Switching to Manual makes the Location computed below take effect instead of
        // CenterScreen.
        StartPosition = FormStartPosition.Manual;
        // Uses the working area of the screen under the mouse cursor, which excludes the taskbar.
        Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        if (Height > wa.Height)
        {
            AutoScroll = true;
            // Height includes the title bar and border, so the overflow is taken off the client
            // height. Example: Height 1100 against a working area of 1040 shrinks the client area
            // by 60. The width grows by one scrollbar so the cards aren't clipped horizontally.
            ClientSize = new Size(w + SystemInformation.VerticalScrollBarWidth, ClientSize.Height - (Height - wa.Height));
        }
        // Centres the form in the working area. Math.Max keeps the top-left corner from going
        // above or left of the area when the form is wider or taller than it.
        Location = new Point(wa.Left + Math.Max(0, (wa.Width - Width) / 2), wa.Top + Math.Max(0, (wa.Height - Height) / 2));
    }

    /// <summary>
    /// Scales a design-pixel value and rounds it to the nearest pixel. For example, S = 1.5 turns
    /// P(24) into 36.
    /// </summary>
    private int P(float v) { return (int)Math.Round(v * S); }

    /// <summary>
    /// Builds one card at (x, y) with width w and stores its panel, status label, main button and
    /// optional extra button under th.Id. Texts and colours that depend on state are left for
    /// RefreshState.
    /// </summary>
    private Panel MakeCard(ThemeInfo th, int x, int y, int w)
    {
        Panel card = new Panel();
        card.Location = new Point(x, y);
        card.Size = new Size(w, P(90));
        card.BackColor = Card;
        cards[th.Id] = card;

        PictureBox icon = new PictureBox();
        // th.Icon is called with the target pixel size. Themes whose Available is false get a
        // dimmed copy.
        Bitmap ib = th.Icon(P(56));
        if (!th.Available) ib = ThemeIcons.Dim(ib);
        icon.Image = ib;
        icon.Size = new Size(P(56), P(56));
        icon.Location = new Point(P(16), P(18));
        icon.BackColor = Color.Transparent;
        card.Controls.Add(icon);

        Label nm = new Label();
        nm.Text = th.Name;
        nm.Font = new Font("Segoe UI Semibold", 17f * S, GraphicsUnit.Pixel);
        nm.ForeColor = th.Available ? TextMain : TextDim;
        nm.AutoSize = true;
        nm.Location = new Point(P(86), P(14));
        nm.BackColor = Color.Transparent;
        card.Controls.Add(nm);

        Label state = new Label();
        state.Font = new Font("Segoe UI Semibold", 12f * S, GraphicsUnit.Pixel);
        state.AutoSize = true;
        state.BackColor = Color.Transparent;
        // Places the status label just right of the name, using the name's measured width plus a
        // P(4) gap, so it sits beside names of any length.
        state.Location = new Point(P(86) + TextRenderer.MeasureText(th.Name, nm.Font).Width + P(4), P(19));
        card.Controls.Add(state);
        status[th.Id] = state;

        Label desc = new Label();
        desc.Text = th.Desc;
        desc.Font = new Font("Segoe UI", 12.5f * S, GraphicsUnit.Pixel);
        desc.ForeColor = TextDim;
        desc.BackColor = Color.Transparent;
        desc.Location = new Point(P(86), P(42));
        // The width leaves out the icon column (86) and the button column (176 + 16 margin + 4
        // gap).
        desc.Size = new Size(w - P(86) - P(196), card.Height - P(48));
        card.Controls.Add(desc);

        Button btn = new Button();
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.Font = new Font("Segoe UI Semibold", 13f * S, GraphicsUnit.Pixel);
        btn.Size = new Size(P(176), P(34));
        // With an extra button the main button sits at the top (P(9) to P(43)), leaving room for
        // the extra one at P(49) to P(81) in a card that is P(90) tall. Without one it is centred:
        // (90 − 34) / 2 = 28 at S = 1.
        btn.Location = new Point(w - P(176) - P(16), th.ExtraText != null ? P(9) : (card.Height - P(34)) / 2);
        btn.Cursor = Cursors.Hand;
        // A local copy of the Id for both click handlers to capture.
        string id = th.Id;
        btn.Click += delegate
        {
            // When app.Gekauft(id) is false, the click only opens the shop and returns without
            // changing the theme.
            if (!app.Gekauft(id)) { app.ShopOeffnen(id); return; }
            // Clicking the active theme passes "" to SetTheme. Because every Id is non-empty, no
            // card then counts as active in RefreshState.
            app.SetTheme(app.ActiveTheme == id ? "" : id);
            RefreshState();
        };
        card.Controls.Add(btn);
        buttons[th.Id] = btn;

        if (th.ExtraText != null)
        {
            Button ex = new Button();
            ex.FlatStyle = FlatStyle.Flat;
            ex.FlatAppearance.BorderColor = Color.FromArgb(90, 110, 140);
            ex.Font = new Font("Segoe UI", 12.5f * S, GraphicsUnit.Pixel);
            ex.Size = new Size(P(176), P(32));
            ex.Location = new Point(w - P(176) - P(16), P(49));
            ex.Text = th.ExtraText;
            ex.Cursor = Cursors.Hand;
            ex.BackColor = Color.FromArgb(40, 48, 64);
            ex.ForeColor = TextMain;
            ex.Click += delegate
            {
                // When Gekauft is false, the extra button toggles the preview: it ends a running
                // one through SetTheme(""), or otherwise starts one.
                if (!app.Gekauft(id))
                {
                    if (app.VorschauLaeuft(id)) app.SetTheme("");
                    else app.StartVorschau(id);
                    RefreshState();
                    return;
                }
                // When Gekauft is true, a second click while building on the same theme stops
                // building. Otherwise the theme is switched on first if needed, building starts
                // and this form is minimized.
                if (app.Building && app.ActiveTheme == id) { app.SetBuilding(false); }
                else
                {
                    if (app.ActiveTheme != id) app.SetTheme(id);
                    app.SetBuilding(true);
                    WindowState = FormWindowState.Minimized;
                }
            };
            card.Controls.Add(ex);
            extraBtns[id] = ex;
        }

        return card;
    }

    /// <summary>
    /// Safe to call repeatedly. It recomputes every card's texts, colours and enabled flags from
    /// app's current state and keeps no state of its own.
    /// </summary>
    public void RefreshState()
    {
        if (winFxBtn != null)
        {
            bool wf = app.WinFxOn;
            winFxBtn.Text = wf ? "Fenster-Animationen: AN" : "Fenster-Animationen: AUS";
            winFxBtn.BackColor = wf ? Color.FromArgb(40, 90, 60) : Color.FromArgb(50, 54, 66);
            winFxBtn.ForeColor = wf ? Color.FromArgb(150, 240, 170) : TextDim;
            winFxBtn.FlatAppearance.BorderColor = wf ? Color.FromArgb(90, 190, 120) : Color.FromArgb(80, 86, 100);
        }
        // First pass: only themes with an extra button.
        foreach (ThemeInfo ex in themes)
        {
            Button bEx;
            if (!extraBtns.TryGetValue(ex.Id, out bEx)) continue;
            // Enabled is reset on every pass, so a button disabled while VorschauMoeglich was
            // false comes back once it returns true.
            bEx.Enabled = true;
            if (!app.Gekauft(ex.Id))
            {
                if (app.VorschauLaeuft(ex.Id)) bEx.Text = "Vorschau beenden";
                else if (app.VorschauMoeglich(ex.Id)) bEx.Text = "2 Min. Vorschau";
                else { bEx.Text = "Vorschau morgen wieder"; bEx.Enabled = false; }
            }
            else bEx.Text = app.Building && app.ActiveTheme == ex.Id ? "Fertig" : ex.ExtraText;
        }
        // Second pass: the branch order matters. A theme with Gekauft false always shows its price
        // button, even when it is the ActiveTheme, while the card background still follows
        // ActiveTheme.
        foreach (ThemeInfo th in themes)
        {
            bool active = app.ActiveTheme == th.Id;
            // Indexed directly because MakeCard created an entry for every theme in themes.
            Button b = buttons[th.Id];
            Label s = status[th.Id];
            cards[th.Id].BackColor = active ? CardActive : Card;
            if (th.Available && !app.Gekauft(th.Id))
            {
                // abo is tested before einmal in the text below. Ids in neither group fall through
                // to the 2,99 € label, for example geld, herbst, kirsch and feuer.
                bool abo = (th.Id == "flotte" || th.Id == "dinos");
                bool einmal = (th.Id == "schnee" || th.Id == "fische" || th.Id == "sturm" || th.Id == "neon");
                b.Enabled = true;
                b.Text = abo ? "Abo · 3,99 €/Mon." : einmal ? "Kaufen · 4,99 €" : "Kaufen · 2,99 €";
                b.BackColor = th.Accent;
                b.ForeColor = Color.FromArgb(15, 20, 30);
                if (app.VorschauLaeuft(th.Id))
                {
                    // VorschauRest is shown as m:ss. For example, 95 becomes "1:35" and 5 becomes
                    // "0:05", because of the "00" format.
                    int r = app.VorschauRest;
                    s.Text = "● Vorschau " + (r / 60) + ":" + (r % 60).ToString("00");
                    s.ForeColor = Color.FromArgb(255, 200, 90);
                }
                else { s.Text = "gesperrt"; s.ForeColor = TextDim; }
            }
            else if (!th.Available)
            {
                b.Enabled = false;
                b.Text = "Kommt bald";
                b.BackColor = Color.FromArgb(44, 50, 64);
                b.ForeColor = TextDim;
                s.Text = "";
            }
            else if (active)
            {
                b.Enabled = true;
                b.Text = "Deaktivieren";
                b.BackColor = Color.FromArgb(70, 78, 96);
                b.ForeColor = TextMain;
                s.Text = "● aktiv";
                s.ForeColor = Color.FromArgb(110, 220, 140);
            }
            else
            {
                b.Enabled = true;
                b.Text = "Aktivieren";
                b.BackColor = th.Accent;
                b.ForeColor = Color.FromArgb(15, 20, 30);
                s.Text = "";
            }
        }
    }
}
