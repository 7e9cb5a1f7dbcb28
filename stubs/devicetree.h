/* Stand-in for Windows' device manager (stubs/): the plain-text device tree that the stand-ins for
   setupapi.dll, kernel32.dll and the device-change broadcast read and write. */
#ifndef DEVICETREE_H
#define DEVICETREE_H

#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_DEVICES 64
#define ID_LEN 200

/* Windows error codes, handed to the caller through errno (Mono reads it as the last Win32 error). */
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_NO_SUCH_DEVINST ((int)0xE000020B)

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct {
    char id[ID_LEN];        /* device instance ID, the section name */
    char cls[16];           /* usb, disk or volume */
    char parent[ID_LEN];    /* instance ID of the parent, empty for a root device */
    char hwid[ID_LEN];
    char name[ID_LEN];      /* friendly name */
    char upper[ID_LEN];     /* UpperFilters, comma-separated */
    char lower[ID_LEN];     /* LowerFilters, comma-separated */
    char disks[64];         /* volume: numbers of the disks it lies on, comma-separated */
    char mount[260];        /* volume: its mount point */
    int number;             /* disk: its disk number */
    int enabled, present;
} tree_device;

/* The device interface classes of disks and volumes. */
extern const GUID disk_interface, volume_interface;

typedef struct { int count; tree_device devices[MAX_DEVICES]; } device_tree;

int tree_load(device_tree *tree);
int tree_save(const device_tree *tree);
tree_device *tree_find(device_tree *tree, const char *id);
int tree_exposes(device_tree *tree, tree_device *device, const GUID *interface_class);
void tree_interface_path(const tree_device *device, char *path);
uint32_t tree_devinst(const char *id);
const char *tree_devinst_id(uint32_t devinst);
void utf16_to_utf8(const uint16_t *in, char *out, int size);
int utf8_to_utf16(const char *in, uint16_t *out, int size);

#endif
