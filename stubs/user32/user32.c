/* Stand-in for the Win32 user32.dll input and lock functions, done through X11/XTest. */
#include <stdio.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

static Display *dpy;

static Display *D(void) {
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

static void Button(unsigned b, int down) {
    XTestFakeButtonEvent(dpy, b, down, 0);
}

static KeySym Sym(unsigned char vk) {
    if (vk >= 0x41 && vk <= 0x5A) return XK_a + (vk - 0x41);
    if (vk >= 0x30 && vk <= 0x39) return XK_0 + (vk - 0x30);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x0D: return XK_Return; case 0x08: return XK_BackSpace; case 0x09: return XK_Tab;
    case 0x1B: return XK_Escape; case 0x20: return XK_space;
    case 0x25: return XK_Left; case 0x26: return XK_Up; case 0x27: return XK_Right; case 0x28: return XK_Down;
    case 0x2E: return XK_Delete; case 0x2D: return XK_Insert; case 0x24: return XK_Home; case 0x23: return XK_End;
    case 0x21: return XK_Prior; case 0x22: return XK_Next;
    case 0x10: case 0xA0: return XK_Shift_L; case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L; case 0xA3: return XK_Control_R;
    case 0x12: case 0xA4: return XK_Alt_L; case 0xA5: return XK_Alt_R;
    case 0xBA: return XK_semicolon; case 0xBB: return XK_equal; case 0xBC: return XK_comma;
    case 0xBD: return XK_minus; case 0xBE: return XK_period; case 0xBF: return XK_slash; case 0xC0: return XK_grave;
    }
    return NoSymbol;
}

int SetCursorPos(int x, int y) {
    if (!D()) return 0;
    XTestFakeMotionEvent(dpy, -1, x, y, 0);
    XFlush(dpy);
    return 1;
}

void mouse_event(unsigned flags, int dx, int dy, int data, void *extra) {
    if (!D()) return;
    if ((flags & 0x1) && !(flags & 0x8000)) XTestFakeRelativeMotionEvent(dpy, dx, dy, 0);
    if (flags & 0x2) Button(1, 1);
    if (flags & 0x4) Button(1, 0);
    if (flags & 0x8) Button(3, 1);
    if (flags & 0x10) Button(3, 0);
    if (flags & 0x20) Button(2, 1);
    if (flags & 0x40) Button(2, 0);
    if ((flags & 0x800) && data) {
        int n = abs(data) / 120, b = data > 0 ? 4 : 5;
        if (n < 1) n = 1;
        while (n--) { Button(b, 1); Button(b, 0); }
    }
    XFlush(dpy);
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, void *extra) {
    KeySym s = Sym(vk);
    KeyCode c;
    if (!D() || s == NoSymbol || !(c = XKeysymToKeycode(dpy, s))) return;
    XTestFakeKeyEvent(dpy, c, !(flags & 0x2), 0);
    XFlush(dpy);
}

int LockWorkStation(void) {
    fprintf(stderr, "LockWorkStation\n");
    fflush(stderr);
    return 1;
}
