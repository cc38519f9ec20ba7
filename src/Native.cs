/*
 * Declares the user32, gdi32, dwmapi and kernel32 calls and matching structs used for window
 * enumeration and inspection, window capture, layered-window output, WinEvent and low-level hooks,
 * hotkeys, key state, monitor queries and DPI setup. Callbacks are passed as the EnumProc,
 * HookProc and WinEventProc delegate types. MakeDpiAware and SystemScale are the only members with
 * logic of their own: they set the process DPI mode and read the system DPI, and each guards
 * against a call that may not exist.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

// --- P/Invoke ---------------------------------------------------------------
static class Native
{
    /// <summary>
    /// Native code calls the proc delegate long after this returns, here and in SetWindowsHookEx,
    /// so the caller must hold a reference to it while the hook is set, or the garbage collector
    /// may collect it.
    /// </summary>
    [DllImport("user32.dll")] public static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr mod, WinEventProc proc, uint pid, uint tid, uint flags);
    [DllImport("user32.dll")] public static extern bool UnhookWinEvent(IntPtr hook);
    [DllImport("user32.dll")] public static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
    [DllImport("gdi32.dll")]  public static extern bool BitBlt(IntPtr d,int x,int y,int w,int h,IntPtr s,int sx,int sy,int op);
    [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr h, uint flags);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc cb, IntPtr l);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr h);
    /// <summary>
    /// Bound to the wide-character GetWindowLongW entry point; the result is a 32-bit int.
    /// </summary>
    [DllImport("user32.dll",EntryPoint="GetWindowLongW")] public static extern int GetWindowLong(IntPtr h, int idx);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] public static extern int GetClassName(IntPtr h, StringBuilder sb, int max);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] public static extern int GetWindowTextLength(IntPtr h);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern IntPtr MonitorFromWindow(IntPtr h,int flags);
    /// <summary>
    /// As Win32 requires, cbSize must be set to the struct's marshalled size before GetMonitorInfo
    /// is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public int dwFlags; }
    [DllImport("user32.dll")] public static extern bool GetMonitorInfo(IntPtr mon,ref MONITORINFO mi);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, int flags);
    [DllImport("user32.dll")] public static extern bool UpdateLayeredWindow(IntPtr h, IntPtr hdcDst, ref POINT dst, ref SIZE size, IntPtr hdcSrc, ref POINT src, int key, ref BLENDFUNCTION bf, int flags);
    [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr h);
    [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr h, IntPtr dc);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr h,int id,int mods,int vk);
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] public static extern uint GetDoubleClickTime();
    [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr icon);

    // DPI-Awareness auf der System-Ebene (Zeitleiste ist systemweit/DPI-aware,
    // das Overlay muss ihre echten Pixelkoordinaten treffen)
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr ctx);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern uint GetDpiForSystem();
    public static void MakeDpiAware()
    {
        // If the entry point does not exist on this Windows version, the exception is swallowed.
        // If it exists but returns false, the older system-wide SetProcessDPIAware is tried next.
        try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } catch {} // PER_MONITOR_AWARE_V2
        try { SetProcessDPIAware(); } catch {}
    }
    // Skalierung relativ zum 96-DPI-Basiswert (150% => 1.5)
    public static float SystemScale()
    {
        // Never returns less than 1, so settings below 100% count as 100%. 120 DPI gives 1.25, and
        // if GetDpiForSystem is missing the catch returns 1.
        try { return Math.Max(1f,(float)GetDpiForSystem()/96f); } catch { return 1f; }
    }

    // Maus-/Tastatur-Hook
    [DllImport("user32.dll")] public static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr mod, int thread);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string name);
    /// <summary>
    /// POINT and SIZE are two sequential ints each, the layout UpdateLayeredWindow expects for
    /// position and size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X,Y; public POINT(int x,int y){X=x;Y=y;} }
    [StructLayout(LayoutKind.Sequential)] public struct SIZE { public int W,H; public SIZE(int w,int h){W=w;H=h;} }
    /// <summary>
    /// Fields mirror the Win32 BITMAPINFOHEADER in order and size, 40 bytes in all; biSize must
    /// hold that size before CreateDIBSection is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize,biWidth,biHeight;
        public short biPlanes,biBitCount;
        public int biCompression,biSizeImage,biXPelsPerMeter,biYPelsPerMeter,biClrUsed,biClrImportant;
    }
    /// <summary>
    /// Pack 1 keeps this at the native 4 bytes, one byte per field in Win32 order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,Pack=1)]
    public struct BLENDFUNCTION { public byte Op,Flags,Alpha,Format; }
    [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] public static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFOHEADER bi, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr dc);
    /// <summary>
    /// Two overloads of the same DWM call, one filling a RECT and one an int; size must match the
    /// byte size of the chosen output.
    /// </summary>
    [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr h,int attr,out RECT r,int size);
    [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr h,int attr,out int v,int size);

    public const int WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;
    public const int VK_CONTROL = 0x11, VK_ESCAPE = 0x1B;
    public const int GWL_EXSTYLE = -20, WS_EX_TOOLWINDOW = 0x80;
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9, DWMWA_CLOAKED = 14;
    public const int MONITOR_DEFAULTTONEAREST = 2, ULW_ALPHA = 2;
    public const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;

    public delegate bool EnumProc(IntPtr h, IntPtr l);
    public delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);
    public delegate void WinEventProc(IntPtr hook, uint ev, IntPtr h, int idObj, int idChild, uint thread, uint time);
    /// <summary>
    /// Mirrors the Win32 low-level mouse hook struct, with its POINT member spelled out as the
    /// first two ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT { public int x,y,mouseData,flags; public uint time; public IntPtr extra; }
    /// <summary>
    /// Four ints in Win32 RECT order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int L,T,R,B; }
}
