/* Stand-in for the Windows user32.dll calls that DesktopShell's NativeMethods declares, for Mono
 * on X11. PhaseXDesktop.csproj builds it into libuser32.so beside PhaseXDesktop.exe, where Mono
 * resolves [DllImport("user32.dll")] to it. A window handle is an X window id on the display
 * named by DISPLAY; each function does its work there. */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>

#define GWL_STYLE (-16)
#define GWL_EXSTYLE (-20)
#define SW_HIDE 0
#define SWP_SHOWWINDOW 0x0040
#define STYLE_TABLE_SIZE 64

typedef int (*EnumWindowsProc)(intptr_t window, intptr_t parameter);

static Display *display;
static XErrorHandler previous_handler;
static int last_error;

/* X11 has no window styles: GWL_STYLE and GWL_EXSTYLE are kept here, a slot per window. */
static struct { intptr_t window; intptr_t style[2]; } styles[STYLE_TABLE_SIZE];

/* A window that closed gives BadWindow: recorded, so that the shell goes on. */
static int record_error(Display *d, XErrorEvent *error)
{
    if (d != display && previous_handler) return previous_handler(d, error);
    last_error = error->error_code;
    return 0;
}

static Display *x(void)
{
    if (!display && (display = XOpenDisplay(NULL)) != NULL)
        previous_handler = XSetErrorHandler(record_error);
    return display;
}

int EnumWindows(EnumWindowsProc callback, intptr_t parameter)
{
    Display *d = x();
    Window root, parent, *children = NULL;
    unsigned int count, i;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count)) return 0;
    for (i = count; i > 0 && callback((intptr_t)children[i - 1], parameter); i--) /* topmost first */;
    if (children) XFree(children);
    return 1;
}

uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process_id)
{
    Display *d = x();
    XResClientIdSpec spec;
    XResClientIdValue *ids = NULL;
    long count = 0, i;
    pid_t pid = -1;
    spec.client = (XID)window;
    spec.mask = XRES_CLIENT_ID_PID_MASK;
    if (d && XResQueryClientIds(d, 1, &spec, &count, &ids) == Success) {
        for (i = 0; i < count && pid == -1; i++) pid = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(count, ids);
    }
    if (pid == -1) pid = 0;
    if (process_id) *process_id = (uint32_t)pid;
    return (uint32_t)pid; /* no thread ids on X: the process id stands for it */
}

int GetWindowText(intptr_t window, uint16_t *text, int maximum_count)
{
    Display *d = x();
    char *name = NULL;
    int n = 0;
    if (maximum_count <= 0) return 0;
    if (d && window && XFetchName(d, (Window)window, &name) && name) {
        for (; name[n] && n < maximum_count - 1; n++) text[n] = (unsigned char)name[n];
        XFree(name);
    }
    text[n] = 0;
    return n;
}

int IsWindow(intptr_t window)
{
    Display *d = x();
    XWindowAttributes attributes;
    return d && window && XGetWindowAttributes(d, (Window)window, &attributes);
}

int IsWindowVisible(intptr_t window)
{
    Display *d = x();
    XWindowAttributes attributes;
    return d && window && XGetWindowAttributes(d, (Window)window, &attributes) &&
        attributes.map_state == IsViewable;
}

intptr_t GetParent(intptr_t window)
{
    Display *d = x();
    Window root, parent = 0, *children = NULL;
    unsigned int count;
    if (!d || !window || !XQueryTree(d, (Window)window, &root, &parent, &children, &count)) return 0;
    if (children) XFree(children);
    return parent == root ? 0 : (intptr_t)parent;
}

intptr_t SetParent(intptr_t child, intptr_t new_parent)
{
    Display *d = x();
    intptr_t previous = GetParent(child);
    if (!d) return 0;
    XReparentWindow(d, (Window)child, new_parent ? (Window)new_parent : DefaultRootWindow(d), 0, 0);
    XFlush(d);
    return previous;
}

int MoveWindow(intptr_t window, int left, int top, int width, int height, int repaint)
{
    Display *d = x();
    if (!d) return 0;
    XMoveResizeWindow(d, (Window)window, left, top, (unsigned int)width, (unsigned int)height);
    XFlush(d);
    return 1;
}

int SetWindowPos(intptr_t window, intptr_t insert_after, int left, int top, int width, int height, unsigned int flags)
{
    Display *d = x();
    if (!d) return 0;
    XMoveResizeWindow(d, (Window)window, left, top, (unsigned int)width, (unsigned int)height);
    if (flags & SWP_SHOWWINDOW) XMapWindow(d, (Window)window);
    XFlush(d);
    return 1;
}

int ShowWindow(intptr_t window, int command)
{
    Display *d = x();
    int was_visible = IsWindowVisible(window);
    if (!d) return 0;
    if (command == SW_HIDE) XUnmapWindow(d, (Window)window);
    else XMapRaised(d, (Window)window);
    XFlush(d);
    return was_visible;
}

static intptr_t *style_slot(intptr_t window, int index, int create)
{
    int which = index == GWL_STYLE ? 0 : index == GWL_EXSTYLE ? 1 : -1;
    unsigned int slot = (unsigned int)((uintptr_t)window % STYLE_TABLE_SIZE);
    if (which < 0 || !window) return NULL;
    if (styles[slot].window != window) {
        if (!create) return NULL;
        memset(&styles[slot], 0, sizeof styles[slot]);
        styles[slot].window = window;
    }
    return &styles[slot].style[which];
}

intptr_t GetWindowLongPtr(intptr_t window, int index)
{
    intptr_t *value = style_slot(window, index, 0);
    return value ? *value : 0;
}

intptr_t SetWindowLongPtr(intptr_t window, int index, intptr_t new_value)
{
    intptr_t *value = style_slot(window, index, 1), previous;
    if (!value) return 0;
    previous = *value;
    *value = new_value;
    return previous;
}
