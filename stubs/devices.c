/* Stand-in: the simulated USB devices that the USB stand-in (winapi.c) lists, with their
   descriptors, pipes and protocol handlers. Not part of the library; never built or loaded on Windows. */
#include "usb.h"
#include "pridazo.h"
#include <stddef.h>

/* PridaZo-protocol spectrometers: one message on pipe 0x01, its reply on pipe 0x81. */
static void pridazo_bulk_out(usb_device *dev, uint8_t pipe, const uint8_t *data, uint32_t len)
{
	static uint8_t reply[PZ_MAX_REPLY];
	uint32_t n = pz_message(dev->state, data, len, reply);
	usb_reply(dev, 0x81, reply, n, 0);
}

static pz_device pridazo, qmini, qwave;

static usb_device pridazo_usb = {
	"{34ec51e0-5052-462b-a5a7-5dc0af784a71}", 0x354F, 0x0101, 0x0401, "PridaZo", "PZ Spectrometer", "PZ0101001",
	0xFF, 0, { 0x01, 0x81 }, 512, pridazo_bulk_out, NULL, NULL, &pridazo
};
static usb_device qmini_usb = {
	"{95a48889-5e9f-4cb7-8bc6-0850288180f1}", 0x354F, 0x0208, 0x0302, "PridaZo", "Qmini", "QM0208001",
	0xFF, 0, { 0x01, 0x81 }, 512, pridazo_bulk_out, NULL, NULL, &qmini
};
static usb_device qwave_usb = {
	"{95a48889-5e9f-4cb7-8bc6-0850288180f1}", 0x354F, 0x0103, 0x0401, "PridaZo", "Qwave", "QW0103001",
	0xFF, 0, { 0x01, 0x81 }, 512, pridazo_bulk_out, NULL, NULL, &qwave
};

extern usb_device ocean_usb, dfu_usb, usbtmc_usb, shortlink_usb;

usb_device *usb_devices[] = { &pridazo_usb, &qmini_usb, &qwave_usb, &ocean_usb, &dfu_usb, &usbtmc_usb, &shortlink_usb, NULL };

__attribute__((constructor)) static void init_devices(void)
{
	pz_init(&pridazo, 0, 0x04010200, pridazo_usb.manufacturer, pridazo_usb.product, pridazo_usb.serial);
	pz_init(&qmini, 1, 0x03020100, qmini_usb.manufacturer, qmini_usb.product, qmini_usb.serial);
	pz_init(&qwave, 0, 0x04010200, qwave_usb.manufacturer, qwave_usb.product, qwave_usb.serial);
}
