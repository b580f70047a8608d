/* Stand-in for the Windows user32/kernel32/psapi functions that the C# code calls
 * through DllImport, done on the X display (Xlib, XInput2, X-Resource) and /proc.
 * One shared object, copied to user32.dll, kernel32.dll and psapi.dll. All state
 * (thread message queues, keyboard hooks, X connections) belongs to the user32
 * functions; the kernel32/psapi functions are stateless.
 * Build: gcc -shared -fPIC -O2 -o user32.dll win32.c -lX11 -lXi -lXRes -lpthread */
#define _GNU_SOURCE
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/eventfd.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>
#include <X11/XKBlib.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XInput2.h>
#include <X11/extensions/XRes.h>
#include <X11/keysym.h>

typedef uint16_t WCHAR;
typedef struct {
    intptr_t hwnd;
    uint32_t message;
    uintptr_t wParam;
    intptr_t lParam;
    uint32_t time;
    int32_t pt_x, pt_y;
    uint32_t lPrivate;
} MSG;
_Static_assert(sizeof(MSG) == 48, "MSG layout");
typedef struct {
    uint32_t vkCode, scanCode, flags, time;
    uintptr_t dwExtraInfo;
} KBDLLHOOKSTRUCT;
typedef intptr_t (*HOOKPROC)(int32_t nCode, uintptr_t wParam, intptr_t lParam);

enum { WM_QUIT = 0x0012, WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101, PM_REMOVE = 1 };
enum { WH_KEYBOARD_LL = 13, HC_ACTION = 0, LLKHF_INJECTED = 0x10, LLKHF_UP = 0x80 };
enum { GWL_STYLE = -16, WS_VISIBLE = 0x10000000, WS_CHILD = 0x40000000 };
enum { MAXHOOKS = 8, APPMODEL_ERROR_NO_PACKAGE = 15700 };

static uint32_t thread_id(void) { return (uint32_t)syscall(SYS_gettid); }

/* UTF-8 to UTF-16, at most cch-1 units plus a NUL; returns the units written. */
static uint32_t utf8_to_w(const char *s, WCHAR *buf, uint32_t cch)
{
    const unsigned char *p = (const unsigned char *)s;
    uint32_t n = 0;
    if (!buf || !cch)
        return 0;
    while (*p) {
        uint32_t c = *p++, extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra)
            c &= 0x3F >> extra;
        else if (c >= 0x80)
            c = 0xFFFD;
        for (; extra && (*p & 0xC0) == 0x80; extra--)
            c = c << 6 | (*p++ & 0x3F);
        if (extra || c > 0x10FFFF)
            c = 0xFFFD;
        if (n + 1 + (c >= 0x10000) > cch - 1)
            break;
        if (c >= 0x10000) {
            c -= 0x10000;
            buf[n++] = 0xD800 | c >> 10;
            buf[n++] = 0xDC00 | (c & 0x3FF);
        } else
            buf[n++] = c;
    }
    buf[n] = 0;
    return n;
}

/* ---- X setup shared by the hook and window functions ---- */

static _Thread_local int xerr;
static pthread_once_t x_once = PTHREAD_ONCE_INIT;

static int on_xerror(Display *d, XErrorEvent *e)
{
    (void)d, (void)e;
    xerr = 1;
    return 0;
}

static void x_setup(void)
{
    XInitThreads();
    XSetErrorHandler(on_xerror);
}

/* ---- thread message queues and keyboard hooks ---- */

struct msgnode {
    struct msgnode *next;
    MSG m;
};
struct queue {
    struct queue *next;
    uint32_t tid;
    int efd;
    struct msgnode *head, *tail;
};
struct hook {
    struct hook *next;
    intptr_t id;
    uint32_t tid;
    HOOKPROC proc;
    Display *dpy;
    int xi_opcode, xtest_kbd;
    _Atomic int dead;
    char down[32]; /* keycodes held, as XQueryKeymap reports them */
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct queue *queues;
static struct hook *hooks;
static intptr_t last_hook;
static _Thread_local int pumping;
static pthread_key_t exit_key;
static pthread_once_t key_once = PTHREAD_ONCE_INIT;

static void thread_exit(void *unused);
static void key_setup(void) { pthread_key_create(&exit_key, thread_exit); }

static struct queue *find_queue(uint32_t tid)
{
    struct queue *q = queues;
    while (q && q->tid != tid)
        q = q->next;
    return q;
}

static void wake(struct queue *q)
{
    uint64_t one = 1;
    if (write(q->efd, &one, sizeof one) < 0) { /* counter full: already signalled */ }
}

/* The calling thread's queue, created if absent; NULL when it cannot be created. */
static struct queue *my_queue(uint32_t me)
{
    pthread_once(&key_once, key_setup);
    pthread_mutex_lock(&lock);
    struct queue *q = find_queue(me);
    if (!q && (q = calloc(1, sizeof *q))) {
        q->tid = me;
        if ((q->efd = eventfd(0, EFD_NONBLOCK | EFD_CLOEXEC)) < 0) {
            free(q);
            q = NULL;
        } else {
            q->next = queues;
            queues = q;
            pthread_setspecific(exit_key, q);
        }
    }
    pthread_mutex_unlock(&lock);
    return q;
}

static int take(struct queue *q, MSG *msg, int remove)
{
    pthread_mutex_lock(&lock);
    struct msgnode *n = q->head;
    if (n) {
        *msg = n->m;
        if (remove) {
            if (!(q->head = n->next))
                q->tail = NULL;
            free(n);
        }
    }
    pthread_mutex_unlock(&lock);
    return n != NULL;
}

/* Closes the hooks of this thread that were removed while it could not close them. */
static void reap_hooks(uint32_t me)
{
    struct hook *dead = NULL, *h, **pp;
    if (pumping)
        return;
    pthread_mutex_lock(&lock);
    for (pp = &hooks; (h = *pp);)
        if (h->tid == me && h->dead) {
            *pp = h->next;
            h->next = dead;
            dead = h;
        } else
            pp = &h->next;
    pthread_mutex_unlock(&lock);
    for (; (h = dead); free(h)) {
        dead = h->next;
        XCloseDisplay(h->dpy);
    }
}

static void thread_exit(void *unused)
{
    (void)unused;
    uint32_t me = thread_id();
    pthread_mutex_lock(&lock);
    for (struct queue *q, **pp = &queues; (q = *pp); pp = &q->next)
        if (q->tid == me) {
            *pp = q->next;
            for (struct msgnode *n; (n = q->head); free(n))
                q->head = n->next;
            close(q->efd);
            free(q);
            break;
        }
    for (struct hook *h = hooks; h; h = h->next)
        if (h->tid == me)
            h->dead = 1;
    pthread_mutex_unlock(&lock);
    pumping = 0;
    reap_hooks(me);
}

static uint32_t vk_of(KeySym s)
{
    static const struct { KeySym sym; uint8_t vk; } map[] = {
        {XK_space, 0x20}, {XK_Return, 0x0D}, {XK_KP_Enter, 0x0D}, {XK_BackSpace, 0x08},
        {XK_Tab, 0x09}, {XK_Escape, 0x1B}, {XK_Shift_L, 0xA0}, {XK_Shift_R, 0xA1},
        {XK_Control_L, 0xA2}, {XK_Control_R, 0xA3}, {XK_Alt_L, 0xA4}, {XK_Alt_R, 0xA5},
        {XK_ISO_Level3_Shift, 0xA5}, {XK_Super_L, 0x5B}, {XK_Super_R, 0x5C},
        {XK_Caps_Lock, 0x14}, {XK_Left, 0x25}, {XK_Up, 0x26}, {XK_Right, 0x27},
        {XK_Down, 0x28}, {XK_Prior, 0x21}, {XK_Next, 0x22}, {XK_End, 0x23}, {XK_Home, 0x24},
        {XK_Insert, 0x2D}, {XK_Delete, 0x2E}, {XK_Menu, 0x5D}, {XK_Print, 0x2C},
        {XK_semicolon, 0xBA}, {XK_equal, 0xBB}, {XK_comma, 0xBC}, {XK_minus, 0xBD},
        {XK_period, 0xBE}, {XK_slash, 0xBF}, {XK_grave, 0xC0}, {XK_bracketleft, 0xDB},
        {XK_backslash, 0xDC}, {XK_bracketright, 0xDD}, {XK_apostrophe, 0xDE},
    };
    if (s >= XK_a && s <= XK_z)
        return 0x41 + (s - XK_a);
    if (s >= XK_A && s <= XK_Z)
        return 0x41 + (s - XK_A);
    if (s >= XK_0 && s <= XK_9)
        return 0x30 + (s - XK_0);
    if (s >= XK_F1 && s <= XK_F12)
        return 0x70 + (s - XK_F1);
    if (s >= XK_KP_0 && s <= XK_KP_9)
        return 0x60 + (s - XK_KP_0);
    for (size_t i = 0; i < sizeof map / sizeof *map; i++)
        if (map[i].sym == s)
            return map[i].vk;
    return 0;
}

/* Hands one X event of a hook's connection to its procedure if it is a key event. With
 * XIAllDevices a raw event comes once for its slave device (deviceid == sourceid) and once
 * more for the master it is attached to; only the slave's copy is taken. Raw events are
 * made before the server checks key state, so a release of a key that is not down (xdotool
 * sends some twice) is dropped, as the server drops it from ordinary key events. */
static void hook_event(struct hook *h, XEvent *ev)
{
    XGenericEventCookie *c = &ev->xcookie;
    KBDLLHOOKSTRUCT k = {0};
    int key = 0, up = 0;
    if (ev->type == MappingNotify) {
        XRefreshKeyboardMapping(&ev->xmapping);
        return;
    }
    if (c->type != GenericEvent || c->extension != h->xi_opcode || !XGetEventData(h->dpy, c))
        return;
    if (c->evtype == XI_RawKeyPress || c->evtype == XI_RawKeyRelease) {
        XIRawEvent *r = c->data;
        char *byte = &h->down[r->detail / 8 % 32], bit = (char)(1 << r->detail % 8);
        up = c->evtype == XI_RawKeyRelease;
        key = r->deviceid == r->sourceid && (!up || *byte & bit);
        if (key)
            *byte = up ? *byte & ~bit : *byte | bit;
        k.vkCode = vk_of(XkbKeycodeToKeysym(h->dpy, r->detail, 0, 0));
        k.scanCode = r->detail - 8;
        k.flags = (up ? LLKHF_UP : 0) | (r->sourceid == h->xtest_kbd ? LLKHF_INJECTED : 0);
        k.time = r->time;
    }
    XFreeEventData(h->dpy, c);
    if (key)
        h->proc(HC_ACTION, up ? WM_KEYUP : WM_KEYDOWN, (intptr_t)&k);
}

/* Runs this thread's hook procedures for every event its hook connections have waiting;
 * fills fds with those connections (if non-NULL) and returns their number. */
static int pump_hooks(uint32_t me, struct pollfd *fds)
{
    struct hook *mine[MAXHOOKS];
    int n = 0;
    pthread_mutex_lock(&lock);
    for (struct hook *h = hooks; h && n < MAXHOOKS; h = h->next)
        if (h->tid == me && !h->dead)
            mine[n++] = h;
    pthread_mutex_unlock(&lock);
    pumping++;
    for (int i = 0; i < n; i++) {
        XEvent ev;
        while (!mine[i]->dead && XPending(mine[i]->dpy)) {
            XNextEvent(mine[i]->dpy, &ev);
            hook_event(mine[i], &ev);
        }
        if (fds)
            fds[i] = (struct pollfd){ConnectionNumber(mine[i]->dpy), POLLIN, 0};
    }
    pumping--;
    return n;
}

int32_t PeekMessageW(MSG *msg, intptr_t hwnd, uint32_t min, uint32_t max, uint32_t removeFlags)
{
    (void)hwnd, (void)min, (void)max;
    uint32_t me = thread_id();
    struct queue *q = my_queue(me);
    if (!q || !msg)
        return 0;
    reap_hooks(me);
    pump_hooks(me, NULL);
    return take(q, msg, removeFlags & PM_REMOVE);
}

int32_t GetMessageW(MSG *msg, intptr_t hwnd, uint32_t min, uint32_t max)
{
    (void)hwnd, (void)min, (void)max;
    uint32_t me = thread_id();
    struct queue *q = my_queue(me);
    struct pollfd fds[1 + MAXHOOKS];
    if (!q || !msg)
        return -1;
    for (;;) {
        reap_hooks(me);
        if (take(q, msg, 1))
            return msg->message != WM_QUIT;
        int n = pump_hooks(me, fds + 1);
        fds[0] = (struct pollfd){q->efd, POLLIN, 0};
        if (poll(fds, 1 + n, -1) < 0 && errno != EINTR)
            return -1;
        uint64_t count;
        if (read(q->efd, &count, sizeof count) < 0) { /* nothing posted */ }
    }
}

int32_t PostThreadMessageW(uint32_t threadId, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    struct msgnode *n = calloc(1, sizeof *n);
    struct timespec ts;
    if (!n)
        return 0;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    n->m = (MSG){.message = msg, .wParam = wParam, .lParam = lParam,
                 .time = (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000)};
    pthread_mutex_lock(&lock);
    struct queue *q = find_queue(threadId);
    if (q) {
        if (q->tail)
            q->tail->next = n;
        else
            q->head = n;
        q->tail = n;
        wake(q);
    }
    pthread_mutex_unlock(&lock);
    if (!q)
        free(n);
    return q != NULL;
}

int32_t TranslateMessage(const MSG *msg) { (void)msg; return 0; }
intptr_t DispatchMessageW(const MSG *msg) { (void)msg; return 0; }

intptr_t SetWindowsHookExW(int32_t idHook, HOOKPROC proc, intptr_t hMod, uint32_t threadId)
{
    (void)hMod;
    int opcode, ev, err, major = 2, minor = 2, ndev, xtest = -1, mine = 0;
    unsigned char bits[XIMaskLen(XI_LASTEVENT)] = {0};
    char held[32];
    XIEventMask mask = {XIAllDevices, sizeof bits, bits};
    if (idHook != WH_KEYBOARD_LL || threadId || !proc)
        return 0;
    pthread_once(&x_once, x_setup);
    pthread_once(&key_once, key_setup);
    Display *d = XOpenDisplay(NULL);
    if (!d)
        return 0;
    xerr = 0;
    if (!XQueryExtension(d, "XInputExtension", &opcode, &ev, &err) ||
        XIQueryVersion(d, &major, &minor) != Success || major < 2) {
        XCloseDisplay(d);
        return 0;
    }
    XIDeviceInfo *dev = XIQueryDevice(d, XIAllDevices, &ndev);
    for (int i = 0; dev && i < ndev; i++)
        if (dev[i].use == XISlaveKeyboard && strstr(dev[i].name, "XTEST"))
            xtest = dev[i].deviceid;
    if (dev)
        XIFreeDeviceInfo(dev);
    XISetMask(bits, XI_RawKeyPress);
    XISetMask(bits, XI_RawKeyRelease);
    XISelectEvents(d, DefaultRootWindow(d), &mask, 1);
    XQueryKeymap(d, held);

    uint32_t me = thread_id();
    struct hook *h = xerr ? NULL : calloc(1, sizeof *h);
    intptr_t id = 0;
    pthread_mutex_lock(&lock);
    for (struct hook *o = hooks; o; o = o->next)
        mine += o->tid == me && !o->dead;
    if (h && mine < MAXHOOKS) {
        *h = (struct hook){hooks, id = ++last_hook, me, proc, d, opcode, xtest, 0, {0}};
        memcpy(h->down, held, sizeof held);
        hooks = h;
        pthread_setspecific(exit_key, (void *)1);
    }
    pthread_mutex_unlock(&lock);
    if (!id) {
        free(h);
        XCloseDisplay(d);
    }
    return id;
}

intptr_t CallNextHookEx(intptr_t hhk, int32_t nCode, uintptr_t wParam, intptr_t lParam)
{
    (void)hhk, (void)nCode, (void)wParam, (void)lParam;
    return 0;
}

/* A hook is closed at once by its own thread outside a hook call, or by any thread when its
 * thread has no queue (so cannot be pumping); otherwise its thread closes it when next woken. */
int32_t UnhookWindowsHookEx(intptr_t hhk)
{
    uint32_t me = thread_id();
    struct hook *h, **pp;
    Display *d = NULL;
    pthread_mutex_lock(&lock);
    for (pp = &hooks; (h = *pp) && (h->id != hhk || h->dead); pp = &h->next)
        ;
    if (h) {
        struct queue *q = find_queue(h->tid);
        if (h->tid == me ? !pumping : !q) {
            *pp = h->next;
            d = h->dpy;
            free(h);
        } else {
            h->dead = 1;
            if (h->tid != me)
                wake(q);
        }
    }
    pthread_mutex_unlock(&lock);
    if (d)
        XCloseDisplay(d);
    return h != NULL;
}

/* ---- windows: one shared connection, used under wlock ---- */

static pthread_mutex_t wlock = PTHREAD_MUTEX_INITIALIZER;
static Display *wdpy;

static Display *wbegin(void)
{
    pthread_once(&x_once, x_setup);
    pthread_mutex_lock(&wlock);
    if (!wdpy)
        wdpy = XOpenDisplay(NULL);
    if (!wdpy)
        pthread_mutex_unlock(&wlock);
    xerr = 0;
    return wdpy;
}

static void wend(void) { pthread_mutex_unlock(&wlock); }

/* The parent of w (0 on error); *root gets the root of its screen. */
static Window parent_of(Display *d, Window w, Window *root)
{
    Window r = 0, p = 0, *kids = NULL;
    unsigned n;
    if (!w || !XQueryTree(d, w, &r, &p, &kids, &n))
        return 0;
    if (kids)
        XFree(kids);
    *root = r;
    return p;
}

intptr_t GetForegroundWindow(void)
{
    Display *d = wbegin();
    Window w = 0, p, root;
    int revert;
    if (!d)
        return 0;
    XGetInputFocus(d, &w, &revert);
    if (w == PointerRoot)
        w = 0;
    for (; w; w = p)  /* the root has no parent, so focus on it gives 0 too */
        if (!(p = parent_of(d, w, &root)) || p == root) {
            w = p ? w : 0;
            break;
        }
    wend();
    return (intptr_t)w;
}

static long wm_pid(Display *d, Window w, Atom prop, int depth)
{
    Atom type;
    int format;
    unsigned long n, left;
    unsigned char *data = NULL;
    Window r, p, *kids = NULL;
    unsigned nkids;
    long pid = 0;
    if (XGetWindowProperty(d, w, prop, 0, 1, False, XA_CARDINAL, &type, &format, &n, &left,
                           &data) == Success && type == XA_CARDINAL && format == 32 && n == 1)
        pid = *(long *)data;
    if (data)
        XFree(data);
    if (pid > 0 || depth > 16 || !XQueryTree(d, w, &r, &p, &kids, &nkids))
        return pid;
    for (unsigned i = 0; i < nkids && pid <= 0; i++)
        pid = wm_pid(d, kids[i], prop, depth + 1);
    if (kids)
        XFree(kids);
    return pid;
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    Display *d = hwnd ? wbegin() : NULL;
    long found = 0, nids = 0;
    int evbase, errbase;
    if (d) {
        found = wm_pid(d, (Window)hwnd, XInternAtom(d, "_NET_WM_PID", False), 0);
        if (found <= 0 && XResQueryExtension(d, &evbase, &errbase)) {
            XResClientIdSpec spec = {(XID)hwnd, XRES_CLIENT_ID_PID_MASK};
            XResClientIdValue *ids = NULL;
            if (XResQueryClientIds(d, 1, &spec, &nids, &ids) == Success) {
                for (long i = 0; i < nids && found <= 0; i++)
                    found = XResGetClientPid(&ids[i]);
                XResClientIdsDestroy(nids, ids);
            }
        }
        wend();
    }
    if (found < 0)
        found = 0;
    if (pid)
        *pid = (uint32_t)found;
    return (uint32_t)found;
}

int32_t RealGetWindowClassW(intptr_t hwnd, WCHAR *buf, uint32_t cch)
{
    Display *d = hwnd ? wbegin() : NULL;
    XClassHint hint = {0};
    int32_t n = 0;
    if (!d)
        return 0;
    if (XGetClassHint(d, (Window)hwnd, &hint)) {
        if (hint.res_class)
            n = (int32_t)utf8_to_w(hint.res_class, buf, cch);
        XFree(hint.res_name);
        XFree(hint.res_class);
    }
    wend();
    return n;
}

int32_t GetWindowLongW(intptr_t hwnd, int32_t index)
{
    Display *d = index == GWL_STYLE && hwnd ? wbegin() : NULL;
    XWindowAttributes a;
    Window p, root;
    int32_t style = 0;
    if (!d)
        return 0;
    if (XGetWindowAttributes(d, (Window)hwnd, &a)) {
        if (a.map_state == IsViewable)
            style |= WS_VISIBLE;
        if ((p = parent_of(d, (Window)hwnd, &root)) && p != root)
            style |= WS_CHILD;
    }
    wend();
    return style;
}

intptr_t GetParent(intptr_t hwnd)
{
    Display *d = hwnd ? wbegin() : NULL;
    Window p = 0, root = 0;
    if (!d)
        return 0;
    if ((p = parent_of(d, (Window)hwnd, &root)) == root)
        p = 0;
    wend();
    return (intptr_t)p;
}

int32_t SetForegroundWindow(intptr_t hwnd)
{
    Display *d = hwnd ? wbegin() : NULL;
    int ok;
    if (!d)
        return 0;
    XRaiseWindow(d, (Window)hwnd);
    XSetInputFocus(d, (Window)hwnd, RevertToParent, CurrentTime);
    XSync(d, False);
    ok = !xerr;
    wend();
    return ok;
}

/* ---- kernel32 / psapi (stateless) ---- */

uint32_t GetCurrentThreadId(void) { return thread_id(); }

intptr_t GetModuleHandleW(const WCHAR *name) { return name ? 0 : 0x400000; }

/* A process handle is the pid tagged with bit 32. */
intptr_t OpenProcess(uint32_t desiredAccess, int32_t inherit, uint32_t pid)
{
    char path[32];
    (void)desiredAccess, (void)inherit;
    snprintf(path, sizeof path, "/proc/%u", pid);
    return pid && (int32_t)pid > 0 && access(path, F_OK) == 0 ? (intptr_t)1 << 32 | pid : 0;
}

int32_t CloseHandle(intptr_t h) { return h != 0; }

uint32_t GetModuleFileNameExW(intptr_t hProcess, intptr_t hModule, WCHAR *buf, uint32_t size)
{
    char path[32], exe[4096];
    ssize_t len;
    (void)hModule;
    if (hProcess >> 32 != 1 || !buf || !size)
        return 0;
    snprintf(path, sizeof path, "/proc/%u/exe", (uint32_t)hProcess);
    if ((len = readlink(path, exe, sizeof exe - 1)) <= 0)
        return 0;
    exe[len] = 0;
    return utf8_to_w(exe, buf, size);
}

int32_t GetApplicationUserModelId(intptr_t hProcess, uint32_t *len, WCHAR *buf)
{
    (void)hProcess, (void)len, (void)buf;
    return APPMODEL_ERROR_NO_PACKAGE;
}
