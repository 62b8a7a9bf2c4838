/* Stands in for the Windows user32.dll and gdi32.dll calls the programs make (the OS is not here):
 * GetForegroundWindow, SetForegroundWindow, GetWindowRect, FindWindow, PostMessage and GetDeviceCaps,
 * done over Xlib. A window handle is an X window id. Built as libuser32.so beside each exe. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <string.h>
#include <stdint.h>

#define WM_CLOSE 0x0010
#define VERTRES 10
#define DESKTOPVERTRES 117

typedef struct { int32_t left, top, right, bottom; } RECT;

static int ignore_errors(Display *display, XErrorEvent *error) { return 0; }

static XErrorHandler previous_handler;

/* Each call opens its own connection, so calls from any thread do not share one. Xlib's own error
 * handler would end the process on a handle that is no window: errors are ignored until the close,
 * which gives the process's handler back. */
static Display *open_display(void)
{
    Display *display = XOpenDisplay(NULL);
    if (display)
        previous_handler = XSetErrorHandler(ignore_errors);
    return display;
}

static void close_display(Display *display)
{
    XSync(display, False);
    XSetErrorHandler(previous_handler);
    XCloseDisplay(display);
}

intptr_t GetForegroundWindow(void)
{
    Display *display = open_display();
    if (!display)
        return 0;
    Window focus;
    int revert;
    XGetInputFocus(display, &focus, &revert);
    if (focus == None || focus == PointerRoot)
        focus = DefaultRootWindow(display);
    close_display(display);
    return (intptr_t)focus;
}

int SetForegroundWindow(intptr_t hWnd)
{
    Display *display = open_display();
    if (!display)
        return 0;
    XWindowAttributes attributes;
    int ok = hWnd != 0 && XGetWindowAttributes(display, (Window)hWnd, &attributes) && attributes.map_state == IsViewable;
    if (ok)
    {
        XRaiseWindow(display, (Window)hWnd);
        XSetInputFocus(display, (Window)hWnd, RevertToParent, CurrentTime);
    }
    close_display(display);
    return ok;
}

int GetWindowRect(intptr_t hWnd, RECT *rect)
{
    Display *display = open_display();
    if (!display)
        return 0;
    XWindowAttributes attributes;
    Window child;
    int x, y;
    int ok = hWnd != 0 && XGetWindowAttributes(display, (Window)hWnd, &attributes)
        && XTranslateCoordinates(display, (Window)hWnd, attributes.root, 0, 0, &x, &y, &child);
    if (ok)
    {
        rect->left = x;
        rect->top = y;
        rect->right = x + attributes.width;
        rect->bottom = y + attributes.height;
    }
    close_display(display);
    return ok;
}

/* Depth-first under the root, so a window manager's frames are looked through. */
static Window find_by_title(Display *display, Window window, const char *title)
{
    char *name = NULL;
    int found = XFetchName(display, window, &name) && name && strcmp(name, title) == 0;
    if (name)
        XFree(name);
    if (found)
        return window;
    Window root, parent, *children = NULL, result = 0;
    unsigned int count = 0;
    if (XQueryTree(display, window, &root, &parent, &children, &count))
        for (unsigned int i = count; i-- > 0 && !result;) /* topmost first */
            result = find_by_title(display, children[i], title);
    if (children)
        XFree(children);
    return result;
}

/* The class name is not looked at; the title must match exactly. */
intptr_t FindWindow(const char *className, const char *windowName)
{
    if (!windowName)
        return 0;
    Display *display = open_display();
    if (!display)
        return 0;
    Window found = find_by_title(display, DefaultRootWindow(display), windowName);
    close_display(display);
    return (intptr_t)found;
}

/* Only WM_CLOSE has an X meaning here: it asks the window to close as a window manager would. */
int PostMessage(intptr_t hWnd, uint32_t msg, int wParam, int lParam)
{
    if (msg != WM_CLOSE)
        return 0;
    Display *display = open_display();
    if (!display)
        return 0;
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)hWnd;
    event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = XInternAtom(display, "WM_DELETE_WINDOW", False);
    event.xclient.data.l[1] = CurrentTime;
    int ok = XSendEvent(display, (Window)hWnd, False, NoEventMask, &event) != 0;
    close_display(display);
    return ok;
}

/* X scales nothing: the logical and the physical height are both the screen's height. */
int GetDeviceCaps(intptr_t hdc, int index)
{
    Display *display = open_display();
    if (!display)
        return 0;
    int height = DisplayHeight(display, DefaultScreen(display));
    close_display(display);
    return index == VERTRES || index == DESKTOPVERTRES ? height : 0;
}
