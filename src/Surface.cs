/*
 * The overlay's drawing surface: a memory DC with a top-down 32-bit DIB section selected into it.
 * G draws straight into the DIB's bits as premultiplied ARGB, so what Present flushes is what
 * UpdateLayeredWindow reads from MemDC. Dispose frees the graphics, the DIB and the DC.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

internal class Surface : IDisposable
{
    public readonly int W;
    public readonly int H;
    public readonly IntPtr MemDC;
    public readonly Graphics G;
    readonly IntPtr dib;
    readonly IntPtr oldBitmap;
    readonly Bitmap bitmap;

    public Surface(int w, int h)
    {
        W = w;
        H = h;
        MemDC = Native.CreateCompatibleDC(IntPtr.Zero);
        Native.BITMAPINFOHEADER bi = new Native.BITMAPINFOHEADER();
        bi.biSize = Marshal.SizeOf(typeof(Native.BITMAPINFOHEADER));
        bi.biWidth = w;
        // A negative height makes the rows run top-down, as the Bitmap over the bits expects.
        bi.biHeight = -h;
        bi.biPlanes = 1;
        bi.biBitCount = 32;
        IntPtr bits;
        dib = Native.CreateDIBSection(MemDC, ref bi, 0, out bits, IntPtr.Zero, 0);
        oldBitmap = Native.SelectObject(MemDC, dib);
        bitmap = new Bitmap(w, h, w * 4, PixelFormat.Format32bppPArgb, bits);
        G = Graphics.FromImage(bitmap);
    }

    public void Dispose()
    {
        G.Dispose();
        bitmap.Dispose();
        Native.SelectObject(MemDC, oldBitmap);
        Native.DeleteObject(dib);
        Native.DeleteDC(MemDC);
    }
}
