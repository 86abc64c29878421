/* Stand-in for the few user32.dll entry points the program calls, which cannot be had here.
   Built as libuser32.so: Mono finds it next to the program for [DllImport("user32")].
   It answers over X: a window handle is an X window id. Input idle time comes from the
   MIT-SCREEN-SAVER extension (libXss). Without a display every call answers as Windows would
   for no window, and GetLastInputInfo reports input just now. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/scrnsaver.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include "tick.h"

typedef int BOOL;
typedef struct
{
	uint32_t cbSize;
	uint32_t dwTime;
} LASTINPUTINFO;
typedef struct
{
	int32_t left, top, right, bottom;
} RECT;

/* One connection of our own, used under the lock. X errors on it (a closed window) are
   recorded instead of ending the process; errors on other connections (Mono's) go on to the
   handler that was there before. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int failed;
static int (*previous)(Display *, XErrorEvent *);

static int on_error(Display *d, XErrorEvent *e)
{
	if (d == dpy)
	{
		failed = 1;
		return 0;
	}
	return previous ? previous(d, e) : 0;
}

/* Takes the lock; returns 0, with the lock released, when there is no display. */
static int enter(void)
{
	pthread_mutex_lock(&lock);
	if (!dpy)
		dpy = XOpenDisplay(NULL);
	if (!dpy)
	{
		pthread_mutex_unlock(&lock);
		return 0;
	}
	failed = 0;
	previous = XSetErrorHandler(on_error);
	return 1;
}

/* Releases the lock; returns 0 if an X error happened since enter. */
static int leave(void)
{
	int ok;
	XSync(dpy, False);
	XSetErrorHandler(previous);
	ok = !failed;
	pthread_mutex_unlock(&lock);
	return ok;
}

static Window parent_of(Window w)
{
	Window root, parent = 0, *kids = NULL;
	unsigned int n;
	if (!XQueryTree(dpy, w, &root, &parent, &kids, &n))
		return 0;
	if (kids)
		XFree(kids);
	return parent;
}

/* First 32-bit item of a property, or NULL; the caller XFrees it. */
static unsigned char *property(Window w, const char *name, Atom type, unsigned long *count)
{
	Atom actual;
	int format;
	unsigned long after;
	unsigned char *data = NULL;
	*count = 0;
	if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1024, False, type, &actual, &format, count, &after, &data) != Success || !data || *count == 0)
	{
		if (data)
			XFree(data);
		return NULL;
	}
	return data;
}

/* The window's title in UTF-8 (malloc'ed), from it or its nearest named ancestor: Mono's
   Form.Handle is a client window inside the named top-level window. */
static char *window_name(Window w)
{
	Atom utf8 = XInternAtom(dpy, "UTF8_STRING", False);
	for (; w; w = parent_of(w))
	{
		unsigned long n;
		XTextProperty tp;
		unsigned char *net = property(w, "_NET_WM_NAME", utf8, &n);
		if (net)
		{
			char *s = strndup((char *)net, n);
			XFree(net);
			return s;
		}
		if (XGetWMName(dpy, w, &tp) && tp.value)
		{
			char **list = NULL, *s = NULL;
			int items = 0;
			if (Xutf8TextPropertyToTextList(dpy, &tp, &list, &items) >= Success && items > 0)
				s = strdup(list[0]);
			else
				s = strndup((char *)tp.value, tp.nitems);
			if (list)
				XFreeStringList(list);
			XFree(tp.value);
			return s;
		}
	}
	return NULL;
}

static char *name_of(void *hwnd)
{
	char *s = NULL;
	if (hwnd && enter())
	{
		s = window_name((Window)hwnd);
		if (!leave())
		{
			free(s);
			s = NULL;
		}
	}
	return s;
}

BOOL GetLastInputInfo(LASTINPUTINFO *plii)
{
	static XScreenSaverInfo *info;
	int event, error, ok = 0;
	uint32_t idle = 0;
	if (!plii || plii->cbSize != sizeof(LASTINPUTINFO))
		return 0;
	if (enter())
	{
		if (XScreenSaverQueryExtension(dpy, &event, &error))
		{
			if (!info)
				info = XScreenSaverAllocInfo();
			if (info && XScreenSaverQueryInfo(dpy, DefaultRootWindow(dpy), info))
			{
				idle = (uint32_t)info->idle;
				ok = 1;
			}
		}
		ok = leave() && ok;
	}
	plii->dwTime = tick_now() - (ok ? idle : 0);
	return ok;
}

void *GetForegroundWindow(void)
{
	Window w = 0, root, child, parent;
	if (!enter())
		return NULL;
	root = DefaultRootWindow(dpy);
	{
		unsigned long n;
		unsigned char *active = property(root, "_NET_ACTIVE_WINDOW", XA_WINDOW, &n);
		if (active)
		{
			w = *(Window *)active;
			XFree(active);
		}
	}
	if (!w)
	{
		int revert, rx, ry, x, y;
		unsigned int mask;
		XGetInputFocus(dpy, &w, &revert);
		if (w == PointerRoot && !XQueryPointer(dpy, root, &root, &child, &rx, &ry, &x, &y, &mask))
			w = 0;
		else if (w == PointerRoot)
			w = child;
		/* The focus may sit in a child; the foreground window is its top-level window. */
		while (w && w != root && (parent = parent_of(w)) && parent != root)
			w = parent;
		if (w == root)
			w = 0;
	}
	if (!leave())
		w = 0;
	return (void *)w;
}

BOOL IsWindow(void *hwnd)
{
	XWindowAttributes a;
	int ok;
	if (!hwnd || !enter())
		return 0;
	ok = XGetWindowAttributes(dpy, (Window)hwnd, &a);
	return leave() && ok;
}

/* Minimized: the window or an ancestor is in WM_STATE IconicState or _NET_WM_STATE_HIDDEN. */
BOOL IsIconic(void *hwnd)
{
	Window w;
	Atom wm_state, hidden;
	int iconic = 0;
	if (!hwnd || !enter())
		return 0;
	wm_state = XInternAtom(dpy, "WM_STATE", False);
	hidden = XInternAtom(dpy, "_NET_WM_STATE_HIDDEN", False);
	for (w = (Window)hwnd; w && !iconic; w = parent_of(w))
	{
		unsigned long n, i;
		unsigned char *data = property(w, "WM_STATE", wm_state, &n);
		if (data)
		{
			iconic = ((long *)data)[0] == IconicState;
			XFree(data);
		}
		data = property(w, "_NET_WM_STATE", XA_ATOM, &n);
		if (data)
		{
			for (i = 0; i < n; i++)
				iconic |= ((Atom *)data)[i] == hidden;
			XFree(data);
		}
	}
	return leave() && iconic;
}

/* Screen coordinates of the window, border included (WM decorations are not), cut to the parts
   of its ancestors it shows through: under Mono without a window manager a form's client window
   is larger than the top-level window holding it. */
BOOL GetWindowRect(void *hwnd, RECT *rect)
{
	XWindowAttributes a;
	Window w, child;
	int x, y, ok = 1, first = 1;
	RECT r = { 0, 0, 0, 0 };
	if (!hwnd || !rect || !enter())
		return 0;
	for (w = (Window)hwnd; ok && w; w = parent_of(w))
	{
		ok = XGetWindowAttributes(dpy, w, &a) && XTranslateCoordinates(dpy, w, a.root, 0, 0, &x, &y, &child);
		if (!ok || w == a.root)
			break;
		if (first)
		{
			r.left = x - a.border_width;
			r.top = y - a.border_width;
			r.right = x + a.width + a.border_width;
			r.bottom = y + a.height + a.border_width;
			first = 0;
		}
		else
		{
			r.left = r.left > x ? r.left : x;
			r.top = r.top > y ? r.top : y;
			r.right = r.right < x + a.width ? r.right : x + a.width;
			r.bottom = r.bottom < y + a.height ? r.bottom : y + a.height;
		}
	}
	if (!leave() || !ok || first)
		return 0;
	if (r.right < r.left)
		r.right = r.left;
	if (r.bottom < r.top)
		r.bottom = r.top;
	*rect = r;
	return 1;
}

/* The text in UTF-8, as Mono marshals it for the default CharSet (it looks up these undecorated
   names first): length in bytes, copy cut at a character boundary. */
int GetWindowTextLength(void *hwnd)
{
	char *s = name_of(hwnd);
	int n = s ? (int)strlen(s) : 0;
	free(s);
	return n;
}

int GetWindowText(void *hwnd, char *text, int max)
{
	char *s;
	int n = 0;
	if (!text || max <= 0)
		return 0;
	s = name_of(hwnd);
	if (s)
	{
		n = (int)strlen(s);
		if (n > max - 1)
			for (n = max - 1; n > 0 && ((unsigned char)s[n] & 0xC0) == 0x80; n--)
				;
		memcpy(text, s, n);
		free(s);
	}
	text[n] = 0;
	return n;
}
