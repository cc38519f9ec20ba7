/*
 * Builds a fixed-size dialog for entering, listing, removing and rechecking license keys, laying
 * its controls out top to bottom with every size scaled by one factor. The buttons hand their work
 * to the static Lizenz methods, and Fuellen rebuilds the list from Lizenz.Liste after each change.
 * Results from Lizenz.Hinzufuegen and the Lizenz.Geaendert event are moved onto the form's thread
 * with BeginInvoke before any control is touched. The form subscribes to Geaendert while it is
 * open and unsubscribes when it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal class LizenzFenster : Form
{
    /// <summary>
    /// Scale factor that P multiplies into every position, size and font size, so the whole layout
    /// grows or shrinks together.
    /// </summary>
    private float S;
    private TextBox eingabe;
    private Button freischalten;
    private Button entfernen;
    private Button pruefen;
    private Label meldung;
    private ListView liste;

    public LizenzFenster(float scale)
    {
        S = scale;
        Text = "Lizenzschlüssel";
        BackColor = Bg;
        ForeColor = TextMain;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 12.5f * S, GraphicsUnit.Pixel);

        // rand is the side margin and breite the client width; y is the top of the next row, and
        // each row adds its height plus a gap, so the final y becomes the client height.
        int rand = P(20f);
        int breite = P(720f);
        int y = P(16f);

        var titel = new Label();
        titel.Text = "Lizenzschlüssel eingeben";
        titel.Font = new Font("Segoe UI Semibold", 20f * S, GraphicsUnit.Pixel);
        titel.AutoSize = true;
        titel.Location = new Point(rand, y);
        Controls.Add(titel);
        y += P(38f);

        var hinweis = new Label();
        hinweis.Text = "Kopiere den ganzen Schlüssel aus deiner Kauf-E-Mail (beginnt mit „SM-“) und füge ihn hier ein.";
        hinweis.ForeColor = TextDim;
        hinweis.Location = new Point(rand, y);
        hinweis.Size = new Size(breite - 2 * rand, P(22f));
        Controls.Add(hinweis);
        y += P(28f);

        eingabe = new TextBox();
        // Multiline keeps a pasted key that spans several lines, and the whole text goes to
        // Lizenz.Hinzufuegen as entered.
        eingabe.Multiline = true;
        eingabe.Font = new Font("Consolas", 13f * S, GraphicsUnit.Pixel);
        eingabe.BackColor = Feld;
        eingabe.ForeColor = TextMain;
        eingabe.BorderStyle = BorderStyle.FixedSingle;
        eingabe.Location = new Point(rand, y);
        eingabe.Size = new Size(breite - 2 * rand, P(70f));
        Controls.Add(eingabe);
        y += P(80f);

        freischalten = Knopf("Freischalten", Color.FromArgb(120, 190, 255), Color.FromArgb(15, 20, 30));
        freischalten.Location = new Point(rand, y);
        freischalten.Click += delegate { Freischalten(); };
        Controls.Add(freischalten);

        meldung = new Label();
        // Places the message to the right of the button: 190 is the 176 button width plus a 14
        // gap, all scaled.
        meldung.Location = new Point(rand + P(190f), y + P(2f));
        meldung.Size = new Size(breite - 2 * rand - P(190f), P(40f));
        meldung.ForeColor = TextDim;
        Controls.Add(meldung);
        y += P(52f);

        var listenTitel = new Label();
        listenTitel.Text = "Eingetragene Schlüssel";
        listenTitel.Font = new Font("Segoe UI Semibold", 14f * S, GraphicsUnit.Pixel);
        listenTitel.AutoSize = true;
        listenTitel.Location = new Point(rand, y);
        Controls.Add(listenTitel);
        y += P(28f);

        liste = new ListView();
        liste.View = View.Details;
        liste.FullRowSelect = true;
        liste.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        liste.BackColor = Feld;
        liste.ForeColor = TextMain;
        liste.BorderStyle = BorderStyle.FixedSingle;
        liste.Location = new Point(rand, y);
        liste.Size = new Size(breite - 2 * rand, P(150f));
        liste.Columns.Add("Schlüssel", P(150f));
        liste.Columns.Add("Themes", P(230f));
        // The last column takes the remaining width; at S = 1 that is 720 - 40 - 150 - 230 - 6 =
        // 294.
        liste.Columns.Add("Status", breite - 2 * rand - P(150f) - P(230f) - P(6f));
        liste.SelectedIndexChanged += delegate { entfernen.Enabled = liste.SelectedItems.Count > 0; };
        Controls.Add(liste);
        y += P(160f);

        entfernen = Knopf("Entfernen", Color.FromArgb(70, 78, 96), TextMain);
        entfernen.Location = new Point(rand, y);
        entfernen.Enabled = false;
        // Only the first selected row is removed, and only after the user answers Yes.
        entfernen.Click += delegate
        {
            if (liste.SelectedItems.Count == 0)
                return;
            // The Tag holds the full key, while the first column shows the Anzeige text, so
            // removal goes by key rather than by what is displayed.
            string schluessel = (string)liste.SelectedItems[0].Tag;
            if (MessageBox.Show(this, "Diesen Schlüssel auf diesem PC entfernen?", "Lizenzschlüssel",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            Lizenz.Entfernen(schluessel);
            Fuellen();
        };
        Controls.Add(entfernen);

        pruefen = Knopf("Abos jetzt prüfen", Color.FromArgb(70, 78, 96), TextMain);
        pruefen.Location = new Point(rand + P(190f), y);
        pruefen.Click += delegate
        {
            // Only starts the check; the refreshed list arrives later through Lizenz.Geaendert,
            // which also clears this message.
            Lizenz.JetztPruefen();
            meldung.Text = "Wird geprüft …";
        };
        Controls.Add(pruefen);

        var schliessen = Knopf("Schließen", Color.FromArgb(70, 78, 96), TextMain);
        // Right-aligns the button: x = width minus margin minus button width.
        schliessen.Location = new Point(breite - rand - P(176f), y);
        schliessen.Click += delegate { Close(); };
        Controls.Add(schliessen);
        // Makes Esc close the dialog.
        CancelButton = schliessen;
        y += P(50f);

        ClientSize = new Size(breite, y);

        // BeginInvoke queues Fuellen on the form's thread; if the window handle no longer exists,
        // the exception is swallowed and the refresh is skipped. A finished "Abos jetzt prüfen"
        // clears its message; one for a key being added waits for that key's own result.
        Action neu = () =>
        {
            try { BeginInvoke(new MethodInvoker(() => { if (freischalten.Enabled && meldung.Text == "Wird geprüft …") meldung.Text = ""; Fuellen(); })); }
            catch { }
        };
        Lizenz.Geaendert += neu;
        // Removes the handler so the static event no longer calls into a closed form.
        FormClosed += delegate { Lizenz.Geaendert -= neu; };

        Fuellen();
    }

    private int P(float v)
    {
        // Scales a layout value and rounds it; for example, with S = 1.5, P(176) gives 264.
        return (int)Math.Round(v * S);
    }

    private Button Knopf(string text, Color bg, Color fg)
    {
        return new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            FlatAppearance = { BorderSize = 0 },
            BackColor = bg,
            ForeColor = fg,
            Font = new Font("Segoe UI Semibold", 13f * S, GraphicsUnit.Pixel),
            Size = new Size(P(176f), P(36f)),
            Cursor = Cursors.Hand
        };
    }

    private void Freischalten()
    {
        string text = eingabe.Text;
        // Empty or whitespace-only input is ignored without any message.
        if (text.Trim() == "")
            return;
        // Stays disabled until the callback runs, so a second key cannot be submitted while one is
        // pending.
        freischalten.Enabled = false;
        meldung.ForeColor = TextDim;
        meldung.Text = "Wird geprüft …";
        // The callback reports success and a message text: ok picks green or red for the message,
        // and success also clears the input.
        Lizenz.Hinzufuegen(text, (ok, m) =>
        {
            try
            {
                // If the dialog closed before the callback, BeginInvoke throws and the result is
                // dropped by the empty catch.
                BeginInvoke(new MethodInvoker(() =>
                {
                    freischalten.Enabled = true;
                    meldung.ForeColor = ok ? Color.FromArgb(110, 220, 140) : Color.FromArgb(255, 140, 120);
                    meldung.Text = m;
                    if (ok)
                        eingabe.Text = "";
                    Fuellen();
                }));
            }
            catch { }
        });
    }

    private void Fuellen()
    {
        // Rebuilds every row from scratch, which loses the selection; the last line therefore
        // disables Entfernen again.
        liste.Items.Clear();
        foreach (Lizenz.Eintrag eintrag in Lizenz.Liste())
        {
            var item = new ListViewItem(eintrag.Anzeige);
            item.SubItems.Add(eintrag.ThemesText);
            item.SubItems.Add(eintrag.Meldung);
            item.Tag = eintrag.Schluessel;
            liste.Items.Add(item);
        }
        entfernen.Enabled = liste.SelectedItems.Count > 0;
    }

    private static readonly Color Bg = Color.FromArgb(20, 24, 34);
    private static readonly Color Feld = Color.FromArgb(32, 38, 52);
    private static readonly Color TextMain = Color.FromArgb(240, 244, 250);
    private static readonly Color TextDim = Color.FromArgb(150, 160, 178);
}
