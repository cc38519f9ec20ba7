// The program's jobs, each through SnowApp as Main starts it. Every test runs as a new user (the
// test command gives it an empty HOME), so each theme has its one preview of the day.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Harness;

public class AppTests
{
    [Fact]
    public void StartIsPausedBehindTheLicenceAndOpensTheThemeWindow()
    {
        SnowApp app = new SnowApp("");
        try
        {
            Assert.Equal("", app.ActiveTheme);
            Assert.True(Get<Form>(app, "themeWin").Visible);
            // No key, no preview: a locked theme does not start.
            app.SetTheme("geld");
            Assert.Equal("", app.ActiveTheme);
            Assert.All(Lizenz.AlleThemes, id => Assert.False(app.Gekauft(id)));
            // Nor does build mode end the pause of a locked theme; the theme window opens instead.
            Get<Form>(app, "themeWin").Hide();
            app.SetBuilding(true);
            Assert.Equal("", app.ActiveTheme);
            Assert.False(app.Building);
            Assert.True(Get<Form>(app, "themeWin").Visible);
            // During a preview it does end the pause.
            app.StartVorschau("herbst");
            Call(app, "TogglePause", false);
            app.SetBuilding(true);
            Assert.Equal("herbst", app.ActiveTheme);
            Assert.True(app.Building);
            // There a click sets a leaf pile, which falls and rests once build mode is left. A
            // cursor resting on it leaves it whole; a sweep across it scatters leaves.
            Mouse(app, Native.WM_LBUTTONDOWN, 600, 300, 2000);
            Mouse(app, Native.WM_LBUTTONUP, 600, 300, 2050);
            Pile pile = Assert.Single(Get<List<Pile>>(app, "piles"));
            app.SetBuilding(false);
            for (int i = 0; i < 100 && !pile.Resting; i++) Frames(app, 1);
            Cursor.Position = new Point(585, (int)pile.Y - 10);
            Frames(app, 1);
            float left = pile.Left;
            Frames(app, 10);
            Assert.Equal(left, pile.Left);
            Cursor.Position = new Point(615, (int)pile.Y - 10);
            Frames(app, 1);
            Assert.True(pile.Left < left, "pile left: " + pile.Left);
        }
        finally { Stop(app); }
    }

    [Fact]
    public void PreviewRunsOnceADayFollowsTheTrayAndEndsAfterItsTime()
    {
        SnowApp app = new SnowApp("");
        try
        {
            app.StartVorschau("kirsch");
            Assert.Equal("kirsch", app.ActiveTheme);
            Assert.True(app.VorschauLaeuft("kirsch"));
            Assert.InRange(app.VorschauRest, 119, 120);
            Assert.StartsWith("Kirschblüten an", Get<ToolStripMenuItem>(app, "onItem").Text);
            Assert.False(app.VorschauMoeglich("kirsch"));

            // Its time is up: the next tick pauses the overlay and shows the theme window.
            Set(app, "vorschauEnde", DateTime.UtcNow.AddSeconds(-1));
            Call(app, "VorschauTick");
            Assert.Equal("", app.ActiveTheme);
            Assert.False(app.VorschauLaeuft("kirsch"));

            // A second preview of the same theme on the same day is refused.
            app.StartVorschau("kirsch");
            Assert.Equal("", app.ActiveTheme);
        }
        finally { Stop(app); }
    }

    [Fact]
    public void SnowDrawsACapOnAnOpenWindowAndADoubleClickBurstsItsSnowman()
    {
        Process xterm = Xterm(200, 300);
        SnowApp app = new SnowApp("");
        try
        {
            Rectangle r = XtermRect();
            app.StartVorschau("schnee");
            // The user closes the theme window that stood over the terminal.
            Get<Form>(app, "themeWin").Close();
            Pump(300);
            Frames(app, 5);
            Win w = Get<List<Win>>(app, "wins").Single(x => x.R == r);
            Assert.True(w.Capped);
            // The cap grows in over ten seconds; let it be grown and its snowman stand.
            w.S.Born -= 20;
            w.S.Snowman = true;
            w.S.PopStart -= 20;
            Frames(app, 3);

            Bitmap pixels = Get<Bitmap>(Get<Surface>(app, "surf"), "bitmap");
            int covered = 0;
            for (int x = r.Left; x < r.Right; x++) if (pixels.GetPixel(x, r.Top - 2).A > 0) covered++;
            Assert.True(covered > r.Width * 3 / 4, "cap pixels above the window: " + covered);

            HitTarget snowman = Get<List<HitTarget>>(app, "targets").Single(t => t.Auto == w.S);
            int cx = (int)snowman.Cx, cy = (int)(snowman.BaseY - 10 * snowman.K);
            Mouse(app, Native.WM_LBUTTONDOWN, cx, cy, 1000);
            Mouse(app, Native.WM_LBUTTONUP, cx, cy, 1050);
            Assert.True(w.S.Snowman);
            Mouse(app, Native.WM_LBUTTONDOWN, cx, cy, 1200);
            Assert.False(w.S.Snowman);
            Assert.NotEmpty(Get<List<Chunk>>(app, "chunks"));
        }
        finally { Stop(app); xterm.Kill(); }
    }

    [Fact]
    public void ABuildModeClickReachesTheThemesHandler()
    {
        SnowApp app = new SnowApp("");
        try
        {
            app.StartVorschau("feuer");
            app.SetBuilding(true);
            Assert.True(app.Building);
            Mouse(app, Native.WM_LBUTTONDOWN, 400, 200, 1000);
            Campfire fire = Assert.Single(Get<List<Campfire>>(app, "fires"));
            Assert.Equal(400, fire.X);
            // A second click on the same fire makes it bigger instead of setting another.
            Mouse(app, Native.WM_LBUTTONUP, 400, 200, 1050);
            Mouse(app, Native.WM_LBUTTONDOWN, (int)fire.X, (int)fire.Y - 5, 1500);
            Assert.Single(Get<List<Campfire>>(app, "fires"));
            Assert.Equal(1, fire.Level);
            // Set in the air, it falls towards the bottom of the screen.
            Frames(app, 10);
            Assert.True(fire.Y > 200, "fire at " + fire.Y);
        }
        finally { Stop(app); }
    }

    [Fact]
    public void ANewVersionShowsItsMenuEntry()
    {
        SnowApp app = new SnowApp("");
        try
        {
            var raise = (MulticastDelegate)typeof(Update).GetField("NeueVersion", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            raise.DynamicInvoke("9.9.9");
            Pump(300);
            ToolStripMenuItem item = Get<ToolStripMenuItem>(app, "updateItem");
            Assert.True(item.Available);
            Assert.Contains("9.9.9", item.Text);
        }
        finally { Stop(app); }
    }

    [Fact]
    public void TheProgramStartsAndKeepsRunning()
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SchneeDesktop.exe");
        Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardError = true });
        try
        {
            Assert.False(p.WaitForExit(6000), p.HasExited ? p.StandardError.ReadToEnd() : "");
        }
        finally { if (!p.HasExited) p.Kill(); }
    }
}

public class ThemeFrameTests
{
    [Theory]
    [InlineData("geld")]
    [InlineData("sturm")]
    [InlineData("flotte")]
    [InlineData("neon")]
    [InlineData("dinos")]
    public void EveryThemePlaysOnTheWindows(string id)
    {
        Play(id, delegate { });
    }

    [Fact]
    public void TheAquariumPlaysAndAFishTiltsItsNoseTheWayItSwims()
    {
        Play("fische", delegate (SnowApp app)
        {
            using (Bitmap b = new Bitmap(200, 200))
            using (Graphics g = Graphics.FromImage(b))
            {
                // Facing left and swimming down, it tilts its nose down: the dark pupil of its
                // eye, near the nose, lies below its middle.
                Call(app, "DrawFish", g, new Fish { X = 100, Y = 100, Vx = -60, Vy = 120, Facing = -1, Size = 3, Type = 2 }, 255);
                var pupil = Enumerable.Range(0, 200 * 200).Where(i => b.GetPixel(i % 200, i / 200).A > 200 && b.GetPixel(i % 200, i / 200).R < 60).ToList();
                Assert.NotEmpty(pupil);
                Assert.All(pupil, i => Assert.True(i / 200 > 100 && i % 200 < 100, "pupil at " + i % 200 + "," + i / 200));
            }
        });
    }

    /// <summary>A theme in its preview plays on an open window for 23 seconds of frames.</summary>
    static void Play(string id, Action<SnowApp> then)
    {
        Process xterm = Xterm(300, 250);
        SnowApp app = new SnowApp("");
        try
        {
            app.StartVorschau(id);
            Get<System.Windows.Forms.Form>(app, "themeWin").Close();
            Pump(200);
            System.Diagnostics.Stopwatch sw = Get<System.Diagnostics.Stopwatch>(app, "sw");
            for (int i = 0; i < 700; i++)
            {
                // Each frame is 33 ms of the theme's time, as the frame timer gives it.
                Set(app, "lastT", sw.Elapsed.TotalSeconds - 0.033);
                Call(app, "Frame");
            }
            Assert.Equal(id, app.ActiveTheme);
            then(app);
        }
        finally { Stop(app); xterm.Kill(); }
    }
}
