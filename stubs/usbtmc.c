/* Stand-in for a USBTMC instrument on the USB stand-in: USBTMC bulk messages (DEV_DEP_MSG_OUT, and
   REQUEST_DEV_DEP_MSG_IN answered by DEV_DEP_MSG_IN) with its identity to "*IDN?". Not part of the
   library; never built or loaded on Windows. */
#include "usb.h"
#include "sim.h"
#include <ctype.h>
#include <stdio.h>
#include <strings.h>

static struct {
	char input[256], output[256];
	uint32_t input_len;
} tmc;

static void usbtmc_bulk_out(usb_device *dev, uint8_t pipe, const uint8_t *msg, uint32_t len)
{
	if (len < 12 || msg[1] != (uint8_t)~msg[2])
		return; /* not a USBTMC header: ignored */
	uint32_t size = get_u32(msg + 4);
	if (msg[0] == 1) { /* DEV_DEP_MSG_OUT */
		for (uint32_t i = 0; i < size && 12 + i < len && tmc.input_len < sizeof(tmc.input) - 1; i++)
			tmc.input[tmc.input_len++] = msg[12 + i];
		if (!(msg[8] & 1))
			return; /* more to come */
		while (tmc.input_len && isspace((unsigned char)tmc.input[tmc.input_len - 1]))
			tmc.input_len--;
		tmc.input[tmc.input_len] = 0;
		if (strcasecmp(tmc.input, "*IDN?") == 0)
			snprintf(tmc.output, sizeof(tmc.output), "%s,%s,%s,%x.%02x\n", dev->manufacturer, dev->product, dev->serial, dev->bcd >> 8, dev->bcd & 0xFF);
		tmc.input_len = 0;
	} else if (msg[0] == 2 && tmc.output[0]) { /* REQUEST_DEV_DEP_MSG_IN */
		uint8_t reply[12 + sizeof(tmc.output)] = { 2, msg[1], msg[2] };
		uint32_t n = strlen(tmc.output) < size ? strlen(tmc.output) : size;
		put_u32(reply + 4, n);
		reply[8] = 1; /* end of message */
		memcpy(reply + 12, tmc.output, n);
		tmc.output[0] = 0;
		usb_reply(dev, 0x81, reply, 12 + ((n + 3) & ~3u), 0);
	}
}

usb_device usbtmc_usb = {
	"{6fbaf928-e1b2-4185-919d-757c284fce65}", 0x354F, 0x0301, 0x0100, "PridaZo", "USBTMC Instrument", "TMC0001",
	0xFE, 0x03, { 0x01, 0x81 }, 512, usbtmc_bulk_out
};
