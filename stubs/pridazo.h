/* Stand-in for a spectrometer that speaks the PridaZo protocol (or the older Q-series protocol): its
   settings tables, commands, calibration memory and spectra, computed from what it is sent. Shared by
   the USB stand-in (devices.c) and the UART device stand-in (uart_device.c). Not part of the library;
   never built or loaded on Windows. */
#ifndef PRIDAZO_H
#define PRIDAZO_H
#include <stdint.h>

#define PZ_MAX_PIXELS 2048
#define PZ_MAX_REPLY (64 + 4 + 4 * PZ_MAX_PIXELS)
#define PZ_QUEUE 64
#define PZ_CALIBR 7

typedef struct { uint32_t exp_us; int avg, kind; int64_t end_us; } pz_shot;

typedef struct {
	int old_protocol;            /* Q-series older protocol: whole-word error codes, 52-byte spectrum header */
	int pixels;
	float supply_voltage;
	int32_t param[16], prop[32];
	char text[3][33];            /* manufacturer, model name, serial number */
	int64_t boot_us;
	uint32_t noise;
	/* measurement */
	int remaining, kind;
	int64_t next_us;
	pz_shot ready[PZ_QUEUE];
	int ready_count;
	/* non-volatile memory */
	uint8_t *calibr[PZ_CALIBR];
	uint32_t calibr_len[PZ_CALIBR];
	uint8_t user[256];
	uint32_t user_len;
	uint32_t time_set, date_set;
	int64_t time_set_us;
} pz_device;

void pz_init(pz_device *d, int old_protocol, uint32_t software_version, const char *manufacturer, const char *model, const char *serial);
/* Answers one message; returns the reply's length (status word and data). */
uint32_t pz_message(pz_device *d, const uint8_t *msg, uint32_t len, uint8_t *reply);
#endif
