/*
 * Stand-in for Windows' user32 (the window manager's API, absent here), with only the two functions
 * WindowMessagingUtility imports, over X11 (run it under Xvfb or any X server named by DISPLAY):
 *   FindWindowW  finds the top-level X11 window whose title (WM_NAME) is the given one;
 *   SendMessageW WM_CLOSE asks that window to close (WM_DELETE_WINDOW); WM_COMMAND with IDOK or
 *                IDCANCEL presses Return or Escape in it.
 * A window handle is the X11 window id. Built with: gcc -shared -fPIC -o libuser32.so user32.c -lX11
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>

#define WM_CLOSE 0x0010
#define WM_COMMAND 0x0111
#define IDOK 1
#define IDCANCEL 2

/* UTF-16 to UTF-8; the caller frees the result. */
static char *utf8(const uint16_t *text)
{
    size_t n = 0;
    while (text[n])
        n++;
    char *out = malloc(4 * n + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* Depth-first below parent, so that windows a window manager has framed are found too. */
static Window find(Display *display, Window parent, const char *title, int depth)
{
    Window root, up, *children = NULL, found = 0;
    unsigned int count = 0;
    if (!XQueryTree(display, parent, &root, &up, &children, &count))
        return 0;
    for (unsigned int i = 0; i < count && !found; i++) {
        char *name = NULL;
        if (XFetchName(display, children[i], &name) && name) {
            if (strcmp(name, title) == 0)
                found = children[i];
            XFree(name);
        }
        if (!found && depth < 3)
            found = find(display, children[i], title, depth + 1);
    }
    if (children)
        XFree(children);
    return found;
}

void *FindWindowW(const uint16_t *className, const uint16_t *windowName)
{
    (void)className;
    Display *display = XOpenDisplay(NULL);
    if (!display || !windowName) {
        if (display)
            XCloseDisplay(display);
        return NULL;
    }
    char *title = utf8(windowName);
    Window window = find(display, DefaultRootWindow(display), title, 0);
    free(title);
    XCloseDisplay(display);
    return (void *)(uintptr_t)window;
}

static void press(Display *display, Window window, KeySym key)
{
    XKeyEvent event = { 0 };
    event.display = display;
    event.window = window;
    event.root = DefaultRootWindow(display);
    event.same_screen = True;
    event.keycode = XKeysymToKeycode(display, key);
    event.type = KeyPress;
    XSendEvent(display, window, True, KeyPressMask, (XEvent *)&event);
    event.type = KeyRelease;
    XSendEvent(display, window, True, KeyReleaseMask, (XEvent *)&event);
}

intptr_t SendMessageW(void *hWnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    (void)lParam;
    Display *display = XOpenDisplay(NULL);
    if (!display)
        return 0;
    Window window = (Window)(uintptr_t)hWnd;
    if (msg == WM_CLOSE) {
        XEvent event = { 0 };
        event.xclient.type = ClientMessage;
        event.xclient.window = window;
        event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
        event.xclient.format = 32;
        event.xclient.data.l[0] = XInternAtom(display, "WM_DELETE_WINDOW", False);
        event.xclient.data.l[1] = CurrentTime;
        XSendEvent(display, window, False, NoEventMask, &event);
    } else if (msg == WM_COMMAND && (wParam & 0xFFFF) == IDOK) {
        press(display, window, XK_Return);
    } else if (msg == WM_COMMAND && (wParam & 0xFFFF) == IDCANCEL) {
        press(display, window, XK_Escape);
    }
    XCloseDisplay(display);
    return 0;
}
