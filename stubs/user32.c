/*
 * Windows stand-in for Linux/Mono: libuser32.so, loaded by Mono for [DllImport("user32.dll")].
 * It is not part of the program on Windows. It implements the user32 entry points ClipStock
 * calls, on X11:
 *  - clipboard listener and sequence number: XFixes selection-owner notices on CLIPBOARD become
 *    WM_CLIPBOARDUPDATE for every listening window;
 *  - PostMessage / SendMessage (to a window or HWND_BROADCAST) become the ClientMessage that
 *    Mono's X11 driver turns into a WndProc message (_SWF_PostMessageAtom); SendMessage only
 *    posts, it does not wait;
 *  - RegisterWindowMessage: the id comes from the X atom of the name, the same in every process;
 *  - RegisterHotKey / UnregisterHotKey: XGrabKey on the root window, WM_HOTKEY on a press;
 *  - the foreground window, focus and raise, the owning process (X-Resource), the ancestor and
 *    the class name (WM_CLASS);
 *  - SendInput keys through XTest; GetAsyncKeyState through XQueryKeymap;
 *  - low-level keyboard and mouse hooks: a RECORD context on its own connection and thread
 *    reports every key and button of the display, and the hook procs are called with it.
 * ReleaseCapture does nothing.
 * A window handle (HWND) is an X window id. The HWND of a top-level window whose only child is
 * its client area (every Mono form) is that child, because that is the form's Handle in Mono.
 * All X calls go through one Display connection guarded by one lock; a thread reads its events.
 * RECORD has its own connection and thread.
 */
#include <X11/Xlib.h>
#include <X11/Xlibint.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/Xfixes.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XResproto.h>
#include <X11/extensions/record.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int WINBOOL;
typedef uint16_t WCHAR;
typedef uintptr_t WPARAM;
typedef intptr_t LPARAM;
typedef void *HWND;

#define HWND_BROADCAST 0xFFFF
#define WM_HOTKEY 0x0312
#define WM_CLIPBOARDUPDATE 0x031D
#define MOD_ALT 0x1
#define MOD_CONTROL 0x2
#define MOD_SHIFT 0x4
#define MOD_WIN 0x8
#define MOD_NOREPEAT 0x4000
#define GA_PARENT 1
#define GA_ROOT 2
#define GA_ROOTOWNER 3
#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x2
#define KEYEVENTF_UNICODE 0x4
#define SW_HIDE 0
#define WM_KEYDOWN 0x100
#define WM_KEYUP 0x101
#define WH_KEYBOARD_LL 13
#define WH_MOUSE_LL 14

static pthread_once_t once = PTHREAD_ONCE_INIT;
static pthread_mutex_t lk = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static Window root;
static Atom a_clipboard, a_post, a_active, a_wm_state, a_supporting;
static int fixes_event, xres_opcode;
static unsigned int numlock_mask;
static unsigned int clip_seq = 1;

#define MAX_LISTENERS 32
static Window listeners[MAX_LISTENERS];
static int n_listeners;

struct hotkey { Window hwnd; int id; unsigned int mods, vk; KeyCode code; unsigned int mask; int down; };
#define MAX_HOTKEYS 64
static struct hotkey hotkeys[MAX_HOTKEYS];
static int n_hotkeys;

/* Window to focus once it is mapped (SetForegroundWindow right after the form was shown). */
static Window pending_focus;

/* ---------------- X errors ----------------
 * The process-wide handler is swapped in around each batch of requests, which then ends with
 * XSync, so an error on this connection is counted here and never reaches Mono's handler. */
static int (*prev_handler)(Display *, XErrorEvent *);
static int trapped;

static int trap_handler(Display *d, XErrorEvent *e)
{
    if (d == dpy) { trapped = e->error_code; return 0; }
    return prev_handler ? prev_handler(d, e) : 0;
}

static void trap_begin(void) { trapped = 0; prev_handler = XSetErrorHandler(trap_handler); }

static void handle_event(XEvent *ev);

static int trap_end(void)
{
    int again;
    int (*cur)(Display *, XErrorEvent *);
    /* XSync may read events; they are handled here, so the queue is empty whenever the lock is
     * free, and what handling them sends is synced again inside the trap. */
    do
    {
        XSync(dpy, False);
        again = 0;
        while (XPending(dpy))
        {
            XEvent ev;
            XNextEvent(dpy, &ev);
            handle_event(&ev);
            again = 1;
        }
    } while (again);
    cur = XSetErrorHandler(prev_handler);
    /* A handler installed meanwhile (Mono's, at its start) is kept. */
    if (cur != trap_handler) XSetErrorHandler(cur);
    return trapped;
}

/* ---------------- windows ---------------- */
static int children_of(Window w, Window *parent, Window **kids, unsigned int *n)
{
    Window r;
    *kids = NULL; *n = 0;
    return XQueryTree(dpy, w, &r, parent, kids, n);
}

static int has_wm_state(Window w)
{
    Atom type; int fmt; unsigned long n, after; unsigned char *data = NULL;
    int ok = XGetWindowProperty(dpy, w, a_wm_state, 0, 2, False, a_wm_state, &type, &fmt, &n, &after, &data) == Success
        && type == a_wm_state;
    if (data) XFree(data);
    return ok;
}

/* The top-level window holding w: the first ancestor with WM_STATE, else the child of root. */
static Window toplevel(Window w)
{
    Window top = 0;
    while (w && w != root)
    {
        Window parent, *kids; unsigned int n;
        if (has_wm_state(w)) return w;
        if (!children_of(w, &parent, &kids, &n)) return top;
        if (kids) XFree(kids);
        top = w;
        w = parent;
    }
    return top;
}

/* The HWND of a top-level window: its only child when it has exactly one, else itself. */
static Window hwnd_of_top(Window top)
{
    Window parent, *kids, h = top; unsigned int n;
    if (top && children_of(top, &parent, &kids, &n))
    {
        if (n == 1) h = kids[0];
        if (kids) XFree(kids);
    }
    return h;
}

static int wm_active(void)
{
    Atom type; int fmt; unsigned long n, after; unsigned char *data = NULL;
    int ok = XGetWindowProperty(dpy, root, a_supporting, 0, 1, False, XA_WINDOW, &type, &fmt, &n, &after, &data) == Success
        && type == XA_WINDOW && n == 1;
    if (data) XFree(data);
    return ok;
}

static int viewable(Window w)
{
    XWindowAttributes a;
    return XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable;
}

/* ---------------- messages ---------------- */
static void post(Window target, Window hwnd, unsigned int msg, WPARAM w, LPARAM l)
{
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = target;
    ev.xclient.message_type = a_post;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)hwnd;
    ev.xclient.data.l[1] = (long)msg;
    ev.xclient.data.l[2] = (long)w;
    ev.xclient.data.l[3] = (long)l;
    XSendEvent(dpy, target, False, NoEventMask, &ev);
}

/* Every top-level window gets the message, addressed to its HWND. */
static void broadcast(unsigned int msg, WPARAM w, LPARAM l)
{
    Window parent, *tops; unsigned int n, i;
    if (!children_of(root, &parent, &tops, &n)) return;
    for (i = 0; i < n; i++)
    {
        Window top = tops[i], *kids; unsigned int nk, j;
        /* Under a reparenting window manager the client window sits inside the frame. */
        if (!has_wm_state(top) && children_of(top, &parent, &kids, &nk))
        {
            for (j = 0; j < nk; j++) if (has_wm_state(kids[j])) { top = kids[j]; break; }
            if (kids) XFree(kids);
        }
        Window h = hwnd_of_top(top);
        post(h, h, msg, w, l);
        if (h != top) post(top, top, msg, w, l);
    }
    if (tops) XFree(tops);
}

/* ---------------- keys ---------------- */
/* The X keysym of a Windows virtual-key code, or NoSymbol. */
static KeySym keysym_of(unsigned int vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    switch (vk)
    {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;
    case 0x10: case 0xA0: return XK_Shift_L;
    case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L;
    case 0xA3: return XK_Control_R;
    case 0x12: case 0xA4: return XK_Alt_L;
    case 0xA5: return XK_Alt_R;
    case 0x13: return XK_Pause;
    case 0x14: return XK_Caps_Lock;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x21: return XK_Prior;
    case 0x22: return XK_Next;
    case 0x23: return XK_End;
    case 0x24: return XK_Home;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2C: return XK_Print;
    case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;
    case 0x5B: return XK_Super_L;
    case 0x5C: return XK_Super_R;
    case 0x5D: return XK_Menu;
    case 0x6A: return XK_KP_Multiply;
    case 0x6B: return XK_KP_Add;
    case 0x6D: return XK_KP_Subtract;
    case 0x6E: return XK_KP_Decimal;
    case 0x6F: return XK_KP_Divide;
    case 0x90: return XK_Num_Lock;
    case 0x91: return XK_Scroll_Lock;
    case 0xBA: return XK_semicolon;
    case 0xBB: return XK_equal;
    case 0xBC: return XK_comma;
    case 0xBD: return XK_minus;
    case 0xBE: return XK_period;
    case 0xBF: return XK_slash;
    case 0xC0: return XK_grave;
    case 0xDB: return XK_bracketleft;
    case 0xDC: return XK_backslash;
    case 0xDD: return XK_bracketright;
    case 0xDE: return XK_apostrophe;
    case 0xE2: return XK_backslash;
    default: return NoSymbol;
    }
}

/* The virtual-key code of an X keysym (the reverse of keysym_of), or 0. Low-level hooks report
 * the left or right code of a modifier, never VK_SHIFT, VK_CONTROL or VK_MENU. */
static unsigned int vk_of(KeySym sym)
{
    unsigned int vk;
    if (sym == NoSymbol) return 0;
    for (vk = 1; vk < 0xFF; vk++)
        if ((vk < 0x10 || vk > 0x12) && keysym_of(vk) == sym) return vk;
    return 0;
}

static unsigned int x_mask_of(unsigned int mods)
{
    unsigned int m = 0;
    if (mods & MOD_ALT) m |= Mod1Mask;
    if (mods & MOD_CONTROL) m |= ControlMask;
    if (mods & MOD_SHIFT) m |= ShiftMask;
    if (mods & MOD_WIN) m |= Mod4Mask;
    return m;
}

/* A grab is taken for each combination of the lock keys, which are ignored. */
static void grab(struct hotkey *h, int on)
{
    unsigned int locks[4] = { 0, LockMask, numlock_mask, LockMask | numlock_mask };
    int i;
    for (i = 0; i < 4; i++)
    {
        if (i >= 2 && !numlock_mask) break;
        if (on) XGrabKey(dpy, h->code, h->mask | locks[i], root, False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpy, h->code, h->mask | locks[i], root);
    }
}

static unsigned int find_numlock(void)
{
    XModifierKeymap *map = XGetModifierMapping(dpy);
    KeyCode nl = XKeysymToKeycode(dpy, XK_Num_Lock);
    unsigned int mask = 0;
    int i, j;
    for (i = 0; i < 8 && nl; i++)
        for (j = 0; j < map->max_keypermod; j++)
            if (map->modifiermap[i * map->max_keypermod + j] == nl) mask = 1u << i;
    XFreeModifiermap(map);
    return mask;
}

/* ---------------- events ---------------- */
static void handle_event(XEvent *ev)
{
    int i;
    if (ev->type == fixes_event + XFixesSelectionNotify)
    {
        XFixesSelectionNotifyEvent *s = (XFixesSelectionNotifyEvent *)ev;
        if (s->selection != a_clipboard) return;
        clip_seq++;
        for (i = 0; i < n_listeners; i++) post(listeners[i], listeners[i], WM_CLIPBOARDUPDATE, 0, 0);
        return;
    }
    switch (ev->type)
    {
    case KeyPress:
    {
        unsigned int state = ev->xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
        for (i = 0; i < n_hotkeys; i++)
        {
            struct hotkey *h = &hotkeys[i];
            if (h->code != ev->xkey.keycode || h->mask != state) continue;
            /* With detectable auto-repeat a held key sends presses without releases. */
            if (h->down && (h->mods & MOD_NOREPEAT)) continue;
            h->down = 1;
            post(h->hwnd, h->hwnd, WM_HOTKEY, (WPARAM)h->id,
                 (LPARAM)(((h->vk & 0xFFFF) << 16) | (h->mods & 0xF)));
        }
        break;
    }
    case KeyRelease:
        for (i = 0; i < n_hotkeys; i++) if (hotkeys[i].code == ev->xkey.keycode) hotkeys[i].down = 0;
        break;
    case MapNotify:
        if (ev->xmap.window == pending_focus)
        {
            XSetInputFocus(dpy, pending_focus, RevertToParent, CurrentTime);
            XSelectInput(dpy, pending_focus, NoEventMask);
            pending_focus = 0;
        }
        break;
    }
}

static void *reader(void *arg)
{
    struct pollfd p;
    (void)arg;
    p.fd = ConnectionNumber(dpy);
    p.events = POLLIN;
    for (;;)
    {
        poll(&p, 1, 1000);
        pthread_mutex_lock(&lk);
        if (XPending(dpy))
        {
            trap_begin();
            trap_end();
        }
        pthread_mutex_unlock(&lk);
    }
    return NULL;
}

static void init(void)
{
    int ev, err, major;
    pthread_t t;
    XInitThreads();
    dpy = XOpenDisplay(NULL);
    if (!dpy) return;
    root = DefaultRootWindow(dpy);
    a_clipboard = XInternAtom(dpy, "CLIPBOARD", False);
    a_post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    a_active = XInternAtom(dpy, "_NET_ACTIVE_WINDOW", False);
    a_wm_state = XInternAtom(dpy, "WM_STATE", False);
    a_supporting = XInternAtom(dpy, "_NET_SUPPORTING_WM_CHECK", False);
    if (XFixesQueryExtension(dpy, &fixes_event, &err))
        XFixesSelectSelectionInput(dpy, root, a_clipboard, XFixesSetSelectionOwnerNotifyMask);
    if (XQueryExtension(dpy, XRES_NAME, &major, &ev, &err)) xres_opcode = major;
    XkbSetDetectableAutoRepeat(dpy, True, NULL);
    numlock_mask = find_numlock();
    XSync(dpy, False);
    pthread_create(&t, NULL, reader, NULL);
    pthread_detach(t);
}

/* Takes the lock; returns 0 when there is no X display. */
static int enter(void)
{
    pthread_once(&once, init);
    if (!dpy) return 0;
    pthread_mutex_lock(&lk);
    trap_begin();
    return 1;
}

static int leave(void)
{
    int e = trap_end();
    pthread_mutex_unlock(&lk);
    return e;
}

/* ---------------- clipboard ---------------- */
WINBOOL AddClipboardFormatListener(HWND hwnd)
{
    int i;
    if (!enter()) return 0;
    for (i = 0; i < n_listeners && listeners[i] != (Window)hwnd; i++) ;
    if (i == n_listeners && n_listeners < MAX_LISTENERS) listeners[n_listeners++] = (Window)hwnd;
    leave();
    return 1;
}

WINBOOL RemoveClipboardFormatListener(HWND hwnd)
{
    int i, found = 0;
    if (!enter()) return 0;
    for (i = 0; i < n_listeners; i++)
        if (listeners[i] == (Window)hwnd) { listeners[i] = listeners[--n_listeners]; found = 1; break; }
    leave();
    return found;
}

/* Counts the owner changes of CLIPBOARD seen so far; the round trip first takes in every change
 * the server has made. */
unsigned int GetClipboardSequenceNumber(void)
{
    unsigned int s;
    if (!enter()) return 0;
    trap_end();
    s = clip_seq;
    pthread_mutex_unlock(&lk);
    return s;
}

HWND GetClipboardOwner(void)
{
    Window w;
    if (!enter()) return NULL;
    w = XGetSelectionOwner(dpy, a_clipboard);
    leave();
    return (HWND)w;
}

WINBOOL OpenClipboard(HWND hwnd) { (void)hwnd; return 1; }
WINBOOL CloseClipboard(void) { return 1; }

WINBOOL EmptyClipboard(void)
{
    if (!enter()) return 0;
    XSetSelectionOwner(dpy, a_clipboard, None, CurrentTime);
    return leave() == 0;
}

/* ---------------- hotkeys ---------------- */
WINBOOL RegisterHotKey(HWND hwnd, int id, unsigned int mods, unsigned int vk)
{
    KeySym sym = keysym_of(vk);
    struct hotkey h;
    int i;
    if (sym == NoSymbol || !enter()) return 0;
    memset(&h, 0, sizeof h);
    h.hwnd = (Window)hwnd; h.id = id; h.mods = mods; h.vk = vk;
    h.code = XKeysymToKeycode(dpy, sym);
    h.mask = x_mask_of(mods);
    /* A combination is registered once, by whichever window asked first. */
    for (i = 0; i < n_hotkeys; i++)
        if (hotkeys[i].code == h.code && hotkeys[i].mask == h.mask) break;
    if (!h.code || i < n_hotkeys || n_hotkeys == MAX_HOTKEYS) { leave(); return 0; }
    grab(&h, 1);
    XSync(dpy, False);
    /* BadAccess: another client holds the combination. */
    if (trapped) { grab(&h, 0); leave(); return 0; }
    hotkeys[n_hotkeys++] = h;
    leave();
    return 1;
}

WINBOOL UnregisterHotKey(HWND hwnd, int id)
{
    int i, found = 0;
    if (!enter()) return 0;
    for (i = 0; i < n_hotkeys; i++)
        if (hotkeys[i].hwnd == (Window)hwnd && hotkeys[i].id == id)
        {
            grab(&hotkeys[i], 0);
            hotkeys[i] = hotkeys[--n_hotkeys];
            found = 1;
            break;
        }
    leave();
    return found;
}

/* ---------------- hooks ---------------- */
typedef LPARAM (*HOOKPROC)(int code, WPARAM w, LPARAM l);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { int32_t x, y; uint32_t mouseData, flags, time; uintptr_t dwExtraInfo; } MSLLHOOKSTRUCT;

/* The handle of a hook is its index + 1; a free slot has no proc. */
struct hook { int id; HOOKPROC proc; };
#define MAX_HOOKS 8
static struct hook hooks[MAX_HOOKS];

/* Keys that SendInput faked and RECORD has not reported yet, with their dwExtraInfo; one that is
 * not reported within a second is dropped. */
struct injected { KeyCode code; int down; uintptr_t extra; unsigned long when; };
#define MAX_INJECTED 64
static struct injected injected[MAX_INJECTED];
static int n_injected;

/* A thread records while there are hooks. */
static int recording;
static pthread_t record_thread;
/* The keys down before the event being reported, for GetAsyncKeyState on the hook thread. */
static char record_keys[32];

static unsigned long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (unsigned long)t.tv_sec * 1000 + (unsigned long)t.tv_nsec / 1000000;
}

static void drop_old_injected(void)
{
    int i = 0;
    while (i < n_injected)
        if (now_ms() - injected[i].when > 1000) memmove(&injected[i], &injected[i + 1], (--n_injected - i) * sizeof *injected);
        else i++;
}

/* The mouse message of an X button, and its mouseData; 0 for a wheel's release. */
static unsigned int mouse_msg(int down, unsigned int button, uint32_t *data)
{
    switch (button)
    {
    case 1: return down ? 0x201 : 0x202;
    case 3: return down ? 0x204 : 0x205;
    case 2: return down ? 0x207 : 0x208;
    case 4: case 5: *data = (uint32_t)((button == 4 ? 120 : -120) * 0x10000); return down ? 0x20A : 0;
    case 6: case 7: *data = (uint32_t)((button == 7 ? 120 : -120) * 0x10000); return down ? 0x20E : 0;
    case 8: case 9: *data = (button - 7) << 16; return down ? 0x20B : 0x20C;
    default: return 0;
    }
}

/* Calls the hook procs of one key or button event as Windows does, newest hook first. The procs
 * run on the RECORD thread, not on the thread that set the hook: HotkeyManager hands all it does
 * to the UI thread through its SynchronizationContext. What a proc returns is not used; X has
 * already delivered the event. */
static void report(xEvent *e)
{
    int type = e->u.u.type, down = type == KeyPress || type == ButtonPress, key = type == KeyPress || type == KeyRelease, i, n = 0;
    KeyCode code = e->u.u.detail;
    KBDLLHOOKSTRUCT k;
    MSLLHOOKSTRUCT m;
    HOOKPROC procs[MAX_HOOKS];
    WPARAM msg;
    memset(&k, 0, sizeof k);
    memset(&m, 0, sizeof m);
    if (!enter()) return;
    if (key)
    {
        msg = down ? WM_KEYDOWN : WM_KEYUP;
        k.vkCode = vk_of(XkbKeycodeToKeysym(dpy, code, 0, 0));
        k.time = e->u.keyButtonPointer.time;
        drop_old_injected();
        for (i = 0; i < n_injected && (injected[i].code != code || injected[i].down != down); i++) ;
        if (i < n_injected)
        {
            k.dwExtraInfo = injected[i].extra;
            memmove(&injected[i], &injected[i + 1], (--n_injected - i) * sizeof *injected);
        }
    }
    else
    {
        msg = mouse_msg(down, e->u.u.detail, &m.mouseData);
        m.x = e->u.keyButtonPointer.rootX;
        m.y = e->u.keyButtonPointer.rootY;
        m.time = e->u.keyButtonPointer.time;
    }
    for (i = MAX_HOOKS; i-- > 0; )
        if (hooks[i].proc && hooks[i].id == (key ? WH_KEYBOARD_LL : WH_MOUSE_LL)) procs[n++] = hooks[i].proc;
    leave();
    for (i = 0; msg && i < n; i++) procs[i](0, msg, key ? (LPARAM)&k : (LPARAM)&m);
    if (!key) return;
    if (down) record_keys[code / 8] |= (char)(1 << (code % 8));
    else record_keys[code / 8] &= (char)~(1 << (code % 8));
}

static void on_record(XPointer arg, XRecordInterceptData *d)
{
    (void)arg;
    if (d->category == XRecordFromServer && d->data_len * 4 >= sizeof(xEvent)) report((xEvent *)d->data);
    XRecordFreeData(d);
}

static int any_hook(void)
{
    int i;
    for (i = 0; i < MAX_HOOKS && !hooks[i].proc; i++) ;
    return i < MAX_HOOKS;
}

/* Records until no hook is left, then ends (Mono waits at exit for a thread that has called it). */
static void *recorder(void *arg)
{
    Display *d = XOpenDisplay(NULL);
    XRecordClientSpec all = XRecordAllClients;
    XRecordRange *range = NULL;
    XRecordContext ctx = 0;
    struct pollfd p;
    int major, minor, stop = 0;
    (void)arg;
    if (d && XRecordQueryVersion(d, &major, &minor) && (range = XRecordAllocRange()))
    {
        range->device_events.first = KeyPress;
        range->device_events.last = ButtonRelease;
        ctx = XRecordCreateContext(d, 0, &all, 1, &range, 1);
        XFree(range);
    }
    if (ctx && XRecordEnableContextAsync(d, ctx, on_record, NULL))
    {
        p.fd = ConnectionNumber(d);
        p.events = POLLIN;
        while (!stop)
        {
            poll(&p, 1, 250);
            XRecordProcessReplies(d);
            pthread_mutex_lock(&lk);
            if (!any_hook()) { recording = 0; stop = 1; }
            pthread_mutex_unlock(&lk);
        }
        /* The server takes no request on this connection until another one ends the context. */
        if (enter())
        {
            XRecordDisableContext(dpy, ctx);
            leave();
        }
        XRecordFreeContext(d, ctx);
    }
    else
    {
        pthread_mutex_lock(&lk);
        recording = 0;
        pthread_mutex_unlock(&lk);
    }
    if (d) XCloseDisplay(d);
    return NULL;
}

void *SetWindowsHookExA(int id, void *proc, void *mod, unsigned int thread)
{
    int i;
    (void)mod; (void)thread;
    if (!proc || !enter()) return NULL;
    for (i = 0; i < MAX_HOOKS && hooks[i].proc; i++) ;
    if (i < MAX_HOOKS)
    {
        hooks[i].id = id;
        hooks[i].proc = (HOOKPROC)proc;
        if (!recording && pthread_create(&record_thread, NULL, recorder, NULL) == 0)
        {
            recording = 1;
            pthread_detach(record_thread);
        }
    }
    leave();
    return i < MAX_HOOKS ? (void *)(uintptr_t)(i + 1) : NULL;
}

void *SetWindowsHookExW(int id, void *proc, void *mod, unsigned int thread)
{
    return SetWindowsHookExA(id, proc, mod, thread);
}

WINBOOL UnhookWindowsHookEx(void *hook)
{
    uintptr_t i = (uintptr_t)hook - 1;
    int found = 0;
    if (i >= MAX_HOOKS || !enter()) return 0;
    found = hooks[i].proc != NULL;
    hooks[i].proc = NULL;
    leave();
    return found;
}

LPARAM CallNextHookEx(void *hook, int code, WPARAM w, LPARAM l)
{
    (void)hook; (void)code; (void)w; (void)l;
    return 0;
}

WINBOOL ReleaseCapture(void) { return 1; }

/* ---------------- input ---------------- */
short GetAsyncKeyState(int vk)
{
    KeySym syms[2] = { keysym_of((unsigned int)vk), NoSymbol };
    char keys[32];
    int i, down = 0;
    if (vk == 0x10) syms[1] = XK_Shift_R;
    else if (vk == 0x11) syms[1] = XK_Control_R;
    else if (vk == 0x12) syms[1] = XK_Alt_R;
    if (syms[0] == NoSymbol || !enter()) return 0;
    /* Windows holds the input back while a hook runs, so there the keys are those before the
     * reported event, not the display's, which may be further on. */
    if (pthread_equal(pthread_self(), record_thread)) memcpy(keys, record_keys, sizeof keys);
    else XQueryKeymap(dpy, keys);
    for (i = 0; i < 2; i++)
    {
        KeyCode c = syms[i] == NoSymbol ? 0 : XKeysymToKeycode(dpy, syms[i]);
        if (c && (keys[c / 8] & (1 << (c % 8)))) down = 1;
    }
    leave();
    return down ? (short)0x8000 : 0;
}

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

/* Keyboard inputs go to the focused window through XTest; each key is remembered with its
 * dwExtraInfo until RECORD reports it to the hooks. */
unsigned int SendInput(unsigned int n, INPUT *in, int size)
{
    unsigned int i, sent = 0;
    if (size != (int)sizeof(INPUT) || !enter()) return 0;
    for (i = 0; i < n; i++)
    {
        KeySym sym;
        KeyCode code;
        if (in[i].type != INPUT_KEYBOARD || (in[i].u.ki.dwFlags & KEYEVENTF_UNICODE)) continue;
        sym = keysym_of(in[i].u.ki.wVk);
        code = sym == NoSymbol ? 0 : XKeysymToKeycode(dpy, sym);
        if (!code) continue;
        drop_old_injected();
        if (n_injected < MAX_INJECTED)
        {
            struct injected j = { code, !(in[i].u.ki.dwFlags & KEYEVENTF_KEYUP), in[i].u.ki.dwExtraInfo, now_ms() };
            injected[n_injected++] = j;
        }
        XTestFakeKeyEvent(dpy, code, !(in[i].u.ki.dwFlags & KEYEVENTF_KEYUP), CurrentTime);
        sent++;
    }
    leave();
    return sent;
}

/* ---------------- messages ---------------- */
/* The same name gives the same id in every process, in the range Windows uses (0xC000-0xFFFF). */
unsigned int RegisterWindowMessageW(const WCHAR *name)
{
    char buf[1024];
    size_t o = 0;
    Atom a;
    if (!name || !*name) return 0;
    for (; *name && o + 4 < sizeof buf; name++)
    {
        unsigned int c = *name;
        if (c < 0x80) buf[o++] = (char)c;
        else if (c < 0x800) { buf[o++] = (char)(0xC0 | (c >> 6)); buf[o++] = (char)(0x80 | (c & 0x3F)); }
        else { buf[o++] = (char)(0xE0 | (c >> 12)); buf[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); buf[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    buf[o] = 0;
    if (!enter()) return 0;
    a = XInternAtom(dpy, buf, False);
    leave();
    return 0xC000 | (unsigned int)(a & 0x3FFF);
}

WINBOOL PostMessageA(HWND hwnd, unsigned int msg, WPARAM w, LPARAM l)
{
    if (!enter()) return 0;
    if ((uintptr_t)hwnd == HWND_BROADCAST) broadcast(msg, w, l);
    else post((Window)hwnd, (Window)hwnd, msg, w, l);
    return leave() == 0;
}

WINBOOL PostMessageW(HWND hwnd, unsigned int msg, WPARAM w, LPARAM l) { return PostMessageA(hwnd, msg, w, l); }

/* Posted, not sent: the call returns before the window has handled it, and returns 0. */
LPARAM SendMessageA(HWND hwnd, unsigned int msg, WPARAM w, LPARAM l)
{
    PostMessageA(hwnd, msg, w, l);
    return 0;
}

LPARAM SendMessageW(HWND hwnd, unsigned int msg, WPARAM w, LPARAM l) { return SendMessageA(hwnd, msg, w, l); }

/* ---------------- windows ---------------- */
/* The HWND of the top-level window that has the keyboard focus. */
HWND GetForegroundWindow(void)
{
    Window f = 0;
    int revert;
    if (!enter()) return NULL;
    XGetInputFocus(dpy, &f, &revert);
    if (f == None || f == PointerRoot || f == root) f = 0;
    if (f) f = hwnd_of_top(toplevel(f));
    if (leave()) f = 0;
    return (HWND)f;
}

WINBOOL SetForegroundWindow(HWND hwnd)
{
    Window top;
    if (!hwnd || !enter()) return 0;
    top = toplevel((Window)hwnd);
    if (top)
    {
        if (wm_active())
        {
            XEvent ev;
            memset(&ev, 0, sizeof ev);
            ev.xclient.type = ClientMessage;
            ev.xclient.window = top;
            ev.xclient.message_type = a_active;
            ev.xclient.format = 32;
            ev.xclient.data.l[0] = 2;
            ev.xclient.data.l[1] = CurrentTime;
            XSendEvent(dpy, root, False, SubstructureRedirectMask | SubstructureNotifyMask, &ev);
        }
        XRaiseWindow(dpy, top);
        if (viewable(top)) XSetInputFocus(dpy, top, RevertToParent, CurrentTime);
        else
        {
            /* Shown but not mapped yet: the focus follows on MapNotify. */
            pending_focus = top;
            XSelectInput(dpy, top, StructureNotifyMask);
        }
    }
    return leave() == 0 && top;
}

WINBOOL BringWindowToTop(HWND hwnd)
{
    Window top;
    if (!hwnd || !enter()) return 0;
    top = toplevel((Window)hwnd);
    if (top) XRaiseWindow(dpy, top);
    return leave() == 0 && top;
}

WINBOOL IsIconic(HWND hwnd)
{
    Window top;
    Atom type; int fmt; unsigned long n, after; unsigned char *data = NULL;
    int iconic = 0;
    if (!hwnd || !enter()) return 0;
    top = toplevel((Window)hwnd);
    if (top && XGetWindowProperty(dpy, top, a_wm_state, 0, 2, False, a_wm_state, &type, &fmt, &n, &after, &data) == Success
        && type == a_wm_state && n >= 1 && fmt == 32)
        iconic = ((long *)data)[0] == IconicState;
    if (data) XFree(data);
    leave();
    return iconic;
}

WINBOOL ShowWindow(HWND hwnd, int cmd)
{
    Window top;
    int was = 0;
    if (!hwnd || !enter()) return 0;
    top = toplevel((Window)hwnd);
    if (top)
    {
        was = viewable(top);
        if (cmd == SW_HIDE) XUnmapWindow(dpy, top);
        else XMapRaised(dpy, top);
    }
    leave();
    return was;
}

WINBOOL AttachThreadInput(unsigned int a, unsigned int b, WINBOOL attach)
{
    (void)a; (void)b; (void)attach;
    return 1;
}

/* The process id of the client that created the window, from the X-Resource extension. */
static unsigned int pid_of(Window w)
{
    xXResQueryClientIdsReq *req;
    xXResQueryClientIdsReply rep;
    long spec[2];
    unsigned int pid = 0;
    if (!xres_opcode || !w) return 0;
    LockDisplay(dpy);
    GetReq(XResQueryClientIds, req);
    req->reqType = xres_opcode;
    req->XResReqType = X_XResQueryClientIds;
    req->numSpecs = 1;
    req->length += sz_xXResClientIdSpec >> 2;
    spec[0] = (long)w;
    spec[1] = X_XResLocalClientPIDMask;
    Data32(dpy, spec, sz_xXResClientIdSpec);
    if (_XReply(dpy, (xReply *)&rep, 0, xFalse))
    {
        unsigned long len = (unsigned long)rep.length * 4;
        if (len > 0 && len < 4096)
        {
            CARD32 *v = malloc(len);
            if (v)
            {
                _XRead(dpy, (char *)v, (long)len);
                /* spec (client, mask), length, then the value */
                if (rep.numIds >= 1 && len >= 16 && (v[1] & X_XResLocalClientPIDMask)) pid = v[3];
                free(v);
            }
        }
        else if (len) _XEatData(dpy, len);
    }
    UnlockDisplay(dpy);
    SyncHandle();
    return pid;
}

/* There is no thread of another process to name here, so the thread id is the process id. */
unsigned int GetWindowThreadProcessId(HWND hwnd, unsigned int *pid)
{
    unsigned int p = 0;
    if (hwnd && enter())
    {
        p = pid_of((Window)hwnd);
        if (leave()) p = 0;
    }
    if (pid) *pid = p;
    return p;
}

HWND GetAncestor(HWND hwnd, unsigned int flags)
{
    Window w = (Window)hwnd, r = 0;
    if (!hwnd || !enter()) return NULL;
    if (flags == GA_PARENT)
    {
        Window parent, *kids; unsigned int n;
        if (children_of(w, &parent, &kids, &n)) r = parent;
        if (kids) XFree(kids);
    }
    else if (flags == GA_ROOT || flags == GA_ROOTOWNER) r = hwnd_of_top(toplevel(w));
    if (leave()) r = 0;
    return (HWND)r;
}

/* The class of the window's top-level (WM_CLASS), as UTF-16. */
int GetClassNameW(HWND hwnd, WCHAR *buf, int max)
{
    XClassHint hint = { NULL, NULL };
    int n = 0;
    Window top;
    if (!hwnd || !buf || max <= 0 || !enter()) return 0;
    top = toplevel((Window)hwnd);
    if (top && XGetClassHint(dpy, top, &hint) && hint.res_class)
        for (; hint.res_class[n] && n < max - 1; n++) buf[n] = (unsigned char)hint.res_class[n];
    buf[n] = 0;
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    if (leave()) { n = 0; buf[0] = 0; }
    return n;
}
