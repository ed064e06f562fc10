/* Stand-in for coredll.dll, the Windows CE calls the programs make: the power source is the file ac
   of DEVICE_DIR (device.h); windows are the top-level windows of the X display. */
#include <string.h>
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>
#include "device.h"

static Display *display;

static int ignore_error(Display *d, XErrorEvent *e) { return 0; }

/* No X error ends the program while other programs' windows are looked at: one may be gone by then. */
static XErrorHandler begin(void)
{
    if (!display)
        display = XOpenDisplay(NULL);
    return XSetErrorHandler(ignore_error);
}

static void end(XErrorHandler old)
{
    if (display)
        XSync(display, False);
    XSetErrorHandler(old);
}

/* The top-level windows, bottom to top. */
static unsigned int top_level(Window **children)
{
    Window root, parent;
    unsigned int count = 0;
    *children = NULL;
    if (!display || !XQueryTree(display, DefaultRootWindow(display), &root, &parent, children, &count))
        count = 0;
    return count;
}

int GetSystemPowerStatusEx2(unsigned char *status, int length, int update)
{
    status[0] = (unsigned char)device_read("ac", 0);
    return length;
}

void *FindWindow(void *windowClass, const char *title)
{
    Window *children, found = 0;
    XErrorHandler old = begin();
    unsigned int count = top_level(&children), i;
    for (i = 0; i < count && !found; i++)
    {
        char *name = NULL;
        if (XFetchName(display, children[i], &name) && name)
        {
            if (strcmp(name, title) == 0)
                found = children[i];
            XFree(name);
        }
    }
    if (children)
        XFree(children);
    end(old);
    return (void *)(uintptr_t)found;
}

void *GetForegroundWindow(void)
{
    Window *children, found = 0;
    XErrorHandler old = begin();
    unsigned int count = top_level(&children), i;
    for (i = count; i > 0 && !found; i--)
    {
        XWindowAttributes attributes;
        if (XGetWindowAttributes(display, children[i - 1], &attributes) && attributes.map_state == IsViewable)
            found = children[i - 1];
    }
    if (children)
        XFree(children);
    end(old);
    return (void *)(uintptr_t)found;
}

int GetWindowText(void *window, char *text, int size)
{
    XErrorHandler old = begin();
    char *name = NULL;
    text[0] = 0;
    if (display && window && XFetchName(display, (Window)(uintptr_t)window, &name) && name)
    {
        strncpy(text, name, size - 1);
        text[size - 1] = 0;
        XFree(name);
    }
    end(old);
    return (int)strlen(text);
}

int GetWindowThreadProcessId(void *window, int *pid)
{
    XErrorHandler old = begin();
    XResClientIdSpec spec;
    XResClientIdValue *ids = NULL;
    long count = 0, i;
    *pid = 0;
    spec.client = (XID)(uintptr_t)window;
    spec.mask = XRES_CLIENT_ID_PID_MASK;
    if (display && window && XResQueryClientIds(display, 1, &spec, &count, &ids) == Success)
    {
        for (i = 0; i < count && *pid <= 0; i++)
            *pid = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(count, ids);
    }
    end(old);
    return *pid > 0 ? *pid : 0;
}

void SystemIdleTimerReset(void)
{
    device_write("idle", device_read("idle", 0) + 1);
}
