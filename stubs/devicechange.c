/* Stand-in for Windows' device-change broadcast (stubs/): plugs or unplugs a device of the device
   tree (marks it present or absent), then sends WM_DEVICECHANGE with DBT_DEVICEARRIVAL or
   DBT_DEVICEREMOVECOMPLETE to every top-level window on the X display, as Windows broadcasts it.
   Mono's X11 driver hands a _SWF_PostMessageAtom client message to the WndProc of the window named
   in its first field. Usage: devicechange plug|unplug <device instance ID> */
#include <stdio.h>
#include <string.h>
#include <X11/Xlib.h>
#include "devicetree.h"

#define WM_DEVICECHANGE 0x0219
#define DBT_DEVICEARRIVAL 0x8000
#define DBT_DEVICEREMOVECOMPLETE 0x8004

int main(int argc, char **argv)
{
    device_tree tree;
    tree_device *device;
    Display *display;
    Window root, parent, *windows, *children;
    unsigned int count, child_count, i, j;
    int plug = argc == 3 && !strcmp(argv[1], "plug");

    if (argc != 3 || (!plug && strcmp(argv[1], "unplug"))) {
        fprintf(stderr, "usage: devicechange plug|unplug <device instance ID>\n");
        return 2;
    }
    if (!tree_load(&tree) || (device = tree_find(&tree, argv[2])) == NULL) {
        fprintf(stderr, "devicechange: no device %s in the tree named by DEVICE_TREE\n", argv[2]);
        return 1;
    }
    device->present = plug;
    if (!tree_save(&tree) || (display = XOpenDisplay(NULL)) == NULL) {
        fprintf(stderr, "devicechange: cannot write the tree or open the display\n");
        return 1;
    }
    XQueryTree(display, DefaultRootWindow(display), &root, &parent, &windows, &count);
    for (i = 0; i < count; i++) {
        if (!XQueryTree(display, windows[i], &root, &parent, &children, &child_count))
            continue;
        for (j = 0; j < child_count; j++) {
            XEvent event;
            memset(&event, 0, sizeof(event));
            event.xclient.type = ClientMessage;
            event.xclient.window = windows[i];
            event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
            event.xclient.format = 32;
            event.xclient.data.l[0] = (long)children[j];
            event.xclient.data.l[1] = WM_DEVICECHANGE;
            event.xclient.data.l[2] = plug ? DBT_DEVICEARRIVAL : DBT_DEVICEREMOVECOMPLETE;
            XSendEvent(display, windows[i], False, NoEventMask, &event);
        }
        if (children)
            XFree(children);
    }
    if (windows)
        XFree(windows);
    XCloseDisplay(display);
    return 0;
}
