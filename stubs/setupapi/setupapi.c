/* Stand-in for the Windows SetupAPI (setupapi.dll), only the calls USBDeviceDetector makes.
 * It lists the USB devices Linux shows in /sys/bus/usb/devices (each folder with idVendor and
 * idProduct files), or in the folder named by the environment variable USB_DEVICES_PATH, laid
 * out the same way, and gives each an instance id like USB\VID_2936&PID_1206\<folder>.
 * Built by stubs/Stubs.csproj into setupapi.dll.so, the name .NET on Linux loads for
 * [DllImport("setupapi.dll")]. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

typedef struct { uint32_t cbSize; uint8_t classGuid[16]; uint32_t devInst; void *reserved; } SP_DEVINFO_DATA;
typedef struct { int count; char ids[256][300]; } DeviceList;

static int read_hex_id(const char *dir, const char *entry, const char *file, char *out)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s/%s", dir, entry, file);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    int n = fscanf(f, "%15s", out);
    fclose(f);
    for (char *c = out; *c; c++) *c = (char)toupper((unsigned char)*c);
    return n == 1;
}

void *SetupDiGetClassDevs(void *classGuid, const char *enumerator, void *hwndParent, uint32_t flags)
{
    const char *dir = getenv("USB_DEVICES_PATH");
    if (!dir || !*dir) dir = "/sys/bus/usb/devices";
    DeviceList *list = calloc(1, sizeof *list);
    if (!list) return (void *)-1; /* INVALID_HANDLE_VALUE, as Windows gives on failure */
    DIR *d = opendir(dir);
    if (!d) return list; /* no USB bus: an empty list, as on a PC without devices */
    struct dirent *e;
    while ((e = readdir(d)) && list->count < 256)
    {
        char vid[16], pid[16];
        if (e->d_name[0] == '.') continue;
        if (read_hex_id(dir, e->d_name, "idVendor", vid) && read_hex_id(dir, e->d_name, "idProduct", pid))
            snprintf(list->ids[list->count++], 300, "USB\\VID_%s&PID_%s\\%.200s", vid, pid, e->d_name);
    }
    closedir(d);
    return list;
}

int SetupDiEnumDeviceInfo(void *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    DeviceList *list = set;
    if (!list || index >= (uint32_t)list->count) return 0;
    data->devInst = index;
    return 1;
}

int SetupDiGetDeviceInstanceId(void *set, SP_DEVINFO_DATA *data, char *buffer, int size, int *required)
{
    DeviceList *list = set;
    if (!list || data->devInst >= (uint32_t)list->count) return 0;
    int length = (int)strlen(list->ids[data->devInst]) + 1;
    if (required) *required = length;
    if (size < length) return 0;
    memcpy(buffer, list->ids[data->devInst], (size_t)length);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    free(set);
    return 1;
}
