/*
 * Stand-in for user32's hotkey service (RegisterHotKey), for Mono on Linux, in the same library as
 * screens.c (libuser32.so). Each registration grabs its key on the X root window through a
 * connection of its own, and a thread posts WM_HOTKEY, with wParam = the registration id, to the
 * registering window on every press: Mono's X11 driver turns a ClientMessage of type
 * _SWF_PostMessageAtom into a posted message.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

#define WM_HOTKEY 0x0312
#define MOD_ALT 1
#define MOD_CONTROL 2
#define MOD_SHIFT 4
#define VK_PRIOR 0x21
#define VK_NEXT 0x22

typedef struct {
    Display *dpy;
    Window target;
    Atom post;
    int id;
    unsigned keycode;
    long lparam;
} HotKey;

static int grab_failed;

static int on_error(Display *dpy, XErrorEvent *e) {
    grab_failed = 1;
    return 0;
}

static void *wait_keys(void *arg) {
    HotKey *k = arg;
    XEvent ev;
    for (;;) {
        XNextEvent(k->dpy, &ev);
        if (ev.type != KeyPress || ev.xkey.keycode != k->keycode) continue;
        XEvent msg = { 0 };
        msg.xclient.type = ClientMessage;
        msg.xclient.window = k->target;
        msg.xclient.message_type = k->post;
        msg.xclient.format = 32;
        msg.xclient.data.l[0] = (long)k->target;
        msg.xclient.data.l[1] = WM_HOTKEY;
        msg.xclient.data.l[2] = k->id;
        msg.xclient.data.l[3] = k->lparam;
        XSendEvent(k->dpy, k->target, False, NoEventMask, &msg);
        XFlush(k->dpy);
    }
    return NULL;
}

/* Returns FALSE for a key other than PageUp or PageDown, without a display, or when another client
   holds the combination. */
int32_t RegisterHotKey(void *hwnd, int32_t id, uint32_t mod, uint32_t vk) {
    static const unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    KeySym sym = vk == VK_PRIOR ? XK_Prior : vk == VK_NEXT ? XK_Next : NoSymbol;
    unsigned mask = (mod & MOD_ALT ? Mod1Mask : 0) | (mod & MOD_CONTROL ? ControlMask : 0) | (mod & MOD_SHIFT ? ShiftMask : 0);
    Display *dpy;
    pthread_t thread;
    if (sym == NoSymbol || !(dpy = XOpenDisplay(NULL))) return 0;

    HotKey *k = calloc(1, sizeof *k);
    k->dpy = dpy;
    k->target = (Window)(uintptr_t)hwnd;
    k->post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    k->id = id;
    k->keycode = XKeysymToKeycode(dpy, sym);
    k->lparam = (long)(vk << 16 | (mod & 0xFFFF & ~0x4000u));

    grab_failed = 0;
    XErrorHandler old = XSetErrorHandler(on_error);
    for (int i = 0; i < 4; i++) {
        XGrabKey(dpy, k->keycode, mask | locks[i], DefaultRootWindow(dpy), True, GrabModeAsync, GrabModeAsync);
    }
    XSync(dpy, False);
    XSetErrorHandler(old);
    if (grab_failed || pthread_create(&thread, NULL, wait_keys, k) != 0) {
        XCloseDisplay(dpy);
        free(k);
        return 0;
    }
    pthread_detach(thread);
    return 1;
}
