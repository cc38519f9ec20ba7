/*
 * STAND-IN, not part of the product: the Windows calls that src/Native.cs declares, answered from
 * a real X display, so the program runs under Mono on Linux (Xvfb). The build compiles this file
 * into libuser32.so beside the exe and links libgdi32.so, libdwmapi.so and libkernel32.so to the
 * same file, so every DllImport shares one copy of the state below.
 *
 * Windows are the top-level X windows (children of the root). A Mono control's Handle is a child
 * of its top-level; where the program has passed such a handle (UpdateLayeredWindow,
 * SetWindowPos), that handle stands for its top-level in every answer. UpdateLayeredWindow draws
 * the memory DC's pixels into a window of its own laid over the top-level's content (Mono would
 * paint the form's background over them), shapes the top-level to the pixels whose alpha is above
 * 0 and gives it an empty input shape, so the windows below stay visible and take the clicks.
 *
 * The low-level mouse hook is polled: at the end of each UpdateLayeredWindow and in each
 * SetWindowPos the pointer's buttons are read, and each press or release since the last poll is
 * handed to the hook procedure. A press shorter than a frame (about 30 ms) can be missed, and the
 * hook cannot swallow a click: the window below has already had it. RegisterHotKey fails, as there
 * is no way to post WM_HOTKEY into Mono's queue; no WinEvent is ever reported; there is no DWM.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/shape.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int BOOL;
typedef struct { int L, T, R, B; } RECT;
typedef struct { int X, Y; } POINT;
typedef struct { int W, H; } SIZE;
typedef struct { int cbSize; RECT rcMonitor, rcWork; int dwFlags; } MONITORINFO;
typedef struct { int biSize, biWidth, biHeight; short biPlanes, biBitCount; int rest[6]; } BITMAPINFOHEADER;
typedef struct { int x, y, mouseData, flags; unsigned time; void *extra; } MSLLHOOKSTRUCT;
typedef BOOL (*EnumProc)(intptr_t h, intptr_t l);
typedef intptr_t (*HookProc)(int code, intptr_t wParam, intptr_t lParam);

/* GDI objects made here: a memory DC, the screen DC, or a DIB section. */
enum { MEMDC = 1, SCREENDC, DIB };
typedef struct Obj { int kind; struct Obj *bmp; int w, h; uint32_t *bits; struct Obj *next; } Obj;
static Obj *objs;

/* A top-level that the program knows by another handle, and for a layered one the window of our
   own that shows its pixels above Mono's, which Mono would paint over. */
typedef struct Alias { Window top, handle, canvas; struct Alias *next; } Alias;
static Alias *aliases;

static Display *dpy;
static XErrorHandler otherHandler;
static HookProc mouseHook;
static int inHook;
static unsigned lastButtons;

/* Windows vanish between two calls; their errors are ignored here and others passed on. */
static int OnXError(Display *d, XErrorEvent *e)
{
    if (d == dpy) return 0;
    return otherHandler ? otherHandler(d, e) : 0;
}

static Display *X(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    XErrorHandler h = XSetErrorHandler(OnXError);
    if (h != OnXError) otherHandler = h;
    return dpy;
}

static Window TopOf(Window w)
{
    Window root, parent, *kids;
    unsigned n;
    while (w && XQueryTree(X(), w, &root, &parent, &kids, &n))
    {
        if (kids) XFree(kids);
        if (parent == root || parent == None) return w;
        w = parent;
    }
    return w;
}

static Alias *AliasOf(Window top)
{
    for (Alias *a = aliases; a; a = a->next) if (a->top == top) return a;
    return NULL;
}

static Alias *Remember(intptr_t handle)
{
    Window top = TopOf((Window)handle);
    Alias *a = AliasOf(top);
    if (!a) { a = calloc(1, sizeof(Alias)); a->top = top; a->next = aliases; aliases = a; }
    a->handle = (Window)handle;
    return a;
}

static intptr_t Report(Window top)
{
    Alias *a = AliasOf(top);
    return (intptr_t)(a ? a->handle : top);
}

static Obj *Find(intptr_t h, int kind)
{
    for (Obj *o = objs; o; o = o->next) if ((intptr_t)o == h && (!kind || o->kind == kind)) return o;
    return NULL;
}

static Obj *Make(int kind)
{
    Obj *o = calloc(1, sizeof(Obj));
    o->kind = kind;
    o->next = objs;
    objs = o;
    return o;
}

static void Forget(Obj *o)
{
    for (Obj **p = &objs; *p; p = &(*p)->next) if (*p == o) { *p = o->next; break; }
    free(o->bits);
    free(o);
}

/* ---- windows ---- */

BOOL EnumWindows(EnumProc cb, intptr_t l)
{
    Window root, parent, *kids;
    unsigned n;
    if (!XQueryTree(X(), DefaultRootWindow(X()), &root, &parent, &kids, &n)) return 0;
    /* X lists the children bottom first; Windows enumerates topmost first. */
    for (int i = (int)n - 1; i >= 0; i--) if (!cb(Report(kids[i]), l)) break;
    if (kids) XFree(kids);
    return 1;
}

static int Attributes(intptr_t h, XWindowAttributes *wa)
{
    return h && XGetWindowAttributes(X(), TopOf((Window)h), wa);
}

BOOL IsWindowVisible(intptr_t h)
{
    XWindowAttributes wa;
    return Attributes(h, &wa) && wa.map_state == IsViewable;
}

BOOL IsIconic(intptr_t h) { return 0; }
BOOL IsZoomed(intptr_t h) { return 0; }

BOOL GetWindowRect(intptr_t h, RECT *r)
{
    XWindowAttributes wa;
    Window child;
    int x, y;
    if (!Attributes(h, &wa)) return 0;
    XTranslateCoordinates(X(), TopOf((Window)h), wa.root, 0, 0, &x, &y, &child);
    r->L = x; r->T = y; r->R = x + wa.width; r->B = y + wa.height;
    return 1;
}

int GetClassName(intptr_t h, uint16_t *buf, int max)
{
    XClassHint hint = { 0 };
    int n = 0;
    if (max <= 0) return 0;
    if (h && XGetClassHint(X(), TopOf((Window)h), &hint) && hint.res_class)
        for (; hint.res_class[n] && n < max - 1; n++) buf[n] = (unsigned char)hint.res_class[n];
    buf[n] = 0;
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    return n;
}

int GetWindowTextLength(intptr_t h)
{
    char *name = NULL;
    int n = 0;
    if (h && XFetchName(X(), TopOf((Window)h), &name) && name) { n = (int)strlen(name); XFree(name); }
    return n;
}

int GetWindowLongW(intptr_t h, int idx)
{
    XWindowAttributes wa;
    if (!Attributes(h, &wa)) return 0;
    Alias *a = AliasOf(TopOf((Window)h));
    if (idx == -20)   /* GWL_EXSTYLE: WS_EX_TOOLWINDOW, WS_EX_LAYERED | WS_EX_TRANSPARENT */
        return (wa.override_redirect ? 0x80 : 0) | (a && a->canvas ? 0x80000 | 0x20 : 0);
    if (idx == -16)   /* GWL_STYLE: WS_CAPTION */
        return !wa.override_redirect && GetWindowTextLength(h) > 0 ? 0x00C00000 : 0;
    return 0;
}

intptr_t GetAncestor(intptr_t h, unsigned flags)
{
    return h ? Report(TopOf((Window)h)) : 0;
}

intptr_t GetForegroundWindow(void)
{
    Window focus;
    int revert;
    XGetInputFocus(X(), &focus, &revert);
    if (focus == None || focus == PointerRoot || focus == DefaultRootWindow(X())) return 0;
    return Report(TopOf(focus));
}

int DwmGetWindowAttribute(intptr_t h, int attr, void *out, int size)
{
    return (int)0x80004005;   /* E_FAIL: there is no DWM */
}

/* ---- the one monitor ---- */

intptr_t MonitorFromWindow(intptr_t h, int flags) { return 1; }

BOOL GetMonitorInfo(intptr_t mon, MONITORINFO *mi)
{
    RECT r = { 0, 0, DisplayWidth(X(), DefaultScreen(X())), DisplayHeight(X(), DefaultScreen(X())) };
    mi->rcMonitor = r;
    mi->rcWork = r;
    mi->dwFlags = 1;
    return 1;
}

/* ---- GDI memory ---- */

intptr_t CreateCompatibleDC(intptr_t dc) { return (intptr_t)Make(MEMDC); }

intptr_t CreateDIBSection(intptr_t dc, BITMAPINFOHEADER *bi, unsigned usage, void **bits, intptr_t section, unsigned offset)
{
    if (bi->biBitCount != 32 || bi->biWidth <= 0 || bi->biHeight == 0) return 0;
    Obj *b = Make(DIB);
    b->w = bi->biWidth;
    b->h = abs(bi->biHeight);   /* rows are kept top-down; only the top-down form is asked for */
    b->bits = calloc((size_t)b->w * b->h, 4);
    *bits = b->bits;
    return (intptr_t)b;
}

intptr_t SelectObject(intptr_t dc, intptr_t obj)
{
    Obj *d = Find(dc, MEMDC);
    if (!d) return 0;
    Obj *old = d->bmp;
    d->bmp = Find(obj, DIB);
    return (intptr_t)old;
}

BOOL DeleteObject(intptr_t obj)
{
    Obj *b = Find(obj, DIB);
    if (!b) return 0;
    for (Obj *o = objs; o; o = o->next) if (o->bmp == b) o->bmp = NULL;
    Forget(b);
    return 1;
}

BOOL DeleteDC(intptr_t dc)
{
    Obj *d = Find(dc, MEMDC);
    if (!d) return 0;
    Forget(d);
    return 1;
}

intptr_t GetDC(intptr_t h) { return (intptr_t)Make(SCREENDC); }

int ReleaseDC(intptr_t h, intptr_t dc)
{
    Obj *d = Find(dc, SCREENDC);
    if (!d) return 0;
    Forget(d);
    return 1;
}

/* Copies a window's or the screen's pixels into a DIB, clipped to both. */
static BOOL Grab(Obj *dst, int x, int y, int w, int h, Window src, int sx, int sy)
{
    if (!dst || !dst->bmp) return 0;
    XWindowAttributes wa;
    if (!XGetWindowAttributes(X(), src, &wa)) return 0;
    if (w > dst->bmp->w - x) w = dst->bmp->w - x;
    if (h > dst->bmp->h - y) h = dst->bmp->h - y;
    if (w > wa.width - sx) w = wa.width - sx;
    if (h > wa.height - sy) h = wa.height - sy;
    if (x < 0 || y < 0 || sx < 0 || sy < 0 || w <= 0 || h <= 0) return 0;
    XImage *img = XGetImage(X(), src, sx, sy, w, h, AllPlanes, ZPixmap);
    if (!img) return 0;
    for (int j = 0; j < h; j++)
        for (int i = 0; i < w; i++)
            dst->bmp->bits[(size_t)(y + j) * dst->bmp->w + x + i] = (uint32_t)XGetPixel(img, i, j) | 0xFF000000u;
    XDestroyImage(img);
    return 1;
}

BOOL PrintWindow(intptr_t h, intptr_t dc, unsigned flags)
{
    return Grab(Find(dc, MEMDC), 0, 0, 1 << 30, 1 << 30, TopOf((Window)h), 0, 0);
}

BOOL BitBlt(intptr_t dc, int x, int y, int w, int h, intptr_t src, int sx, int sy, int op)
{
    if (!Find(src, SCREENDC)) return 0;
    return Grab(Find(dc, MEMDC), x, y, w, h, DefaultRootWindow(X()), sx, sy);
}

/* ---- input ---- */

static void PollMouse(void)
{
    static const unsigned masks[3] = { Button1Mask, Button3Mask, Button2Mask };
    static const int downs[3] = { 0x201, 0x204, 0x207 };   /* WM_LBUTTONDOWN, WM_RBUTTONDOWN, WM_MBUTTONDOWN */
    Window root, child;
    int rx, ry, wx, wy;
    unsigned buttons;
    if (!mouseHook || inHook) return;
    if (!XQueryPointer(X(), DefaultRootWindow(X()), &root, &child, &rx, &ry, &wx, &wy, &buttons)) return;
    unsigned changed = (buttons ^ lastButtons) & (Button1Mask | Button2Mask | Button3Mask);
    lastButtons = buttons;
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    MSLLHOOKSTRUCT info = { rx, ry, 0, 0, (unsigned)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000), NULL };
    inHook = 1;
    for (int i = 0; i < 3 && mouseHook; i++)
        if (changed & masks[i]) mouseHook(0, downs[i] + ((buttons & masks[i]) ? 0 : 1), (intptr_t)&info);
    inHook = 0;
}

intptr_t SetWindowsHookEx(int id, HookProc proc, intptr_t mod, int thread)
{
    if (id != 14) return 0;   /* WH_MOUSE_LL only */
    mouseHook = proc;
    Window root, child;
    int rx, ry, wx, wy;
    XQueryPointer(X(), DefaultRootWindow(X()), &root, &child, &rx, &ry, &wx, &wy, &lastButtons);
    return 1;
}

BOOL UnhookWindowsHookEx(intptr_t hook) { mouseHook = NULL; return 1; }
intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t wParam, intptr_t lParam) { return 0; }

short GetAsyncKeyState(int vk)
{
    KeySym syms[2] = { NoSymbol, NoSymbol };
    char keys[32];
    if (vk == 0x11) { syms[0] = XK_Control_L; syms[1] = XK_Control_R; }   /* VK_CONTROL */
    else if (vk == 0x1B) syms[0] = XK_Escape;                             /* VK_ESCAPE */
    XQueryKeymap(X(), keys);
    for (int i = 0; i < 2; i++)
    {
        KeyCode k = syms[i] == NoSymbol ? 0 : XKeysymToKeycode(X(), syms[i]);
        if (k && (keys[k / 8] & (1 << (k % 8)))) return (short)0x8000;
    }
    return 0;
}

unsigned GetDoubleClickTime(void) { return 500; }
BOOL RegisterHotKey(intptr_t h, int id, int mods, int vk) { return 0; }
intptr_t SetWinEventHook(unsigned min, unsigned max, intptr_t mod, void *proc, unsigned pid, unsigned tid, unsigned flags) { return 1; }
BOOL UnhookWinEvent(intptr_t hook) { return 1; }

/* ---- the layered window ---- */

BOOL SetWindowPos(intptr_t h, intptr_t after, int x, int y, int cx, int cy, int flags)
{
    Alias *a = Remember(h);
    if (after == -1) XRaiseWindow(X(), a->top);   /* HWND_TOPMOST */
    XFlush(X());
    PollMouse();
    return 1;
}

BOOL UpdateLayeredWindow(intptr_t h, intptr_t dcDst, POINT *dst, SIZE *size, intptr_t dcSrc, POINT *src, int key, void *blend, int flags)
{
    Obj *dc = Find(dcSrc, MEMDC);
    if (!dc || !dc->bmp || !size) return 0;
    Obj *b = dc->bmp;
    int w = size->W < b->w ? size->W : b->w, hgt = size->H < b->h ? size->H : b->h;
    int sx = src ? src->X : 0, sy = src ? src->Y : 0;
    Alias *a = Remember(h);
    XWindowAttributes wa;
    if (!XGetWindowAttributes(X(), a->top, &wa)) return 0;
    int x = dst ? dst->X : wa.x, y = dst ? dst->Y : wa.y;
    if (wa.x != x || wa.y != y || wa.width != w || wa.height != hgt)
    {
        XMoveResizeWindow(X(), a->top, x, y, w, hgt);
        if (a->canvas) XResizeWindow(X(), a->canvas, w, hgt);
    }
    if (!a->canvas)
    {
        XSetWindowAttributes none = { .background_pixmap = None };
        a->canvas = XCreateWindow(X(), a->top, 0, 0, w, hgt, 0, CopyFromParent, InputOutput, CopyFromParent, CWBackPixmap, &none);
        XShapeCombineRectangles(X(), a->canvas, ShapeInput, 0, 0, NULL, 0, ShapeSet, YXBanded);
        XMapRaised(X(), a->canvas);
    }

    /* The shape: one rectangle for each run of pixels whose alpha is above 0. */
    int cap = 1024, n = 0;
    XRectangle *runs = malloc(cap * sizeof(XRectangle));
    for (int j = 0; j < hgt; j++)
    {
        uint32_t *row = b->bits + (size_t)(sy + j) * b->w + sx;
        for (int i = 0; i < w;)
        {
            if (!(row[i] >> 24)) { i++; continue; }
            int start = i;
            while (i < w && (row[i] >> 24)) i++;
            if (n == cap) runs = realloc(runs, (cap *= 2) * sizeof(XRectangle));
            runs[n++] = (XRectangle){ (short)start, (short)j, (unsigned short)(i - start), 1 };
        }
    }
    XShapeCombineRectangles(X(), a->top, ShapeBounding, 0, 0, runs, n, ShapeSet, YXBanded);
    XShapeCombineRectangles(X(), a->top, ShapeInput, 0, 0, NULL, 0, ShapeSet, YXBanded);
    if ((Window)h != a->top) XShapeCombineRectangles(X(), (Window)h, ShapeInput, 0, 0, NULL, 0, ShapeSet, YXBanded);
    free(runs);

    /* The premultiplied pixels, drawn over black where they are not opaque. */
    Visual *vis = DefaultVisual(X(), DefaultScreen(X()));
    XImage *img = XCreateImage(X(), vis, DefaultDepth(X(), DefaultScreen(X())), ZPixmap, 0,
                               (char *)(b->bits + (size_t)sy * b->w + sx), w, hgt, 32, b->w * 4);
    if (img)
    {
        GC gc = XCreateGC(X(), a->canvas, 0, NULL);
        XPutImage(X(), a->canvas, gc, img, 0, 0, 0, 0, w, hgt);
        XFreeGC(X(), gc);
        img->data = NULL;
        XDestroyImage(img);
    }
    XFlush(X());
    PollMouse();
    return 1;
}

/* ---- icons ---- */

/* Under Mono, Bitmap.GetHicon hands out a copy of the bitmap made by libgdiplus, which Mono has
   already loaded; destroying the icon frees that copy. */
BOOL DestroyIcon(intptr_t icon)
{
    void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
    int (*dispose)(void *) = gdiplus ? (int (*)(void *))dlsym(gdiplus, "GdipDisposeImage") : NULL;
    BOOL ok = dispose && dispose((void *)icon) == 0;
    if (gdiplus) dlclose(gdiplus);
    return ok;
}

/* ---- process ---- */

BOOL SetProcessDpiAwarenessContext(intptr_t ctx) { return 1; }
BOOL SetProcessDPIAware(void) { return 1; }
unsigned GetDpiForSystem(void) { return 96; }
intptr_t GetModuleHandle(const uint16_t *name) { return 1; }
