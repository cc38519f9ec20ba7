// Test helper: starts SnowApp as Main does (under Xvfb, with the stand-in), reaches its private
// members, pumps its message loop and tears it down again, icon first.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Harness
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static T Get<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, All).GetValue(o);
    }

    public static void Set(object o, string name, object value)
    {
        o.GetType().GetField(name, All).SetValue(o, value);
    }

    public static object Call(object o, string name, params object[] args)
    {
        return o.GetType().GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);
    }

    public static void Pump(int ms)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>Runs the frame code a few times, with time passing between frames.</summary>
    public static void Frames(SnowApp app, int n)
    {
        for (int i = 0; i < n; i++) { Thread.Sleep(35); Call(app, "Frame"); }
    }

    public static void Stop(SnowApp app)
    {
        foreach (string t in new[] { "timer", "topTimer", "vorschauTimer" })
        {
            System.Windows.Forms.Timer timer = Get<System.Windows.Forms.Timer>(app, t);
            if (timer != null) timer.Stop();
        }
        Get<NotifyIcon>(app, "tray").Visible = false;
        Form themes = Get<Form>(app, "themeWin");
        if (themes != null) themes.Dispose();
        Get<Form>(app, "form").Dispose();
        Application.DoEvents();
    }

    /// <summary>A left press or release as the low-level mouse hook hands it on.</summary>
    public static void Mouse(SnowApp app, int msg, int x, int y, uint time)
    {
        Native.MSLLHOOKSTRUCT info = new Native.MSLLHOOKSTRUCT { x = x, y = y, time = time };
        IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(info));
        try
        {
            Marshal.StructureToPtr(info, p, false);
            Call(app, "OnMouseHook", 0, new IntPtr(msg), p);
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    /// <summary>An xterm at the given place, the window the themes play on.</summary>
    public static Process Xterm(int x, int y)
    {
        Process p = Process.Start("xterm", "-geometry 60x15+" + x + "+" + y);
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 10000 && XtermRect().IsEmpty) Thread.Sleep(100);
        return p;
    }

    public static System.Drawing.Rectangle XtermRect()
    {
        System.Drawing.Rectangle found = System.Drawing.Rectangle.Empty;
        Native.EnumWindows(delegate (IntPtr h, IntPtr l)
        {
            var sb = new System.Text.StringBuilder(64);
            Native.GetClassName(h, sb, sb.Capacity);
            Native.RECT r;
            if (sb.ToString() == "XTerm" && Native.IsWindowVisible(h) && Native.GetWindowRect(h, out r))
                found = System.Drawing.Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
            return true;
        }, IntPtr.Zero);
        return found;
    }
}
