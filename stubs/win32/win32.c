/*
 * Stand-in for Windows itself (user32, kernel32, winmm) for a program run under Mono on X11.
 * Built into libuser32.so (-DUSER32), libkernel32.so (-DKERNEL32) and libwinmm.so (-DWINMM),
 * found by Mono through LD_LIBRARY_PATH.
 *   user32:   global hotkeys (X key grabs on the root window, WM_HOTKEY posted to the hwnd),
 *             key state, the foreground window (X input focus) with its title and pid, a
 *             clipboard holding one CF_UNICODETEXT block, and keybd_event, where Ctrl+V "pastes"
 *             the clipboard text as UTF-8 plus "\n" to the file named by WIN32_STUB_PASTE
 *             (stdout when unset): that file is the focused input box.
 *   kernel32: GlobalAlloc / GlobalLock / GlobalUnlock. Mono's /etc/mono/config maps kernel32.dll
 *             to the process itself (__Internal), so libuser32.so exports them too: Mono loads it
 *             with global symbols and finds them there once any user32 function has been used.
 *   winmm:    waveIn, a microphone that plays the 16-bit PCM WAV named by WIN32_STUB_MIC in
 *             real time, then silence (no file: no microphone); NAudio's CALLBACK_EVENT handle
 *             is set through Mono's embedding API.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

typedef int BOOL;
typedef struct { size_t size; int locks; } GHDR; /* GlobalAlloc block: header, then the bytes */

#if defined KERNEL32 || defined USER32
void *GlobalAlloc(unsigned flags, size_t bytes)
{
    GHDR *h = calloc(1, sizeof(GHDR) + bytes + 2); /* zeroed (GMEM_ZEROINIT or not) */
    if (h) h->size = bytes;
    return h;
}
void *GlobalLock(void *h) { if (!h) return NULL; ((GHDR *)h)->locks++; return (GHDR *)h + 1; }
BOOL GlobalUnlock(void *h)
{
    if (!h) return 0;
    GHDR *g = h;
    if (g->locks > 0) g->locks--;
    return g->locks > 0;
}
#endif

#ifdef USER32
#include <poll.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>

static Display *dpy;
static Window root;
static pthread_mutex_t xlock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t xonce = PTHREAD_ONCE_INIT;
static unsigned alt_mask = Mod1Mask, win_mask = Mod4Mask, num_mask = Mod2Mask;
static Atom a_post, a_pid, a_name, a_utf8;

/* X errors on our connection are caught while a request batch runs; others go to the previous
 * handler (Mono's), which is put back afterwards since the handler is process-wide. */
static XErrorHandler prev_handler;
static int trapped;
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { trapped = e->error_code; return 0; }
    return prev_handler ? prev_handler(d, e) : 0;
}
static void trap_on(void) { trapped = 0; prev_handler = XSetErrorHandler(on_error); }
static int trap_off(void) { XSync(dpy, False); XSetErrorHandler(prev_handler); return trapped; }

/* ---- virtual key -> keysym ---- */
static KeySym vk_keysym(unsigned vk, int right)
{
    static const struct { unsigned char vk; KeySym ks; } t[] = {
        {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0C, XK_Clear}, {0x0D, XK_Return},
        {0x13, XK_Pause}, {0x14, XK_Caps_Lock}, {0x1B, XK_Escape}, {0x20, XK_space},
        {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End}, {0x24, XK_Home}, {0x25, XK_Left},
        {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down}, {0x2C, XK_Print}, {0x2D, XK_Insert},
        {0x2E, XK_Delete}, {0x5D, XK_Menu}, {0x6A, XK_KP_Multiply}, {0x6B, XK_KP_Add},
        {0x6C, XK_KP_Separator}, {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal},
        {0x6F, XK_KP_Divide}, {0x90, XK_Num_Lock}, {0x91, XK_Scroll_Lock},
        {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R}, {0xA2, XK_Control_L}, {0xA3, XK_Control_R},
        {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R}, {0x5B, XK_Super_L}, {0x5C, XK_Super_R},
        {0xBA, XK_semicolon}, {0xBB, XK_equal}, {0xBC, XK_comma}, {0xBD, XK_minus},
        {0xBE, XK_period}, {0xBF, XK_slash}, {0xC0, XK_grave}, {0xDB, XK_bracketleft},
        {0xDC, XK_backslash}, {0xDD, XK_bracketright}, {0xDE, XK_apostrophe}, {0xE2, XK_less},
    };
    if ((vk >= 'A' && vk <= 'Z')) return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    if (vk == 0x10) return right ? XK_Shift_R : XK_Shift_L;   /* generic modifiers: L or R */
    if (vk == 0x11) return right ? XK_Control_R : XK_Control_L;
    if (vk == 0x12) return right ? XK_Alt_R : XK_Alt_L;
    for (size_t i = 0; i < sizeof t / sizeof t[0]; i++)
        if (t[i].vk == vk) return t[i].ks;
    return NoSymbol;
}

/* ---- hotkeys ---- */
#define MAXHK 64
static struct hk { int used; long hwnd; int id; int norepeat; int down; KeyCode kc; unsigned mods; } hks[MAXHK];

static void post(long hwnd, long msg, long wparam, long lparam)
{
    XEvent ev = { .xclient = { .type = ClientMessage, .window = hwnd, .message_type = a_post,
                               .format = 32, .data.l = { hwnd, msg, wparam, lparam } } };
    trap_on();
    XSendEvent(dpy, (Window)hwnd, False, 0, &ev);
    trap_off();
}

static void handle(XEvent *ev)
{
    if (ev->type != KeyPress && ev->type != KeyRelease) return;
    unsigned st = ev->xkey.state & (ShiftMask | ControlMask | alt_mask | win_mask);
    for (int i = 0; i < MAXHK; i++) {
        struct hk *h = &hks[i];
        if (!h->used || h->kc != ev->xkey.keycode) continue;
        if (ev->type == KeyRelease) { h->down = 0; continue; }
        if (h->mods != st) continue;
        if (h->down && h->norepeat) continue;           /* auto-repeat of a held key */
        h->down = 1;
        post(h->hwnd, 0x0312, h->id, 0);                /* WM_HOTKEY */
    }
}

static void *event_thread(void *arg)
{
    (void)arg;
    struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
    for (;;) {
        pthread_mutex_lock(&xlock);
        while (XPending(dpy)) {
            XEvent ev;
            XNextEvent(dpy, &ev);
            handle(&ev);
        }
        pthread_mutex_unlock(&xlock);
        poll(&p, 1, 50);
    }
    return NULL;
}

static unsigned mask_of(XModifierKeymap *mm, KeySym ks, unsigned dflt)
{
    KeyCode kc = XKeysymToKeycode(dpy, ks);
    if (!kc) return dflt;
    for (int m = 0; m < 8; m++)
        for (int k = 0; k < mm->max_keypermod; k++)
            if (mm->modifiermap[m * mm->max_keypermod + k] == kc) return 1u << m;
    return dflt;
}

static void x_init(void)
{
    XInitThreads();
    if (!(dpy = XOpenDisplay(NULL))) return;
    root = DefaultRootWindow(dpy);
    a_post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    a_pid = XInternAtom(dpy, "_NET_WM_PID", False);
    a_name = XInternAtom(dpy, "_NET_WM_NAME", False);
    a_utf8 = XInternAtom(dpy, "UTF8_STRING", False);
    XModifierKeymap *mm = XGetModifierMapping(dpy);
    alt_mask = mask_of(mm, XK_Alt_L, Mod1Mask);
    win_mask = mask_of(mm, XK_Super_L, Mod4Mask);
    num_mask = mask_of(mm, XK_Num_Lock, Mod2Mask);
    XFreeModifiermap(mm);
    Bool ok;
    XkbSetDetectableAutoRepeat(dpy, True, &ok);  /* held keys repeat KeyPress only */
    pthread_t t;
    pthread_create(&t, NULL, event_thread, NULL);
    pthread_detach(t);
}
static int x_ready(void) { pthread_once(&xonce, x_init); return dpy != NULL; }

static void grab(KeyCode kc, unsigned mods, int on)
{
    unsigned locks[4] = { 0, LockMask, num_mask, LockMask | num_mask };
    for (int i = 0; i < 4; i++) {
        if (on) XGrabKey(dpy, kc, mods | locks[i], root, False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpy, kc, mods | locks[i], root);
    }
}

BOOL UnregisterHotKey(void *hwnd, int id)
{
    if (!x_ready()) return 0;
    BOOL found = 0;
    pthread_mutex_lock(&xlock);
    for (int i = 0; i < MAXHK; i++)
        if (hks[i].used && hks[i].hwnd == (long)hwnd && hks[i].id == id) {
            trap_on(); grab(hks[i].kc, hks[i].mods, 0); trap_off();
            hks[i].used = 0;
            found = 1;
        }
    pthread_mutex_unlock(&xlock);
    return found;
}

BOOL RegisterHotKey(void *hwnd, int id, unsigned mod, unsigned vk)
{
    if (!x_ready()) return 0;
    KeySym ks = vk_keysym(vk, 0);
    KeyCode kc = ks == NoSymbol ? 0 : XKeysymToKeycode(dpy, ks);
    if (!kc) return 0;
    unsigned xm = (mod & 1 ? alt_mask : 0) | (mod & 2 ? ControlMask : 0) |
                  (mod & 4 ? ShiftMask : 0) | (mod & 8 ? win_mask : 0);
    BOOL ok = 0;
    pthread_mutex_lock(&xlock);
    struct hk *same = NULL, *slot = NULL;
    for (int i = 0; i < MAXHK; i++) {
        struct hk *h = &hks[i];
        if (!h->used) { if (!slot) slot = h; continue; }
        if (h->hwnd == (long)hwnd && h->id == id) same = h;       /* re-registering: replace */
        else if (h->kc == kc && h->mods == xm) goto out;           /* taken in this process */
    }
    if (same && same->kc == kc && same->mods == xm) slot = same;  /* same keys: keep the grab */
    else {
        if (!slot && !same) goto out;
        trap_on(); grab(kc, xm, 1);
        if (trap_off()) { trap_on(); grab(kc, xm, 0); trap_off(); goto out; } /* BadAccess */
        if (same) { trap_on(); grab(same->kc, same->mods, 0); trap_off(); same->used = 0; }
        if (!slot) slot = same;
    }
    *slot = (struct hk){ 1, (long)hwnd, id, (mod & 0x4000) != 0, 0, kc, xm };
    ok = 1;
out:
    pthread_mutex_unlock(&xlock);
    return ok;
}

/* ---- key state ---- */
static unsigned char keys[256]; /* keys held down through keybd_event */

short GetAsyncKeyState(int vk)
{
    vk &= 0xFF;
    int down = keys[vk];
    if (vk == 0x10) down |= keys[0xA0] | keys[0xA1];
    if (vk == 0x11) down |= keys[0xA2] | keys[0xA3];
    if (vk == 0x12) down |= keys[0xA4] | keys[0xA5];
    if (!down && x_ready()) {
        char map[32];
        pthread_mutex_lock(&xlock);
        XQueryKeymap(dpy, map);
        for (int r = 0; r < 2 && !down; r++) {
            KeySym ks = vk_keysym(vk, r);
            KeyCode kc = ks == NoSymbol ? 0 : XKeysymToKeycode(dpy, ks);
            if (kc) down = (map[kc >> 3] >> (kc & 7)) & 1;
        }
        pthread_mutex_unlock(&xlock);
    }
    return down ? (short)0x8000 : 0;
}

/* ---- foreground window ---- */
static unsigned char *prop(Window w, Atom a, Atom *type, unsigned long *n)
{
    int fmt;
    unsigned long after;
    unsigned char *d = NULL;
    if (XGetWindowProperty(dpy, w, a, 0, 4096, False, AnyPropertyType, type, &fmt, n, &after, &d)
            != Success || !d || *type == None) {
        if (d) XFree(d);
        return NULL;
    }
    return d;
}

static int has_props(Window w)
{
    Atom t; unsigned long n;
    unsigned char *d = prop(w, a_pid, &t, &n);
    if (!d) d = prop(w, XA_WM_NAME, &t, &n);
    if (d) XFree(d);
    return d != NULL;
}

void *GetForegroundWindow(void)
{
    if (!x_ready()) return NULL;
    Window w, r, parent, *kids;
    int rev, i;
    unsigned u;
    pthread_mutex_lock(&xlock);
    trap_on();
    XGetInputFocus(dpy, &w, &rev);
    if (w == PointerRoot) /* focus follows the pointer: the top-level under it */
        XQueryPointer(dpy, root, &r, &w, &i, &i, &i, &i, &u);
    if (w == root) w = None;
    /* a toolkit may focus a child window: climb to the one that carries the name / pid */
    Window c = w;
    while (c && c != root && !has_props(c)) {
        if (!XQueryTree(dpy, c, &r, &parent, &kids, &u)) { c = None; break; }
        if (kids) XFree(kids);
        c = parent;
    }
    if (c && c != root) w = c;
    if (trap_off()) w = None;
    pthread_mutex_unlock(&xlock);
    return (void *)w;
}

unsigned GetWindowThreadProcessId(void *hwnd, unsigned *pid)
{
    unsigned p = 0;
    if (hwnd && x_ready()) {
        Atom t; unsigned long n;
        pthread_mutex_lock(&xlock);
        trap_on();
        unsigned char *d = prop((Window)hwnd, a_pid, &t, &n);
        trap_off();
        pthread_mutex_unlock(&xlock);
        if (d) { if (n) p = (unsigned)*(long *)d; XFree(d); }
    }
    if (pid) *pid = p;
    return p; /* a process's first thread has its pid as id */
}

/* UTF-8 (or Latin-1) to UTF-16; returns the number of units (out may be NULL) */
static int to_utf16(const unsigned char *s, size_t n, int utf8, uint16_t *out)
{
    int k = 0;
    for (size_t i = 0; i < n;) {
        uint32_t c = s[i++];
        if (utf8 && c >= 0xC0) {
            int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> extra;
            while (extra-- && i < n) c = (c << 6) | (s[i++] & 0x3F);
        }
        if (c >= 0x10000) {
            if (out) { out[k] = 0xD800 + ((c - 0x10000) >> 10); out[k + 1] = 0xDC00 + (c & 0x3FF); }
            k += 2;
        } else { if (out) out[k] = c; k++; }
    }
    return k;
}

static uint16_t *title(void *hwnd, int *len)
{
    *len = 0;
    if (!hwnd || !x_ready()) return NULL;
    Atom t; unsigned long n = 0;
    pthread_mutex_lock(&xlock);
    trap_on();
    unsigned char *d = prop((Window)hwnd, a_name, &t, &n);
    if (!d) d = prop((Window)hwnd, XA_WM_NAME, &t, &n);
    trap_off();
    pthread_mutex_unlock(&xlock);
    if (!d) return NULL;
    int utf8 = t == a_utf8;
    *len = to_utf16(d, n, utf8, NULL);
    uint16_t *w = malloc((*len + 1) * 2);
    to_utf16(d, n, utf8, w);
    XFree(d);
    return w;
}

int GetWindowTextLength(void *hwnd) { int n; free(title(hwnd, &n)); return n; }

int GetWindowTextW(void *hwnd, uint16_t *buf, int max)
{
    int n;
    uint16_t *w = title(hwnd, &n);
    if (max <= 0 || !buf) { free(w); return 0; }
    if (n > max - 1) n = max - 1;
    if (w) memcpy(buf, w, n * 2);
    buf[n] = 0;
    free(w);
    return n;
}
int GetWindowText(void *hwnd, uint16_t *buf, int max) { return GetWindowTextW(hwnd, buf, max); }

/* ---- clipboard: one CF_UNICODETEXT block ---- */
static pthread_mutex_t clock_ = PTHREAD_MUTEX_INITIALIZER;
static int clip_open;
static GHDR *clip;

#define CLIP(expr) pthread_mutex_lock(&clock_); expr; pthread_mutex_unlock(&clock_); return r
BOOL OpenClipboard(void *owner) { CLIP(BOOL r = !clip_open; clip_open = 1); }
BOOL CloseClipboard(void) { CLIP(BOOL r = clip_open; clip_open = 0); }
BOOL EmptyClipboard(void) { CLIP(BOOL r = clip_open; if (r) { free(clip); clip = NULL; }); }
BOOL IsClipboardFormatAvailable(unsigned fmt) { CLIP(BOOL r = fmt == 13 && clip); }
void *GetClipboardData(unsigned fmt) { CLIP(void *r = clip_open && fmt == 13 ? clip : NULL); }
void *SetClipboardData(unsigned fmt, void *h) /* the clipboard owns the block from then on */
{
    CLIP(void *r = NULL; if (clip_open && fmt == 13 && h) { if (clip != h) free(clip); clip = r = h; });
}

/* ---- keybd_event: Ctrl+V writes the clipboard text to the "focused input box" ---- */
static void paste(void)
{
    pthread_mutex_lock(&clock_);
    if (!clip) { pthread_mutex_unlock(&clock_); return; }
    const uint16_t *s = (const uint16_t *)(clip + 1);
    size_t n = clip->size / 2, k = 0;
    char *u = malloc(n * 3 + 2);
    for (size_t i = 0; i < n && s[i]; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        int nb = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4; /* to UTF-8 */
        u[k++] = nb == 1 ? c : (0xF00 >> nb) | c >> 6 * (nb - 1);
        while (--nb) u[k++] = 0x80 | ((c >> 6 * (nb - 1)) & 0x3F);
    }
    pthread_mutex_unlock(&clock_);
    u[k++] = '\n';
    const char *path = getenv("WIN32_STUB_PASTE");
    FILE *f = path && *path ? fopen(path, "ab") : stdout;
    if (f) {
        fwrite(u, 1, k, f);
        if (f == stdout) fflush(f); else fclose(f);
    }
    free(u);
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, uintptr_t extra)
{
    int up = (flags & 2) != 0; /* KEYEVENTF_KEYUP */
    if (vk == 0x56 && !up && (keys[0x11] | keys[0xA2] | keys[0xA3])) paste();
    keys[vk] = !up;
    if (vk >= 0x10 && vk <= 0x12) keys[0xA0 + 2 * (vk - 0x10)] = !up; /* Ctrl is left Ctrl */
}
#endif /* USER32 */

#ifdef WINMM
#include <dlfcn.h>
#include <time.h>
#include <unistd.h>

typedef struct wavehdr {
    char *lpData; uint32_t dwBufferLength, dwBytesRecorded; uintptr_t dwUser;
    uint32_t dwFlags, dwLoops; struct wavehdr *lpNext; uintptr_t reserved;
} WAVEHDR;
typedef struct { uint16_t tag, channels; uint32_t rate, bps; uint16_t align, bits, cb; } __attribute__((packed)) WAVEFMT;
enum { DONE = 1, PREPARED = 2, INQUEUE = 0x10 };
enum { NOERR = 0, BADDEVICEID = 2, INVALHANDLE = 5, INVALPARAM = 11, STILLPLAYING = 33, UNPREPARED = 34 };

#define MAXQ 64
typedef struct dev {
    unsigned char *pcm; size_t len, pos;
    uint32_t bps, align;
    void *event;
    WAVEHDR *q[MAXQ]; int nq;
    int started, quit, signal;
    double t0;              /* when the head buffer began to fill */
    pthread_t th;
} DEV;
static pthread_mutex_t mlock = PTHREAD_MUTEX_INITIALIZER;

static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }

/* Sets a Mono wait handle (the AutoResetEvent NAudio waits on) through the embedding API. The
 * thread is attached only for the call: attached and asleep in C, it would hold up Mono's GC. */
static void set_event(void *h)
{
#define MONO(ret, name, ...) ret (*name)(__VA_ARGS__) = dlsym(RTLD_DEFAULT, "mono_" #name)
    MONO(void *, get_root_domain, void);
    MONO(void *, thread_attach, void *);
    MONO(void, thread_detach, void *);
    MONO(void *, get_corlib, void);
    MONO(void *, class_from_name, void *, const char *, const char *);
    MONO(void *, class_get_method_from_name, void *, const char *, int);
    MONO(void *, runtime_invoke, void *, void *, void **, void **);
    if (!get_root_domain || !thread_attach || !thread_detach || !get_corlib || !class_from_name ||
        !class_get_method_from_name || !runtime_invoke || !get_root_domain()) return;
    void *t = thread_attach(get_root_domain());
    void *k = class_from_name(get_corlib(), "System.Threading", "NativeEventCalls");
    void *m = k ? class_get_method_from_name(k, "SetEvent_internal", 1) : NULL;
    void *args[1] = { &h }, *exc = NULL;
    if (m) runtime_invoke(m, NULL, args, &exc);
    thread_detach(t);
}

/* marks the head buffer done with what the microphone gave since t (whole buffer when full) */
static void finish_head(DEV *d, double t)
{
    WAVEHDR *h = d->q[0];
    size_t want = h->dwBufferLength;
    double el = t > d->t0 ? (t - d->t0) * d->bps : 0;
    if (el < want) want = (size_t)el / d->align * d->align;
    size_t take = d->pos < d->len ? d->len - d->pos : 0;
    if (take > want) take = want;
    memcpy(h->lpData, d->pcm + d->pos, take);
    memset(h->lpData + take, 0, want - take);
    d->pos += take;
    h->dwBytesRecorded = want;
    h->dwFlags = (h->dwFlags & ~INQUEUE) | DONE;
    memmove(d->q, d->q + 1, --d->nq * sizeof d->q[0]);
    d->t0 += (double)want / d->bps;
    d->signal = 1;
}

static void *mic_thread(void *arg)
{
    DEV *d = arg;
    for (;;) {
        pthread_mutex_lock(&mlock);
        if (d->started && d->nq && now() - d->t0 >= (double)d->q[0]->dwBufferLength / d->bps)
            finish_head(d, 1e300);
        int sig = d->signal, quit = d->quit;
        d->signal = 0;
        pthread_mutex_unlock(&mlock);
        if (sig && d->event) set_event(d->event);
        if (quit) return NULL;
        if (!sig) usleep(5000);
    }
}

static DEV *devs[16];
static DEV *dev_of(void *h)
{
    uintptr_t i = (uintptr_t)h;
    return i >= 1 && i <= 16 ? devs[i - 1] : NULL;
}

static unsigned char *load_wav(const char *path, size_t *len)
{
    FILE *f = path && *path ? fopen(path, "rb") : NULL;
    if (!f) return NULL;
    unsigned char hdr[12], ch[8], *pcm = NULL;
    if (fread(hdr, 1, 12, f) == 12 && !memcmp(hdr, "RIFF", 4) && !memcmp(hdr + 8, "WAVE", 4))
        while (fread(ch, 1, 8, f) == 8) {
            uint32_t n = ch[4] | ch[5] << 8 | ch[6] << 16 | (uint32_t)ch[7] << 24;
            if (memcmp(ch, "data", 4)) { fseek(f, n + (n & 1), SEEK_CUR); continue; }
            pcm = malloc(n + 1);
            *len = fread(pcm, 1, n, f);
            break;
        }
    fclose(f);
    return pcm;
}

unsigned waveInOpen(void **phwi, uintptr_t devid, const WAVEFMT *fmt, uintptr_t cb, uintptr_t inst, unsigned flags)
{
    if (devid != 0 && devid != (uintptr_t)-1 && devid != 0xFFFFFFFFu) return BADDEVICEID;
    size_t len = 0;
    unsigned char *pcm = load_wav(getenv("WIN32_STUB_MIC"), &len);
    if (!pcm) return BADDEVICEID; /* no microphone */
    if (!fmt || fmt->tag != 1 || !fmt->bps || !fmt->align) { free(pcm); return 32; /* WAVERR_BADFORMAT */ }
    if (flags & 1) { free(pcm); return NOERR; } /* WAVE_FORMAT_QUERY */
    if (!phwi) { free(pcm); return INVALPARAM; }
    pthread_mutex_lock(&mlock);
    int i = 0;
    while (i < 16 && devs[i]) i++;
    if (i == 16) { pthread_mutex_unlock(&mlock); free(pcm); return 4; /* MMSYSERR_ALLOCATED */ }
    DEV *d = devs[i] = calloc(1, sizeof(DEV));
    d->pcm = pcm; d->len = len; d->bps = fmt->bps; d->align = fmt->align;
    d->event = (flags & 0x70000) == 0x50000 ? (void *)cb : NULL; /* CALLBACK_EVENT */
    pthread_create(&d->th, NULL, mic_thread, d);
    pthread_mutex_unlock(&mlock);
    *phwi = (void *)(uintptr_t)(i + 1);
    return NOERR;
}

unsigned waveInPrepareHeader(void *hwi, WAVEHDR *h, unsigned size)
{
    if (!dev_of(hwi)) return INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR)) return INVALPARAM;
    h->dwFlags |= PREPARED;
    h->dwBytesRecorded = 0;
    return NOERR;
}

unsigned waveInUnprepareHeader(void *hwi, WAVEHDR *h, unsigned size)
{
    if (!dev_of(hwi)) return INVALHANDLE;
    if (!h) return INVALPARAM;
    if (h->dwFlags & INQUEUE) return STILLPLAYING;
    h->dwFlags &= ~PREPARED;
    return NOERR;
}

unsigned waveInAddBuffer(void *hwi, WAVEHDR *h, unsigned size)
{
    unsigned r = NOERR;
    pthread_mutex_lock(&mlock);
    DEV *d = dev_of(hwi);
    if (!d) r = INVALHANDLE;
    else if (!h) r = INVALPARAM;
    else if (!(h->dwFlags & PREPARED)) r = UNPREPARED;
    else if (!(h->dwFlags & INQUEUE)) {
        if (d->nq == MAXQ) r = 7; /* MMSYSERR_NOMEM */
        else {
            h->dwFlags = (h->dwFlags & ~DONE) | INQUEUE;
            h->dwBytesRecorded = 0;
            if (!d->nq) d->t0 = now();
            d->q[d->nq++] = h;
        }
    }
    pthread_mutex_unlock(&mlock);
    return r;
}

unsigned waveInStart(void *hwi)
{
    pthread_mutex_lock(&mlock);
    DEV *d = dev_of(hwi);
    if (d && !d->started) { d->started = 1; d->t0 = now(); }
    pthread_mutex_unlock(&mlock);
    return d ? NOERR : INVALHANDLE;
}

/* stop: the buffer being filled is returned with what it holds; reset returns them all */
static unsigned halt(void *hwi, int all)
{
    pthread_mutex_lock(&mlock);
    DEV *d = dev_of(hwi);
    if (d) {
        double t = now();
        if (d->started && d->nq) finish_head(d, t);
        while (all && d->nq) { d->t0 = t; finish_head(d, t); }
        d->started = 0;
    }
    pthread_mutex_unlock(&mlock);
    return d ? NOERR : INVALHANDLE;
}
unsigned waveInStop(void *hwi) { return halt(hwi, 0); }
unsigned waveInReset(void *hwi) { return halt(hwi, 1); }

unsigned waveInClose(void *hwi)
{
    pthread_mutex_lock(&mlock);
    DEV *d = dev_of(hwi);
    if (!d) { pthread_mutex_unlock(&mlock); return INVALHANDLE; }
    if (d->nq) { pthread_mutex_unlock(&mlock); return STILLPLAYING; }
    devs[(uintptr_t)hwi - 1] = NULL;
    d->quit = 1;
    pthread_mutex_unlock(&mlock);
    pthread_join(d->th, NULL);
    free(d->pcm);
    free(d);
    return NOERR;
}
#endif /* WINMM */
