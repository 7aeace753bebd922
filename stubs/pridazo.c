/* Stand-in for a spectrometer that speaks the PridaZo protocol or the older Q-series protocol (see
   pridazo.h). A message is a command word (code in the low 16 bits) and parameters; a reply is a
   4-byte status word and data. Not part of the library; never built or loaded on Windows. */
#include "pridazo.h"
#include "sim.h"
#include <math.h>
#include <stdio.h>
#include <stdlib.h>

enum { T_INT32, T_UINT32, T_FLOAT, T_VERSION, T_STRING, T_BOOLEAN, T_HEX };
enum { ERR_COMMAND = 1, ERR_PARAMETER = 2, ERR_NOT_ALLOWED = 4, ERR_NOT_SUPPORTED = 5, ERR_PASSCODE = 6, ERR_COMMUNICATION = 7, ERR_PROCESSING = 0x0B };
enum { KIND_NORMAL, KIND_DARK, KIND_REFERENCE };
enum { CAL_FACTORY_DARK = 1, CAL_FACTORY_SENS = 2, CAL_DARK = 3, CAL_SENS = 4, CAL_REFERENCE = 5 };
enum { P_EXPOSURE = 0, P_AVERAGING = 1, P_PROCESSING = 2, P_AUTO_EXPOSURE = 9, P_AUTO_EXPOSURE_TIME = 10, P_SUBTRACT_DARK = 14, P_UNIT = 15 };

typedef struct { const char *name, *unit; uint8_t type, read_only; int32_t min, max, def; } pz_item;

static const pz_item parameters[16] = {
	[P_EXPOSURE] = { "ExposureTime", "us", T_INT32, 0, 10, 60000000, 100000 },
	[P_AVERAGING] = { "Averaging", "", T_INT32, 0, 1, 10000, 1 },
	[P_PROCESSING] = { "ProcessingSteps", "", T_HEX, 0, 0, 0x7FF, 0x0008 },
	[P_AUTO_EXPOSURE] = { "AutoExposure", "", T_BOOLEAN, 0, 0, 1, 0 },
	[P_AUTO_EXPOSURE_TIME] = { "MaxAutoExposureTime", "us", T_INT32, 0, 1000, 60000000, 200000 },
	[P_SUBTRACT_DARK] = { "SubtractDark", "", T_BOOLEAN, 0, 0, 1, 0 },
	[P_UNIT] = { "IntensityUnit", "", T_INT32, 0, 0, 5, 0 },
};
static const pz_item properties[32] = {
	[0] = { "Manufacturer", "", T_STRING, 1 },
	[1] = { "ModelName", "", T_STRING, 0 },
	[2] = { "SerialNumber", "", T_STRING, 1 },
	[4] = { "HardwareVersion", "", T_VERSION, 1 },
	[5] = { "SoftwareVersion", "", T_VERSION, 1 },
	[7] = { "PixelCount", "", T_INT32, 1 },
	[0x14] = { "UserDataSize", "bytes", T_INT32, 1 },
	[0x1C] = { "WavelengthCoefficient0", "nm", T_FLOAT },
	[0x1D] = { "WavelengthCoefficient1", "nm", T_FLOAT },
	[0x1E] = { "WavelengthCoefficient2", "nm", T_FLOAT },
	[0x1F] = { "WavelengthCoefficient3", "nm", T_FLOAT },
};
static const pz_item measured[9] = {
	[0] = { "Status", "", T_HEX, 1 },
	[1] = { "Temperature", "degC", T_FLOAT, 1 },
	[3] = { "SystemTick", "ms", T_UINT32, 1 },
	[8] = { "SupplyVoltage", "V", T_FLOAT, 1 },
};
static const char *unit_texts[6] = { "counts", "counts/ms", "%", "%", "AU", "calibrated" };

static int32_t float_bits(float f) { int32_t i; memcpy(&i, &f, 4); return i; }
static float bits_float(int32_t i) { float f; memcpy(&f, &i, 4); return f; }

/* ---- settings tables ---- */

static int item_count(int group) { return group == 1 ? 16 : group == 2 ? 32 : 9; }

static pz_item table_item(int group, int i)
{
	static char names[3][32][24];
	pz_item it = group == 1 ? parameters[i] : group == 2 ? properties[i] : measured[i];
	if (!it.name) {
		snprintf(names[group - 1][i], 24, "%s%02X", group == 1 ? "Parameter" : group == 2 ? "Property" : "Value", i);
		it = (pz_item){ names[group - 1][i], "", T_INT32, group == 3, 1, 0, 0 };
	}
	return it;
}

static int ready_spectra(pz_device *d);

static int32_t status_word(pz_device *d)
{
	int ready = ready_spectra(d);
	return (d->remaining != 0 ? 2 : 0) | ready << 8;
}

static int32_t item_value(pz_device *d, int group, int i)
{
	if (group == 1)
		return d->param[i];
	if (group == 2)
		return d->prop[i];
	switch (i) {
	case 0: return status_word(d);
	case 1: return float_bits(25.0f + 0.05f * sim_noise(&d->noise));
	case 3: return (int32_t)((sim_now_us() - d->boot_us) / 1000);
	case 8: return float_bits(d->supply_voltage + 0.01f * sim_noise(&d->noise));
	}
	return 0;
}

static uint32_t put_text(uint8_t *out, const char *text)
{
	size_t n = strlen(text) + 1;
	memcpy(out, text, n);
	return n;
}

/* One field of one item: action 0 value, 2 minimum, 3 maximum, 4 default, 8 type, 9 name, 0xA unit. */
static int put_field(pz_device *d, int group, int action, int i, uint8_t *out, uint32_t *n)
{
	pz_item it = table_item(group, i);
	switch (action) {
	case 0:
		if (it.type == T_STRING)
			*n += put_text(out + *n, d->text[i]);
		else
			put_u32(out + *n, item_value(d, group, i)), *n += 4;
		return 1;
	case 2: case 3: case 4:
		if (group == 3)
			return 0;
		put_u32(out + *n, action == 2 ? it.min : action == 3 ? it.max : it.def);
		*n += 4;
		return 1;
	case 8: put_u32(out + *n, it.type); *n += 4; return 1;
	case 9: *n += put_text(out + *n, it.name); return 1;
	case 0xA: *n += put_text(out + *n, it.unit); return 1;
	}
	return 0;
}

static int set_item(pz_device *d, int group, int i, const uint8_t *msg, uint32_t len)
{
	pz_item it = table_item(group, i);
	if (group == 3)
		return ERR_COMMAND;
	if (it.read_only)
		return ERR_NOT_ALLOWED;
	uint32_t at = group == 1 ? 4 : 8; /* device properties carry a passcode first */
	if (it.type == T_STRING && len > at) {
		snprintf(d->text[i], 33, "%.*s", (int)(len - at), (const char *)msg + at);
		return 0;
	}
	if (len < at + 4)
		return ERR_PARAMETER;
	int32_t v = get_u32(msg + at);
	int out_of_range = it.type == T_FLOAT ? bits_float(it.max) > bits_float(it.min) && (bits_float(v) < bits_float(it.min) || bits_float(v) > bits_float(it.max))
		: it.type == T_HEX || it.type == T_UINT32 ? (uint32_t)it.max > (uint32_t)it.min && ((uint32_t)v < (uint32_t)it.min || (uint32_t)v > (uint32_t)it.max)
		: it.max > it.min && (v < it.min || v > it.max);
	if (out_of_range)
		return ERR_PARAMETER;
	if (group == 1)
		d->param[i] = v;
	else
		d->prop[i] = v;
	return 0;
}

/* ---- measurement ---- */

static uint32_t cycle_us(pz_device *d)
{
	return (uint32_t)d->param[P_EXPOSURE] * d->param[P_AVERAGING];
}

static void compute_raw(pz_device *d, const pz_shot *s, float *v, float *load)
{
	double t = s->exp_us * 1e-6, max = 0;
	for (int p = 0; p < d->pixels; p++) {
		double sum = 0;
		for (int a = 0; a < s->avg; a++) {
			double c = sim_dark(p) + (s->kind == KIND_DARK ? 0 : sim_light(p, d->pixels) * t) + 3 * sim_noise(&d->noise);
			c = c < 0 ? 0 : c > SIM_FULL_SCALE ? SIM_FULL_SCALE : c;
			sum += c;
			if (c > max)
				max = c;
		}
		v[p] = sum / s->avg;
		if (d->old_protocol) /* the older devices always subtract their own dark offset */
			v[p] -= sim_dark(p);
	}
	*load = max / SIM_FULL_SCALE;
}

static void timestamp(pz_device *d, int64_t at_us, uint32_t *time, uint32_t *date)
{
	if (!d->date_set && !d->time_set) {
		*time = *date = 0;
		return;
	}
	int64_t us = (int64_t)d->time_set * 100 + (at_us - d->time_set_us);
	*date = d->date_set + us / 86400000000LL;
	*time = (us % 86400000000LL) / 100;
}

/* The 64-byte spectrum header as PridaZoSpectrometer.ConvertSpectrumToDevice lays it out. */
static void put_header(pz_device *d, uint8_t *h, const pz_shot *s, float load, uint16_t applied, float dark_avg)
{
	uint32_t time, date;
	timestamp(d, s->end_us, &time, &date);
	memset(h, 0, 64);
	put_u32(h, s->exp_us);
	put_u32(h + 4, s->avg);
	put_u32(h + 8, time);
	put_u32(h + 12, date);
	put_f32(h + 16, load);
	put_f32(h + 20, 25.0f);
	put_u16(h + 24, d->pixels);
	put_u16(h + 28, load >= 1 ? 2 : 0);
	put_u16(h + 30, applied);
	snprintf((char *)h + 33, 23, "%s", unit_texts[applied & 15]); /* name "", then the intensity unit */
	put_f32(h + 56, dark_avg);
	put_f32(h + 60, 3.0f);
}

static void store_calibr(pz_device *d, int index, const uint8_t *data, uint32_t len)
{
	free(d->calibr[index]);
	d->calibr[index] = NULL;
	d->calibr_len[index] = 0;
	if (len) {
		d->calibr[index] = malloc(len);
		memcpy(d->calibr[index], data, len);
		d->calibr_len[index] = len;
	}
}

static float calibr_value(pz_device *d, int index, int p)
{
	float f;
	memcpy(&f, d->calibr[index] + 64 + 4 * p, 4);
	return f;
}

/* A calibration spectrum taken by the device: raw counts for the dark spectrum; the reference minus
   the dark spectrum, in counts/ms. */
static void take_calibr(pz_device *d, const pz_shot *s, int index)
{
	static uint8_t blob[64 + 4 * PZ_MAX_PIXELS];
	float *v = (float *)(blob + 64), load, f = 0.0001f / (s->exp_us * 1e-6f);
	uint16_t applied = 0;
	compute_raw(d, s, v, &load);
	if (s->kind == KIND_REFERENCE) {
		float scale = d->calibr[CAL_DARK] ? (float)s->exp_us / get_u32(d->calibr[CAL_DARK]) : 0;
		for (int p = 0; p < d->pixels; p++)
			v[p] = (v[p] - (scale ? calibr_value(d, CAL_DARK, p) * scale : 0)) * f;
		applied = 1 | (scale ? 0x10 : 0);
	}
	put_header(d, blob, s, load, applied, 0);
	store_calibr(d, index, blob, 64 + 4 * d->pixels);
}

static void update(pz_device *d)
{
	int64_t now = sim_now_us();
	while (d->remaining != 0 && now >= d->next_us) {
		pz_shot s = { d->param[P_EXPOSURE], d->param[P_AVERAGING], d->kind, d->next_us };
		if (d->ready_count == PZ_QUEUE)
			memmove(d->ready, d->ready + 1, --d->ready_count * sizeof(pz_shot));
		d->ready[d->ready_count++] = s;
		if (s.kind != KIND_NORMAL)
			take_calibr(d, &s, s.kind == KIND_DARK ? CAL_DARK : CAL_REFERENCE);
		else if (d->param[P_AUTO_EXPOSURE]) {
			/* aim at 80 % of full scale, within the auto exposure time */
			double load = sim_peak_counts(d->pixels, s.exp_us * 1e-6) / SIM_FULL_SCALE;
			double next = s.exp_us * 0.8 / load / (load >= 1 ? 4 : 1);
			if (next > d->param[P_AUTO_EXPOSURE_TIME])
				next = d->param[P_AUTO_EXPOSURE_TIME];
			d->param[P_EXPOSURE] = next < parameters[P_EXPOSURE].min ? parameters[P_EXPOSURE].min : (int32_t)next;
		}
		if (d->remaining > 0)
			d->remaining--;
		d->next_us += cycle_us(d);
	}
}

static int ready_spectra(pz_device *d)
{
	update(d);
	return d->ready_count;
}

static void start(pz_device *d, int count, int kind)
{
	update(d);
	d->ready_count = 0;
	d->remaining = count;
	d->kind = kind;
	d->next_us = sim_now_us() + cycle_us(d);
}

/* Dark subtraction and intensity unit as the parameters say; returns an error code or 0. */
static int process(pz_device *d, const pz_shot *s, float *v, uint16_t *applied, float *dark_avg)
{
	float f = 0.0001f / (s->exp_us * 1e-6f);
	int unit = d->param[P_UNIT];
	if (d->param[P_SUBTRACT_DARK]) {
		if (!d->calibr[CAL_DARK])
			return ERR_PROCESSING << 8 | 2;
		float scale = (float)s->exp_us / get_u32(d->calibr[CAL_DARK]);
		for (int p = 0; p < d->pixels; p++) {
			float dv = calibr_value(d, CAL_DARK, p) * scale;
			v[p] -= dv;
			*dark_avg += dv / d->pixels;
		}
		*applied |= 0x10;
	}
	if (unit == 3)
		return ERR_NOT_SUPPORTED << 8;
	int divisor = unit == 2 || unit == 4 ? CAL_REFERENCE : unit == 5 ? CAL_SENS : 0;
	if (divisor && !d->calibr[divisor])
		return ERR_PROCESSING << 8 | (divisor == CAL_REFERENCE ? 3 : 4);
	for (int p = 0; unit && p < d->pixels; p++) {
		float x = v[p] * f / (divisor ? calibr_value(d, divisor, p) : 1);
		v[p] = unit == 2 ? x * 100 : unit == 4 ? (x > 0 ? -log10f(x) : -log10f(3.0518044e-5f)) : x;
	}
	*applied |= unit;
	return 0;
}

static uint32_t spectrum(pz_device *d, uint8_t *reply, int32_t *status)
{
	if (ready_spectra(d) == 0) {
		*status = ERR_NOT_ALLOWED;
		return 4;
	}
	pz_shot s = d->ready[0];
	memmove(d->ready, d->ready + 1, --d->ready_count * sizeof(pz_shot));
	uint32_t header = d->old_protocol ? 48 : 64;
	float *v = (float *)(reply + 4 + header), load, dark_avg = 0;
	uint16_t applied = 0;
	compute_raw(d, &s, v, &load);
	if (d->old_protocol) {
		/* counts/ms come normalized to the 16-bit range; sensitivity calibrated values per exposure */
		int steps = d->param[P_PROCESSING];
		float f = 0.0001f / (s.exp_us * 1e-6f) / 6.5535f;
		for (int p = 0; (steps & 0xC0) == 0x40 && p < d->pixels; p++)
			v[p] *= f;
		uint8_t *h = reply + 4;
		memset(h, 0, header);
		put_u32(h, s.exp_us);
		put_u32(h + 4, s.avg);
		put_u32(h + 8, (uint32_t)((s.end_us - d->boot_us) / 1000));
		put_f32(h + 12, load);
		put_f32(h + 16, 25.0f);
		put_u16(h + 20, d->pixels);
		put_u16(h + 24, 0x0008 | (load >= 1 ? 2 : 0));
		put_u16(h + 26, (steps & 0x80) ? 3 : (steps & 0x40) ? 2 : 1);
		put_f32(h + 44, 3.0f);
	} else {
		if ((*status = process(d, &s, v, &applied, &dark_avg)))
			return 4;
		put_header(d, reply + 4, &s, load, applied, dark_avg);
	}
	return 4 + header + 4 * d->pixels;
}

void pz_init(pz_device *d, int old_protocol, uint32_t software_version, const char *manufacturer, const char *model, const char *serial)
{
	memset(d, 0, sizeof(*d));
	d->old_protocol = old_protocol;
	d->pixels = 1024;
	d->supply_voltage = 5.02f;
	d->boot_us = sim_now_us();
	d->noise = software_version;
	for (int i = 0; i < 16; i++)
		d->param[i] = parameters[i].def;
	snprintf(d->text[0], 33, "%s", manufacturer);
	snprintf(d->text[1], 33, "%s", model);
	snprintf(d->text[2], 33, "%s", serial);
	d->prop[4] = 0x01020000;
	d->prop[5] = software_version;
	d->prop[7] = d->pixels;
	d->prop[0x14] = sizeof(d->user);
	d->prop[0x1C] = float_bits(300.0f);
	d->prop[0x1D] = float_bits(0.5f);
	d->prop[0x1E] = float_bits(-2.0e-5f);
	d->prop[0x1F] = float_bits(0.0f);
	if (!old_protocol) {
		/* factory calibration: a dark spectrum, and the sensitivity as the light source shows it */
		pz_shot dark = { 100000, 1, KIND_DARK, d->boot_us };
		take_calibr(d, &dark, CAL_FACTORY_DARK);
		take_calibr(d, &dark, CAL_FACTORY_SENS);
		float *v = (float *)(d->calibr[CAL_FACTORY_SENS] + 64);
		for (int p = 0; p < d->pixels; p++)
			v[p] = sim_light(p, d->pixels) / sim_light(d->pixels * 45 / 100, d->pixels);
	}
}

/* ---- messages ---- */

static uint32_t data_command(pz_device *d, int code, const uint8_t *msg, uint32_t len, uint8_t *reply, int32_t *status)
{
	uint32_t n = 4;
	int i = (code & 0xFF) - 6;
	if (code == 0x4000)
		return spectrum(d, reply, status);
	if (code == 0x4001) {
		for (int p = 0; p < d->pixels; p++, n += 4)
			put_f32(reply + n, bits_float(d->prop[0x1C]) + (bits_float(d->prop[0x1D]) + (bits_float(d->prop[0x1E]) + bits_float(d->prop[0x1F]) * p) * p) * p);
		return n;
	}
	if (d->old_protocol) {
		*status = ERR_COMMAND;
		return n;
	}
	if (code == 0x4003) {
		memcpy(reply + n, d->user, d->user_len);
		return n + d->user_len;
	}
	if (code == 0x4103) {
		if (len - 4 > sizeof(d->user))
			*status = ERR_PARAMETER;
		else
			memcpy(d->user, msg + 4, d->user_len = len - 4);
		return n;
	}
	if (code == 0x4005) {
		timestamp(d, sim_now_us(), (uint32_t *)(reply + 4), (uint32_t *)(reply + 8));
		return 12;
	}
	if (code == 0x4105 && len >= 12) {
		d->time_set = get_u32(msg + 4);
		d->date_set = get_u32(msg + 8);
		d->time_set_us = sim_now_us();
		return n;
	}
	if ((code & 0xFF00) == 0x4000 && i >= 0 && i < PZ_CALIBR) {
		memcpy(reply + n, d->calibr[i], d->calibr_len[i]);
		return n + d->calibr_len[i];
	}
	if ((code & 0xFF00) == 0x4100 && i >= 0 && i < PZ_CALIBR) {
		uint32_t at = i <= CAL_FACTORY_SENS ? 8 : 4; /* factory spectra carry a passcode */
		if (at == 8)
			*status = ERR_PASSCODE; /* this stand-in's factory calibration is never overwritten */
		else if (len > at && (len - at != 64 + 4u * d->pixels || get_u16(msg + at + 24) != d->pixels))
			*status = ERR_PROCESSING << 8 | 1;
		else
			store_calibr(d, i, msg + at, len - at);
		return n;
	}
	if (code == 0x400D && len >= 8) {
		uint32_t total = get_u32(msg + 4);
		for (; n < total && n < PZ_MAX_REPLY; n++)
			reply[n] = (uint8_t)n;
		return n;
	}
	if (code == 0x410D && len >= 8) {
		if (get_u32(msg + 4) != len)
			*status = ERR_COMMUNICATION;
		return n;
	}
	*status = ERR_COMMAND;
	return n;
}

static void command(pz_device *d, int code, const uint8_t *msg, uint32_t len, int32_t *status)
{
	if (!d->old_protocol || code <= 5)
		switch (code) {
		case 0x00: case 0x01: case 0x02:
			start(d, 0, KIND_NORMAL);
			return;
		case 0x03:
			for (int i = 0; i < 16; i++)
				d->param[i] = parameters[i].def;
			return;
		case 0x04:
			start(d, len >= 8 ? (int32_t)get_u32(msg + 4) : 1, KIND_NORMAL);
			return;
		case 0x05:
			update(d);
			d->remaining = 0;
			return;
		case 0x06: case 0x07:
			start(d, 1, code == 0x06 ? KIND_DARK : KIND_REFERENCE);
			return;
		case 0x08: case 0x09:
			store_calibr(d, code == 0x08 ? CAL_DARK : CAL_SENS, d->calibr[code - 7], d->calibr_len[code - 7]);
			return;
		case 0xFF:
			return;
		}
	*status = ERR_COMMAND;
}

uint32_t pz_message(pz_device *d, const uint8_t *msg, uint32_t len, uint8_t *reply)
{
	int32_t status = 0;
	uint32_t n = 4;
	if (len < 4)
		status = ERR_PARAMETER;
	else {
		int code = get_u32(msg) & 0xFFFF, group = code >> 12, action = (code >> 8) & 0xF, i = code & 0xFF;
		if (group >= 1 && group <= 3) {
			if (action == 0xF && i == 0)
				put_u32(reply + 4, item_count(group)), n = 8;
			else if (action == 1 && i < item_count(group))
				status = set_item(d, group, i, msg, len);
			else if (i == 0xFF && !d->old_protocol) {
				for (int k = 0; k < item_count(group) && !status; k++)
					if (!put_field(d, group, action, k, reply, &n))
						status = ERR_COMMAND;
			} else if (i >= item_count(group) || (d->old_protocol && group == 3 && i == 2 && action == 0) || !put_field(d, group, action, i, reply, &n))
				status = ERR_COMMAND;
		} else if (group == 4)
			n = data_command(d, code, msg, len, reply, &status);
		else
			command(d, code, msg, len, &status);
	}
	if (status) {
		n = 4;
		if (!d->old_protocol && status < 0x100)
			status <<= 8;
	}
	put_u32(reply, status);
	return n;
}
