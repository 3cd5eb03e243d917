/*
 * Stand-in for Windows' USB stack (setupapi.dll, kernel32's CreateFileW, winusb.dll) and a
 * simulated instrument behind it. It is not part of the product: it lets the library's own
 * Windows code run unchanged under Mono, where none of these exist.
 *
 * The devices come from the plain text file named by WINUSB_STANDIN_DEVICES (none without it).
 * Each line is a keyword and its fields; numbers and bytes are hex, '#' starts a comment, and
 * among bytes f:<number> stands for a little-endian float and <n>*<byte> for a run of n bytes:
 *
 *   device <instance id> <interface path>      starts a device
 *   speed <n>                                  WinUsb_QueryDeviceInformation's DEVICE_SPEED (3)
 *   descriptor <type> <index> <bytes...>       served by GET_DESCRIPTOR (bRequest 6)
 *   string <index> <text...>                   a string descriptor made from the text
 *   reply <code> <value> <index> <bytes...>    answer to a control IN request
 *   pipe <alt> <endpoint> <type> <max packet>  a pipe of an alternate setting
 *   packet <alt> <bytes...>                    the next packet of that setting's IN pipe;
 *                                              SS stands for the last sync id sent (OUT 4099)
 *                                              when the driver collects the packet, SH for it
 *                                              in the high nibble; after packet <alt>, @<ms>
 *                                              holds the packet back until that long after the
 *                                              setting was selected (reads complete empty)
 *
 * A control OUT keeps its data (or, with none, its value) for the IN of the same code with the
 * direction bit set and the same value and index; a write with bRequest 7 is what the read with
 * bRequest 6 and the same value and index returns. An IN with nothing to answer stalls.
 * WINUSB_STANDIN_LOG names a file that gets one line for each control transfer and pipe write.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <locale.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define ERROR_GEN_FAILURE 31
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_SEM_TIMEOUT 121
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_IO_INCOMPLETE 996
#define ERROR_IO_PENDING 997
#define STATUS_PENDING 0x103
#define HANDLE_BASE 0x7A000000

typedef int BOOL;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct __attribute__((packed)) { uint8_t RequestType, Request; uint16_t Value, Index, Length; } SETUP_PACKET;
typedef struct { intptr_t Internal, InternalHigh; uint64_t Offset; void *Event; } OVERLAPPED;
typedef struct { int32_t cbSize; GUID ClassGuid; int32_t Flags; intptr_t Reserved; } INTERFACE_DATA;
typedef struct { int32_t cbSize; GUID ClassGuid; int32_t DevInst; intptr_t Reserved; } DEVINFO_DATA;
typedef struct { int32_t PipeType; uint8_t PipeId; uint16_t MaximumPacketSize; uint8_t Interval; } PIPE_INFORMATION;

typedef struct Data { int code, value, index, length, delay; uint8_t *bytes; int *sync; struct Data *next; } Data;

typedef struct Device {
	char *instance, *path;
	int speed, alt, sync, cursor[256];
	struct timespec selected;
	Data *descriptors, *replies, *kept, *packets, *pipes;
} Device;

typedef struct { int count; Device **devices; } DeviceSet;

/* A read completes at once, but its sync bytes take the sync id sent by the time it is collected. */
typedef struct { OVERLAPPED *overlapped; Device *dev; Data *packet; uint8_t *buffer; } Pending;

static Pending reads[1024];
static int readCount;
static Device **devices;
static int deviceCount;
static char *loadedFile;
static Device *handles[4096];
static int handleCount;

static void fail(int error) { errno = error; }

static Data *add(Data **list, int code, int value, int index)
{
	Data *d = calloc(1, sizeof(Data)), **end = list;
	d->code = code; d->value = value; d->index = index;
	while (*end) end = &(*end)->next;
	*end = d;
	return d;
}

static void put(Data *d, uint8_t byte, int sync)
{
	d->bytes = realloc(d->bytes, d->length + 1);
	d->sync = realloc(d->sync, sizeof(int) * (d->length + 1));
	d->sync[d->length] = sync;
	d->bytes[d->length++] = byte;
}

/* Bytes in hex; SS is the sync byte (SH it in the high nibble), f:<number> a little-endian float
 * and <n>*<byte> a run. The sync flag keeps the shift plus one. */
static void hexBytes(Data *d, char *text)
{
	char *token;
	int i, n;
	for (token = strtok(text, " \t\r\n"); token && *token != '#'; token = strtok(NULL, " \t\r\n")) {
		if (strcmp(token, "SS") == 0 || strcmp(token, "SH") == 0) {
			put(d, 0, token[1] == 'S' ? 1 : 5);
		} else if (strncmp(token, "f:", 2) == 0) {
			static locale_t c;
			float f;
			if (!c) c = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0);
			f = strtof_l(token + 2, NULL, c);
			uint8_t raw[4];
			memcpy(raw, &f, 4);
			for (i = 0; i < 4; i++) put(d, raw[i], 0);
		} else if (strchr(token, '*')) {
			n = atoi(token);
			for (i = 0; i < n; i++) put(d, (uint8_t)strtoul(strchr(token, '*') + 1, NULL, 16), 0);
		} else {
			put(d, (uint8_t)strtoul(token, NULL, 16), 0);
		}
	}
	if (!d->bytes) put(d, 0, 0), d->length = 0;
}

/* Reads the devices file again whenever WINUSB_STANDIN_DEVICES names another one. */
static void load(void)
{
	const char *name = getenv("WINUSB_STANDIN_DEVICES");
	char line[8192], a[1024], b[1024];
	int n, x, y, z, w;
	Device *dev = NULL;
	FILE *f;

	if (!name || (loadedFile && strcmp(name, loadedFile) == 0)) {
		if (!name) deviceCount = 0;
		return;
	}
	free(loadedFile);
	loadedFile = strdup(name);
	deviceCount = 0;
	if (!(f = fopen(name, "r"))) return;
	while (fgets(line, sizeof line, f)) {
		if (sscanf(line, "device %1023s %1023s", a, b) == 2) {
			dev = calloc(1, sizeof(Device));
			dev->instance = strdup(a); dev->path = strdup(b); dev->speed = 3;
			devices = realloc(devices, sizeof(Device *) * (deviceCount + 1));
			devices[deviceCount++] = dev;
		} else if (!dev) {
			continue;
		} else if (sscanf(line, "speed %x", &x) == 1) {
			dev->speed = x;
		} else if (sscanf(line, "descriptor %x %x %n", &x, &y, &n) == 2) {
			hexBytes(add(&dev->descriptors, 0, (x << 8) | y, 0), line + n);
		} else if (sscanf(line, "string %x %n", &x, &n) == 1) {
			Data *d = add(&dev->descriptors, 0, 0x300 | x, 0);
			char *text = line + n;
			int i, len = (int)strcspn(text, "\r\n");
			d->length = 2 + 2 * len;
			d->bytes = calloc(d->length, 1);
			d->sync = calloc(d->length, sizeof(int));
			d->bytes[0] = (uint8_t)d->length; d->bytes[1] = 3;
			for (i = 0; i < len; i++) d->bytes[2 + 2 * i] = (uint8_t)text[i];
		} else if (sscanf(line, "reply %x %x %x %n", &x, &y, &z, &n) == 3) {
			hexBytes(add(&dev->replies, x, y, z), line + n);
		} else if (sscanf(line, "pipe %x %x %x %x", &x, &y, &z, &w) == 4) {
			add(&dev->pipes, x, y, z)->length = w;
		} else if (sscanf(line, "packet %x %n", &x, &n) == 1) {
			Data *d = add(&dev->packets, x, 0, 0);
			if (sscanf(line + n, "@%d %n", &d->delay, &y) == 1) n += y;
			hexBytes(d, line + n);
		}
	}
	fclose(f);
}

static void logLine(const char *kind, int a, int b, int c, const uint8_t *bytes, int length)
{
	const char *name = getenv("WINUSB_STANDIN_LOG");
	FILE *f;
	int i;
	if (!name || !(f = fopen(name, "a"))) return;
	fprintf(f, "%s %04X %04X %04X", kind, a, b, c);
	for (i = 0; i < length; i++) fprintf(f, " %02X", bytes[i]);
	fputc('\n', f);
	fclose(f);
}

static void guidText(const GUID *g, char *text)
{
	sprintf(text, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", g->d1, g->d2, g->d3, g->d4[0], g->d4[1],
		g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
}

static void fromWide(const uint16_t *wide, char *text, int size)
{
	int i;
	for (i = 0; wide && wide[i] && i < size - 1; i++) text[i] = (char)wide[i];
	text[i] = 0;
}

static Device *device(void *handle)
{
	intptr_t slot = (intptr_t)handle - HANDLE_BASE;
	return slot >= 0 && slot < handleCount ? handles[slot] : NULL;
}

static void *newHandle(Device *dev)
{
	if (handleCount == 4096) handleCount = 0;
	handles[handleCount] = dev;
	return (void *)(intptr_t)(HANDLE_BASE + handleCount++);
}

static Data *find(Data *list, int code, int value, int index)
{
	Data *found = NULL;
	for (; list; list = list->next)
		if (list->code == code && list->value == value && list->index == index) found = list;
	return found;
}

/* setupapi.dll */

EXPORT void *SetupDiGetClassDevsW(const GUID *classGuid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
	DeviceSet *set = calloc(1, sizeof(DeviceSet));
	char guid[64];
	int i;
	load();
	guidText(classGuid, guid);
	set->devices = calloc(deviceCount + 1, sizeof(Device *));
	for (i = 0; i < deviceCount; i++)
		if (strcasestr(devices[i]->path, guid)) set->devices[set->count++] = devices[i];
	return set;
}

EXPORT BOOL SetupDiEnumDeviceInterfaces(DeviceSet *set, void *info, const GUID *guid, uint32_t index, INTERFACE_DATA *data)
{
	if (index >= (uint32_t)set->count) { fail(ERROR_NO_MORE_ITEMS); return 0; }
	data->ClassGuid = *guid;
	data->Flags = 1;
	data->Reserved = index;
	return 1;
}

EXPORT BOOL SetupDiGetDeviceInterfaceDetailW(DeviceSet *set, INTERFACE_DATA *data, uint8_t *detail, uint32_t size,
	uint32_t *required, DEVINFO_DATA *info)
{
	Device *dev = set->devices[data->Reserved];
	uint32_t i, need = 4 + 2 * ((uint32_t)strlen(dev->path) + 1);
	if (required) *required = need;
	if (info) info->DevInst = (int32_t)data->Reserved;
	if (!detail || size < need) { fail(ERROR_INSUFFICIENT_BUFFER); return 0; }
	for (i = 0; i <= strlen(dev->path); i++) {
		detail[4 + 2 * i] = (uint8_t)dev->path[i];
		detail[5 + 2 * i] = 0;
	}
	return 1;
}

EXPORT BOOL SetupDiGetDeviceInstanceIdW(DeviceSet *set, DEVINFO_DATA *info, uint16_t *text, uint32_t size, uint32_t *required)
{
	const char *id = set->devices[info->DevInst]->instance;
	uint32_t i, need = (uint32_t)strlen(id) + 1;
	if (required) *required = need;
	if (size < need) { fail(ERROR_INSUFFICIENT_BUFFER); return 0; }
	for (i = 0; i < need; i++) text[i] = (uint16_t)id[i];
	return 1;
}

EXPORT BOOL SetupDiDestroyDeviceInfoList(DeviceSet *set)
{
	free(set->devices);
	free(set);
	return 1;
}

/* kernel32.dll */

EXPORT void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
	uint32_t flags, intptr_t templateFile)
{
	char path[1024];
	int i;
	load();
	fromWide(name, path, sizeof path);
	for (i = 0; i < deviceCount; i++)
		if (strcasecmp(devices[i]->path, path) == 0) return newHandle(devices[i]);
	fail(ERROR_FILE_NOT_FOUND);
	return (void *)(intptr_t)-1;
}

/* winusb.dll */

EXPORT BOOL WinUsb_Initialize(void *file, void **handle)
{
	Device *dev = device(file);
	if (!dev) { fail(ERROR_GEN_FAILURE); return 0; }
	*handle = newHandle(dev);
	return 1;
}

EXPORT BOOL WinUsb_Free(void *handle) { return 1; }

EXPORT BOOL WinUsb_GetAssociatedInterface(void *handle, uint8_t index, void **associated)
{
	Device *dev = device(handle);
	if (!dev) { fail(ERROR_NO_MORE_ITEMS); return 0; }
	*associated = newHandle(dev);
	return 1;
}

/* Milliseconds since the device's alternate setting was selected. */
static long elapsed(Device *dev)
{
	struct timespec now;
	clock_gettime(CLOCK_MONOTONIC, &now);
	return (now.tv_sec - dev->selected.tv_sec) * 1000 + (now.tv_nsec - dev->selected.tv_nsec) / 1000000;
}

static Data *pipeAt(Device *dev, int alt, int index)
{
	Data *p;
	for (p = dev ? dev->pipes : NULL; p; p = p->next)
		if (p->code == alt && index-- == 0) return p;
	return NULL;
}

EXPORT BOOL WinUsb_SetCurrentAlternateSetting(void *handle, uint8_t alt)
{
	Device *dev = device(handle);
	if (!dev) { fail(ERROR_GEN_FAILURE); return 0; }
	if (alt != 0 && !pipeAt(dev, alt, 0)) { fail(ERROR_GEN_FAILURE); return 0; }
	dev->alt = alt;
	dev->cursor[alt] = 0;
	clock_gettime(CLOCK_MONOTONIC, &dev->selected);
	/* Switching takes the device a while: a driver's stream starts in a later millisecond. */
	while (alt != 0 && elapsed(dev) < 20) usleep(1000);
	return 1;
}

EXPORT BOOL WinUsb_QueryDeviceInformation(void *handle, uint32_t type, uint32_t *length, uint8_t *buffer)
{
	Device *dev = device(handle);
	if (!dev || type != 1 || *length < 1) { fail(ERROR_GEN_FAILURE); return 0; }
	*buffer = (uint8_t)dev->speed;
	*length = 1;
	return 1;
}

EXPORT BOOL WinUsb_QueryInterfaceSettings(void *handle, uint8_t alt, uint8_t *descriptor)
{
	Device *dev = device(handle);
	int count = 0;
	if (!dev) { fail(ERROR_GEN_FAILURE); return 0; }
	while (pipeAt(dev, alt, count)) count++;
	if (alt != 0 && count == 0) { fail(ERROR_NO_MORE_ITEMS); return 0; }
	memset(descriptor, 0, 9);
	descriptor[0] = 9; descriptor[1] = 4; descriptor[3] = alt; descriptor[4] = (uint8_t)count; descriptor[5] = 0xFF;
	return 1;
}

EXPORT BOOL WinUsb_QueryPipe(void *handle, uint8_t alt, uint8_t index, PIPE_INFORMATION *info)
{
	Data *p = pipeAt(device(handle), alt, index);
	if (!p) { fail(ERROR_NO_MORE_ITEMS); return 0; }
	info->PipeType = p->index;
	info->PipeId = (uint8_t)p->value;
	info->MaximumPacketSize = (uint16_t)p->length;
	info->Interval = 1;
	return 1;
}

EXPORT BOOL WinUsb_SetPipePolicy(void *handle, uint8_t pipe, uint32_t type, uint32_t length, void *value) { return device(handle) != NULL; }

EXPORT BOOL WinUsb_GetPipePolicy(void *handle, uint8_t pipe, uint32_t type, uint32_t *length, uint8_t *value)
{
	if (!device(handle)) { fail(ERROR_GEN_FAILURE); return 0; }
	memset(value, 0, *length);
	return 1;
}

EXPORT BOOL WinUsb_ResetPipe(void *handle, uint8_t pipe) { return 1; }
EXPORT BOOL WinUsb_AbortPipe(void *handle, uint8_t pipe) { return 1; }

EXPORT BOOL WinUsb_ControlTransfer(void *handle, SETUP_PACKET setup, uint8_t *buffer, uint32_t length,
	uint32_t *transferred, void *overlapped)
{
	Device *dev = device(handle);
	int code = (setup.RequestType << 8) | setup.Request, i;
	Data *d = NULL;

	*transferred = 0;
	if (!dev) { fail(ERROR_GEN_FAILURE); return 0; }
	logLine("control", code, setup.Value, setup.Index, (setup.RequestType & 0x80) ? NULL : buffer, (setup.RequestType & 0x80) ? 0 : setup.Length);

	if (!(setup.RequestType & 0x80)) {
		if (code == 0x4099) dev->sync = setup.Value;
		d = add(&dev->kept, code | 0x8000, setup.Value, setup.Index);
		if (setup.Length) {
			d->length = setup.Length;
			d->bytes = malloc(setup.Length);
			memcpy(d->bytes, buffer, setup.Length);
		} else {
			d->length = 2;
			d->bytes = malloc(2);
			d->bytes[0] = (uint8_t)setup.Value; d->bytes[1] = (uint8_t)(setup.Value >> 8);
		}
		*transferred = setup.Length;
		return 1;
	}

	d = find(dev->kept, code, setup.Value, setup.Index);
	if (!d && setup.Request == 6) d = find(dev->kept, (code & 0xFF00) | 7, setup.Value, setup.Index);
	if (!d) d = find(dev->replies, code, setup.Value, setup.Index);
	if (!d && setup.Request == 6) d = find(dev->descriptors, 0, setup.Value, 0);
	if (!d) { fail(ERROR_GEN_FAILURE); return 0; }

	*transferred = (uint32_t)d->length < setup.Length ? (uint32_t)d->length : setup.Length;
	if (*transferred > length) *transferred = length;
	for (i = 0; i < (int)*transferred; i++) buffer[i] = d->sync && d->sync[i] ? (uint8_t)(dev->sync << (d->sync[i] - 1)) : d->bytes[i];
	return 1;
}

/* What a read gets while the next packet waits for its time: nothing, at once. */
static Data empty;

/* A new read on an OVERLAPPED replaces whatever was read into it before. */
static void forget(OVERLAPPED *overlapped)
{
	int i;
	for (i = 0; i < 1024; i++)
		if (reads[i].overlapped == overlapped) reads[i].overlapped = NULL;
}

EXPORT BOOL WinUsb_ReadPipe(void *handle, uint8_t pipe, uint8_t *buffer, uint32_t length, uint32_t *transferred, OVERLAPPED *overlapped)
{
	Device *dev = device(handle);
	Data *p;
	int skip, i, n;

	if (!dev) { fail(ERROR_GEN_FAILURE); return 0; }
	if (overlapped) forget(overlapped);
	for (p = dev->packets, skip = dev->cursor[dev->alt]; p; p = p->next)
		if (p->code == dev->alt && skip-- == 0) break;
	if (!p) {
		if (!overlapped) { fail(ERROR_SEM_TIMEOUT); return 0; }
		overlapped->Internal = STATUS_PENDING;
		fail(ERROR_IO_PENDING);
		return 0;
	}

	if (p->delay && elapsed(dev) < p->delay) p = &empty;
	if (p != &empty) dev->cursor[dev->alt]++;
	n = (uint32_t)p->length < length ? p->length : (int)length;
	for (i = 0; i < n; i++) buffer[i] = p->sync[i] ? (uint8_t)(dev->sync << (p->sync[i] - 1)) : p->bytes[i];
	if (transferred) *transferred = n;
	if (overlapped) {
		Pending read = { overlapped, dev, p, buffer };
		overlapped->Internal = 0;
		overlapped->InternalHigh = n;
		reads[readCount++ % 1024] = read;
	}
	return 1;
}

EXPORT BOOL WinUsb_WritePipe(void *handle, uint8_t pipe, uint8_t *buffer, uint32_t length, uint32_t *transferred, void *overlapped)
{
	if (!device(handle)) { fail(ERROR_GEN_FAILURE); return 0; }
	logLine("write", pipe, 0, 0, buffer, (int)length);
	*transferred = length;
	return 1;
}

EXPORT BOOL WinUsb_GetOverlappedResult(void *handle, OVERLAPPED *overlapped, uint32_t *transferred, BOOL wait)
{
	if (overlapped->Internal == STATUS_PENDING) { *transferred = 0; fail(ERROR_IO_INCOMPLETE); return 0; }
	int i, j;
	*transferred = (uint32_t)overlapped->InternalHigh;
	for (i = 0; i < 1024; i++)
		if (reads[i].overlapped == overlapped) {
			for (j = 0; j < (int)*transferred; j++)
				if (reads[i].packet->sync[j])
					reads[i].buffer[j] = (uint8_t)(reads[i].dev->sync << (reads[i].packet->sync[j] - 1));
			reads[i].overlapped = NULL;
		}
	return 1;
}
