/* Stand-in for the user32.dll / shell32.dll entry points the app calls, for Mono on Linux/X11.
 * Bratania.exe.config maps both DLL names to this library (libwin32.so beside Bratania.exe) with
 * Mono's dllmap; Bratania.csproj builds it with the machine's C compiler.
 *
 * GetLastInputInfo    the X server's idle time (XScreenSaver extension), on CLOCK_MONOTONIC_COARSE
 *                     milliseconds: the clock Mono's Environment.TickCount reads.
 * GetForegroundWindow the focused top-level window (the one under the pointer while the X focus is
 *                     PointerRoot, as under a bare Xvfb), in Mono's terms: a Form's Handle is the
 *                     client window, the child of the top-level window that carries WM_PROTOCOLS.
 * SendMessageTimeoutW, FlashWindowEx, SetForegroundWindow, ShowWindow, SHChangeNotify
 *                     succeed and change nothing.
 * SHGetKnownFolderPath fails, so callers take their own fallback.
 */
#include <pthread.h>
#include <stdint.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;

/* The library's own connection to $DISPLAY, opened on first use; callers hold the lock. */
static Display *connection(void) {
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

int GetLastInputInfo(LASTINPUTINFO *info) {
    int ok = 0, event, error;
    pthread_mutex_lock(&lock);
    Display *d = connection();
    XScreenSaverInfo *saver = d && XScreenSaverQueryExtension(d, &event, &error) ? XScreenSaverAllocInfo() : NULL;
    if (saver && XScreenSaverQueryInfo(d, DefaultRootWindow(d), saver)) {
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC_COARSE, &now);
        info->dwTime = (uint32_t)((uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000 - saver->idle);
        ok = 1;
    }
    if (saver) XFree(saver);
    pthread_mutex_unlock(&lock);
    return ok;
}

static int ignore(Display *d, XErrorEvent *e) { return 0; }

static int has_protocols(Display *d, Window w) {
    Atom *atoms = NULL;
    int count = 0, found = XGetWMProtocols(d, w, &atoms, &count);
    if (atoms) XFree(atoms);
    return found;
}

/* The window carrying WM_PROTOCOLS at or below w (a window manager's frame puts it a level or two down). */
static Window client_of(Display *d, Window w, int depth) {
    Window root, parent, *children = NULL, found = 0;
    unsigned int n = 0;
    if (has_protocols(d, w)) return w;
    if (depth == 0 || !XQueryTree(d, w, &root, &parent, &children, &n)) return 0;
    for (unsigned int i = n; i-- > 0 && !found;) found = client_of(d, children[i], depth - 1);
    if (children) XFree(children);
    return found;
}

void *GetForegroundWindow(void) {
    Window result = 0, focus, root, parent, *children = NULL;
    unsigned int n = 0, mask;
    int revert, x, y;
    pthread_mutex_lock(&lock);
    Display *d = connection();
    if (d) {
        /* A window may vanish between two requests: such errors are ignored, not fatal. */
        XErrorHandler previous = XSetErrorHandler(ignore);
        root = DefaultRootWindow(d);
        XGetInputFocus(d, &focus, &revert);
        if (focus == PointerRoot || focus == None) {
            focus = None;
            XQueryPointer(d, root, &root, &focus, &x, &y, &x, &y, &mask);
        }
        /* Climb to the top-level window: the ancestor whose parent is the root. */
        while (focus != None && focus != root && XQueryTree(d, focus, &root, &parent, &children, &n)) {
            if (children) XFree(children);
            children = NULL;
            if (parent == root) break;
            focus = parent;
        }
        if (focus != None && focus != root) {
            Window top = client_of(d, focus, 3);
            result = top ? top : focus;
            /* Mono's Form.Handle is the client window, the one child of its top-level window. */
            if (top && XQueryTree(d, top, &root, &parent, &children, &n) && n > 0) result = children[0];
            if (children) XFree(children);
        }
        XSync(d, False);
        XSetErrorHandler(previous);
    }
    pthread_mutex_unlock(&lock);
    return (void *)(uintptr_t)result;
}

void *SendMessageTimeoutW(void *hwnd, uint32_t msg, void *wparam, const void *lparam,
                          uint32_t flags, uint32_t timeout, void **result) {
    if (result) *result = 0;
    return (void *)1;
}

int FlashWindowEx(void *info) { return 1; }
int SetForegroundWindow(void *hwnd) { return 1; }
int ShowWindow(void *hwnd, int cmd) { return 1; }
void SHChangeNotify(int event, unsigned int flags, const void *item1, const void *item2) { }

int SHGetKnownFolderPath(const void *id, uint32_t flags, void *token, void **path) {
    *path = NULL;
    return (int)0x80004005; /* E_FAIL */
}
