/* Stand-in for an Ocean Optics USB4000 spectrometer on the USB stand-in: the commands that
   OceanUsbSpectrometer sends on pipe 0x01, answers on 0x81, spectra on 0x86 (first 2048 bytes) and
   0x82 (the rest, then the sync byte 0x69). Not part of the library; never built or loaded on Windows. */
#include "usb.h"
#include "sim.h"
#include <stdio.h>

#define OCEAN_VALUES 3840

static struct {
	uint32_t integration_us;
	int lamp, trigger_mode;
	uint32_t noise;
	uint16_t registers[32];
} ocean = { 10000, 0, 0, 4000 };

static const char *information[17] = {
	"USB4F00001", "340.0", "0.21", "-1e-05", "0", "0.0", "1", "0", "0", "0", "0", "0", "0", "0", "7", "USB4000", "0"
};

static void ocean_bulk_out(usb_device *dev, uint8_t pipe, const uint8_t *cmd, uint32_t len)
{
	uint8_t reply[20] = { cmd[0] };
	switch (cmd[0]) {
	case 0x01: /* initialize */
		ocean.integration_us = 10000;
		ocean.lamp = ocean.trigger_mode = 0;
		return;
	case 0x02: /* set integration time, microseconds */
		ocean.integration_us = get_u32(cmd + 1) < 3800 ? 3800 : get_u32(cmd + 1);
		return;
	case 0x03: /* strobe (lamp) enable */
		ocean.lamp = get_u16(cmd + 1) != 0;
		return;
	case 0x0A:
		ocean.trigger_mode = get_u16(cmd + 1);
		return;
	case 0x05: /* query information slot */
		reply[1] = cmd[1];
		if (cmd[1] < 17)
			snprintf((char *)reply + 2, 15, "%s", information[cmd[1]]);
		else if (cmd[1] == 17)
			put_u16(reply + 6, (uint16_t)SIM_FULL_SCALE); /* saturation level */
		usb_reply(dev, 0x81, reply, 17, 0);
		return;
	case 0x6B: /* read register */
		reply[1] = ocean.registers[cmd[1] & 31];
		reply[2] = ocean.registers[cmd[1] & 31] >> 8;
		usb_reply(dev, 0x81, reply, 3, 0);
		return;
	case 0x6C: /* PCB temperature in 1/256 degrees */
		put_u16(reply + 1, (uint16_t)((25.0 + 0.1 * sim_noise(&ocean.noise)) * 256));
		usb_reply(dev, 0x81, reply, 3, 0);
		return;
	case 0xFE: /* status */
		put_u16(reply, OCEAN_VALUES);
		put_u32(reply + 2, ocean.integration_us);
		reply[6] = ocean.lamp;
		reply[7] = ocean.trigger_mode;
		reply[9] = OCEAN_VALUES * 2 / 512; /* packets per spectrum */
		reply[14] = 0x80;                  /* high speed */
		usb_reply(dev, 0x81, reply, 16, 0);
		return;
	case 0x09: { /* request spectrum: ready after one integration */
		static uint8_t data[OCEAN_VALUES * 2];
		double t = ocean.integration_us * 1e-6;
		for (int p = 0; p < OCEAN_VALUES; p++) {
			double c = 500 + sim_dark(p) + (ocean.lamp ? sim_light(p, OCEAN_VALUES) * t : 0) + 3 * sim_noise(&ocean.noise);
			put_u16(data + 2 * p, c > SIM_FULL_SCALE ? SIM_FULL_SCALE : c);
		}
		int64_t ready = sim_now_us() + ocean.integration_us;
		uint8_t sync = 0x69;
		usb_reply(dev, 0x86, data, 2048, ready);
		usb_reply(dev, 0x82, data + 2048, sizeof(data) - 2048, ready);
		usb_reply(dev, 0x82, &sync, 1, ready);
		return;
	}
	}
}

usb_device ocean_usb = {
	"{dbbad306-1786-4f2e-a8ab-340d45f0653f}", 0x2457, 0x1022, 0x0200, "OceanOptics 1.01.2", "Ocean Optics USB4000", "USB4F00001",
	0xFF, 0, { 0x01, 0x81, 0x82, 0x86 }, 512, ocean_bulk_out
};
