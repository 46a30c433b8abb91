/* user32.dll yerine geçer (Mono, Linux): yalnız PostMessage. Mono'da Control.Handle, Windows Forms'un
   çizdiği X sunucusundaki istemci penceresinin kimliğidir; WM_LBUTTONDOWN/WM_LBUTTONUP bu pencereye,
   lParam'daki noktada (x alt, y üst sözcük; istemci koordinatı) Button1 basma/bırakma olayı olarak
   XSendEvent ile gönderilir, olayı pencereyi açan Mono alır. Öteki iletiler: FALSE.
   Derleme: gcc -shared -fPIC -O2 -o libuser32.dll.so user32.c -lX11 (PelraNor.exe'nin yanına) */
#include <X11/Xlib.h>
#include <stdint.h>

int PostMessage(void *hWnd, unsigned msg, intptr_t wParam, intptr_t lParam)
{
    if (msg != 0x0201 && msg != 0x0202) return 0;
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    XEvent o = {0};
    XButtonEvent *b = &o.xbutton;
    Window c;
    b->type = msg == 0x0201 ? ButtonPress : ButtonRelease;
    b->window = (Window)(uintptr_t)hWnd;
    b->root = DefaultRootWindow(d);
    b->x = (short)(lParam & 0xFFFF);
    b->y = (short)((lParam >> 16) & 0xFFFF);
    b->button = Button1;
    b->state = msg == 0x0202 ? Button1Mask : 0;
    b->same_screen = True;
    XTranslateCoordinates(d, b->window, b->root, b->x, b->y, &b->x_root, &b->y_root, &c);
    int s = XSendEvent(d, b->window, False, 0, &o);
    XCloseDisplay(d);
    return s != 0;
}
