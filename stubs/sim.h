/* Stand-in helpers shared by the simulated devices in stubs/: clock, noise, the simulated light
   source and little-endian packing. Not part of the library; never built or loaded on Windows. */
#ifndef SIM_H
#define SIM_H
#include <stdint.h>
#include <string.h>

#define SIM_FULL_SCALE 65535.0

int64_t sim_now_us(void);
void sim_sleep_until(int64_t t_us);
/* Gaussian-like noise with standard deviation 1 from a per-device generator state. */
double sim_noise(uint32_t *state);
/* Counts per second that the simulated light source gives pixel p of n. */
double sim_light(int p, int n);
/* Dark level of pixel p (offset plus a fixed pattern). */
double sim_dark(int p);
/* Brightest pixel's counts after t seconds (dark level included), for load levels. */
double sim_peak_counts(int n, double t);

static inline void put_u16(uint8_t *b, uint16_t v) { b[0] = v; b[1] = v >> 8; }
static inline void put_u32(uint8_t *b, uint32_t v) { b[0] = v; b[1] = v >> 8; b[2] = v >> 16; b[3] = v >> 24; }
static inline void put_f32(uint8_t *b, float f) { memcpy(b, &f, 4); }
static inline uint32_t get_u32(const uint8_t *b) { return b[0] | b[1] << 8 | b[2] << 16 | (uint32_t)b[3] << 24; }
static inline uint16_t get_u16(const uint8_t *b) { return b[0] | b[1] << 8; }
#endif
