/* Stand-in for user32.dll's GetKeyState on Linux: Mono loads libuser32.so from beside the exe. It
 * answers the toggle bit of Caps, Num and Scroll Lock from the lock indicators of the X server named
 * by $DISPLAY (Xkb); any other key, or no X server, reads as up and off. */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>

#define VK_CAPITAL 0x14
#define VK_NUMLOCK 0x90
#define VK_SCROLL 0x91

short GetKeyState(int nVirtKey)
{
    static Display *display = NULL;
    const char *indicator;
    Bool on = False;

    switch (nVirtKey) {
    case VK_CAPITAL: indicator = "Caps Lock"; break;
    case VK_NUMLOCK: indicator = "Num Lock"; break;
    case VK_SCROLL: indicator = "Scroll Lock"; break;
    default: return 0;
    }
    if (display == NULL && (display = XOpenDisplay(NULL)) == NULL) {
        return 0;
    }
    XkbGetNamedIndicator(display, XInternAtom(display, indicator, False), NULL, &on, NULL, NULL);
    return on ? 1 : 0;
}
