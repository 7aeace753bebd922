/* Stand-in for the vendor library e9u_LSMD (libe9u_LSMD_x64.dll) that EurecaBoard loads: the camera
   that its 18 functions drive, found on channel B's COM port. Registers set by set_reg take effect on
   update_regs; from then on frames follow at the frame time, each exposed for the exposure time. Not
   part of the library; never built or loaded on Windows. */
#include "eureca.h"
#include "sim.h"
#include <stdio.h>

enum { CH0_CONTROL = 0, CH0_EXP_TIME = 1, CH0_FRAME_TIME = 2, CH0_T_STAMP_EXP_STOP = 5, CH0_T_STAMP_EXP_START = 6,
	CH0_DARK_PRE = 11, CH0_PIXEL = 12, REGISTERS = 256 };
enum { RX = 0, TX = 1, SH = 2 };
enum { DATA_CH0 = 240, STAY_ALIVE = 255, FAIL = -1 };
#define PIXELS 1024

static struct {
	int begun;
	uint32_t regs[REGISTERS], pending[REGISTERS];
	int64_t boot_us, origin_us;  /* frames are counted from origin_us, the last update_regs */
	int frames_read;
	uint16_t memory[PIXELS];
	uint32_t noise;
} cam = { .noise = 5 };

static int64_t period_us(void)
{
	return cam.regs[CH0_FRAME_TIME] > cam.regs[CH0_EXP_TIME] ? cam.regs[CH0_FRAME_TIME] : cam.regs[CH0_EXP_TIME];
}

/* Frames whose exposure has ended. */
static int completed(void)
{
	int64_t t = sim_now_us() - cam.origin_us - cam.regs[CH0_EXP_TIME];
	return t < 0 ? 0 : (int)(t / period_us()) + 1;
}

int e9u_LSMD_begin(uint32_t camera, const char *device)
{
	char port[32];
	snprintf(port, sizeof(port), "\\\\.\\COM%d", EURECA_COM_B);
	if (strcmp(device, port) != 0)
		return 2; /* no camera answers on that port */
	memset(cam.regs, 0, sizeof(cam.regs));
	cam.regs[CH0_EXP_TIME] = cam.regs[CH0_FRAME_TIME] = 1000;
	cam.regs[CH0_DARK_PRE] = 16;
	cam.regs[CH0_PIXEL] = PIXELS;
	memcpy(cam.pending, cam.regs, sizeof(cam.regs));
	cam.boot_us = cam.origin_us = sim_now_us();
	cam.frames_read = 0;
	cam.begun = 1;
	return 0;
}

int e9u_LSMD_end(uint32_t camera) { cam.begun = 0; return 0; }
int e9u_LSMD_board_info(uint32_t camera) { return cam.begun ? 0 : FAIL; }
uint32_t e9u_LSMD_minimum_exposure(uint32_t camera) { return 10; }
uint32_t e9u_LSMD_step_exposure(uint32_t camera) { return 1; }
uint32_t e9u_LSMD_minimum_frame(uint32_t camera) { return 500; }
uint32_t e9u_LSMD_step_frame(uint32_t camera) { return 1; }
int e9u_LSMD_diff32(uint32_t minuend, uint32_t subtrahend) { return (int)(minuend - subtrahend); }
int e9u_LSMD_get_status_flag(uint32_t camera) { return 0; }

int e9u_LSMD_set_reg(uint32_t camera, uint32_t reg, uint32_t value)
{
	if (!cam.begun || reg >= REGISTERS)
		return FAIL;
	cam.pending[reg] = value;
	return 0;
}

int e9u_LSMD_update_regs(uint32_t camera)
{
	if (!cam.begun)
		return FAIL;
	memcpy(cam.regs, cam.pending, sizeof(cam.regs));
	cam.regs[CH0_DARK_PRE] = 16;
	cam.regs[CH0_PIXEL] = PIXELS;
	cam.origin_us = sim_now_us();
	cam.frames_read = 0;
	return 0;
}

int e9u_LSMD_read_camera(uint32_t camera)
{
	if (!cam.begun)
		return FAIL;
	return completed() > cam.frames_read ? DATA_CH0 : STAY_ALIVE;
}

int e9u_LSMD_check_new_frames(uint32_t camera, uint32_t channel)
{
	return cam.begun ? completed() - cam.frames_read : 0;
}

int e9u_LSMD_get_reg32(uint32_t camera, uint32_t reg, uint32_t rx_tx)
{
	if (reg >= REGISTERS)
		return FAIL;
	if (rx_tx == SH && (reg == CH0_T_STAMP_EXP_START || reg == CH0_T_STAMP_EXP_STOP)) {
		/* time stamps of the latest frame, in microseconds since begin */
		int last = completed() - 1;
		int64_t start = cam.origin_us - cam.boot_us + (int64_t)(last < 0 ? 0 : last) * period_us();
		return (int)(uint32_t)(reg == CH0_T_STAMP_EXP_START ? start : start + cam.regs[CH0_EXP_TIME]);
	}
	return (int)(rx_tx == TX ? cam.pending[reg] : cam.regs[reg]);
}

int e9u_LSMD_get_reg16(uint32_t camera, uint32_t reg, uint32_t value_index, uint32_t rx_tx)
{
	return e9u_LSMD_get_reg32(camera, reg, rx_tx) & 0xFFFF;
}

/* Copies the latest frame into memory. */
int e9u_LSMD_update_memory(uint32_t camera, uint32_t channel)
{
	double t = cam.regs[CH0_EXP_TIME] * 1e-6;
	if (!cam.begun)
		return FAIL;
	for (int p = 0; p < PIXELS; p++) {
		double c = sim_dark(p) + sim_light(p, PIXELS) * t + 3 * sim_noise(&cam.noise);
		cam.memory[p] = c > SIM_FULL_SCALE ? SIM_FULL_SCALE : c;
	}
	cam.frames_read = completed();
	return 0;
}

int e9u_LSMD_get_pixel_value(uint32_t camera, uint32_t channel, uint32_t x, uint32_t y)
{
	return x < PIXELS ? cam.memory[x] : FAIL;
}

int e9u_LSMD_get_dark_value(uint32_t camera, uint32_t channel, uint32_t x, uint32_t y)
{
	return x < PIXELS ? (int)sim_dark(x) : FAIL;
}
