/* Stand-in for the parts of Windows' setupapi.dll, kernel32.dll and winusb.dll that WinUsbInterface
   calls, in front of the simulated USB devices of devices.c, and for kernel32's LoadLibrary,
   GetProcAddress and FreeLibrary that EurecaBoard calls. One library (with ftd2xx.c) reached under
   every name through symbolic links, so that all names share one device state. Not part of the
   library; never built or loaded on Windows. */
#include "usb.h"
#include "sim.h"
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <strings.h>
#include <uchar.h>

typedef int BOOL;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { int32_t PipeType; uint8_t PipeId; uint16_t MaximumPacketSize; uint8_t Interval; } WINUSB_PIPE_INFORMATION;

struct usb_message {
	usb_message *next;
	uint8_t pipe;
	int64_t ready_us;
	uint32_t len;
	uint8_t data[];
};

typedef struct { char guid[40]; } device_info_set;
typedef struct { uint32_t magic; usb_device *dev; } file_handle;
#define FILE_MAGIC 0x55534246u

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

void usb_reply(usb_device *dev, uint8_t pipe, const void *data, uint32_t len, int64_t ready_us)
{
	usb_message *m = malloc(sizeof(usb_message) + len), **tail = &dev->queue;
	m->next = NULL;
	m->pipe = pipe;
	m->ready_us = ready_us;
	m->len = len;
	memcpy(m->data, data, len);
	while (*tail)
		tail = &(*tail)->next;
	*tail = m;
}

static void guid_text(const GUID *g, char *out)
{
	sprintf(out, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", g->Data1, g->Data2, g->Data3,
		g->Data4[0], g->Data4[1], g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6], g->Data4[7]);
}

static int listed_under(usb_device *dev, const char *guid)
{
	return strcasecmp(guid, GUID_USB_DEVICE) == 0 || strcasecmp(guid, dev->guid) == 0;
}

static void device_path(usb_device *dev, const char *guid, char *out)
{
	sprintf(out, "\\\\?\\usb#vid_%04x&pid_%04x#%s#%s", dev->vid, dev->pid, dev->serial, guid);
}

/* ---- setupapi.dll ---- */

void *SetupDiGetClassDevsW(const GUID *guid, const char16_t *enumerator, void *parent, uint32_t flags)
{
	device_info_set *set = malloc(sizeof(device_info_set));
	guid_text(guid, set->guid);
	return set;
}

BOOL SetupDiEnumDeviceInterfaces(device_info_set *set, void *info, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
	for (uintptr_t i = 0; usb_devices[i]; i++)
		if (listed_under(usb_devices[i], set->guid) && index-- == 0) {
			data->InterfaceClassGuid = *guid;
			data->Flags = 1;
			data->Reserved = i;
			return 1;
		}
	return 0;
}

BOOL SetupDiGetDeviceInterfaceDetailW(device_info_set *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, uint32_t size, uint32_t *required, void *info)
{
	char path[200];
	device_path(usb_devices[data->Reserved], set->guid, path);
	uint32_t need = 4 + 2 * (strlen(path) + 1);
	if (required)
		*required = need;
	if (!detail || size < need)
		return 0;
	for (size_t i = 0; i <= strlen(path); i++)
		put_u16(detail + 4 + 2 * i, (uint8_t)path[i]);
	return 1;
}

BOOL SetupDiDestroyDeviceInfoList(device_info_set *set)
{
	free(set);
	return 1;
}

/* ---- kernel32.dll ---- */

void *CreateFileW(const char16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
	char path[200], candidate[200];
	size_t n = 0;
	while (name[n] && n < sizeof(path) - 1) {
		path[n] = (char)name[n];
		n++;
	}
	path[n] = 0;
	for (int i = 0; usb_devices[i]; i++) {
		device_path(usb_devices[i], usb_devices[i]->guid, candidate);
		int own = strcasecmp(candidate, path) == 0;
		device_path(usb_devices[i], GUID_USB_DEVICE, candidate);
		if (own || strcasecmp(candidate, path) == 0) {
			file_handle *h = malloc(sizeof(file_handle));
			h->magic = FILE_MAGIC;
			h->dev = usb_devices[i];
			return h;
		}
	}
	return (void *)(intptr_t)-1;
}

BOOL CloseHandle(file_handle *h)
{
	if (!h || h->magic != FILE_MAGIC)
		return 0;
	h->magic = 0;
	free(h);
	return 1;
}

/* ---- winusb.dll ---- */

BOOL WinUsb_Initialize(file_handle *h, usb_device **iface)
{
	if (!h || h->magic != FILE_MAGIC)
		return 0;
	usb_device *dev = h->dev;
	pthread_mutex_lock(&lock);
	while (dev->queue) {
		usb_message *m = dev->queue;
		dev->queue = m->next;
		free(m);
	}
	if (dev->opened)
		dev->opened(dev);
	pthread_mutex_unlock(&lock);
	*iface = dev;
	return 1;
}

BOOL WinUsb_Free(usb_device *dev)
{
	return dev != NULL;
}

static uint32_t string_descriptor(const char *text, uint8_t *out)
{
	size_t n = strlen(text);
	out[0] = 2 + 2 * n;
	out[1] = 3;
	for (size_t i = 0; i < n; i++)
		put_u16(out + 2 + 2 * i, (uint8_t)text[i]);
	return out[0];
}

BOOL WinUsb_GetDescriptor(usb_device *dev, uint8_t type, uint8_t index, uint16_t language, uint8_t *buffer, uint32_t length, uint32_t *transferred)
{
	uint8_t d[256] = { 0 };
	uint32_t n;
	if (!dev)
		return 0;
	if (type == 1) {
		n = 18;
		d[0] = 18; d[1] = 1; put_u16(d + 2, 0x0200); d[7] = 64;
		put_u16(d + 8, dev->vid); put_u16(d + 10, dev->pid); put_u16(d + 12, dev->bcd);
		d[14] = 1; d[15] = 2; d[16] = 3; d[17] = 1;
	} else if (type == 3 && index == 0) {
		n = 4;
		d[0] = 4; d[1] = 3; put_u16(d + 2, 0x0409);
	} else if (type == 3 && index <= 3) {
		const char *texts[] = { dev->manufacturer, dev->product, dev->serial };
		n = string_descriptor(texts[index - 1], d);
	} else
		return 0;
	*transferred = n < length ? n : length;
	memcpy(buffer, d, *transferred);
	return 1;
}

BOOL WinUsb_QueryInterfaceSettings(usb_device *dev, uint8_t alternate, uint8_t *desc)
{
	if (!dev || alternate != 0)
		return 0;
	uint8_t endpoints = 0;
	while (endpoints < 4 && dev->pipes[endpoints])
		endpoints++;
	uint8_t d[9] = { 9, 4, 0, 0, endpoints, dev->if_class, dev->if_subclass, 0, 0 };
	memcpy(desc, d, 9);
	return 1;
}

BOOL WinUsb_QueryPipe(usb_device *dev, uint8_t alternate, uint8_t index, WINUSB_PIPE_INFORMATION *info)
{
	if (!dev || alternate != 0 || index >= 4 || !dev->pipes[index])
		return 0;
	info->PipeType = 2;
	info->PipeId = dev->pipes[index];
	info->MaximumPacketSize = dev->packet_size;
	info->Interval = 0;
	return 1;
}

BOOL WinUsb_WritePipe(usb_device *dev, uint8_t pipe, const uint8_t *buffer, uint32_t length, uint32_t *transferred, void *overlapped)
{
	if (!dev || !dev->bulk_out || (pipe & 0x80))
		return 0;
	pthread_mutex_lock(&lock);
	dev->bulk_out(dev, pipe, buffer, length);
	pthread_mutex_unlock(&lock);
	*transferred = length;
	return 1;
}

BOOL WinUsb_ReadPipe(usb_device *dev, uint8_t pipe, uint8_t *buffer, uint32_t length, uint32_t *transferred, void *overlapped)
{
	if (!dev)
		return 0;
	pthread_mutex_lock(&lock);
	usb_message **link = &dev->queue, *m;
	while ((m = *link) && m->pipe != pipe)
		link = &m->next;
	if (m)
		*link = m->next;
	pthread_mutex_unlock(&lock);
	if (!m)
		return 0; /* nothing to read: the transfer times out */
	sim_sleep_until(m->ready_us);
	*transferred = m->len < length ? m->len : length;
	memcpy(buffer, m->data, *transferred);
	free(m);
	return 1;
}

BOOL WinUsb_ControlTransfer(usb_device *dev, WINUSB_SETUP_PACKET setup, uint8_t *buffer, uint32_t length, uint32_t *transferred, void *overlapped)
{
	if (!dev || !dev->control)
		return 0;
	uint32_t n = length;
	pthread_mutex_lock(&lock);
	BOOL ok = dev->control(dev, setup, buffer, &n);
	pthread_mutex_unlock(&lock);
	*transferred = ok ? n : 0;
	return ok;
}

/* ---- kernel32.dll: loading a vendor library by its Windows path ---- */

void *LoadLibrary(const char *name)
{
	char path[1024];
	snprintf(path, sizeof(path), "%s", name);
	for (char *c = path; *c; c++)
		if (*c == '\\')
			*c = '/';
	return dlopen(path, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
	return dlsym(module, name);
}

BOOL FreeLibrary(void *module)
{
	return dlclose(module) == 0;
}
