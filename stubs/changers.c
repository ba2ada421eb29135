/* Stand-in for the Sony VAIO DVD changers and the Windows device API (setupapi.dll, kernel32.dll)
 * that VAIOChgr (src/Server/VAIOChangerLib/Functions.cs) calls: not the real thing, it simulates the
 * attached changers so that VAIOChgr's own code runs under Mono. VAIOChangerLib.dll.config maps the
 * two DLLs to this library.
 * The changers attached, in order, are the 9-digit serial numbers in VAIO_CHANGERS, separated by
 * spaces (unset: none). Each has 200 slots, each holding a disc at start, and one drive (address 0),
 * empty at start. They are the only devices: only their interface class, GUID_DEVINTERFACE_MEDIUMCHANGER,
 * enumerates any. The state lives as long as the process. */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_CHANGERS 10
#define SLOTS 200
#define CHANGER_SLOT 2
#define CHANGER_DRIVE 4
#define READ_ELEMENT_STATUS 5
#define MOVE_MEDIUM 9

/* The layouts VAIOChgr declares */
typedef struct __attribute__((packed)) { int32_t type; uint32_t address; } element;
typedef struct __attribute__((packed)) { int32_t size; uint8_t guid[16]; int32_t flags; intptr_t reserved; } interface_data;
typedef struct __attribute__((packed)) { int32_t size; char path[256]; } interface_detail;
typedef struct __attribute__((packed)) { element element; uint32_t count; int32_t volume_tag_info; } read_element_status;
typedef struct __attribute__((packed)) {
	element element, source;
	uint32_t flags, exception_code;
	uint8_t target_id, lun;
	int16_t reserved;
	uint8_t primary_volume_id[36], alternate_volume_id[36];
} element_status;
typedef struct __attribute__((packed)) { element transport, source, destination; int32_t flip; } move_medium;

static struct {
	char serial[10];
	int open;          /* handles open on it */
	char full[SLOTS];  /* slot holds a disc */
	int drive;         /* slot of the disc in the drive, -1: empty */
} changers[MAX_CHANGERS];
static int attached = -1;
static const uint8_t changer_interface[16] = /* {53f56310-b6bf-11d0-94f2-00a0c91efb8b} as a Guid lays it out */
	{ 0x10, 0x63, 0xf5, 0x53, 0xbf, 0xb6, 0xd0, 0x11, 0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b };
#define CHANGER_SET ((void *)1) /* the device information set of the changers; (void *)2: an empty one */

static void attach(void)
{
	const char *list = getenv("VAIO_CHANGERS");
	int n;
	if (attached >= 0)
		return;
	for (attached = 0; list && attached < MAX_CHANGERS
			&& sscanf(list, " %9[0-9]%n", changers[attached].serial, &n) == 1; list += n) {
		memset(changers[attached].full, 1, SLOTS);
		changers[attached++].drive = -1;
	}
}

static void device_path(char *path, size_t size, int chgr)
{
	snprintf(path, size, "\\\\?\\scsi#changer&ven_sony&prod_vgp-xl1b#%s#{53f56310-b6bf-11d0-94f2-00a0c91efb8b}",
		changers[chgr].serial);
}

void *SetupDiGetClassDevsA(void *class_guid, uint32_t enumerator, void *parent, uint32_t flags)
{
	attach();
	return memcmp(class_guid, changer_interface, 16) == 0 ? CHANGER_SET : (void *)2;
}

int SetupDiEnumDeviceInfo(void *set, uint32_t index, void *info)
{
	return set == CHANGER_SET && index < (uint32_t)attached;
}

int SetupDiGetDeviceRegistryPropertyA(void *set, void *info, uint32_t property, uint32_t type,
	char *buffer, uint32_t size, void *required)
{
	snprintf(buffer, size, "\\Device\\MediumChanger");
	return 1;
}

int SetupDiEnumDeviceInterfaces(void *set, void *info, void *class_guid, uint32_t index, interface_data *data)
{
	if (set != CHANGER_SET || memcmp(class_guid, changer_interface, 16) != 0 || index >= (uint32_t)attached)
		return 0;
	data->flags = 1;
	data->reserved = index;
	return 1;
}

int SetupDiGetDeviceInterfaceDetail(void *set, interface_data *data, interface_detail *detail,
	uint32_t size, uint32_t *required, void *info)
{
	char path[256];
	if (data->reserved < 0 || data->reserved >= attached)
		return 0;
	device_path(path, sizeof path, data->reserved);
	*required = offsetof(interface_detail, path) + strlen(path) + 1;
	if (!detail || size < *required)
		return 0;
	strcpy(detail->path, path);
	return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
	return 1;
}

/* A handle is the changer's number + 1 */
void *CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
	uint32_t creation, uint32_t attributes, void *template)
{
	char path[256];
	for (int i = 0; i < attached; i++) {
		device_path(path, sizeof path, i);
		if (name && strcmp(name, path) == 0) {
			changers[i].open++;
			return (void *)(intptr_t)(i + 1);
		}
	}
	return (void *)(intptr_t)-1;
}

static int open_changer(void *handle)
{
	intptr_t i = (intptr_t)handle - 1;
	return i >= 0 && i < attached && changers[i].open > 0 ? (int)i : -1;
}

int CloseHandle(void *handle)
{
	int i = open_changer(handle);
	if (i < 0)
		return 0;
	changers[i].open--;
	return 1;
}

int DeviceIoControl(void *handle, uint32_t code, void *in, uint32_t in_size, void *out, uint32_t out_size,
	uint32_t *returned, void *overlapped)
{
	int i = open_changer(handle);
	if (i < 0)
		return 0;
	switch ((code >> 2) & 0xFFF) {
	case READ_ELEMENT_STATUS: {
		const read_element_status *request = in;
		element_status *status = out;
		if (in_size < sizeof *request || out_size < sizeof *status
				|| request->element.type != CHANGER_DRIVE || request->element.address != 0)
			return 0;
		memset(status, 0, sizeof *status);
		status->element = request->element;
		if (changers[i].drive >= 0) {
			status->flags = 1; /* ELEMENT_STATUS_FULL */
			status->source.type = CHANGER_SLOT;
			status->source.address = changers[i].drive;
		}
		*returned = sizeof *status;
		return 1;
	}
	case MOVE_MEDIUM: {
		const move_medium *move = in;
		if (in_size < sizeof *move)
			return 0;
		if (move->source.type == CHANGER_SLOT && move->source.address < SLOTS && changers[i].full[move->source.address]
				&& move->destination.type == CHANGER_DRIVE && move->destination.address == 0 && changers[i].drive < 0) {
			changers[i].full[move->source.address] = 0;
			changers[i].drive = move->source.address;
		} else if (move->source.type == CHANGER_DRIVE && move->source.address == 0 && changers[i].drive >= 0
				&& move->destination.type == CHANGER_SLOT && move->destination.address < SLOTS
				&& !changers[i].full[move->destination.address]) {
			changers[i].full[move->destination.address] = 1;
			changers[i].drive = -1;
		} else
			return 0;
		*returned = 0;
		return 1;
	}
	}
	return 0;
}
