/*
 * Stand-in for Windows' setupapi.dll, built by NtMobileService.csproj as libsetupapi.so, which Mono
 * loads in its place. It exports only the SetupDi calls that src/SetupApi.cs declares and lists the
 * USB devices of a folder laid out as Linux's sysfs: USB_DEVICES_PATH when set, else
 * /sys/bus/usb/devices. Each sub-folder holding idVendor and idProduct is a device; its hardware id
 * is USB\VID_xxxx&PID_yyyy, its instance id that, a backslash, and its serial or, without one, the
 * folder's name. Only the enumerator "USB" lists anything.
 */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7

typedef struct
{
    uint32_t cbSize;
    unsigned char ClassGuid[16];
    uint32_t DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

typedef struct
{
    char hid[64];
    char id[384];
} device;

typedef struct
{
    uint32_t count;
    device *devices;
} device_set;

/* Reads the first line of dir/name/file into out; 0 when the file is not there. */
static int read_line(const char *dir, const char *name, const char *file, char *out, size_t size)
{
    char path[4096];
    FILE *f;
    snprintf(path, sizeof path, "%s/%s/%s", dir, name, file);
    if (!(f = fopen(path, "r")))
        return 0;
    if (!fgets(out, (int)size, f))
        out[0] = 0;
    fclose(f);
    out[strcspn(out, "\r\n")] = 0;
    return 1;
}

static void upper(char *text)
{
    for (; *text; text++)
        *text = (char)toupper((unsigned char)*text);
}

/* Copies text and, with multi, the second NUL that ends a REG_MULTI_SZ; 0 when it does not fit. */
static int copy_out(const char *text, int multi, char *buffer, uint32_t size, uint32_t *required)
{
    uint32_t length = (uint32_t)strlen(text) + 1 + multi;
    if (required)
        *required = length;
    if (!buffer || size < length)
        return 0;
    memset(buffer, 0, length);
    strcpy(buffer, text);
    return 1;
}

void *SetupDiGetClassDevs(const void *class_guid, const char *enumerator, void *parent, uint32_t flags)
{
    device_set *set = calloc(1, sizeof *set);
    const char *dir = getenv("USB_DEVICES_PATH");
    struct dirent *entry;
    DIR *d;
    if (!dir)
        dir = "/sys/bus/usb/devices";
    if (!enumerator || strcasecmp(enumerator, "USB") != 0 || !(d = opendir(dir)))
        return set;
    while ((entry = readdir(d)))
    {
        char vid[32], pid[32], serial[256];
        device *dev;
        if (entry->d_name[0] == '.' || !read_line(dir, entry->d_name, "idVendor", vid, sizeof vid) ||
            !read_line(dir, entry->d_name, "idProduct", pid, sizeof pid))
            continue;
        set->devices = realloc(set->devices, (set->count + 1) * sizeof *set->devices);
        dev = &set->devices[set->count++];
        upper(vid);
        upper(pid);
        snprintf(dev->hid, sizeof dev->hid, "USB\\VID_%s&PID_%s", vid, pid);
        if (!read_line(dir, entry->d_name, "serial", serial, sizeof serial))
            snprintf(serial, sizeof serial, "%s", entry->d_name);
        snprintf(dev->id, sizeof dev->id, "%s\\%s", dev->hid, serial);
    }
    closedir(d);
    return set;
}

int SetupDiEnumDeviceInfo(device_set *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    if (index >= set->count)
        return 0;
    data->DevInst = index;
    return 1;
}

int SetupDiGetDeviceInstanceId(device_set *set, SP_DEVINFO_DATA *data, char *buffer, uint32_t size, uint32_t *required)
{
    if (data->DevInst >= set->count)
        return 0;
    return copy_out(set->devices[data->DevInst].id, 0, buffer, size, required);
}

int SetupDiGetDeviceRegistryProperty(device_set *set, SP_DEVINFO_DATA *data, uint32_t property, uint32_t *type,
                                     char *buffer, uint32_t size, uint32_t *required)
{
    if (data->DevInst >= set->count || property != SPDRP_HARDWAREID)
        return 0;
    if (type)
        *type = REG_MULTI_SZ;
    return copy_out(set->devices[data->DevInst].hid, 1, buffer, size, required);
}

int SetupDiDestroyDeviceInfoList(device_set *set)
{
    free(set->devices);
    free(set);
    return 1;
}
