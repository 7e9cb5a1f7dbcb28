/* Stand-in for Windows' device manager (stubs/): loads and saves the device tree named by the
   environment variable DEVICE_TREE, read again on every call so that changes to it show at once.
   Its sections are device instance IDs; its keys Class, Parent, HardwareID, FriendlyName,
   UpperFilters, LowerFilters, DiskNumber, Disks, MountPoint, Enabled and Present. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "devicetree.h"

const GUID disk_interface = {0x53f56307, 0xb6bf, 0x11d0, {0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b}};
const GUID volume_interface = {0x53f5630d, 0xb6bf, 0x11d0, {0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b}};

static void copy(char *to, const char *from, size_t size)
{
    snprintf(to, size, "%s", from);
}

int tree_load(device_tree *tree)
{
    const char *file = getenv("DEVICE_TREE");
    FILE *f = file ? fopen(file, "r") : NULL;
    char line[512];
    tree_device *d = NULL;

    memset(tree, 0, sizeof(*tree));
    if (!f)
        return 0;
    while (fgets(line, sizeof(line), f)) {
        char *end = line + strcspn(line, "\r\n"), *eq;
        *end = 0;
        if (line[0] == '[' && end > line && end[-1] == ']' && tree->count < MAX_DEVICES) {
            end[-1] = 0;
            d = &tree->devices[tree->count++];
            copy(d->id, line + 1, sizeof(d->id));
            d->enabled = d->present = 1;
        } else if (d && (eq = strchr(line, '=')) != NULL) {
            const char *v = eq + 1;
            *eq = 0;
            if (!strcmp(line, "Class")) copy(d->cls, v, sizeof(d->cls));
            else if (!strcmp(line, "Parent")) copy(d->parent, v, sizeof(d->parent));
            else if (!strcmp(line, "HardwareID")) copy(d->hwid, v, sizeof(d->hwid));
            else if (!strcmp(line, "FriendlyName")) copy(d->name, v, sizeof(d->name));
            else if (!strcmp(line, "UpperFilters")) copy(d->upper, v, sizeof(d->upper));
            else if (!strcmp(line, "LowerFilters")) copy(d->lower, v, sizeof(d->lower));
            else if (!strcmp(line, "Disks")) copy(d->disks, v, sizeof(d->disks));
            else if (!strcmp(line, "MountPoint")) copy(d->mount, v, sizeof(d->mount));
            else if (!strcmp(line, "DiskNumber")) d->number = atoi(v);
            else if (!strcmp(line, "Enabled")) d->enabled = atoi(v);
            else if (!strcmp(line, "Present")) d->present = atoi(v);
        }
    }
    fclose(f);
    return 1;
}

int tree_save(const device_tree *tree)
{
    const char *file = getenv("DEVICE_TREE");
    FILE *f = file ? fopen(file, "w") : NULL;
    int i;

    if (!f)
        return 0;
    fprintf(f, "; Device tree of the stand-in for Windows' device manager (stubs/)\n");
    for (i = 0; i < tree->count; i++) {
        const tree_device *d = &tree->devices[i];
        fprintf(f, "\n[%s]\nClass=%s\n", d->id, d->cls);
        if (d->parent[0]) fprintf(f, "Parent=%s\n", d->parent);
        if (d->hwid[0]) fprintf(f, "HardwareID=%s\n", d->hwid);
        if (d->name[0]) fprintf(f, "FriendlyName=%s\n", d->name);
        if (!strcmp(d->cls, "disk")) fprintf(f, "DiskNumber=%d\n", d->number);
        if (d->disks[0]) fprintf(f, "Disks=%s\n", d->disks);
        if (d->mount[0]) fprintf(f, "MountPoint=%s\n", d->mount);
        fprintf(f, "UpperFilters=%s\nLowerFilters=%s\nEnabled=%d\nPresent=%d\n", d->upper, d->lower, d->enabled, d->present);
    }
    return fclose(f) == 0;
}

tree_device *tree_find(device_tree *tree, const char *id)
{
    int i;
    for (i = 0; i < tree->count; i++)
        if (!strcasecmp(tree->devices[i].id, id))
            return &tree->devices[i];
    return NULL;
}

/* A device shows its interface only while it and every device above it are present and enabled. */
int tree_exposes(device_tree *tree, tree_device *device, const GUID *interface_class)
{
    const char *cls = !memcmp(interface_class, &disk_interface, sizeof(GUID)) ? "disk"
                    : !memcmp(interface_class, &volume_interface, sizeof(GUID)) ? "volume" : "";
    int depth;

    if (strcmp(device->cls, cls))
        return 0;
    for (depth = 0; device && depth < MAX_DEVICES; depth++) {
        if (!device->present || !device->enabled)
            return 0;
        device = device->parent[0] ? tree_find(tree, device->parent) : NULL;
    }
    return 1;
}

void tree_interface_path(const tree_device *device, char *path)
{
    char *p;
    sprintf(path, "\\\\?\\%s#{%s}", device->id,
            strcmp(device->cls, "disk") ? "53f5630d-b6bf-11d0-94f2-00a0c91efb8b" : "53f56307-b6bf-11d0-94f2-00a0c91efb8b");
    for (p = path + 4; *p; p++)
        if (*p == '\\')
            *p = '#';
}

/* Device instance handles (DEVINST) stay the same for an ID for the life of the process. */
static char devinst_ids[MAX_DEVICES * 4][ID_LEN];
static uint32_t devinst_count;

uint32_t tree_devinst(const char *id)
{
    uint32_t i;
    for (i = 0; i < devinst_count; i++)
        if (!strcasecmp(devinst_ids[i], id))
            return i + 1;
    if (devinst_count == MAX_DEVICES * 4)
        return 0;
    copy(devinst_ids[devinst_count++], id, ID_LEN);
    return devinst_count;
}

const char *tree_devinst_id(uint32_t devinst)
{
    return devinst >= 1 && devinst <= devinst_count ? devinst_ids[devinst - 1] : NULL;
}

void utf16_to_utf8(const uint16_t *in, char *out, int size)
{
    int n = 0;
    for (; *in && n < size - 3; in++) {
        if (*in < 0x80) {
            out[n++] = (char)*in;
        } else if (*in < 0x800) {
            out[n++] = (char)(0xC0 | (*in >> 6));
            out[n++] = (char)(0x80 | (*in & 0x3F));
        } else {
            out[n++] = (char)(0xE0 | (*in >> 12));
            out[n++] = (char)(0x80 | ((*in >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (*in & 0x3F));
        }
    }
    out[n] = 0;
}

/* Writes at most size units with the terminating zero; answers how many the whole string needs. */
int utf8_to_utf16(const char *in, uint16_t *out, int size)
{
    const unsigned char *s = (const unsigned char *)in;
    int n = 0;
    while (*s) {
        uint16_t c;
        if (*s < 0x80) c = *s++;
        else if ((*s & 0xE0) == 0xC0 && s[1]) { c = (uint16_t)(((s[0] & 0x1F) << 6) | (s[1] & 0x3F)); s += 2; }
        else if (s[1] && s[2]) { c = (uint16_t)(((s[0] & 0x0F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F)); s += 3; }
        else break;
        if (n < size) out[n] = c;
        n++;
    }
    if (n < size) out[n] = 0;
    return n + 1;
}
