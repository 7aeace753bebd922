/* Stand-in for a ShortLink spectrometer: an FTDI USB chip on WinUSB (every bulk-in packet starts with
   two modem status bytes) and the device's ASCII commands. A reply holds a status digit at byte 0 and
   a value or text from byte 4. Not part of the library; never built or loaded on Windows. */
#include "usb.h"
#include "sim.h"
#include <stdio.h>
#include <stdlib.h>

#define SL_PIXELS 2048
#define SL_DATA 2068
#define SL_FIRST_PIXEL 10
#define SL_PACKET 512

static struct {
	int32_t exposure_us, state; /* state as "S?" answers: 0 idle, 2 exposing, 3 spectrum ready */
	int64_t end_us;
	uint32_t noise;
} sl = { 100000, 0, 0, 77 };

static const struct { const char *cmd; int32_t value; } constants[] = {
	{ "DV?", 65535 }, { "DP?", SL_PIXELS }, { "DC?", SL_DATA }, { "DDD?", 2 }, { "DDN?", 8 }, { "DDF", SL_FIRST_PIXEL },
	{ "DDF?", SL_FIRST_PIXEL }, { "DR?", 1 }, { "DY?", 0 }, { "LTN?", 1000 }, { "LTP?", 10000000 },
};

/* Sends a reply as the FTDI chip does: packets of two status bytes and up to 510 data bytes. */
static void send_reply(usb_device *dev, const uint8_t *data, uint32_t len)
{
	static uint8_t packets[2 * SL_DATA + 4 + SL_PACKET];
	uint32_t n = 0;
	for (uint32_t at = 0; at < len; at += SL_PACKET - 2) {
		uint32_t chunk = len - at < SL_PACKET - 2 ? len - at : SL_PACKET - 2;
		packets[n] = 0x01;
		packets[n + 1] = 0x60;
		memcpy(packets + n + 2, data + at, chunk);
		n += 2 + chunk;
	}
	usb_reply(dev, 0x81, packets, n, 0);
}

static void send_status(usb_device *dev, int status, int32_t value)
{
	uint8_t reply[8] = { '0' + status };
	put_u32(reply + 4, value);
	send_reply(dev, reply, 8);
}

/* The spectrum of the last exposure, mirrored as the sensor is mounted, with a checksum byte that
   makes the bytes that the host sums add up to zero. */
static void send_spectrum(usb_device *dev)
{
	static uint8_t reply[4 + 2 * SL_DATA];
	double t = sl.exposure_us * 1e-6;
	memset(reply, 0, 4);
	reply[0] = '0';
	for (int k = 0; k < SL_DATA; k++) {
		int p = k - SL_FIRST_PIXEL;
		double c = sim_dark(k) + (p >= 0 && p < SL_PIXELS ? sim_light(p, SL_PIXELS) * t : 0) + 3 * sim_noise(&sl.noise);
		put_u16(reply + 4 + 2 * (SL_DATA - 1 - k), c > SIM_FULL_SCALE ? SIM_FULL_SCALE : c);
	}
	uint8_t sum = 0;
	for (int j = 0; j < 2 * SL_DATA; j++)
		sum += reply[j];
	reply[3] = -sum;
	send_reply(dev, reply, sizeof(reply));
}

static void shortlink_bulk_out(usb_device *dev, uint8_t pipe, const uint8_t *data, uint32_t len)
{
	char cmd[32];
	snprintf(cmd, sizeof(cmd), "%.*s", (int)len, (const char *)data);
	for (size_t i = 0; i < sizeof(constants) / sizeof(constants[0]); i++)
		if (strcmp(cmd, constants[i].cmd) == 0)
			return send_status(dev, 0, constants[i].value);
	if (strcmp(cmd, "RES") == 0 || strcmp(cmd, "BYE") == 0 || strcmp(cmd, "CL") == 0) {
		sl.state = 0;
		send_status(dev, 0, 0);
	} else if (strcmp(cmd, "T?") == 0)
		send_status(dev, 0, sl.exposure_us);
	else if (strncmp(cmd, "T=", 2) == 0) {
		long us = strtol(cmd + 2, NULL, 10);
		if (us < 1000 || us > 10000000)
			return send_status(dev, 3, 0);
		sl.exposure_us = us;
		send_status(dev, 0, 0);
	} else if (strcmp(cmd, "ST") == 0) {
		sl.state = 2;
		sl.end_us = sim_now_us() + sl.exposure_us;
		send_status(dev, 0, 0);
	} else if (strcmp(cmd, "S?") == 0) {
		if (sl.state == 2 && sim_now_us() >= sl.end_us)
			sl.state = 3;
		send_status(dev, 0, sl.state);
	} else if (strcmp(cmd, "R?") == 0) {
		if (sl.state != 3)
			return send_status(dev, 8, 0);
		sl.state = 0;
		send_spectrum(dev);
	} else if (strcmp(cmd, "DO") == 0 || strcmp(cmd, "DH") == 0) {
		uint8_t reply[16] = { '0' };
		strcpy((char *)reply + 4, cmd[1] == 'O' ? "2.3.1" : "1.0");
		send_reply(dev, reply, 4 + strlen((char *)reply + 4) + 1);
	} else
		send_status(dev, 1, 0);
}

usb_device shortlink_usb = {
	"{6f04880b-7bda-4684-83fe-d00eeae11947}", 0x0403, 0x6014, 0x0900, "ShortLink", "ShortLink Spectrometer", "SL2048001",
	0xFF, 0, { 0x02, 0x81 }, SL_PACKET, shortlink_bulk_out
};
