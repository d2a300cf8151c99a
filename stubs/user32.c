/* Stand-in for ViewerForm's Windows calls (user32.dll, kernel32.dll) on X11 under Mono, loaded with
 * LD_PRELOAD. The keyboard hook is fed every key on the display, read with X RECORD on its own thread. */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/Xproto.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

typedef intptr_t (*HookProc)(int code, intptr_t msg, void *info);
typedef struct { uint32_t vkCode, scanCode, flags, time; void *extra; } KBDLLHOOKSTRUCT;

/* Each hook has its own feed thread, ended by unhooking: Mono waits at exit for the threads that called it. */
typedef struct { HookProc proc; Display *ctl, *keymap; XRecordContext ctx; } Hook;

/* X keysym -> Windows virtual-key code, with the extended-key flag. */
static const struct { KeySym sym; uint32_t vk, ext; } keys[] = {
    { XK_Return, 0x0D, 0 }, { XK_Escape, 0x1B, 0 }, { XK_BackSpace, 0x08, 0 }, { XK_Tab, 0x09, 0 },
    { XK_space, 0x20, 0 }, { XK_Delete, 0x2E, 1 }, { XK_Left, 0x25, 1 }, { XK_Up, 0x26, 1 },
    { XK_Right, 0x27, 1 }, { XK_Down, 0x28, 1 }, { XK_Shift_L, 0xA0, 0 }, { XK_Shift_R, 0xA1, 0 },
    { XK_Control_L, 0xA2, 0 }, { XK_Control_R, 0xA3, 1 }, { XK_Alt_L, 0xA4, 0 }, { XK_Alt_R, 0xA5, 1 },
};

static uint32_t VirtualKey(KeySym s, uint32_t *ext)
{
    *ext = 0;
    if (s >= XK_a && s <= XK_z) return (uint32_t)(s - XK_a + 'A');
    if (s >= XK_0 && s <= XK_9) return (uint32_t)(s - XK_0 + '0');
    if (s >= XK_F1 && s <= XK_F12) return (uint32_t)(s - XK_F1 + 0x70);
    for (unsigned i = 0; i < sizeof keys / sizeof keys[0]; i++)
        if (keys[i].sym == s) { *ext = keys[i].ext; return keys[i].vk; }
    return 0;
}

static void Intercept(XPointer arg, XRecordInterceptData *d)
{
    Hook *h = (Hook *)arg;
    xEvent *e = (xEvent *)d->data;
    if (d->category == XRecordFromServer) {
        uint8_t keycode = e->u.u.detail;
        KBDLLHOOKSTRUCT k = { 0, keycode - 8u, 0, e->u.keyButtonPointer.time, 0 };
        k.vkCode = VirtualKey(XkbKeycodeToKeysym(h->keymap, keycode, 0, 0), &k.flags);
        if (k.vkCode) h->proc(0, e->u.u.type == KeyPress ? 0x100 : 0x101, &k);
    }
    XRecordFreeData(d);
}

static void *Feed(void *arg)
{
    Hook *h = (Hook *)arg;
    Display *data = XOpenDisplay(NULL);
    XRecordEnableContext(data, h->ctx, Intercept, (XPointer)h);   /* until unhooked */
    XCloseDisplay(data);
    XCloseDisplay(h->keymap);
    free(h);
    return NULL;
}

void *GetModuleHandleW(const void *name) { return (void *)1; }

void *SetWindowsHookEx(int id, HookProc fn, void *module, uint32_t thread)
{
    Hook *h = calloc(1, sizeof *h);
    XRecordRange *r = XRecordAllocRange();
    XRecordClientSpec all = XRecordAllClients;
    pthread_t feed;
    h->proc = fn;
    h->ctl = XOpenDisplay(NULL);
    h->keymap = XOpenDisplay(NULL);
    r->device_events.first = KeyPress;
    r->device_events.last = KeyRelease;
    h->ctx = XRecordCreateContext(h->ctl, 0, &all, 1, &r, 1);
    XFree(r);
    XSync(h->ctl, False);
    pthread_create(&feed, NULL, Feed, h);
    pthread_detach(feed);
    return h;
}

int UnhookWindowsHookEx(void *hook)
{
    Hook *h = (Hook *)hook;
    Display *ctl = h->ctl;   /* h is freed by the feed thread once the context is disabled */
    XRecordContext ctx = h->ctx;
    XRecordDisableContext(ctl, ctx);
    XRecordFreeContext(ctl, ctx);
    XCloseDisplay(ctl);
    return 1;
}
intptr_t CallNextHookEx(void *h, int code, intptr_t msg, void *info) { return 0; }

/* The top-level window with the focus, or under the pointer while the focus follows it (Xvfb with no
 * window manager): the one with WM_STATE, else the root's child. Mono's Form.Handle is its first child. */
void *GetForegroundWindow(void)
{
    Display *d = XOpenDisplay(NULL);
    Window root = DefaultRootWindow(d), w, r, parent, *children;
    Atom managed = XInternAtom(d, "WM_STATE", False), type = None;
    int revert, i;
    unsigned n, u;
    unsigned long items, left;
    unsigned char *prop = NULL;
    XGetInputFocus(d, &w, &revert);
    if (w == None || w == PointerRoot)
        XQueryPointer(d, root, &r, &w, &i, &i, &i, &i, &u);
    while (w != None && XQueryTree(d, w, &r, &parent, &children, &n) && parent != root) {
        XFree(children);
        XGetWindowProperty(d, w, managed, 0, 0, False, AnyPropertyType, &type, &i, &items, &left, &prop);
        XFree(prop);
        if (type != None) break;
        w = parent;
    }
    if (w != None && XQueryTree(d, w, &r, &parent, &children, &n)) {
        if (n) w = children[0];
        XFree(children);
    }
    XCloseDisplay(d);
    return (void *)w;
}
