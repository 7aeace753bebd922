/* Stand-in for the parts of FTDI's D2XX driver (ftd2xx.dll) that FtdiDllInterface calls, part of the
   USB stand-in library: it lists one dual-channel Eureca board as two devices and reports the COM port
   of an opened channel. Not part of the library; never built or loaded on Windows. */
#include "eureca.h"
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef uint32_t FT_STATUS;
enum { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_INVALID_PARAMETER = 6 };

typedef struct {
	uint32_t Flags, Type, ID, LocId;
	char SerialNumber[16], Description[64];
	void *ftHandle;
} FT_DEVICE_LIST_INFO_NODE;

static struct { const char *serial, *description; int32_t com_port, open; } channels[2] = {
	{ "EU1024A", "e9u_LSMD-1024 A", EURECA_COM_A }, { "EU1024B", "e9u_LSMD-1024 B", EURECA_COM_B },
};

FT_STATUS FT_CreateDeviceInfoList(uint32_t *count)
{
	*count = 2;
	return FT_OK;
}

FT_STATUS FT_GetDeviceInfoList(FT_DEVICE_LIST_INFO_NODE *list, uint32_t *count)
{
	for (uint32_t i = 0; i < 2 && i < *count; i++) {
		memset(&list[i], 0, sizeof(list[i]));
		list[i].Flags = 2 | channels[i].open; /* high speed, opened */
		list[i].Type = 6;                     /* FT2232H */
		list[i].ID = 0x04036010;
		list[i].LocId = 0x21 + i;
		snprintf(list[i].SerialNumber, 16, "%s", channels[i].serial);
		snprintf(list[i].Description, 64, "%s", channels[i].description);
		list[i].ftHandle = channels[i].open ? &channels[i] : NULL;
	}
	*count = 2;
	return FT_OK;
}

FT_STATUS FT_OpenEx(const char *serial, uint32_t flags, void **handle)
{
	if (flags != 1) /* only FT_OPEN_BY_SERIAL_NUMBER */
		return FT_INVALID_PARAMETER;
	for (int i = 0; i < 2; i++)
		if (strcmp(serial, channels[i].serial) == 0) {
			channels[i].open = 1;
			*handle = &channels[i];
			return FT_OK;
		}
	return FT_DEVICE_NOT_FOUND;
}

/* The opened channel that a handle stands for, or -1. */
static int channel_of(void *handle)
{
	for (int i = 0; i < 2; i++)
		if (handle == &channels[i] && channels[i].open)
			return i;
	return -1;
}

FT_STATUS FT_Close(void *handle)
{
	int i = channel_of(handle);
	if (i < 0)
		return FT_INVALID_HANDLE;
	channels[i].open = 0;
	return FT_OK;
}

FT_STATUS FT_GetComPortNumber(void *handle, int32_t *port)
{
	int i = channel_of(handle);
	if (i < 0)
		return FT_INVALID_HANDLE;
	*port = channels[i].com_port;
	return FT_OK;
}
