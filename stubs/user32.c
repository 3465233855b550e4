/* Stand-in for the user32, kernel32 and dwmapi exports that Native calls, for Mono on X11.
 * RegisterHotKey grabs the key on the root window and posts WM_HOTKEY through Mono's
 * _SWF_PostMessageAtom client message; the rest report no keys down, no input sent, no
 * clipboard change and no foreground window. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

#define MOD_ALT 1
#define MOD_CONTROL 2
#define MOD_SHIFT 4
#define WM_HOTKEY 0x0312

struct grab {
    intptr_t window;
    int id;
    Display *display;
    unsigned int modifiers, mask;
    int keycode;
    unsigned int vk;
    volatile int stop;
    pthread_t thread;
    struct grab *next;
};

static struct grab *grabs;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int refused;

/* Lock and NumLock change the state X reports, so each grab covers them too. */
static const unsigned int extra[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static int on_error(Display *display, XErrorEvent *error)
{
    if (error->error_code == BadAccess) refused = 1;
    return 0;
}

static void post(struct grab *g)
{
    XEvent event = { 0 };
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)g->window;
    event.xclient.message_type = XInternAtom(g->display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = g->window;
    event.xclient.data.l[1] = WM_HOTKEY;
    event.xclient.data.l[2] = g->id;
    event.xclient.data.l[3] = (long)((g->vk << 16) | (g->modifiers & 7));
    XSendEvent(g->display, (Window)g->window, False, NoEventMask, &event);
    XFlush(g->display);
}

static void *watch(void *argument)
{
    struct grab *g = argument;
    while (!g->stop) {
        while (XPending(g->display)) {
            XEvent event;
            XNextEvent(g->display, &event);
            if (event.type == KeyPress) post(g);
        }
        usleep(20000);
    }
    return NULL;
}

static void ungrab(struct grab *g)
{
    for (int i = 0; i < 4; i++) XUngrabKey(g->display, g->keycode, g->mask | extra[i], DefaultRootWindow(g->display));
    XCloseDisplay(g->display);
    free(g);
}

int RegisterHotKey(intptr_t window, int id, unsigned int modifiers, unsigned int vk)
{
    Display *display = XOpenDisplay(NULL);
    if (!display) return 0;
    struct grab *g = calloc(1, sizeof *g);
    unsigned int mask = (modifiers & MOD_ALT ? Mod1Mask : 0) | (modifiers & MOD_CONTROL ? ControlMask : 0) | (modifiers & MOD_SHIFT ? ShiftMask : 0);
    *g = (struct grab){ .window = window, .id = id, .display = display, .modifiers = modifiers, .mask = mask, .vk = vk,
                        .keycode = XKeysymToKeycode(display, vk >= 'A' && vk <= 'Z' ? XK_a + vk - 'A' : vk) };
    pthread_mutex_lock(&lock);
    refused = 0;
    XErrorHandler previous = XSetErrorHandler(on_error);
    for (int i = 0; i < 4; i++) XGrabKey(display, g->keycode, mask | extra[i], DefaultRootWindow(display), False, GrabModeAsync, GrabModeAsync);
    XSync(display, False);
    XSetErrorHandler(previous);
    int ok = !refused;
    if (ok) { g->next = grabs; grabs = g; pthread_create(&g->thread, NULL, watch, g); }
    pthread_mutex_unlock(&lock);
    if (!ok) ungrab(g);
    return ok;
}

int UnregisterHotKey(intptr_t window, int id)
{
    pthread_mutex_lock(&lock);
    struct grab **link = &grabs;
    while (*link && ((*link)->window != window || (*link)->id != id)) link = &(*link)->next;
    struct grab *g = *link;
    if (g) *link = g->next;
    pthread_mutex_unlock(&lock);
    if (!g) return 0;
    g->stop = 1;
    pthread_join(g->thread, NULL);
    ungrab(g);
    return 1;
}

short GetAsyncKeyState(int vk) { return 0; }
unsigned int SendInput(unsigned int count, void *inputs, int size) { return 0; }
unsigned int GetClipboardSequenceNumber(void) { return 0; }
intptr_t GetForegroundWindow(void) { return 0; }
unsigned int GetWindowThreadProcessId(intptr_t window, unsigned int *process) { if (process) *process = 0; return 0; }
int SetWindowDisplayAffinity(intptr_t window, unsigned int affinity) { return 1; }
int SetForegroundWindow(intptr_t window) { return 1; }
int AttachThreadInput(unsigned int attach, unsigned int to, int join) { return 1; }
unsigned int GetCurrentThreadId(void) { return (unsigned int)gettid(); }
int DwmSetWindowAttribute(intptr_t window, int attribute, void *value, int size) { return 0; }
