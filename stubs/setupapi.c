/* Stand-in for Windows' setupapi.dll (stubs/), built as libsetupapi.so: the SetupAPI and
   configuration manager functions that DeviceContainer and the form call, answered from the device
   tree (devicetree.c). Filter and enable/disable changes are written back to the tree. */
#include <errno.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "devicetree.h"

#define SET_MAGIC 0x53455455
#define DIF_PROPERTYCHANGE 0x12
#define DICS_ENABLE 1
#define DICS_DISABLE 2
#define SPDRP_HARDWAREID 0x01
#define SPDRP_FRIENDLYNAME 0x0C
#define SPDRP_UPPERFILTERS 0x11
#define SPDRP_LOWERFILTERS 0x12
#define REG_SZ 1
#define REG_MULTI_SZ 7
#define CR_SUCCESS 0
#define CR_INVALID_POINTER 3
#define CR_INVALID_DEVNODE 5
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A

typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t cbSize; uint16_t DevicePath[1]; } SP_DEVICE_INTERFACE_DETAIL_DATA_W;
typedef struct { uint32_t cbSize; uint32_t InstallFunction; } SP_CLASSINSTALL_HEADER;
typedef struct { SP_CLASSINSTALL_HEADER ClassInstallHeader; uint32_t StateChange, Scope, HwProfile; } SP_PROPCHANGE_PARAMS;

/* A device information set: the devices it holds, by instance ID, and their class install parameters. */
typedef struct {
    uint32_t magic;
    GUID interface_class;
    int count;
    char ids[MAX_DEVICES][ID_LEN];
    int has_params[MAX_DEVICES];
    SP_PROPCHANGE_PARAMS params[MAX_DEVICES];
} device_info_set;

static int fail(int error)
{
    errno = error;
    return 0;
}

static device_info_set *new_set(void)
{
    device_info_set *set = calloc(1, sizeof(device_info_set));
    set->magic = SET_MAGIC;
    return set;
}

static device_info_set *checked_set(void *handle)
{
    device_info_set *set = handle;
    if (!set || set == (void *)-1 || set->magic != SET_MAGIC) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    return set;
}

static int fill_devinfo(device_info_set *set, int index, SP_DEVINFO_DATA *data)
{
    if (!data)
        return 1;
    if (data->cbSize != sizeof(SP_DEVINFO_DATA))
        return fail(ERROR_INVALID_USER_BUFFER);
    data->DevInst = tree_devinst(set->ids[index]);
    data->Reserved = (uintptr_t)index + 1;
    return 1;
}

/* Answers the index of the set's element that data names, or -1 with the error Windows gives. */
static int element(device_info_set *set, const SP_DEVINFO_DATA *data)
{
    int index;
    if (!data)
        return fail(ERROR_INVALID_PARAMETER) - 1;
    if (data->cbSize != sizeof(SP_DEVINFO_DATA))
        return fail(ERROR_INVALID_USER_BUFFER) - 1;
    index = (int)data->Reserved - 1;
    if (index < 0 || index >= set->count || data->DevInst != tree_devinst(set->ids[index]))
        return fail(ERROR_INVALID_PARAMETER) - 1;
    return index;
}

EXPORT void *SetupDiGetClassDevsW(const GUID *class_guid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    device_tree tree;
    device_info_set *set;
    int i;

    (void)enumerator; (void)parent; (void)flags;
    if (!class_guid) {
        errno = ERROR_INVALID_PARAMETER;
        return (void *)-1;
    }
    tree_load(&tree);
    set = new_set();
    set->interface_class = *class_guid;
    for (i = 0; i < tree.count; i++)
        if (tree_exposes(&tree, &tree.devices[i], class_guid))
            strcpy(set->ids[set->count++], tree.devices[i].id);
    return set;
}

EXPORT void *SetupDiCreateDeviceInfoList(const GUID *class_guid, void *parent)
{
    (void)class_guid; (void)parent;
    return new_set();
}

EXPORT int SetupDiOpenDeviceInfoW(void *handle, const uint16_t *instance_id, void *parent, uint32_t flags, SP_DEVINFO_DATA *data)
{
    device_info_set *set = checked_set(handle);
    device_tree tree;
    tree_device *device;
    char id[ID_LEN];

    (void)parent; (void)flags;
    if (!set)
        return 0;
    if (!instance_id)
        return fail(ERROR_INVALID_PARAMETER);
    utf16_to_utf8(instance_id, id, sizeof(id));
    tree_load(&tree);
    if ((device = tree_find(&tree, id)) == NULL)
        return fail(ERROR_NO_SUCH_DEVINST);
    if (data && data->cbSize != sizeof(SP_DEVINFO_DATA))
        return fail(ERROR_INVALID_USER_BUFFER);
    if (set->count == MAX_DEVICES)
        return fail(ERROR_INVALID_PARAMETER);
    strcpy(set->ids[set->count], device->id);
    return fill_devinfo(set, set->count++, data);
}

EXPORT int SetupDiEnumDeviceInterfaces(void *handle, SP_DEVINFO_DATA *devinfo, const GUID *interface_class, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    device_info_set *set = checked_set(handle);

    (void)devinfo;
    if (!set)
        return 0;
    if (!interface_class || !data || data->cbSize != sizeof(SP_DEVICE_INTERFACE_DATA))
        return fail(ERROR_INVALID_USER_BUFFER);
    if (index >= (uint32_t)set->count || memcmp(interface_class, &set->interface_class, sizeof(GUID)))
        return fail(ERROR_NO_MORE_ITEMS);
    data->InterfaceClassGuid = *interface_class;
    data->Flags = 1; /* SPINT_ACTIVE */
    data->Reserved = index + 1;
    return 1;
}

EXPORT int SetupDiGetDeviceInterfaceDetailW(void *handle, const SP_DEVICE_INTERFACE_DATA *data, SP_DEVICE_INTERFACE_DETAIL_DATA_W *detail,
                                            uint32_t size, uint32_t *required, SP_DEVINFO_DATA *devinfo)
{
    device_info_set *set = checked_set(handle);
    device_tree tree;
    tree_device *device;
    char path[ID_LEN + 64];
    uint32_t needed;
    int index;

    if (!set)
        return 0;
    if (!data || data->cbSize != sizeof(SP_DEVICE_INTERFACE_DATA))
        return fail(ERROR_INVALID_USER_BUFFER);
    index = (int)data->Reserved - 1;
    tree_load(&tree);
    if (index < 0 || index >= set->count || (device = tree_find(&tree, set->ids[index])) == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    tree_interface_path(device, path);
    needed = (uint32_t)(offsetof(SP_DEVICE_INTERFACE_DETAIL_DATA_W, DevicePath) + 2 * utf8_to_utf16(path, NULL, 0));
    if (required)
        *required = needed;
    if (!detail && size == 0)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    if (!detail || detail->cbSize != sizeof(SP_DEVICE_INTERFACE_DETAIL_DATA_W))
        return fail(ERROR_INVALID_USER_BUFFER);
    if (size < needed)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    utf8_to_utf16(path, detail->DevicePath, (int)(size - offsetof(SP_DEVICE_INTERFACE_DETAIL_DATA_W, DevicePath)) / 2);
    return fill_devinfo(set, index, devinfo);
}

static char *property(tree_device *device, uint32_t prop, int *type)
{
    *type = REG_MULTI_SZ;
    switch (prop) {
    case SPDRP_HARDWAREID: return device->hwid;
    case SPDRP_UPPERFILTERS: return device->upper;
    case SPDRP_LOWERFILTERS: return device->lower;
    case SPDRP_FRIENDLYNAME: *type = REG_SZ; return device->name;
    }
    return NULL;
}

EXPORT int SetupDiGetDeviceRegistryPropertyW(void *handle, const SP_DEVINFO_DATA *data, uint32_t prop, uint32_t *reg_type,
                                             uint8_t *buffer, uint32_t size, uint32_t *required)
{
    device_info_set *set = checked_set(handle);
    device_tree tree;
    tree_device *device;
    uint16_t value[ID_LEN + 1];
    uint32_t needed;
    int index, type, n, i;
    char *text;

    if (!set || (index = element(set, data)) < 0)
        return 0;
    tree_load(&tree);
    if ((device = tree_find(&tree, set->ids[index])) == NULL)
        return fail(ERROR_NO_SUCH_DEVINST);
    if ((text = property(device, prop, &type)) == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    if (!text[0])
        return fail(ERROR_INVALID_DATA);
    n = utf8_to_utf16(text, value, ID_LEN);
    if (type == REG_MULTI_SZ) {
        for (i = 0; i < n - 1; i++)
            if (value[i] == ',')
                value[i] = 0;
        value[n++] = 0;
    }
    needed = (uint32_t)n * 2;
    if (reg_type)
        *reg_type = (uint32_t)type;
    if (required)
        *required = needed;
    if (!buffer || size < needed)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(buffer, value, needed);
    return 1;
}

/* Sets UpperFilters or LowerFilters from a REG_MULTI_SZ; no buffer deletes the value. */
EXPORT int SetupDiSetDeviceRegistryPropertyW(void *handle, const SP_DEVINFO_DATA *data, uint32_t prop, const uint8_t *buffer, uint32_t size)
{
    device_info_set *set = checked_set(handle);
    device_tree tree;
    tree_device *device;
    uint16_t value[ID_LEN + 2] = {0};
    char *target, item[ID_LEN];
    int index, type, i;

    if (!set || (index = element(set, data)) < 0)
        return 0;
    tree_load(&tree);
    if ((device = tree_find(&tree, set->ids[index])) == NULL)
        return fail(ERROR_NO_SUCH_DEVINST);
    if ((prop != SPDRP_UPPERFILTERS && prop != SPDRP_LOWERFILTERS) || (target = property(device, prop, &type)) == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    if (size > sizeof(value) - 4 || (size && !buffer))
        return fail(ERROR_INVALID_DATA);
    if (buffer)
        memcpy(value, buffer, size);
    target[0] = 0;
    for (i = 0; i < ID_LEN && value[i]; i += utf8_to_utf16(item, NULL, 0)) {
        utf16_to_utf8(value + i, item, sizeof(item));
        snprintf(target + strlen(target), ID_LEN - strlen(target), "%s%s", target[0] ? "," : "", item);
    }
    return tree_save(&tree) ? 1 : fail(ERROR_INVALID_DATA);
}

EXPORT int SetupDiSetClassInstallParamsW(void *handle, const SP_DEVINFO_DATA *data, const SP_CLASSINSTALL_HEADER *params, uint32_t size)
{
    device_info_set *set = checked_set(handle);
    const SP_PROPCHANGE_PARAMS *change = (const SP_PROPCHANGE_PARAMS *)params;
    int index;

    if (!set || (index = element(set, data)) < 0)
        return 0;
    if (!params || params->cbSize != sizeof(SP_CLASSINSTALL_HEADER) || params->InstallFunction != DIF_PROPERTYCHANGE
        || size != sizeof(SP_PROPCHANGE_PARAMS))
        return fail(ERROR_INVALID_USER_BUFFER);
    if (change->StateChange < DICS_ENABLE || change->StateChange > 5 || change->Scope < 1 || change->Scope > 2)
        return fail(ERROR_INVALID_PARAMETER);
    set->params[index] = *change;
    set->has_params[index] = 1;
    return 1;
}

EXPORT int SetupDiCallClassInstaller(uint32_t function, void *handle, const SP_DEVINFO_DATA *data)
{
    device_info_set *set = checked_set(handle);
    device_tree tree;
    tree_device *device;
    int index;

    if (!set || (index = element(set, data)) < 0)
        return 0;
    if (function != DIF_PROPERTYCHANGE || !set->has_params[index])
        return fail(ERROR_INVALID_PARAMETER);
    tree_load(&tree);
    if ((device = tree_find(&tree, set->ids[index])) == NULL || !device->present)
        return fail(ERROR_NO_SUCH_DEVINST);
    if (set->params[index].StateChange == DICS_ENABLE)
        device->enabled = 1;
    else if (set->params[index].StateChange == DICS_DISABLE)
        device->enabled = 0;
    return tree_save(&tree) ? 1 : fail(ERROR_INVALID_DATA);
}

EXPORT uint32_t CM_Get_Parent(uint32_t *parent, uint32_t devinst, uint32_t flags)
{
    const char *id = tree_devinst_id(devinst);
    device_tree tree;
    tree_device *device;

    (void)flags;
    if (!parent)
        return CR_INVALID_POINTER;
    if (!id)
        return CR_INVALID_DEVNODE;
    tree_load(&tree);
    if ((device = tree_find(&tree, id)) == NULL || !device->parent[0] || !tree_find(&tree, device->parent))
        return CR_NO_SUCH_DEVNODE;
    *parent = tree_devinst(tree_find(&tree, device->parent)->id);
    return CR_SUCCESS;
}

EXPORT uint32_t CM_Get_Device_IDW(uint32_t devinst, uint16_t *buffer, uint32_t length, uint32_t flags)
{
    const char *id = tree_devinst_id(devinst);

    (void)flags;
    if (!buffer)
        return CR_INVALID_POINTER;
    if (!id)
        return CR_INVALID_DEVNODE;
    return (uint32_t)utf8_to_utf16(id, buffer, (int)length) - 1 < length ? CR_SUCCESS : CR_BUFFER_SMALL;
}
