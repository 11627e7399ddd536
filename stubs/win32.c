/* Stand-in for the Windows API: the functions that src/ imports from user32, gdi32, kernel32,
 * psapi and dwmapi, built into libwin32.so, to which stubs/App.config maps those DLL names.
 * Windows is the host these machines lack; this answers from the X server that DISPLAY names,
 * and where X has nothing like a Windows feature it says "no" the way Windows does. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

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
