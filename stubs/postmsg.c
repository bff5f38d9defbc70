/* Part of a stand-in for Windows' user32/gdi32/winmm/shell32/shcore/oleacc for running under Mono on
 * Linux; not part of the program. PostMessage from a shell: postmsg HWND MSG WPARAM LPARAM (decimal
 * or 0x hex) sends the X ClientMessage (_SWF_PostMessageAtom) that Mono turns into a window message.
 * HWND is the Form's Handle: under Mono the child of the X window that carries the form's title. */
#include <X11/Xlib.h>
#include <stdio.h>
#include <stdlib.h>

int main(int argc, char **argv) {
	Display *d = argc == 5 ? XOpenDisplay(NULL) : NULL;
	if (!d) { fprintf(stderr, "usage: postmsg HWND MSG WPARAM LPARAM (with DISPLAY set)\n"); return 2; }
	XEvent e = {0};
	e.xclient.type = ClientMessage;
	e.xclient.window = strtoul(argv[1], NULL, 0);
	e.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
	e.xclient.format = 32;
	for (int i = 0; i < 4; i++) e.xclient.data.l[i] = strtoll(argv[i + 1], NULL, 0);
	Status ok = XSendEvent(d, e.xclient.window, False, NoEventMask, &e);
	XSync(d, False);
	XCloseDisplay(d);
	return ok ? 0 : 1;
}
