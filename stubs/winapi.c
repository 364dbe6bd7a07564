/*
 * Stand-in for Windows' kernel32, setupapi and hid and for the HID devices, so that the library
 * runs on Linux. It exports, under their plain names, the functions that src/Native.cs imports,
 * with their Win32 meaning, over its own small table of devices: two interfaces of vid 1234,
 * pid 00AB that loop back each output report as an input report. A failing call sets errno to
 * the Win32 error code, which .NET hands to Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_TOO_MANY_OPEN_FILES 4
#define ERROR_INVALID_HANDLE 6
#define ERROR_SHARING_VIOLATION 32
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_IO_PENDING 997
#define ERROR_INVALID_USER_BUFFER 1784

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define FILE_SHARE_READ 1u
#define FILE_SHARE_WRITE 2u
#define FORMAT_MESSAGE_FROM_SYSTEM 0x1000u
#define DIGCF_DEVICEINTERFACE 0x10
#define SPINT_ACTIVE 1
#define HIDP_STATUS_SUCCESS 0x00110000
#define HIDP_STATUS_INVALID_PREPARSED_DATA ((int)0xC0110001)

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define MAX_HANDLES 64
#define QUEUE_LENGTH 32 /* input reports Windows keeps for each handle */
#define MAX_REPORT 139

static const GUID hid_guid = { 0x4d1e55b2, 0xf16f, 0x11cf, { 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

typedef struct {
    const char *path;
    uint16_t usage, usage_page, input_length, output_length;
} device;

static const device devices[] = {
    { "\\\\?\\hid#vid_1234&pid_00ab&mi_00#7&2d1f8a3b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}",
      0x0001, 0xFF00, 139, 139 },
    { "\\\\?\\hid#vid_1234&pid_00ab&mi_01#7&1c4e92a0&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}",
      0x0002, 0xFF00, 65, 65 },
};
#define DEVICE_COUNT (int)(sizeof devices / sizeof devices[0])

typedef struct {
    const device *dev; /* NULL while the slot is free */
    DWORD access, share;
    unsigned char queue[QUEUE_LENGTH][MAX_REPORT];
    int head, count;
} handle;

static handle handles[MAX_HANDLES];

static int fail(int error)
{
    errno = error;
    return 0;
}

/* Handles are small multiples of 4, as Windows gives them. */
static handle *find_handle(void *h)
{
    intptr_t n = (intptr_t)h / 4 - 1;
    if ((intptr_t)h % 4 != 0 || n < 0 || n >= MAX_HANDLES || !handles[n].dev)
        return NULL;
    return &handles[n];
}

static const device *find_device(const void *p)
{
    for (int i = 0; i < DEVICE_COUNT; i++)
        if (p == &devices[i])
            return &devices[i];
    return NULL;
}

/* kernel32 */

void *CreateFile(const char *path, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags,
                 void *template_file)
{
    const device *dev = NULL;
    for (int i = 0; i < DEVICE_COUNT; i++)
        if (path && strcasecmp(path, devices[i].path) == 0)
            dev = &devices[i];
    if (!dev)
        return fail(ERROR_FILE_NOT_FOUND), INVALID_HANDLE_VALUE;
    /* Bit 0 read, bit 1 write, as in the share mode. */
    DWORD rw = (access & GENERIC_READ ? FILE_SHARE_READ : 0) | (access & GENERIC_WRITE ? FILE_SHARE_WRITE : 0);
    share &= FILE_SHARE_READ | FILE_SHARE_WRITE;
    int free_slot = -1;
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!handles[i].dev) {
            if (free_slot < 0)
                free_slot = i;
        } else if (handles[i].dev == dev && ((rw & ~handles[i].share) || (handles[i].access & ~share))) {
            return fail(ERROR_SHARING_VIOLATION), INVALID_HANDLE_VALUE;
        }
    }
    if (free_slot < 0)
        return fail(ERROR_TOO_MANY_OPEN_FILES), INVALID_HANDLE_VALUE;
    handle *h = &handles[free_slot];
    h->dev = dev;
    h->access = rw;
    h->share = share;
    h->head = h->count = 0;
    return (void *)(intptr_t)((free_slot + 1) * 4);
}

BOOL CloseHandle(void *h)
{
    handle *p = find_handle(h);
    if (!p)
        return fail(ERROR_INVALID_HANDLE);
    p->dev = NULL;
    return 1;
}

/* A read takes the oldest queued input report; with none queued it doesn't wait but reports the
 * read as pending. */
BOOL ReadFile(void *h, unsigned char *buffer, DWORD length, DWORD *read, void *overlapped)
{
    handle *p = find_handle(h);
    if (read)
        *read = 0;
    if (!p)
        return fail(ERROR_INVALID_HANDLE);
    if (length < p->dev->input_length)
        return fail(ERROR_INVALID_USER_BUFFER);
    if (p->count == 0)
        return fail(ERROR_IO_PENDING);
    memcpy(buffer, p->queue[p->head], p->dev->input_length);
    p->head = (p->head + 1) % QUEUE_LENGTH;
    p->count--;
    if (read)
        *read = p->dev->input_length;
    return 1;
}

/* The device echoes each output report as an input report to every handle open on it. */
BOOL WriteFile(void *h, const unsigned char *buffer, DWORD length, DWORD *written, void *overlapped)
{
    handle *p = find_handle(h);
    if (written)
        *written = 0;
    if (!p)
        return fail(ERROR_INVALID_HANDLE);
    if (length != p->dev->output_length)
        return fail(ERROR_INVALID_PARAMETER);
    for (int i = 0; i < MAX_HANDLES; i++) {
        handle *q = &handles[i];
        if (q->dev != p->dev)
            continue;
        if (q->count == QUEUE_LENGTH) {
            q->head = (q->head + 1) % QUEUE_LENGTH;
            q->count--;
        }
        memcpy(q->queue[(q->head + q->count) % QUEUE_LENGTH], buffer, length);
        q->count++;
    }
    if (written)
        *written = length;
    return 1;
}

typedef struct {
    uintptr_t Internal, InternalHigh;
    DWORD Offset, OffsetHigh;
    void *hEvent;
} OVERLAPPED;

/* No I/O is ever left pending here, so the result is there at once. */
BOOL GetOverlappedResult(void *h, OVERLAPPED *overlapped, DWORD *transferred, BOOL wait)
{
    *transferred = (DWORD)overlapped->InternalHigh;
    return 1;
}

/* The stand-in has no event objects, so no handle is one. */
BOOL ResetEvent(void *event)
{
    return fail(ERROR_INVALID_HANDLE);
}

DWORD FormatMessage(DWORD flags, const void *source, DWORD id, DWORD language, char *buffer, DWORD size,
                    void *arguments)
{
    static const struct { DWORD id; const char *text; } messages[] = {
        { ERROR_FILE_NOT_FOUND, "No device has that path." },
        { ERROR_TOO_MANY_OPEN_FILES, "Too many handles are open." },
        { ERROR_INVALID_HANDLE, "The handle is not open." },
        { ERROR_SHARING_VIOLATION, "The device is open elsewhere with a sharing mode that forbids this access." },
        { ERROR_INVALID_PARAMETER, "The report length does not fit the device." },
        { ERROR_INSUFFICIENT_BUFFER, "The buffer is too small." },
        { ERROR_NO_MORE_ITEMS, "There are no more interfaces." },
        { ERROR_IO_PENDING, "The read is pending." },
        { ERROR_INVALID_USER_BUFFER, "The buffer is not valid for this call." },
    };
    if (!(flags & FORMAT_MESSAGE_FROM_SYSTEM) || !buffer || size == 0)
        return fail(ERROR_INVALID_PARAMETER);
    const char *text = NULL;
    for (size_t i = 0; i < sizeof messages / sizeof messages[0]; i++)
        if (messages[i].id == id)
            text = messages[i].text;
    int n = text ? snprintf(buffer, size, "%s\r\n", text) : snprintf(buffer, size, "Error %u.\r\n", id);
    return n < (int)size ? (DWORD)n : size - 1;
}

/* setupapi */

typedef struct {
    DWORD cbSize;
    GUID InterfaceClassGuid;
    DWORD Flags;
    uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

typedef struct {
    DWORD cbSize;
    char DevicePath[1];
} SP_DEVICE_INTERFACE_DETAIL_DATA;

/* A device information set: the interfaces of the class it was made for that are present. */
typedef struct {
    GUID guid;
    int count;
} device_set;

void *SetupDiGetClassDevs(const GUID *guid, int enumerator, void *parent, DWORD flags)
{
    device_set *set = malloc(sizeof *set);
    if (!set)
        return INVALID_HANDLE_VALUE;
    set->guid = *guid;
    set->count = (flags & DIGCF_DEVICEINTERFACE) && memcmp(guid, &hid_guid, sizeof *guid) == 0 ? DEVICE_COUNT : 0;
    return set;
}

BOOL SetupDiEnumDeviceInterfaces(device_set *set, void *devinfo, const GUID *guid, DWORD index,
                                 SP_DEVICE_INTERFACE_DATA *data)
{
    if (!set || set == INVALID_HANDLE_VALUE)
        return fail(ERROR_INVALID_HANDLE);
    if (!data || data->cbSize != sizeof *data)
        return fail(ERROR_INVALID_USER_BUFFER);
    if (memcmp(guid, &set->guid, sizeof *guid) != 0 || index >= (DWORD)set->count)
        return fail(ERROR_NO_MORE_ITEMS);
    data->InterfaceClassGuid = *guid;
    data->Flags = SPINT_ACTIVE;
    data->Reserved = (uintptr_t)&devices[index];
    return 1;
}

BOOL SetupDiGetDeviceInterfaceDetail(device_set *set, const SP_DEVICE_INTERFACE_DATA *data,
                                     SP_DEVICE_INTERFACE_DETAIL_DATA *detail, DWORD size, DWORD *required,
                                     void *devinfo)
{
    if (!set || set == INVALID_HANDLE_VALUE)
        return fail(ERROR_INVALID_HANDLE);
    const device *dev = data ? find_device((const void *)data->Reserved) : NULL;
    if (!dev)
        return fail(ERROR_INVALID_PARAMETER);
    if (detail ? detail->cbSize != sizeof *detail : size != 0)
        return fail(ERROR_INVALID_USER_BUFFER);
    DWORD needed = (DWORD)(offsetof(SP_DEVICE_INTERFACE_DETAIL_DATA, DevicePath) + strlen(dev->path) + 1);
    if (required)
        *required = needed;
    if (!detail || size < needed)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    strcpy(detail->DevicePath, dev->path);
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(device_set *set)
{
    if (!set || set == INVALID_HANDLE_VALUE)
        return fail(ERROR_INVALID_HANDLE);
    free(set);
    return 1;
}

/* hid */

/* The fields the library reads, then the rest of the 64 bytes, all zero here. */
typedef struct {
    uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, Rest[28];
} HIDP_CAPS;

void HidD_GetHidGuid(GUID *guid)
{
    *guid = hid_guid;
}

/* The preparsed data is the device's own entry in the table. */
unsigned char HidD_GetPreparsedData(void *h, const device **data)
{
    handle *p = find_handle(h);
    if (!p)
        return fail(ERROR_INVALID_HANDLE);
    *data = p->dev;
    return 1;
}

/* Nothing was allocated for the preparsed data, so freeing it only checks it. */
unsigned char HidD_FreePreparsedData(const device *data)
{
    return find_device(data) ? 1 : fail(ERROR_INVALID_PARAMETER);
}

int HidP_GetCaps(const device *data, HIDP_CAPS *caps)
{
    const device *dev = find_device(data);
    if (!dev)
        return HIDP_STATUS_INVALID_PREPARSED_DATA;
    memset(caps, 0, sizeof *caps);
    caps->Usage = dev->usage;
    caps->UsagePage = dev->usage_page;
    caps->InputReportByteLength = dev->input_length;
    caps->OutputReportByteLength = dev->output_length;
    return HIDP_STATUS_SUCCESS;
}
