/* Stand-in for a device in its DFU boot loader on the USB stand-in: a flash memory and the DFU class
   requests that PridaZoFirmwareUpdate sends (DfuSe style: block 0 carries the commands 0x21 set address
   pointer and 0x41 mass erase, blocks from 2 carry data). Not part of the library; never built or
   loaded on Windows. */
#include "usb.h"
#include "sim.h"

#define FLASH_BASE 0x08000000u
#define FLASH_SIZE (128 * 1024)

enum { dfuIDLE = 2, dfuDNLOAD_SYNC = 3, dfuDNBUSY = 4, dfuDNLOAD_IDLE = 5, dfuMANIFEST_SYNC = 6, dfuUPLOAD_IDLE = 9, dfuERROR = 10 };
enum { OK = 0, errVERIFY = 7, errADDRESS = 8, errUNKNOWN = 14, errSTALLEDPKT = 15 };

static struct {
	uint8_t flash[FLASH_SIZE];
	uint32_t pointer;
	int state, status, left;
	uint16_t block;
	uint32_t length;
	uint8_t data[4096];
} dfu;

static void dfu_opened(usb_device *dev)
{
	dfu.state = dfuIDLE;
	dfu.status = OK;
	dfu.left = 0;
}

/* Where a block of the given length lands, or -1 outside the flash. */
static int64_t flash_offset(uint16_t block, uint32_t length)
{
	int64_t at = (int64_t)dfu.pointer + (int64_t)(block - 2) * length - FLASH_BASE;
	return at < 0 || at + length > FLASH_SIZE ? -1 : at;
}

/* Carries out a download request; returns the DFU status. */
static int download(void)
{
	if (dfu.block == 0 && dfu.length == 5 && dfu.data[0] == 0x21) {
		dfu.pointer = get_u32(dfu.data + 1);
		return flash_offset(2, 0) < 0 ? errADDRESS : OK;
	}
	if (dfu.block == 0 && dfu.length == 1 && dfu.data[0] == 0x41) {
		memset(dfu.flash, 0xFF, FLASH_SIZE);
		return OK;
	}
	int64_t at = dfu.block >= 2 ? flash_offset(dfu.block, dfu.length) : -1;
	if (dfu.block < 2)
		return errUNKNOWN;
	if (at < 0)
		return errADDRESS;
	for (uint32_t i = 0; i < dfu.length; i++) /* programming only clears bits */
		dfu.flash[at + i] &= dfu.data[i];
	return memcmp(dfu.flash + at, dfu.data, dfu.length) ? errVERIFY : OK;
}

static int stall(int status)
{
	dfu.state = dfuERROR;
	dfu.status = status;
	return 0;
}

static int dfu_control(usb_device *dev, WINUSB_SETUP_PACKET setup, uint8_t *data, uint32_t *len)
{
	int idle = dfu.state == dfuIDLE || dfu.state == dfuDNLOAD_IDLE || dfu.state == dfuUPLOAD_IDLE;
	if (dfu.left)
		return 0; /* the device has left the boot loader */
	switch (setup.RequestType << 8 | setup.Request) {
	case 0x2101: /* DNLOAD */
		if (!idle || setup.Length > sizeof(dfu.data))
			return stall(errSTALLEDPKT);
		dfu.block = setup.Value;
		dfu.length = setup.Length;
		memcpy(dfu.data, data, setup.Length);
		dfu.state = setup.Length == 0 ? dfuMANIFEST_SYNC : dfuDNLOAD_SYNC;
		return 1;
	case 0xA102: { /* UPLOAD */
		int64_t at = flash_offset(setup.Value, setup.Length);
		if (!idle || setup.Value < 2 || at < 0)
			return stall(errADDRESS);
		memcpy(data, dfu.flash + at, setup.Length);
		dfu.state = dfuUPLOAD_IDLE;
		return 1;
	}
	case 0xA103: /* GETSTATUS */
		if (dfu.state == dfuMANIFEST_SYNC) {
			dfu.left = 1; /* resets into the application: no answer */
			return 0;
		}
		if (dfu.state == dfuDNLOAD_SYNC) {
			dfu.status = download();
			dfu.state = dfu.status == OK ? dfuDNBUSY : dfuERROR;
		} else if (dfu.state == dfuDNBUSY)
			dfu.state = dfuDNLOAD_IDLE;
		memset(data, 0, 6);
		data[0] = dfu.status;
		data[1] = dfu.state == dfuDNBUSY ? 5 : 0; /* poll timeout, ms */
		data[4] = dfu.state;
		*len = 6;
		return 1;
	case 0x2104: /* CLRSTATUS */
		dfu.status = OK;
		dfu.state = dfuIDLE;
		return 1;
	case 0x2106: /* ABORT */
		if (dfu.state == dfuERROR)
			return 0;
		dfu.state = dfuIDLE;
		return 1;
	}
	return stall(errSTALLEDPKT);
}

__attribute__((constructor)) static void dfu_init(void)
{
	uint32_t noise = 1;
	for (int i = 0; i < FLASH_SIZE; i++) { /* an application is in the flash */
		noise = noise * 1664525u + 1013904223u;
		dfu.flash[i] = noise >> 24;
	}
}

usb_device dfu_usb = {
	"{01105872-bf45-43be-8b67-3c0f2b8cf0d9}", 0x354F, 0xDF11, 0x0412, "PridaZo", "PridaZo DFU", "DFU0001",
	0xFE, 0x01, { 0 }, 64, NULL, dfu_control, dfu_opened
};
