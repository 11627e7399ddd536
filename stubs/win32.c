/* Stand-in for the Windows API: the functions that src/ imports from user32, gdi32, kernel32,
 * psapi and dwmapi, built into libwin32.so, to which stubs/App.config maps those DLL names.
 * Windows is the host these machines lack; this answers from the X server that DISPLAY names,
 * and where X has nothing like a Windows feature it says "no" the way Windows does. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

/* One connection a thread, opened when first needed. X errors are recorded, never fatal. */
static __thread Display *dpy;
static __thread int xerr;

static int on_error(Display *d, XErrorEvent *e) { xerr = e->error_code; return 0; }

static Display *display(void) {
	if (!dpy) {
		XSetErrorHandler(on_error);
		dpy = XOpenDisplay(NULL);
	}
	return dpy;
}

/* A property's value (to be freed with XFree), or NULL where the window has none. */
static unsigned char *property(Window w, const char *name, Atom *type, unsigned long *n) {
	Atom t; int format; unsigned long after; unsigned char *v = NULL;
	if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1024, False, AnyPropertyType,
			&t, &format, n, &after, &v) != Success || !v || !*n) {
		if (v) XFree(v);
		return NULL;
	}
	if (type) *type = t;
	return v;
}

/* Copies UTF-8 (or, where latin1 is set, Latin-1) text into a UTF-16 buffer of n units, cut to
 * fit and ended with 0; returns the units written. */
static int utf16(const unsigned char *s, unsigned long len, int latin1, uint16_t *out, int n) {
	int k = 0;
	for (unsigned long i = 0; i < len && s[i]; ) {
		unsigned c = s[i++];
		if (!latin1 && c >= 0xC0) {
			int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
			c &= 0x3F >> more;
			for (; more > 0 && i < len; more--) c = c << 6 | (s[i++] & 0x3F);
		}
		if (k + (c > 0xFFFF) + 1 >= n) break;
		if (c > 0xFFFF) {
			c -= 0x10000;
			out[k++] = 0xD800 | c >> 10;
			c = 0xDC00 | (c & 0x3FF);
		}
		out[k++] = c;
	}
	if (n > 0) out[k] = 0;
	return k;
}

/* Per-monitor DPI awareness: nothing to do on X. */
void *SetProcessDpiAwarenessContext(void *context) { return (void *)1; }

/* Processes: a handle is only opened for a process that exists. */
void *GetCurrentProcess(void) { return (void *)-1; }
void *OpenProcess(unsigned access, int inherit, int pid) {
	return pid > 0 && kill(pid, 0) == 0 ? (void *)(intptr_t)pid : 0;
}
int CloseHandle(void *h) { return 1; }
/* Linux has no working set to empty. */
int EmptyWorkingSet(void *h) { return h != 0; }

/* Windows: the root window's children, from the top of the stacking order down. */
typedef int (*EnumProc)(void *h, void *l);

int EnumWindows(EnumProc cb, void *l) {
	Window root, parent, *kids = NULL; unsigned n;
	if (!display() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n)) return 0;
	while (n > 0 && cb((void *)kids[n - 1], l)) n--;
	if (kids) XFree(kids);
	return 1;
}

int IsWindowVisible(void *h) {
	XWindowAttributes a;
	return display() && XGetWindowAttributes(dpy, (Window)h, &a) && a.map_state == IsViewable;
}

int IsIconic(void *h) {
	unsigned long n; long *state;
	if (!display() || !(state = (long *)property((Window)h, "WM_STATE", NULL, &n))) return 0;
	int iconic = state[0] == IconicState;
	XFree(state);
	return iconic;
}

unsigned GetWindowThreadProcessId(void *h, unsigned *pid) {
	unsigned long n; long *v;
	*pid = 0;
	if (display() && (v = (long *)property((Window)h, "_NET_WM_PID", NULL, &n))) {
		*pid = v[0];
		XFree(v);
	}
	/* On Linux a process's main thread has the process's id. */
	return *pid ? *pid : 1;
}

int GetWindowText(void *h, uint16_t *s, int n) {
	unsigned long len; Atom type; unsigned char *v;
	if (n > 0) s[0] = 0;
	if (!display()) return 0;
	if (!(v = property((Window)h, "_NET_WM_NAME", &type, &len)) && !(v = property((Window)h, "WM_NAME", &type, &len)))
		return 0;
	int k = utf16(v, len, type == XA_STRING, s, n);
	XFree(v);
	return k;
}

/* WM_CLASS holds the instance name, then the class name. */
int GetClassName(void *h, uint16_t *s, int n) {
	unsigned long len; unsigned char *v;
	if (n > 0) s[0] = 0;
	if (!display() || !(v = property((Window)h, "WM_CLASS", NULL, &len))) return 0;
	size_t skip = strnlen((char *)v, len) + 1;
	int k = skip < len ? utf16(v + skip, len - skip, 1, s, n) : 0;
	XFree(v);
	return k;
}

typedef struct { int left, top, right, bottom; } RECT;

int GetWindowRect(void *h, RECT *r) {
	XWindowAttributes a;
	if (!display() || !XGetWindowAttributes(dpy, (Window)h, &a)) return 0;
	r->left = a.x;
	r->top = a.y;
	r->right = a.x + a.width + 2 * a.border_width;
	r->bottom = a.y + a.height + 2 * a.border_width;
	return 1;
}

/* X has no extended window styles. */
int GetWindowLong(void *h, int index) { return 0; }

/* There is no DWM: E_FAIL. */
int DwmGetWindowAttribute(void *h, int attribute, void *value, int size) { return (int)0x80004005; }

/* GDI: the screen DC, memory DCs, and 32-bit top-down DIB sections. */
typedef struct { int size, w, h; short planes, bpp; int comp, sizeImg, xp, yp, clr, imp; } BMI;
typedef struct { int w, h; uint8_t *bits; } Section;
typedef struct { Section *selected; } DC;
static DC screen_dc;

void *GetDC(void *h) { return &screen_dc; }
int ReleaseDC(void *h, void *dc) { return 1; }
void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(DC)); }
int DeleteDC(void *dc) { free(dc); return 1; }

void *CreateDIBSection(void *dc, BMI *bmi, unsigned usage, void **bits, void *sec, unsigned off) {
	Section *s = malloc(sizeof(Section));
	s->w = bmi->w;
	s->h = abs(bmi->h);
	*bits = s->bits = calloc((size_t)s->w * s->h, 4);
	return s;
}

void *SelectObject(void *dc, void *o) {
	Section *old = ((DC *)dc)->selected;
	((DC *)dc)->selected = o;
	return old;
}

int DeleteObject(void *o) {
	free(((Section *)o)->bits);
	free(o);
	return 1;
}

/* Copies the root window's pixels as B, G, R, X; what lies outside the screen stays black. */
int BitBlt(void *d, int x, int y, int w, int h, void *s, int sx, int sy, unsigned rop) {
	Section *to = ((DC *)d)->selected;
	if (!to || s != &screen_dc || !display()) return 0;
	int x0 = sx < 0 ? 0 : sx, y0 = sy < 0 ? 0 : sy;
	int x1 = sx + w, y1 = sy + h;
	if (x1 > DisplayWidth(dpy, DefaultScreen(dpy))) x1 = DisplayWidth(dpy, DefaultScreen(dpy));
	if (y1 > DisplayHeight(dpy, DefaultScreen(dpy))) y1 = DisplayHeight(dpy, DefaultScreen(dpy));
	if (x1 <= x0 || y1 <= y0) return 1;
	XImage *img = XGetImage(dpy, DefaultRootWindow(dpy), x0, y0, x1 - x0, y1 - y0, AllPlanes, ZPixmap);
	if (!img) return 0;
	for (int j = y0; j < y1; j++)
		for (int i = x0; i < x1; i++) {
			int tx = x + i - sx, ty = y + j - sy;
			if (tx < 0 || ty < 0 || tx >= to->w || ty >= to->h) continue;
			unsigned long p = XGetPixel(img, i - x0, j - y0);
			uint8_t *o = to->bits + ((size_t)ty * to->w + tx) * 4;
			o[0] = p & 0xFF;
			o[1] = p >> 8 & 0xFF;
			o[2] = p >> 16 & 0xFF;
		}
	XDestroyImage(img);
	return 1;
}

/* Message queues: a pipe for each thread that made one, found by the thread's id. */
typedef struct { void *hwnd; unsigned message; intptr_t wParam, lParam; unsigned time; int x, y; } MSG;
static struct { unsigned tid; int fd[2]; } queues[16];
static int nqueues;
static pthread_mutex_t queues_lock = PTHREAD_MUTEX_INITIALIZER;
static __thread int queue = -1;

unsigned GetCurrentThreadId(void) { return syscall(SYS_gettid); }

/* Only makes the calling thread's queue. */
int PeekMessage(MSG *m, void *h, unsigned min, unsigned max, unsigned remove) {
	pthread_mutex_lock(&queues_lock);
	if (queue < 0 && nqueues < 16 && pipe(queues[nqueues].fd) == 0) {
		queues[nqueues].tid = GetCurrentThreadId();
		queue = queues[nqueues++].fd[0];
	}
	pthread_mutex_unlock(&queues_lock);
	return 0;
}

int PostThreadMessage(unsigned tid, unsigned msg, intptr_t w, intptr_t l) {
	MSG m = { 0, msg, w, l, 0, 0, 0 };
	int ok = 0;
	pthread_mutex_lock(&queues_lock);
	for (int i = 0; i < nqueues; i++)
		if (queues[i].tid == tid) ok = write(queues[i].fd[1], &m, sizeof m) == sizeof m;
	pthread_mutex_unlock(&queues_lock);
	return ok;
}

/* Hotkeys: key grabs on the root window through the registering thread's connection. */
#define MODS (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)
static __thread struct { int id, keycode; unsigned mods; } keys[256];
static __thread int nkeys;

/* Blocks until a posted message or a press of a registered hotkey (WM_HOTKEY, wParam its id). */
int GetMessage(MSG *m, void *h, unsigned min, unsigned max) {
	display();
	for (;;) {
		while (dpy && XPending(dpy)) {
			XEvent e;
			XNextEvent(dpy, &e);
			if (e.type != KeyPress) continue;
			for (int i = 0; i < nkeys; i++)
				if (keys[i].keycode == (int)e.xkey.keycode && keys[i].mods == (e.xkey.state & MODS)) {
					MSG hot = { 0, 0x0312, keys[i].id, 0, 0, 0, 0 };
					*m = hot;
					return 1;
				}
		}
		struct pollfd p[2] = { { queue, POLLIN, 0 }, { dpy ? ConnectionNumber(dpy) : -1, POLLIN, 0 } };
		/* A signal (as when the runtime stops the thread at exit) ends the wait with WM_NULL, so
		 * that the thread goes back to managed code. */
		if (poll(p, 2, -1) < 0) {
			MSG null = { 0 };
			*m = null;
			return 1;
		}
		if (p[0].revents & POLLIN && read(queue, m, sizeof *m) == sizeof *m) return 1;
	}
}

/* Virtual-key codes, from the keysym on a key's first level: letters as their upper case, the
 * key that gives "<" as VK_OEM_102, other Latin-1 keysyms as themselves; 0 for the rest. */
static unsigned vk_of(KeySym ks) {
	if (ks >= XK_a && ks <= XK_z) return ks - XK_a + 'A';
	if (ks == XK_less) return 0xE2;
	return ks < 0x100 ? ks : 0;
}

static KeySym *keymap(int *min, int *count, int *per) {
	int max;
	XDisplayKeycodes(dpy, min, &max);
	*count = max - *min + 1;
	return XGetKeyboardMapping(dpy, *min, *count, per);
}

/* The key that gives c, with 0x100 set where it needs Shift; -1 where no key gives it. */
short VkKeyScanEx(char c, void *layout) {
	int min, count, per;
	short r = -1;
	if (!display()) return -1;
	KeySym *map = keymap(&min, &count, &per);
	for (int level = 0; level < 2 && level < per && r == -1; level++)
		for (int k = 0; k < count && r == -1; k++)
			if (map[k * per + level] == (unsigned char)c && vk_of(map[k * per]))
				r = vk_of(map[k * per]) | level << 8;
	XFree(map);
	return r;
}

void *GetKeyboardLayout(unsigned thread) { return 0; }

void *GetForegroundWindow(void) {
	Window w = 0; int revert;
	if (display()) XGetInputFocus(dpy, &w, &revert);
	return (void *)w;
}

int RegisterHotKey(void *h, int id, unsigned mods, unsigned vk) {
	int min, count, per, keycode = 0;
	if (!display() || nkeys == 256) return 0;
	KeySym *map = keymap(&min, &count, &per);
	for (int k = 0; k < count && !keycode; k++)
		if (vk_of(map[k * per]) == vk) keycode = min + k;
	XFree(map);
	if (!keycode) return 0;
	unsigned mask = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
	/* As on Windows, a combination is registered once: X lets a client grab it again. */
	for (int i = 0; i < nkeys; i++)
		if (keys[i].keycode == keycode && keys[i].mods == mask) return 0;
	/* BadAccess: another client holds that combination. */
	xerr = 0;
	XGrabKey(dpy, keycode, mask, DefaultRootWindow(dpy), True, GrabModeAsync, GrabModeAsync);
	XSync(dpy, False);
	if (xerr) return 0;
	keys[nkeys].id = id;
	keys[nkeys].keycode = keycode;
	keys[nkeys++].mods = mask;
	return 1;
}

int UnregisterHotKey(void *h, int id) {
	for (int i = 0; i < nkeys; i++)
		if (keys[i].id == id) {
			XUngrabKey(dpy, keys[i].keycode, keys[i].mods, DefaultRootWindow(dpy));
			XFlush(dpy);
			keys[i] = keys[--nkeys];
			return 1;
		}
	return 0;
}
