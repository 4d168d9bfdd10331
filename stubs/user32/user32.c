/* Stand-in for the three Windows user32.dll calls that Support Desktop makes, for Mono on Linux/X11.
 * Built into libuser32.so, which Mono loads for [DllImport("user32.dll")] when LD_LIBRARY_PATH points here.
 * mouse_event and keybd_event inject real X events through XTest; FlashWindowEx is a plain stand-in. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

static Display *display;

static Display *get_display(void)
{
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

/* MOUSEEVENTF_MOVE 0x1, LEFTDOWN 0x2, LEFTUP 0x4, RIGHTDOWN 0x8, RIGHTUP 0x10, ABSOLUTE 0x8000 (0..65535) */
void mouse_event(unsigned int flags, int dx, int dy, unsigned int data, void *extra)
{
    Display *d = get_display();
    if (!d) return;
    if ((flags & 0x8001) == 0x8001) {
        Screen *s = DefaultScreenOfDisplay(d);
        XTestFakeMotionEvent(d, -1, (int)(((long)dx * (WidthOfScreen(s) - 1) + 32767) / 65535),
                             (int)(((long)dy * (HeightOfScreen(s) - 1) + 32767) / 65535), CurrentTime);
    }
    if (flags & 0x2) XTestFakeButtonEvent(d, 1, True, CurrentTime);
    if (flags & 0x4) XTestFakeButtonEvent(d, 1, False, CurrentTime);
    if (flags & 0x8) XTestFakeButtonEvent(d, 3, True, CurrentTime);
    if (flags & 0x10) XTestFakeButtonEvent(d, 3, False, CurrentTime);
    XFlush(d);
}

static KeySym vk_to_keysym(unsigned char vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    switch (vk) {
    case 0x0D: return XK_Return;
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x10: return XK_Shift_L;
    case 0x11: return XK_Control_L;
    case 0x12: return XK_Alt_L;
    case 0x2E: return XK_Delete;
    }
    return NoSymbol;
}

/* KEYEVENTF_KEYUP 0x2 */
void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, void *extra)
{
    Display *d = get_display();
    KeySym sym = vk_to_keysym(vk);
    if (!d || sym == NoSymbol) return;
    XTestFakeKeyEvent(d, XKeysymToKeycode(d, sym), !(flags & 0x2), CurrentTime);
    XFlush(d);
}

int FlashWindowEx(void *info)
{
    return 1;
}
