/* A stand-in for Windows' user32/gdi32/winmm/shell32/shcore/oleacc for running under Mono on
 * Linux; not part of the program. It answers over X11 exactly the calls src/ imports (Native.cs,
 * NativeClip.cs, RawKeyboard.cs), with the 64-bit Windows struct layouts the C# side marshals.
 * Messages reach a Mono WinForms window as an X ClientMessage of type _SWF_PostMessageAtom. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/Xfixes.h>
#include <X11/extensions/XInput2.h>
#include <X11/extensions/shape.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
typedef int BOOL;
typedef uint32_t UINT;
typedef uint16_t WCHAR;
typedef void *HWND;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t l, t, r, b; } RECT;
#define W(h) ((Window)(uintptr_t)(h))

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;   /* guards the state and cd */
static pthread_cond_t readyc = PTHREAD_COND_INITIALIZER;
static Display *cd;                                      /* calls from the program's threads */
static Display *ed;                                      /* the event thread's own connection */
static int ready;

/* ------------------------------------------------------------------ strings */
static int utf16_of(const char *s, WCHAR *out, int max) {   /* UTF-8 to UTF-16; returns units */
	int n = 0;
	for (const unsigned char *p = (const unsigned char *)s; *p;) {
		uint32_t c = *p++;
		int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		c &= k == 3 ? 7 : k == 2 ? 15 : k == 1 ? 31 : 127;
		while (k-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
		if (c >= 0x10000) {
			if (out && n + 1 < max) { out[n] = 0xD800 | (c - 0x10000) >> 10; out[n + 1] = 0xDC00 | (c & 0x3FF); }
			n += 2;
		} else { if (out && n < max) out[n] = c; n++; }
	}
	return n;
}
static void utf8_of(const WCHAR *s, char *out, int max) {   /* UTF-16 to UTF-8, NUL-ended */
	int n = 0;
	for (; *s && n + 4 < max; s++) {
		uint32_t c = *s;
		if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
		if (c < 0x80) out[n++] = c;
		else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
		else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
		else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 63); out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
	}
	out[n] = 0;
}
static int copy_out(const char *s, WCHAR *buf, int max) {   /* as GetWindowTextW copies */
	if (!buf || max <= 0) return 0;
	int n = utf16_of(s, buf, max - 1);
	if (n > max - 1) n = max - 1;
	buf[n] = 0;
	return n;
}

/* ------------------------------------------------------------------ X basics */
static int (*old_handler)(Display *, XErrorEvent *);
static int on_error(Display *d, XErrorEvent *e) {           /* ours are ignored (a window gone) */
	return d == cd || d == ed || !old_handler ? 0 : old_handler(d, e);
}
static Display *call_display(void) {                       /* with mu held */
	if (!cd && XInitThreads() && (cd = XOpenDisplay(NULL))) {
		int (*h)(Display *, XErrorEvent *) = XSetErrorHandler(on_error);
		if (h != on_error) old_handler = h;
	}
	return cd;
}
static void post(Display *d, Window w, long msg, long wp, long lp) {
	XEvent e = {0};
	e.xclient.type = ClientMessage;
	e.xclient.window = w;
	e.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
	e.xclient.format = 32;
	e.xclient.data.l[0] = w; e.xclient.data.l[1] = msg; e.xclient.data.l[2] = wp; e.xclient.data.l[3] = lp;
	XSendEvent(d, w, False, NoEventMask, &e);
	XFlush(d);
}
static unsigned char *prop(Display *d, Window w, const char *name, Atom *type, unsigned long *n) {
	int fmt; unsigned long after; unsigned char *data = NULL;
	if (XGetWindowProperty(d, w, XInternAtom(d, name, False), 0, 65536, False, AnyPropertyType,
	                       type, &fmt, n, &after, &data) != Success || !data) return NULL;
	return data;
}

/* ------------------------------------------------------------------ clipboard state */
#define MAXF 64
static UINT seq = 1, formats[MAXF], nformats, enum_pos;
static Window owner, ourwin;
static HWND listeners[8];
static int waiting, initial = 1;
static char *regnames[256];
static UINT nreg;

static UINT reg(const char *name) {                        /* with mu held */
	for (UINT i = 0; i < nreg; i++) if (!strcasecmp(regnames[i], name)) return 0xC000 + i;
	if (nreg == 256) return 0;
	regnames[nreg] = strdup(name);
	return 0xC000 + nreg++;
}
static void add_format(UINT *f, UINT *n, UINT id) {
	for (UINT i = 0; i < *n; i++) if (f[i] == id) return;
	if (*n < MAXF) f[(*n)++] = id;
}
static void read_targets(UINT *f, UINT *n) {   /* the owner's TARGETS as format ids */
	Atom type; unsigned long cnt;
	Atom *a = (Atom *)prop(ed, ourwin, "_STANDIN_TARGETS", &type, &cnt);
	*n = 0;
	if (!a) return;
	for (unsigned long i = 0; i < cnt; i++) {
		char *s = XGetAtomName(ed, a[i]);
		if (!s) continue;
		char word[256];                                    /* ICCCM's requests and facts about the owner are no formats */
		snprintf(word, sizeof word, " %s ", s);
		if (strstr(" TARGETS MULTIPLE TIMESTAMP SAVE_TARGETS DELETE LENGTH LIST_LENGTH HOSTNAME IP_ADDRESS USER CLASS NAME"
		           " CLIENT_WINDOW OWNER_OS PROCESS TASK ", word)) ;
		else if (!strcmp(s, "UTF8_STRING") || !strcmp(s, "STRING") || !strcmp(s, "TEXT") || !strcmp(s, "COMPOUND_TEXT") || !strncmp(s, "text/plain", 10)) {
			add_format(f, n, 13); add_format(f, n, 1);
		}
		else if (!strncmp(s, "image/", 6)) add_format(f, n, 8);
		else if (!strcmp(s, "text/uri-list")) add_format(f, n, 15);
		else {
			const char *name = !strcmp(s, "text/html") ? "HTML Format" : !strcmp(s, "text/rtf") ? "Rich Text Format"
				: strstr(s, "x-kde-passwordManagerHint") ? "ExcludeClipboardContentFromMonitorProcessing" : s;
			pthread_mutex_lock(&mu);
			UINT id = reg(name);
			pthread_mutex_unlock(&mu);
			if (id) add_format(f, n, id);
		}
		XFree(s);
	}
	XFree(a);
}
static void clip_changed(Window own, UINT *f, UINT n) {    /* new formats: bump, notify */
	pthread_mutex_lock(&mu);
	memcpy(formats, f, n * sizeof *f);
	nformats = n; owner = own;
	int quiet = initial;
	initial = 0;
	if (!quiet) seq++;
	HWND to[8];
	memcpy(to, listeners, sizeof to);
	ready = 1;
	pthread_cond_broadcast(&readyc);
	pthread_mutex_unlock(&mu);
	if (!quiet) for (int i = 0; i < 8; i++) if (to[i]) post(ed, W(to[i]), 0x031D, 0, 0);
}

/* ------------------------------------------------------------------ keyboard state */
typedef struct {   /* RAWINPUTHEADER + RAWKEYBOARD, 64-bit */
	uint32_t dwType, dwSize; uint64_t hDevice, wParam;
	uint16_t MakeCode, Flags, Reserved, VKey; uint32_t Message, ExtraInformation;
} RAWKEY;
static RAWKEY ring[256];
static uint64_t nrec;
static HWND raw_target;
static unsigned char down[256];

static const struct { KeySym ks; unsigned char vk, sc, e0; } keys[] = {
	{XK_BackSpace, 0x08, 0x0E, 0}, {XK_Tab, 0x09, 0x0F, 0}, {XK_ISO_Left_Tab, 0x09, 0x0F, 0},
	{XK_Return, 0x0D, 0x1C, 0}, {XK_KP_Enter, 0x0D, 0x1C, 1},
	{XK_Shift_L, 0x10, 0x2A, 0}, {XK_Shift_R, 0x10, 0x36, 0}, {XK_Control_L, 0x11, 0x1D, 0},
	{XK_Control_R, 0x11, 0x1D, 1}, {XK_Alt_L, 0x12, 0x38, 0}, {XK_Alt_R, 0x12, 0x38, 1},
	{XK_ISO_Level3_Shift, 0x12, 0x38, 1}, {XK_Pause, 0x13, 0x45, 0}, {XK_Caps_Lock, 0x14, 0x3A, 0},
	{XK_Escape, 0x1B, 0x01, 0}, {XK_space, 0x20, 0x39, 0}, {XK_Prior, 0x21, 0x49, 1}, {XK_Next, 0x22, 0x51, 1},
	{XK_End, 0x23, 0x4F, 1}, {XK_Home, 0x24, 0x47, 1}, {XK_Left, 0x25, 0x4B, 1}, {XK_Up, 0x26, 0x48, 1},
	{XK_Right, 0x27, 0x4D, 1}, {XK_Down, 0x28, 0x50, 1}, {XK_Print, 0x2C, 0x37, 1}, {XK_Insert, 0x2D, 0x52, 1},
	{XK_Delete, 0x2E, 0x53, 1}, {XK_Super_L, 0x5B, 0x5B, 1}, {XK_Super_R, 0x5C, 0x5C, 1}, {XK_Menu, 0x5D, 0x5D, 1},
	{XK_KP_Insert, 0x2D, 0x52, 0}, {XK_KP_End, 0x23, 0x4F, 0}, {XK_KP_Down, 0x28, 0x50, 0}, {XK_KP_Next, 0x22, 0x51, 0},
	{XK_KP_Left, 0x25, 0x4B, 0}, {XK_KP_Begin, 0x0C, 0x4C, 0}, {XK_KP_Right, 0x27, 0x4D, 0}, {XK_KP_Home, 0x24, 0x47, 0},
	{XK_KP_Up, 0x26, 0x48, 0}, {XK_KP_Prior, 0x21, 0x49, 0}, {XK_KP_Delete, 0x2E, 0x53, 0},
	{XK_KP_Multiply, 0x6A, 0x37, 0}, {XK_KP_Add, 0x6B, 0x4E, 0}, {XK_KP_Subtract, 0x6D, 0x4A, 0},
	{XK_KP_Divide, 0x6F, 0x35, 1}, {XK_Num_Lock, 0x90, 0x45, 0}, {XK_Scroll_Lock, 0x91, 0x46, 0},
	{XK_semicolon, 0xBA, 0x27, 0}, {XK_equal, 0xBB, 0x0D, 0}, {XK_comma, 0xBC, 0x33, 0}, {XK_minus, 0xBD, 0x0C, 0},
	{XK_period, 0xBE, 0x34, 0}, {XK_slash, 0xBF, 0x35, 0}, {XK_grave, 0xC0, 0x29, 0}, {XK_bracketleft, 0xDB, 0x1A, 0},
	{XK_backslash, 0xDC, 0x2B, 0}, {XK_bracketright, 0xDD, 0x1B, 0}, {XK_apostrophe, 0xDE, 0x28, 0},
};
static void key_of(KeySym ks, int keycode, RAWKEY *r) {    /* virtual key, set-1 make code, E0 */
	static const unsigned char letters[26] = {0x1E, 0x30, 0x2E, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26, 0x32,
	                                          0x31, 0x18, 0x19, 0x10, 0x13, 0x1F, 0x14, 0x16, 0x2F, 0x11, 0x2D, 0x15, 0x2C};
	r->VKey = 0xFF; r->MakeCode = keycode > 8 ? keycode - 8 : 0;
	if (ks >= XK_a && ks <= XK_z) { r->VKey = 'A' + (ks - XK_a); r->MakeCode = letters[ks - XK_a]; }
	else if (ks >= XK_0 && ks <= XK_9) { r->VKey = '0' + (ks - XK_0); r->MakeCode = ks == XK_0 ? 0x0B : 1 + (ks - XK_0); }
	else if (ks >= XK_F1 && ks <= XK_F12) { int i = ks - XK_F1; r->VKey = 0x70 + i; r->MakeCode = i < 10 ? 0x3B + i : 0x57 + i - 10; }
	else for (size_t i = 0; i < sizeof keys / sizeof *keys; i++)
		if (keys[i].ks == ks) { r->VKey = keys[i].vk; r->MakeCode = keys[i].sc; if (keys[i].e0) r->Flags |= 2; break; }
}
static int side_of(const RAWKEY *r) {                      /* VK_LSHIFT.. for the generic three */
	if (r->VKey == 0x10) return r->MakeCode == 0x36 ? 0xA1 : 0xA0;
	if (r->VKey == 0x11) return r->Flags & 2 ? 0xA3 : 0xA2;
	if (r->VKey == 0x12) return r->Flags & 2 ? 0xA5 : 0xA4;
	return r->VKey;
}
static void raw_key(XIRawEvent *ev) {
	RAWKEY r = {0};
	r.dwType = 1; r.dwSize = sizeof r; r.hDevice = ev->sourceid;
	key_of(XkbKeycodeToKeysym(ed, ev->detail, 0, 0), ev->detail, &r);
	int up = ev->evtype == XI_RawKeyRelease;
	if (up) r.Flags |= 1;
	r.Message = up ? 0x101 : 0x100;
	pthread_mutex_lock(&mu);
	down[side_of(&r)] = !up;
	HWND to = raw_target;
	uint64_t h = ++nrec;
	r.wParam = 1;                                          /* RIM_INPUTSINK: delivered in the background */
	ring[h % 256] = r;
	pthread_mutex_unlock(&mu);
	if (to) post(ed, W(to), 0x00FF, 1, (long)h);
}

/* ------------------------------------------------------------------ the event thread */
static int xi_opcode;
static void *run(void *arg) {
	(void)arg;
	int fe, ferr, xe, xerr;
	Window root = DefaultRootWindow(ed);
	Atom clip = XInternAtom(ed, "CLIPBOARD", False), targets = XInternAtom(ed, "TARGETS", False),
	     into = XInternAtom(ed, "_STANDIN_TARGETS", False);
	ourwin = XCreateSimpleWindow(ed, root, -10, -10, 1, 1, 0, 0, 0);
	if (XFixesQueryExtension(ed, &fe, &ferr))
		XFixesSelectSelectionInput(ed, root, clip, XFixesSetSelectionOwnerNotifyMask |
			XFixesSelectionWindowDestroyNotifyMask | XFixesSelectionClientCloseNotifyMask);
	int major = 2, minor = 2;
	if (XQueryExtension(ed, "XInputExtension", &xi_opcode, &xe, &xerr) && XIQueryVersion(ed, &major, &minor) == Success) {
		unsigned char m[XIMaskLen(XI_LASTEVENT)] = {0};
		XISetMask(m, XI_RawKeyPress); XISetMask(m, XI_RawKeyRelease);
		XIEventMask em = {XIAllMasterDevices, sizeof m, m};
		XISelectEvents(ed, root, &em, 1);
	}
	Window own = XGetSelectionOwner(ed, clip);             /* what is on the clipboard already */
	Time want = CurrentTime;                               /* the time of the TARGETS request answered next */
	if (own) { waiting = 1; XConvertSelection(ed, clip, targets, into, ourwin, want); }
	else clip_changed(None, NULL, 0);
	XFlush(ed);
	for (;;) {
		XEvent ev;
		XNextEvent(ed, &ev);
		if (ev.type == fe + XFixesSelectionNotify) {
			XFixesSelectionNotifyEvent *s = (XFixesSelectionNotifyEvent *)&ev;
			if (s->subtype == XFixesSetSelectionOwnerNotify && s->owner) {
				waiting = 1; own = s->owner; want = s->selection_timestamp;
				XConvertSelection(ed, clip, targets, into, ourwin, want);
			} else { waiting = 0; clip_changed(None, NULL, 0); }
		} else if (ev.type == SelectionNotify) {               /* property None: the owner refused TARGETS */
			UINT f[MAXF], n = 0;
			if (ev.xselection.property == into) { read_targets(f, &n); XDeleteProperty(ed, ourwin, into); }
			if (waiting && (ev.xselection.time == want || ev.xselection.time == CurrentTime)) {   /* not an older owner's */
				waiting = 0;
				clip_changed(own, f, n);
			}
		} else if (ev.type == GenericEvent && ev.xcookie.extension == xi_opcode && XGetEventData(ed, &ev.xcookie)) {
			if (ev.xcookie.evtype == XI_RawKeyPress || ev.xcookie.evtype == XI_RawKeyRelease) raw_key(ev.xcookie.data);
			XFreeEventData(ed, &ev.xcookie);
		}
	}
	return NULL;
}
static int started;
static void go(void) {
	pthread_mutex_lock(&mu);
	int have = call_display() != NULL;
	pthread_mutex_unlock(&mu);
	pthread_t t;
	if (!have || !(ed = XOpenDisplay(NULL)) || pthread_create(&t, NULL, run, NULL)) return;
	struct timespec ts;
	clock_gettime(CLOCK_REALTIME, &ts);
	ts.tv_sec += 1;
	pthread_mutex_lock(&mu);
	started = 1;
	while (!ready && pthread_cond_timedwait(&readyc, &mu, &ts) == 0) ;   /* the first TARGETS, at most 1 s */
	pthread_mutex_unlock(&mu);
}
static int start(void) {                                   /* lazily, on the first clipboard or key call */
	static pthread_once_t once = PTHREAD_ONCE_INIT;
	pthread_once(&once, go);
	return started;
}

/* ------------------------------------------------------------------ user32: clipboard */
API UINT RegisterClipboardFormatW(const WCHAR *name) {
	char s[1024];
	utf8_of(name, s, sizeof s);
	pthread_mutex_lock(&mu);
	UINT id = reg(s);
	pthread_mutex_unlock(&mu);
	return id;
}
API int GetClipboardFormatNameW(UINT id, WCHAR *buf, int max) {
	pthread_mutex_lock(&mu);
	const char *s = id >= 0xC000 && id - 0xC000 < nreg ? regnames[id - 0xC000] : NULL;
	int n = s ? copy_out(s, buf, max) : 0;
	pthread_mutex_unlock(&mu);
	return n;
}
API BOOL AddClipboardFormatListener(HWND hwnd) {
	if (!start()) return 0;
	pthread_mutex_lock(&mu);
	int ok = 0;
	for (int i = 0; i < 8 && !ok; i++) if (!listeners[i]) listeners[i] = hwnd, ok = 1;
	pthread_mutex_unlock(&mu);
	return ok;
}
API BOOL RemoveClipboardFormatListener(HWND hwnd) {
	int ok = 0;
	pthread_mutex_lock(&mu);
	for (int i = 0; i < 8; i++) if (listeners[i] == hwnd) listeners[i] = NULL, ok = 1;
	pthread_mutex_unlock(&mu);
	return ok;
}
API UINT GetClipboardSequenceNumber(void) {
	start();
	pthread_mutex_lock(&mu);
	UINT s = seq;
	pthread_mutex_unlock(&mu);
	return s;
}
API int CountClipboardFormats(void) {
	start();
	pthread_mutex_lock(&mu);
	int n = nformats;
	pthread_mutex_unlock(&mu);
	return n;
}
API BOOL OpenClipboard(HWND hwnd) { (void)hwnd; return start(); }
API BOOL CloseClipboard(void) { return 1; }
API UINT EnumClipboardFormats(UINT prev) {
	UINT f = 0;
	pthread_mutex_lock(&mu);
	if (!prev) enum_pos = 0;
	else for (enum_pos = 0; enum_pos < nformats && formats[enum_pos] != prev; enum_pos++) ;
	if (prev) enum_pos++;
	if (enum_pos < nformats) f = formats[enum_pos];
	pthread_mutex_unlock(&mu);
	return f;
}
API HWND GetClipboardOwner(void) {
	start();
	pthread_mutex_lock(&mu);
	HWND h = (HWND)(uintptr_t)owner;
	pthread_mutex_unlock(&mu);
	return h;
}

/* ------------------------------------------------------------------ user32: raw input, keys */
typedef struct { uint16_t usUsagePage, usUsage; uint32_t dwFlags; HWND hwndTarget; } RAWINPUTDEVICE;
API BOOL RegisterRawInputDevices(const RAWINPUTDEVICE *d, UINT n, UINT size) {
	if (size != sizeof *d || !start() || !xi_opcode) return 0;
	pthread_mutex_lock(&mu);
	for (UINT i = 0; i < n; i++)
		if (d[i].usUsagePage == 1 && d[i].usUsage == 6) raw_target = d[i].dwFlags & 1 ? NULL : d[i].hwndTarget;
	pthread_mutex_unlock(&mu);
	return 1;
}
API UINT GetRawInputData(void *h, UINT cmd, void *data, UINT *size, UINT header) {
	uint64_t k = (uintptr_t)h;
	UINT want = cmd == 0x10000005 ? 24 : sizeof(RAWKEY);
	if (header != 24 || (cmd != 0x10000003 && cmd != 0x10000005)) return (UINT)-1;
	if (!data) { *size = want; return 0; }
	if (*size < want) return (UINT)-1;
	pthread_mutex_lock(&mu);
	int ok = k && k <= nrec && nrec - k < 256;
	if (ok) memcpy(data, &ring[k % 256], want);
	pthread_mutex_unlock(&mu);
	return ok ? want : (UINT)-1;
}
API short GetAsyncKeyState(int vk) {
	start();
	pthread_mutex_lock(&mu);
	int d = vk == 0x10 ? down[0xA0] | down[0xA1] : vk == 0x11 ? down[0xA2] | down[0xA3]
	      : vk == 0x12 ? down[0xA4] | down[0xA5] : vk >= 0 && vk < 256 ? down[vk] : 0;
	pthread_mutex_unlock(&mu);
	return d ? (short)0x8000 : 0;
}

/* ------------------------------------------------------------------ user32: windows and screen */
static Window top_of(Display *d, Window w) {               /* walked up to a child of the root */
	Window root, parent, *kids; unsigned n;
	while (XQueryTree(d, w, &root, &parent, &kids, &n)) {
		if (kids) XFree(kids);
		if (parent == root || !parent) return w;
		w = parent;
	}
	return None;
}
API HWND GetForegroundWindow(void) {
	Window w = None;
	pthread_mutex_lock(&mu);
	Display *d = call_display();
	if (d) {
		Atom type; unsigned long n; int rev;
		Window root = DefaultRootWindow(d), child, *a = (Window *)prop(d, root, "_NET_ACTIVE_WINDOW", &type, &n);
		if (a) { if (n) w = a[0]; XFree(a); }
		if (!w) {
			XGetInputFocus(d, &w, &rev);
			if (w == PointerRoot || w == None || w == root) {   /* focus follows the pointer */
				int x, y, wx, wy; unsigned mask;
				w = XQueryPointer(d, root, &root, &child, &x, &y, &wx, &wy, &mask) ? child : None;
			} else w = top_of(d, w);
		}
	}
	pthread_mutex_unlock(&mu);
	return (HWND)(uintptr_t)w;
}
API UINT GetWindowThreadProcessId(HWND hwnd, UINT *pid) {  /* _NET_WM_PID of the window or a parent */
	UINT p = 0;
	Atom type; unsigned long n;
	pthread_mutex_lock(&mu);
	Display *d = call_display();
	Window w = d ? W(hwnd) : None, root, parent, *kids; unsigned k;
	while (w) {                                            /* a child is its top window's: xterm's text area owns the selection */
		long *v = (long *)prop(d, w, "_NET_WM_PID", &type, &n);
		if (v) { if (n) p = v[0]; XFree(v); }
		if (p || !XQueryTree(d, w, &root, &parent, &kids, &k)) break;
		if (kids) XFree(kids);
		w = parent == root ? None : parent;
	}
	/* Mono sets none: a window of the X client that made the program's registered windows is the
	 * program's own (private4 is the connection's resource id mask) */
	HWND mine = raw_target ? raw_target : listeners[0];
	if (d && !p && hwnd && mine && !((W(hwnd) ^ W(mine)) & ~((_XPrivDisplay)d)->private4)) p = getpid();
	pthread_mutex_unlock(&mu);
	if (pid) *pid = p;
	return p;
}
static char *title_of(Display *d, Window w) {              /* malloc'd UTF-8, or NULL */
	Atom type; unsigned long n;
	char *s = (char *)prop(d, w, "_NET_WM_NAME", &type, &n), *r;
	if (!s && !XFetchName(d, w, &s)) return NULL;
	r = strdup(s ? s : "");
	XFree(s);
	return r;
}
API int GetWindowTextLengthW(HWND hwnd) {
	pthread_mutex_lock(&mu);
	Display *d = call_display();
	char *s = d ? title_of(d, W(hwnd)) : NULL;
	pthread_mutex_unlock(&mu);
	int n = s ? utf16_of(s, NULL, 0) : 0;
	free(s);
	return n;
}
API int GetWindowTextW(HWND hwnd, WCHAR *buf, int max) {
	pthread_mutex_lock(&mu);
	Display *d = call_display();
	char *s = d ? title_of(d, W(hwnd)) : NULL;
	pthread_mutex_unlock(&mu);
	int n = copy_out(s ? s : "", buf, max);
	free(s);
	return n;
}
API int GetClassNameW(HWND hwnd, WCHAR *buf, int max) {    /* WM_CLASS's class part */
	XClassHint h = {0};
	int n = 0;
	pthread_mutex_lock(&mu);
	Display *d = call_display();
	if (d && XGetClassHint(d, W(hwnd), &h)) {
		n = copy_out(h.res_class ? h.res_class : "", buf, max);
		XFree(h.res_name); XFree(h.res_class);
	} else if (buf && max > 0) buf[0] = 0;
	pthread_mutex_unlock(&mu);
	return n;
}
API BOOL GetWindowRect(HWND hwnd, RECT *r) {
	XWindowAttributes a; Window child; int x, y, ok = 0;
	pthread_mutex_lock(&mu);
	Display *d = call_display();
	if (d && XGetWindowAttributes(d, W(hwnd), &a) && XTranslateCoordinates(d, W(hwnd), a.root, 0, 0, &x, &y, &child)) {
		r->l = x; r->t = y; r->r = x + a.width; r->b = y + a.height;
		ok = 1;
	}
	pthread_mutex_unlock(&mu);
	return ok;
}
API BOOL ClientToScreen(HWND hwnd, POINT *p) {
	Window child; int x, y, ok = 0;
	pthread_mutex_lock(&mu);
	Display *d = call_display();
	if (d && XTranslateCoordinates(d, W(hwnd), DefaultRootWindow(d), p->x, p->y, &x, &y, &child)) { p->x = x; p->y = y; ok = 1; }
	pthread_mutex_unlock(&mu);
	return ok;
}
API BOOL GetCursorPos(POINT *p) {
	Window root, child; int x = 0, y = 0, wx, wy, ok = 0; unsigned mask;
	pthread_mutex_lock(&mu);
	Display *d = call_display();
	if (d) ok = XQueryPointer(d, DefaultRootWindow(d), &root, &child, &x, &y, &wx, &wy, &mask);
	pthread_mutex_unlock(&mu);
	p->x = x; p->y = y;
	return ok;
}
typedef struct { uint32_t cbSize, flags; HWND hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret; RECT rcCaret; } GUITHREADINFO;
API BOOL GetGUIThreadInfo(UINT thread, GUITHREADINFO *g) { /* X has no caret: hwndCaret stays 0 */
	(void)thread;
	if (g->cbSize != sizeof *g) return 0;
	HWND fg = GetForegroundWindow();
	Window focus = None; int rev;
	pthread_mutex_lock(&mu);
	Display *d = call_display();
	if (d) XGetInputFocus(d, &focus, &rev);
	if (focus == PointerRoot || (d && focus == DefaultRootWindow(d))) focus = None;
	pthread_mutex_unlock(&mu);
	memset(&g->flags, 0, sizeof *g - 4);
	g->hwndActive = fg;
	g->hwndFocus = focus ? (HWND)(uintptr_t)focus : fg;
	return 1;
}
API int32_t GetWindowLongW(HWND hwnd, int index) { (void)hwnd; (void)index; return 0; }   /* X windows have no edit-control styles */
static struct { HWND h; UINT a; } affinity[16];
API BOOL SetWindowDisplayAffinity(HWND hwnd, UINT a) {
	int i, free_ = -1;
	pthread_mutex_lock(&mu);
	for (i = 0; i < 16 && affinity[i].h != hwnd; i++) if (!affinity[i].h && free_ < 0) free_ = i;
	if (i == 16) i = free_;
	if (i >= 0) { affinity[i].h = hwnd; affinity[i].a = a; }
	pthread_mutex_unlock(&mu);
	return i >= 0;
}
API BOOL GetWindowDisplayAffinity(HWND hwnd, UINT *a) {
	*a = 0;
	pthread_mutex_lock(&mu);
	for (int i = 0; i < 16; i++) if (affinity[i].h == hwnd) *a = affinity[i].a;
	pthread_mutex_unlock(&mu);
	return 1;
}
API void *GetWindowDpiAwarenessContext(HWND hwnd) { (void)hwnd; return (void *)(intptr_t)-4; }   /* per-monitor v2 */
API int GetAwarenessFromDpiAwarenessContext(void *c) {
	intptr_t v = (intptr_t)c;
	return v == -1 || v == -5 ? 0 : v == -2 ? 1 : v == -3 || v == -4 ? 2 : -1;
}
API void *SetThreadDpiAwarenessContext(void *c) { (void)c; return (void *)(intptr_t)-4; }
API BOOL LogicalToPhysicalPointForPerMonitorDPI(HWND hwnd, POINT *p) { (void)hwnd; (void)p; return 1; }
API BOOL DestroyIcon(void *icon) { (void)icon; return 1; }

/* one monitor: the X screen */
static RECT screen(void) {
	RECT r = {0, 0, 0, 0};
	pthread_mutex_lock(&mu);
	Display *d = call_display();
	if (d) { r.r = DisplayWidth(d, DefaultScreen(d)); r.b = DisplayHeight(d, DefaultScreen(d)); }
	pthread_mutex_unlock(&mu);
	return r;
}
API void *MonitorFromPoint(POINT p, UINT flags) {
	RECT r = screen();
	int in = p.x >= r.l && p.x < r.r && p.y >= r.t && p.y < r.b;
	return in || flags ? (void *)1 : NULL;
}
typedef struct { uint32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; } MONITORINFO;
API BOOL GetMonitorInfoW(void *mon, MONITORINFO *mi) {
	if (mon != (void *)1 || mi->cbSize < sizeof *mi) return 0;
	mi->rcMonitor = mi->rcWork = screen();
	mi->dwFlags = 1;   /* MONITORINFOF_PRIMARY */
	return 1;
}
API int GetDpiForMonitor(void *mon, int type, UINT *x, UINT *y) {   /* shcore */
	(void)mon; (void)type;
	*x = *y = 96;
	return 0;
}

/* ------------------------------------------------------------------ gdi32: memory DCs and DIBs */
typedef struct { int tag; void *selected; int w, h; uint32_t *bits; } OBJ;   /* tag 1 DC, 2 bitmap */
static OBJ stock = {2, NULL, 1, 1, NULL};
API void *CreateCompatibleDC(void *hdc) {
	(void)hdc;
	OBJ *o = calloc(1, sizeof *o);
	o->tag = 1; o->selected = &stock;
	return o;
}
typedef struct { uint32_t biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount; uint32_t rest[6]; } BITMAPINFOHEADER;
API void *CreateDIBSection(void *hdc, const BITMAPINFOHEADER *bi, UINT usage, void **bits, void *section, UINT offset) {
	(void)hdc; (void)usage; (void)section; (void)offset;
	if (bi->biBitCount != 32 || bi->biWidth <= 0 || !bi->biHeight) { *bits = NULL; return NULL; }
	OBJ *o = calloc(1, sizeof *o);
	o->tag = 2; o->w = bi->biWidth; o->h = abs(bi->biHeight);
	o->bits = calloc((size_t)o->w * o->h, 4);
	*bits = o->bits;
	return o;
}
API void *SelectObject(void *hdc, void *obj) {
	OBJ *dc = hdc;
	void *old = dc->selected;
	dc->selected = obj;
	return old;
}
API BOOL DeleteObject(void *obj) {
	OBJ *o = obj;
	if (!o || o == &stock) return 0;
	free(o->bits); free(o);
	return 1;
}
API BOOL DeleteDC(void *hdc) { free(hdc); return 1; }

/* ------------------------------------------------------------------ user32: the layered overlay */
typedef struct { HWND h; Window w; Pixmap pm; int x, y, cx, cy, shown; } LAYER;
static LAYER layers[4];
static Visual *visual;
static int depth;
static LAYER *layer(HWND h, int create) {                  /* with mu held and cd open */
	for (int i = 0; i < 4; i++) if (layers[i].h == h) return &layers[i];
	if (!create) return NULL;
	for (int i = 0; i < 4; i++) if (!layers[i].h) {
		XVisualInfo vi;
		int scr = DefaultScreen(cd);
		if (!visual) {
			if (XMatchVisualInfo(cd, scr, 32, TrueColor, &vi)) { visual = vi.visual; depth = 32; }
			else { visual = DefaultVisual(cd, scr); depth = DefaultDepth(cd, scr); }   /* over black */
		}
		XSetWindowAttributes a = {0};
		a.override_redirect = True; a.border_pixel = 0; a.background_pixmap = None;
		a.colormap = XCreateColormap(cd, RootWindow(cd, scr), visual, AllocNone);
		layers[i].h = h;
		layers[i].w = XCreateWindow(cd, RootWindow(cd, scr), 0, 0, 1, 1, 0, depth, InputOutput, visual,
		                            CWOverrideRedirect | CWBorderPixel | CWBackPixmap | CWColormap, &a);
		XserverRegion none = XFixesCreateRegion(cd, NULL, 0);   /* WS_EX_TRANSPARENT: clicks go through */
		XFixesSetWindowShapeRegion(cd, layers[i].w, ShapeInput, 0, 0, none);
		XFixesDestroyRegion(cd, none);
		XStoreName(cd, layers[i].w, "CopyCourier.Overlay");
		return &layers[i];
	}
	return NULL;
}
static void shape(LAYER *l, OBJ *bmp, int sx, int sy) {  /* pixels at least 1/8 opaque, over black */
	int bpr = (l->cx + 7) / 8;
	char *bits = calloc((size_t)bpr * l->cy, 1);
	for (int y = 0; y < l->cy && sy + y < bmp->h; y++)
		for (int x = 0; x < l->cx && sx + x < bmp->w; x++)
			if (bmp->bits[(size_t)(sy + y) * bmp->w + sx + x] >> 24 >= 32) bits[y * bpr + x / 8] |= 1 << (x & 7);
	Pixmap pm = XCreateBitmapFromData(cd, l->w, bits, l->cx, l->cy);
	XserverRegion r = XFixesCreateRegionFromBitmap(cd, pm);
	XFixesSetWindowShapeRegion(cd, l->w, ShapeBounding, 0, 0, r);
	XFixesDestroyRegion(cd, r);
	XFreePixmap(cd, pm);
	free(bits);
}
typedef struct { unsigned char BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; } BLENDFUNCTION;
API BOOL UpdateLayeredWindow(HWND hwnd, void *hdcDst, POINT *dst, POINT *size, void *hdcSrc, POINT *src,
                             UINT key, BLENDFUNCTION *blend, UINT flags) {
	(void)hdcDst; (void)key; (void)blend; (void)flags;
	OBJ *dc = hdcSrc, *bmp = dc ? dc->selected : NULL;
	int ok = 0;
	pthread_mutex_lock(&mu);
	LAYER *l = call_display() ? layer(hwnd, 1) : NULL;
	if (l) {
		if (dst) { l->x = dst->x; l->y = dst->y; }
		if (size && (size->x != l->cx || size->y != l->cy)) {
			if (l->pm) XFreePixmap(cd, l->pm);
			l->cx = size->x; l->cy = size->y;
			l->pm = XCreatePixmap(cd, l->w, l->cx, l->cy, depth);
			XSetWindowBackgroundPixmap(cd, l->w, l->pm);
		}
		if (bmp && bmp->bits && l->pm) {                   /* top-down BGRA, premultiplied */
			XImage *im = XCreateImage(cd, visual, depth, ZPixmap, 0, (char *)bmp->bits, bmp->w, bmp->h, 32, bmp->w * 4);
			GC gc = XCreateGC(cd, l->pm, 0, NULL);
			XPutImage(cd, l->pm, gc, im, src ? src->x : 0, src ? src->y : 0, 0, 0, l->cx, l->cy);
			XFreeGC(cd, gc);
			im->data = NULL;
			XDestroyImage(im);
			char cm[32];
			snprintf(cm, sizeof cm, "_NET_WM_CM_S%d", DefaultScreen(cd));
			if (!XGetSelectionOwner(cd, XInternAtom(cd, cm, False)))   /* no compositor: shape to the picture */
				shape(l, bmp, src ? src->x : 0, src ? src->y : 0);
		}
		XMoveResizeWindow(cd, l->w, l->x, l->y, l->cx, l->cy);
		if (l->shown) XRaiseWindow(cd, l->w);               /* HWND_TOPMOST: above windows mapped since */
		XClearWindow(cd, l->w);
		XFlush(cd);
		ok = 1;
	}
	pthread_mutex_unlock(&mu);
	return ok;
}
API BOOL SetWindowPos(HWND hwnd, HWND after, int x, int y, int cx, int cy, UINT flags) {
	(void)after; (void)cx; (void)cy;
	pthread_mutex_lock(&mu);
	LAYER *l = call_display() ? layer(hwnd, 0) : NULL;
	if (l) {
		if (!(flags & 0x2)) { l->x = x; l->y = y; XMoveWindow(cd, l->w, x, y); }   /* SWP_NOMOVE */
		if (flags & 0x40) { XMapRaised(cd, l->w); l->shown = 1; }                   /* SWP_SHOWWINDOW */
		else if (flags & 0x80) { XUnmapWindow(cd, l->w); l->shown = 0; }            /* SWP_HIDEWINDOW */
		else if (!(flags & 0x4)) XRaiseWindow(cd, l->w);                            /* not SWP_NOZORDER */
		XFlush(cd);
	}
	pthread_mutex_unlock(&mu);
	return 1;
}
API BOOL ShowWindow(HWND hwnd, int cmd) {                  /* the previous visibility */
	int was = 0;
	pthread_mutex_lock(&mu);
	LAYER *l = call_display() ? layer(hwnd, 0) : NULL;
	if (l) {
		was = l->shown;
		l->shown = cmd != 0;
		if (cmd) XMapRaised(cd, l->w); else XUnmapWindow(cd, l->w);
		XFlush(cd);
	}
	pthread_mutex_unlock(&mu);
	return was;
}

/* ------------------------------------------------------------------ winmm */
typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec; uint16_t nBlockAlign, wBitsPerSample, cbSize; } __attribute__((packed)) WAVEFORMATEX;
typedef struct { char *lpData; uint32_t dwBufferLength, dwBytesRecorded; uintptr_t dwUser; uint32_t dwFlags, dwLoops; void *lpNext; uintptr_t reserved; } WAVEHDR;
enum { WHDR_DONE = 1, WHDR_PREPARED = 2 };
API UINT timeBeginPeriod(UINT p) { (void)p; return 0; }
API UINT timeEndPeriod(UINT p) { (void)p; return 0; }
API UINT waveOutOpen(void **h, UINT dev, const WAVEFORMATEX *fmt, void *cb, void *inst, UINT flags) {
	(void)dev; (void)cb; (void)inst; (void)flags;
	if (fmt->wFormatTag != 1 || fmt->wBitsPerSample != 16) return 32;   /* WAVERR_BADFORMAT */
	*h = calloc(1, 1);
	return 0;
}
API UINT waveOutPrepareHeader(void *h, WAVEHDR *w, UINT size) { (void)h; (void)size; w->dwFlags |= WHDR_PREPARED; return 0; }
API UINT waveOutUnprepareHeader(void *h, WAVEHDR *w, UINT size) { (void)h; (void)size; w->dwFlags &= ~WHDR_PREPARED; return 0; }
API UINT waveOutWrite(void *h, WAVEHDR *w, UINT size) {    /* played at once */
	(void)h; (void)size;
	w->dwFlags |= WHDR_DONE;
	return 0;
}
API UINT waveOutReset(void *h) { (void)h; return 0; }
API UINT waveOutClose(void *h) { free(h); return 0; }

/* ------------------------------------------------------------------ shell32, oleacc */
API int SHQueryUserNotificationState(int *state) {          /* busy while the focused top window fills its screen */
	HWND fg = GetForegroundWindow();
	XWindowAttributes a, r; Window child; int x, y, busy = 0;
	Atom type, *s; unsigned long n;
	pthread_mutex_lock(&mu);
	Display *d = call_display();
	if (d && fg && XGetWindowAttributes(d, W(fg), &a) && XGetWindowAttributes(d, a.root, &r)
	    && XTranslateCoordinates(d, W(fg), a.root, -a.border_width, -a.border_width, &x, &y, &child))
		busy = x <= 0 && y <= 0 && x + a.width + 2 * a.border_width >= r.width && y + a.height + 2 * a.border_width >= r.height;
	if (d && fg && !busy && (s = (Atom *)prop(d, W(fg), "_NET_WM_STATE", &type, &n))) {
		Atom full = XInternAtom(d, "_NET_WM_STATE_FULLSCREEN", False);
		for (unsigned long i = 0; i < n; i++) busy |= s[i] == full;
		XFree(s);
	}
	pthread_mutex_unlock(&mu);
	*state = busy ? 2 : 5;                                 /* QUNS_BUSY, QUNS_ACCEPTS_NOTIFICATIONS */
	return 0;
}
API int Shell_NotifyIconGetRect(const void *id, RECT *r) { (void)id; memset(r, 0, sizeof *r); return (int)0x80004005; }
API int AccessibleObjectFromWindow(HWND hwnd, int32_t id, const void *iid, void **obj) {
	(void)hwnd; (void)id; (void)iid;
	*obj = NULL;
	return (int)0x80004005;                                  /* E_FAIL: no MSAA object */
}
