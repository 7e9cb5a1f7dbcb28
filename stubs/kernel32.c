/* Stand-in for Windows' kernel32.dll (stubs/), built as libkernel32.so: the disk and volume calls
   that DeviceContainer and the form make, answered from the device tree (devicetree.c). */
#include <errno.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include "devicetree.h"

#define IOCTL_STORAGE_GET_DEVICE_NUMBER 0x2D1080
#define IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS 0x560000
#define FILE_DEVICE_DISK 7
#define ERROR_INVALID_FUNCTION 1
#define ERROR_NOT_A_REPARSE_POINT 4390
/* Handles cannot be real file descriptors, so that Mono's own close of them finds nothing to do. */
#define HANDLE_BASE 0x7fff0000

typedef struct { int32_t DeviceType, DeviceNumber, PartitionNumber; } STORAGE_DEVICE_NUMBER;
typedef struct { uint32_t DiskNumber; int64_t StartingOffset, ExtentLength; } DISK_EXTENT;
typedef struct { uint32_t NumberOfDiskExtents; DISK_EXTENT Extents[1]; } VOLUME_DISK_EXTENTS;

static int exposed(device_tree *tree, tree_device *device)
{
    return tree_exposes(tree, device, &disk_interface) || tree_exposes(tree, device, &volume_interface);
}

/* Opens the disk or volume whose device interface path is named. */
EXPORT void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                         uint32_t flags, void *template_file)
{
    device_tree tree;
    char wanted[ID_LEN + 64], path[ID_LEN + 64];
    int i;

    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    utf16_to_utf8(name, wanted, sizeof(wanted));
    tree_load(&tree);
    for (i = 0; i < tree.count; i++) {
        tree_interface_path(&tree.devices[i], path);
        if (exposed(&tree, &tree.devices[i]) && !strcasecmp(path, wanted))
            return (void *)(uintptr_t)(HANDLE_BASE + tree_devinst(tree.devices[i].id));
    }
    errno = ERROR_FILE_NOT_FOUND;
    return (void *)-1;
}

EXPORT int DeviceIoControl(void *handle, uint32_t code, void *in, uint32_t in_size, void *out, uint32_t out_size,
                           uint32_t *returned, void *overlapped)
{
    const char *id = (uintptr_t)handle > HANDLE_BASE ? tree_devinst_id((uint32_t)((uintptr_t)handle - HANDLE_BASE)) : NULL;
    device_tree tree;
    tree_device *device;

    (void)in; (void)in_size; (void)overlapped;
    tree_load(&tree);
    if (!id || (device = tree_find(&tree, id)) == NULL || !exposed(&tree, device)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (code == IOCTL_STORAGE_GET_DEVICE_NUMBER && !strcmp(device->cls, "disk")) {
        STORAGE_DEVICE_NUMBER number = {FILE_DEVICE_DISK, device->number, 0};
        if (!out || out_size < sizeof(number)) {
            errno = ERROR_INSUFFICIENT_BUFFER;
            return 0;
        }
        memcpy(out, &number, sizeof(number));
        *returned = sizeof(number);
        return 1;
    }
    if (code == IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS && !strcmp(device->cls, "volume")) {
        VOLUME_DISK_EXTENTS *extents = out;
        uint32_t count = 0, needed;
        const char *p = device->disks;
        int number, used;

        if (!out || out_size < sizeof(VOLUME_DISK_EXTENTS)) {
            errno = ERROR_INSUFFICIENT_BUFFER;
            return 0;
        }
        memset(out, 0, out_size);
        while (sscanf(p, " %d%n", &number, &used) == 1) {
            needed = (uint32_t)(sizeof(VOLUME_DISK_EXTENTS) + count * sizeof(DISK_EXTENT));
            if (needed <= out_size)
                extents->Extents[count].DiskNumber = (uint32_t)number;
            count++;
            p += used;
            p += strspn(p, ", ");
        }
        extents->NumberOfDiskExtents = count;
        needed = (uint32_t)(sizeof(VOLUME_DISK_EXTENTS) + (count ? count - 1 : 0) * sizeof(DISK_EXTENT));
        *returned = needed <= out_size ? needed : (uint32_t)sizeof(VOLUME_DISK_EXTENTS);
        if (needed > out_size) {
            errno = ERROR_MORE_DATA;
            return 0;
        }
        return 1;
    }
    errno = ERROR_INVALID_FUNCTION;
    return 0;
}

/* Answers the unique volume name for a volume's mount point, or for its device path with a backslash. */
EXPORT int GetVolumeNameForVolumeMountPointW(const uint16_t *mount_point, uint16_t *volume_name, uint32_t length)
{
    device_tree tree;
    char wanted[300], path[ID_LEN + 64], name[64];
    unsigned hash = 2166136261u;
    const char *c;
    int i;

    utf16_to_utf8(mount_point, wanted, sizeof(wanted));
    tree_load(&tree);
    for (i = 0; i < tree.count; i++) {
        tree_device *device = &tree.devices[i];
        if (!tree_exposes(&tree, device, &volume_interface))
            continue;
        tree_interface_path(device, path);
        strcat(path, "\\");
        if (strcasecmp(path, wanted) && strcmp(device->mount, wanted))
            continue;
        for (c = device->id; *c; c++)
            hash = (hash ^ (unsigned char)*c) * 16777619u;
        snprintf(name, sizeof(name), "\\\\?\\Volume{%08x-0000-0000-0000-000000000000}\\", hash);
        if ((uint32_t)utf8_to_utf16(name, volume_name, (int)length) > length) {
            errno = ERROR_INSUFFICIENT_BUFFER;
            return 0;
        }
        return 1;
    }
    errno = ERROR_NOT_A_REPARSE_POINT;
    return 0;
}
