/*
 * Stand-in for the Windows USB stack and the FTDI D2XX driver on Linux: exports what MelnoDex
 * calls in kernel32 (CreateFile, CloseHandle, LoadLibrary, GetProcAddress, FreeLibrary),
 * setupapi (device interface enumeration), winusb (pipes, descriptors, control transfers) and
 * FTD2XX (the FT_* functions), as .NET on Linux calls them: plain entry point names, UTF-8
 * strings, errno as the last error (0 on success).
 *
 * Behind it sits a host with one device of each kind attached: a Qstick on WinUSB, a RENVORA
 * spectrometer behind an FT232H bridge on WinUSB, and a RENVORA laser on the D2XX driver.
 * StubSetDevice, for tests only, attaches and detaches them and picks their firmware.
 */
#define _GNU_SOURCE
#include "stubs.h"

#include <dlfcn.h>
#include <errno.h>
#include <libgen.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_GEN_FAILURE 31
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_SEM_TIMEOUT 121
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_DEVICE_NOT_CONNECTED 1167

#define CHAR_XON 0x11
#define CHAR_XOFF 0x13
#define CHAR_LF 0x0A
#define CHAR_ESCAPE 0x12

typedef struct
{
	uint32_t Data1;
	uint16_t Data2, Data3;
	uint8_t Data4[8];
} GUID;

enum kind { QSTICK, RENVORA, LASER, NUM_DEVICES };

typedef struct
{
	const char *name, *manufacturer, *product, *serial, *guid;
	uint16_t vid, pid;
	int attached;
	queue_t out;          /* bytes the device has sent, not yet read */
	void *firmware;
	/* FT232H bridge of the RENVORA spectrometer */
	int flow_control, event_char, escape_pending;
	uint16_t eeprom[128];
} device_t;

static device_t devices[NUM_DEVICES] = {
	{ "qstick", "Example Instruments Ltd", "Qstick spectrometer", "12345", "{061C8487-23FF-439F-9771-62B45BB64B39}", 0x276E, 0x90CD },
	{ "renvora", "RENVORA Selbetor", "Qmini", "QM00099", "{967B3969-AF03-4e3d-A44E-F9A066A71DC6}", 0x0403, 0x90CE },
	{ "laser", "RENVORA", "NovaPro 532-100", "FT7A3K9Q", NULL, 0x0403, 0x6014 },
};

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

static void build_eeprom(device_t *d);

/* Creates the devices on first use: all attached, with their default firmware. */
static void setup_devices(void)
{
	if (devices[QSTICK].firmware != NULL) return;
	devices[QSTICK].firmware = qstick_create();
	devices[RENVORA].firmware = renvora_create();
	devices[LASER].firmware = laser_create();
	for (int i = 0; i < NUM_DEVICES; i++) devices[i].attached = 1;
	build_eeprom(&devices[RENVORA]);
}

#define LOCKED(body) do { pthread_mutex_lock(&lock); setup_devices(); body; } while (0)
#define UNLOCK_RETURN(value) do { pthread_mutex_unlock(&lock); return (value); } while (0)

/* For tests only: attaches (1) or detaches (0) a device, -1 keeps it; sets the firmware version
 * and a kind-specific option (Qstick: model ID, laser: feature string); NULL keeps them. */
int StubSetDevice(const char *name, int attached, const char *version, const char *option)
{
	pthread_mutex_lock(&lock);
	setup_devices();
	for (int i = 0; i < NUM_DEVICES; i++)
	{
		device_t *d = &devices[i];
		if (strcmp(d->name, name) != 0) continue;
		if (attached >= 0) d->attached = attached;
		queue_clear(&d->out);
		if (version != NULL && i == QSTICK) qstick_reset(d->firmware, version, option ? atoi(option) : 203);
		if (version != NULL && i == RENVORA) renvora_reset(d->firmware, version);
		if (version != NULL && i == LASER) laser_reset(d->firmware, version, option ? option : "RTMAC");
		UNLOCK_RETURN(0);
	}
	UNLOCK_RETURN(-1);
}

static void parse_guid(const char *text, GUID *g)
{
	unsigned int d[11];
	sscanf(text, "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}", &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7], &d[8], &d[9], &d[10]);
	g->Data1 = d[0];
	g->Data2 = (uint16_t)d[1];
	g->Data3 = (uint16_t)d[2];
	for (int i = 0; i < 8; i++) g->Data4[i] = (uint8_t)d[3 + i];
}

/* The device interface path as Windows gives it. */
static void device_path(const device_t *d, char *path, size_t size)
{
	char guid[64];
	snprintf(guid, sizeof(guid), "%s", d->guid);
	for (char *c = guid; *c; c++) if (*c >= 'A' && *c <= 'Z') *c += 'a' - 'A';
	snprintf(path, size, "\\\\?\\usb#vid_%04x&pid_%04x#%s#%s", d->vid, d->pid, d->serial, guid);
}

/* ---------------------------------------------------------------- kernel32 */

typedef struct { device_t *device; } file_t;

void *CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *templ)
{
	LOCKED();
	for (int i = 0; i < NUM_DEVICES; i++)
	{
		char path[256];
		if (devices[i].guid == NULL || !devices[i].attached) continue;
		device_path(&devices[i], path, sizeof(path));
		if (strcasecmp(path, name) == 0)
		{
			file_t *f = malloc(sizeof(file_t));
			f->device = &devices[i];
			errno = 0;
			UNLOCK_RETURN(f);
		}
	}
	errno = ERROR_FILE_NOT_FOUND;
	UNLOCK_RETURN((void *)-1);
}

BOOL CloseHandle(void *handle)
{
	if (handle == NULL || handle == (void *)-1) { errno = 6; return 0; }
	free(handle);
	errno = 0;
	return 1;
}

/* Loads a library that lies beside this one, as Windows looks in the program's folder. */
void *LoadLibrary(const char *name)
{
	Dl_info info;
	char path[4096];
	dladdr((void *)LoadLibrary, &info);
	snprintf(path, sizeof(path), "%s", info.dli_fname);
	char *dir = dirname(path);
	char full[4096 + 256];
	snprintf(full, sizeof(full), "%s/%s", dir, name);
	void *lib = dlopen(full, RTLD_NOW);
	errno = lib ? 0 : ERROR_MOD_NOT_FOUND;
	return lib;
}

void *GetProcAddress(void *module, const char *name)
{
	void *symbol = dlsym(module, name);
	errno = symbol ? 0 : 127;
	return symbol;
}

BOOL FreeLibrary(void *module)
{
	errno = 0;
	return dlclose(module) == 0;
}

/* ---------------------------------------------------------------- setupapi */

typedef struct
{
	uint32_t cbSize;
	GUID InterfaceClassGuid;
	uint32_t Flags;
	uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

typedef struct
{
	int count;
	char paths[NUM_DEVICES][256];
} device_info_set_t;

void *SetupDiGetClassDevs(const GUID *guid, const char *enumerator, void *parent, uint32_t flags)
{
	LOCKED();
	device_info_set_t *set = calloc(1, sizeof(device_info_set_t));
	for (int i = 0; i < NUM_DEVICES; i++)
	{
		GUID g;
		if (devices[i].guid == NULL || !devices[i].attached) continue;
		parse_guid(devices[i].guid, &g);
		if (memcmp(&g, guid, sizeof(GUID)) == 0) device_path(&devices[i], set->paths[set->count++], 256);
	}
	errno = 0;
	UNLOCK_RETURN(set);
}

BOOL SetupDiEnumDeviceInterfaces(void *set, void *info_data, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
	device_info_set_t *s = set;
	if ((int)index >= s->count) { errno = ERROR_NO_MORE_ITEMS; return 0; }
	data->InterfaceClassGuid = *guid;
	data->Flags = 1;
	data->Reserved = index;
	errno = 0;
	return 1;
}

BOOL SetupDiGetDeviceInterfaceDetail(void *set, SP_DEVICE_INTERFACE_DATA *data, void *detail, uint32_t size, uint32_t *required, void *info_data)
{
	device_info_set_t *s = set;
	const char *path = s->paths[data->Reserved];
	uint32_t needed = 4 + (uint32_t)strlen(path) + 1;
	if (required) *required = needed;
	if (detail == NULL || size < needed) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
	strcpy((char *)detail + 4, path);
	errno = 0;
	return 1;
}

BOOL SetupDiDestroyDeviceInfoList(void *set)
{
	free(set);
	errno = 0;
	return 1;
}

/* ---------------------------------------------------------------- winusb */

typedef struct
{
	uint8_t RequestType, Request;
	uint16_t Value, Index, Length;
} __attribute__((packed)) WINUSB_SETUP_PACKET;

typedef struct
{
	int PipeType;
	uint8_t PipeId;
	uint16_t MaximumPacketSize;
	uint8_t Interval;
} WINUSB_PIPE_INFORMATION;

typedef struct { device_t *device; } interface_t;

#define PACKET_SIZE 64

static device_t *attached_device(void *handle)
{
	device_t *d = handle ? ((interface_t *)handle)->device : NULL;
	if (d == NULL || !d->attached) { errno = ERROR_DEVICE_NOT_CONNECTED; return NULL; }
	return d;
}

BOOL WinUsb_Initialize(void *file, void **interface_handle)
{
	LOCKED();
	device_t *d = ((file_t *)file)->device;
	if (!d->attached) { errno = ERROR_DEVICE_NOT_CONNECTED; UNLOCK_RETURN(0); }
	interface_t *i = malloc(sizeof(interface_t));
	i->device = d;
	*interface_handle = i;
	errno = 0;
	UNLOCK_RETURN(1);
}

BOOL WinUsb_Free(void *interface_handle)
{
	free(interface_handle);
	errno = 0;
	return 1;
}

BOOL WinUsb_GetDescriptor(void *handle, uint8_t type, uint8_t index, uint16_t language, uint8_t *buffer, uint32_t length, uint32_t *transferred)
{
	LOCKED();
	device_t *d = attached_device(handle);
	if (d == NULL) UNLOCK_RETURN(0);
	uint8_t descriptor[256] = { 0 };
	size_t n;
	if (type == 1)
	{
		uint8_t device_descriptor[18] = { 18, 1, 0x00, 0x02, 0, 0, 0, 64, (uint8_t)d->vid, (uint8_t)(d->vid >> 8),
			(uint8_t)d->pid, (uint8_t)(d->pid >> 8), 0x00, 0x01, 1, 2, 3, 1 };
		memcpy(descriptor, device_descriptor, sizeof(device_descriptor));
		n = sizeof(device_descriptor);
	}
	else if (type == 3 && index >= 1 && index <= 3)
	{
		const char *text = index == 1 ? d->manufacturer : index == 2 ? d->product : d->serial;
		n = 2 + 2 * strlen(text);
		descriptor[0] = (uint8_t)n;
		descriptor[1] = 3;
		for (size_t c = 0; text[c]; c++) descriptor[2 + 2 * c] = (uint8_t)text[c];
	}
	else { errno = ERROR_GEN_FAILURE; UNLOCK_RETURN(0); }
	if (n > length) n = length;
	memcpy(buffer, descriptor, n);
	*transferred = (uint32_t)n;
	errno = 0;
	UNLOCK_RETURN(1);
}

BOOL WinUsb_QueryPipe(void *handle, uint8_t alternate, uint8_t index, WINUSB_PIPE_INFORMATION *info)
{
	LOCKED();
	device_t *d = attached_device(handle);
	if (d == NULL) UNLOCK_RETURN(0);
	if (index > 1) { errno = ERROR_NO_MORE_ITEMS; UNLOCK_RETURN(0); }
	/* one bulk pipe in (0x81) and one out: 0x02 on the bridge, 0x01 on the Qstick */
	info->PipeType = 2;
	info->PipeId = index == 0 ? 0x81 : (d == &devices[RENVORA] ? 0x02 : 0x01);
	info->MaximumPacketSize = PACKET_SIZE;
	info->Interval = 0;
	errno = 0;
	UNLOCK_RETURN(1);
}

BOOL WinUsb_SetPipePolicy(void *handle, uint8_t pipe, uint32_t policy, uint32_t length, void *value)
{
	errno = 0;
	return 1;
}

/* The bridge passes a reply to the host, escaping its special bytes while software flow control
 * is on; a line feed that ends the reply stays plain. */
static void bridge_emit(void *context, const uint8_t *data, size_t len)
{
	device_t *d = context;
	for (size_t i = 0; i < len; i++)
	{
		uint8_t c = data[i];
		if (d->flow_control && (c == CHAR_ESCAPE || c == CHAR_XON || c == CHAR_XOFF || (c == CHAR_LF && i < len - 1)))
		{
			uint8_t escaped[2] = { CHAR_ESCAPE, (uint8_t)~c };
			queue_put(&d->out, escaped, 2);
		}
		else queue_put(&d->out, &c, 1);
	}
}

BOOL WinUsb_WritePipe(void *handle, uint8_t pipe, const uint8_t *buffer, uint32_t length, uint32_t *transferred, void *overlapped)
{
	LOCKED();
	device_t *d = attached_device(handle);
	if (d == NULL) UNLOCK_RETURN(0);
	if (d == &devices[QSTICK]) qstick_receive(d->firmware, buffer, length, &d->out);
	else
	{
		/* the bridge undoes the host's escapes before the bytes reach the device */
		for (uint32_t i = 0; i < length; i++)
		{
			uint8_t c = buffer[i];
			if (d->escape_pending) { c = (uint8_t)~c; d->escape_pending = 0; }
			else if (d->flow_control && c == CHAR_ESCAPE) { d->escape_pending = 1; continue; }
			renvora_receive(d->firmware, &c, 1, bridge_emit, d);
		}
	}
	*transferred = length;
	errno = 0;
	UNLOCK_RETURN(1);
}

BOOL WinUsb_ReadPipe(void *handle, uint8_t pipe, uint8_t *buffer, uint32_t length, uint32_t *transferred, void *overlapped)
{
	LOCKED();
	device_t *d = attached_device(handle);
	if (d == NULL) UNLOCK_RETURN(0);
	if (d == &devices[QSTICK])
	{
		if (d->out.len == 0) { errno = ERROR_SEM_TIMEOUT; UNLOCK_RETURN(0); }
		*transferred = (uint32_t)queue_take(&d->out, buffer, length);
		errno = 0;
		UNLOCK_RETURN(1);
	}
	/* The bridge sends packets that each start with 2 status bytes. With the event character
	 * on, a plain line feed ends the transfer. */
	uint32_t n = 0;
	int done = 0;
	while (!done && n + 2 <= length)
	{
		buffer[n++] = 0x01;
		buffer[n++] = 0x60;
		for (int k = 2; k < PACKET_SIZE && n < length && d->out.len > 0; k++)
		{
			queue_take(&d->out, buffer + n, 1);
			if (buffer[n++] == CHAR_LF && d->event_char) { done = 1; break; }
		}
		if (d->out.len == 0) done = 1;
	}
	*transferred = n;
	errno = 0;
	UNLOCK_RETURN(1);
}

BOOL WinUsb_FlushPipe(void *handle, uint8_t pipe)
{
	LOCKED();
	device_t *d = attached_device(handle);
	if (d == NULL) UNLOCK_RETURN(0);
	queue_clear(&d->out);
	errno = 0;
	UNLOCK_RETURN(1);
}

/* Seed 0xAAAA; each of words 0 to 126 is XORed in and the result rotated left by 1. */
static uint16_t eeprom_checksum(const uint16_t *words)
{
	uint16_t sum = 0xAAAA;
	for (int i = 0; i < 127; i++)
	{
		uint16_t t = words[i] ^ sum;
		sum = (uint16_t)((t << 1) | (t >> 15));
	}
	return sum;
}

static int eeprom_string(uint16_t *words, int addr, int pointer, const char *text)
{
	int bytes = 2 + 2 * (int)strlen(text);
	words[pointer] = (uint16_t)((bytes << 8) | (addr * 2));
	words[addr++] = (uint16_t)(0x0300 | bytes);
	for (const char *c = text; *c; c++) words[addr++] = (uint8_t)*c;
	return addr;
}

/* A valid FT232H image with the device's own strings. */
static void build_eeprom(device_t *d)
{
	uint16_t *w = d->eeprom;
	memset(w, 0, sizeof(d->eeprom));
	w[0x00] = 0x0010;
	w[0x01] = d->vid;
	w[0x02] = d->pid;
	w[0x03] = 0x0900;
	w[0x04] = (uint16_t)((250 / 2) << 8 | 0x80);
	w[0x05] = 0x0008;
	int addr = eeprom_string(w, 80, 0x07, d->manufacturer);
	addr = eeprom_string(w, addr, 0x08, d->product);
	eeprom_string(w, addr, 0x09, d->serial);
	w[0x0F] = 'V';
	w[0x45] = 'H';
	w[0x7F] = eeprom_checksum(w);
}

BOOL WinUsb_ControlTransfer(void *handle, WINUSB_SETUP_PACKET setup, uint8_t *buffer, uint32_t length, uint32_t *transferred, void *overlapped)
{
	LOCKED();
	device_t *d = attached_device(handle);
	if (d == NULL) UNLOCK_RETURN(0);
	*transferred = 0;
	if (d != &devices[RENVORA]) { errno = ERROR_GEN_FAILURE; UNLOCK_RETURN(0); }
	switch (setup.Request)
	{
	case 0: /* reset the serial engine: drop what waits in both directions */
		queue_clear(&d->out);
		d->escape_pending = 0;
		break;
	case 2: d->flow_control = (setup.Index >> 8) == 0x04; break;        /* XON/XOFF flow control */
	case 3: case 4: case 9: break;                                        /* baud rate, data bits, latency */
	case 6: d->event_char = (setup.Value & 0x100) != 0; break;           /* event character */
	case 0x90:                                                            /* read an EEPROM word */
		if (setup.Index >= 128 || length < 2) { errno = ERROR_GEN_FAILURE; UNLOCK_RETURN(0); }
		buffer[0] = (uint8_t)d->eeprom[setup.Index];
		buffer[1] = (uint8_t)(d->eeprom[setup.Index] >> 8);
		*transferred = 2;
		break;
	case 0x91:                                                            /* write an EEPROM word */
		if (setup.Index >= 128) { errno = ERROR_GEN_FAILURE; UNLOCK_RETURN(0); }
		d->eeprom[setup.Index] = setup.Value;
		break;
	case 0x92: memset(d->eeprom, 0xFF, sizeof(d->eeprom)); break;       /* erase the EEPROM */
	default: errno = ERROR_GEN_FAILURE; UNLOCK_RETURN(0);
	}
	errno = 0;
	UNLOCK_RETURN(1);
}

/* ---------------------------------------------------------------- FTD2XX */

enum { FT_OK = 0, FT_INVALID_HANDLE = 1, FT_DEVICE_NOT_FOUND = 2, FT_IO_ERROR = 4, FT_INVALID_PARAMETER = 6 };

typedef struct
{
	uint32_t Flags, Type, ID, LocId;
	char SerialNumber[16];
	char Description[64];
	void *ftHandle;
} FT_DEVICE_LIST_INFO_NODE;

/* FT_PROGRAM_DATA: the fixed head, then 120 bytes of chip options up to PowerSaveEnableH */
typedef struct
{
	uint32_t Signature1, Signature2, Version;
	uint16_t VendorId, ProductId;
	char *Manufacturer, *ManufacturerId, *Description, *SerialNumber;
	uint16_t MaxPower, PnP, SelfPowered, RemoteWakeup;
	uint8_t options[120];
} FT_PROGRAM_DATA;

typedef struct
{
	device_t *device;
	uint32_t read_timeout_ms;
} ft_handle_t;

/* What the laser's FTDI chip keeps in its EEPROM. */
static FT_PROGRAM_DATA laser_eeprom = { .VendorId = 0x0403, .ProductId = 0x6014, .MaxPower = 90, .PnP = 1 };
static char laser_strings[4][65] = { "RENVORA", "FT", "NovaPro 532-100", "FT7A3K9Q" };

int FT_CreateDeviceInfoList(uint32_t *count)
{
	LOCKED();
	*count = devices[LASER].attached ? 1 : 0;
	UNLOCK_RETURN(FT_OK);
}

int FT_GetDeviceInfoList(FT_DEVICE_LIST_INFO_NODE *nodes, uint32_t *count)
{
	LOCKED();
	*count = 0;
	if (devices[LASER].attached)
	{
		device_t *d = &devices[LASER];
		memset(nodes, 0, sizeof(*nodes));
		nodes->Type = 8; /* FT_DEVICE_232H */
		nodes->ID = ((uint32_t)d->vid << 16) | d->pid;
		nodes->LocId = 0x1011;
		snprintf(nodes->SerialNumber, sizeof(nodes->SerialNumber), "%s", d->serial);
		snprintf(nodes->Description, sizeof(nodes->Description), "%s", d->product);
		*count = 1;
	}
	UNLOCK_RETURN(FT_OK);
}

/* Flag 1: open by serial number */
int FT_OpenEx(const char *arg, uint32_t flags, void **handle)
{
	LOCKED();
	device_t *d = &devices[LASER];
	if (flags != 1 || !d->attached || strcmp(arg, d->serial) != 0) UNLOCK_RETURN(FT_DEVICE_NOT_FOUND);
	ft_handle_t *h = calloc(1, sizeof(ft_handle_t));
	h->device = d;
	*handle = h;
	UNLOCK_RETURN(FT_OK);
}

int FT_Close(void *handle)
{
	free(handle);
	return FT_OK;
}

/* Status of a handle: FT_OK while its device is attached. */
static int ft_check(void *handle)
{
	if (handle == NULL) return FT_INVALID_HANDLE;
	return ((ft_handle_t *)handle)->device->attached ? FT_OK : FT_IO_ERROR;
}

static void ft_emit(void *context, const uint8_t *data, size_t len)
{
	queue_put(&((device_t *)context)->out, data, len);
}

int FT_Write(void *handle, const uint8_t *buffer, uint32_t count, uint32_t *written)
{
	LOCKED();
	int status = ft_check(handle);
	*written = 0;
	if (status != FT_OK) UNLOCK_RETURN(status);
	device_t *d = ((ft_handle_t *)handle)->device;
	laser_receive(d->firmware, buffer, count, ft_emit, d);
	*written = count;
	UNLOCK_RETURN(FT_OK);
}

/* Waits until count bytes have arrived or the read timeout has passed, and returns what came. */
int FT_Read(void *handle, uint8_t *buffer, uint32_t count, uint32_t *read)
{
	double end = now_seconds() + ((ft_handle_t *)handle)->read_timeout_ms * 1e-3;
	*read = 0;
	while (1)
	{
		LOCKED();
		int status = ft_check(handle);
		if (status != FT_OK) UNLOCK_RETURN(status);
		device_t *d = ((ft_handle_t *)handle)->device;
		if (d->out.len >= count || now_seconds() >= end)
		{
			*read = (uint32_t)queue_take(&d->out, buffer, count);
			UNLOCK_RETURN(FT_OK);
		}
		pthread_mutex_unlock(&lock);
		usleep(1000);
	}
}

int FT_Purge(void *handle, uint32_t mask)
{
	LOCKED();
	int status = ft_check(handle);
	if (status == FT_OK && (mask & 1)) queue_clear(&((ft_handle_t *)handle)->device->out);
	UNLOCK_RETURN(status);
}

int FT_GetQueueStatus(void *handle, uint32_t *bytes)
{
	LOCKED();
	int status = ft_check(handle);
	*bytes = status == FT_OK ? (uint32_t)((ft_handle_t *)handle)->device->out.len : 0;
	UNLOCK_RETURN(status);
}

/* CTS and DSR high while the device is attached */
int FT_GetModemStatus(void *handle, uint32_t *modem_status)
{
	LOCKED();
	int status = ft_check(handle);
	*modem_status = status == FT_OK ? 0x30 : 0;
	UNLOCK_RETURN(status);
}

int FT_SetTimeouts(void *handle, uint32_t read_timeout, uint32_t write_timeout)
{
	LOCKED();
	int status = ft_check(handle);
	if (status == FT_OK) ((ft_handle_t *)handle)->read_timeout_ms = read_timeout;
	UNLOCK_RETURN(status);
}

int FT_SetBaudRate(void *handle, uint32_t baud)
{
	LOCKED();
	UNLOCK_RETURN(baud == 0 ? FT_INVALID_PARAMETER : ft_check(handle));
}

int FT_SetDataCharacteristics(void *handle, uint8_t bits, uint8_t stop, uint8_t parity)
{
	LOCKED();
	UNLOCK_RETURN(ft_check(handle));
}

int FT_SetFlowControl(void *handle, uint16_t flow, uint8_t xon, uint8_t xoff)
{
	LOCKED();
	UNLOCK_RETURN(ft_check(handle));
}

int FT_SetUSBParameters(void *handle, uint32_t in_size, uint32_t out_size)
{
	LOCKED();
	UNLOCK_RETURN(ft_check(handle));
}

int FT_SetLatencyTimer(void *handle, uint8_t timer)
{
	LOCKED();
	UNLOCK_RETURN(ft_check(handle));
}

int FT_SetChars(void *handle, uint8_t event_char, uint8_t event_enabled, uint8_t error_char, uint8_t error_enabled)
{
	LOCKED();
	UNLOCK_RETURN(ft_check(handle));
}

/* A port reset drops what waits to be read. */
int FT_ResetPort(void *handle)
{
	LOCKED();
	int status = ft_check(handle);
	if (status == FT_OK) queue_clear(&((ft_handle_t *)handle)->device->out);
	UNLOCK_RETURN(status);
}

int FT_CyclePort(void *handle)
{
	return FT_ResetPort(handle);
}

int FT_EE_Read(void *handle, FT_PROGRAM_DATA *data)
{
	LOCKED();
	int status = ft_check(handle);
	if (status != FT_OK) UNLOCK_RETURN(status);
	if (data->Signature1 != 0 || data->Signature2 != 0xFFFFFFFF) UNLOCK_RETURN(FT_INVALID_PARAMETER);
	/* the strings go into the buffers the caller passed */
	char *buffers[4] = { data->Manufacturer, data->ManufacturerId, data->Description, data->SerialNumber };
	uint32_t version = data->Version;
	*data = laser_eeprom;
	data->Signature2 = 0xFFFFFFFF;
	data->Version = version;
	data->Manufacturer = buffers[0];
	data->ManufacturerId = buffers[1];
	data->Description = buffers[2];
	data->SerialNumber = buffers[3];
	for (int i = 0; i < 4; i++) strcpy(buffers[i], laser_strings[i]);
	UNLOCK_RETURN(FT_OK);
}

int FT_EE_Program(void *handle, FT_PROGRAM_DATA *data)
{
	LOCKED();
	int status = ft_check(handle);
	if (status != FT_OK) UNLOCK_RETURN(status);
	if (data->Signature1 != 0 || data->Signature2 != 0xFFFFFFFF) UNLOCK_RETURN(FT_INVALID_PARAMETER);
	const char *texts[4] = { data->Manufacturer, data->ManufacturerId, data->Description, data->SerialNumber };
	size_t limits[4] = { 32, 16, 64, 16 };
	for (int i = 0; i < 4; i++)
		if (texts[i] == NULL || strlen(texts[i]) > limits[i]) UNLOCK_RETURN(FT_INVALID_PARAMETER);
	laser_eeprom = *data;
	for (int i = 0; i < 4; i++) strcpy(laser_strings[i], texts[i]);
	UNLOCK_RETURN(FT_OK);
}
