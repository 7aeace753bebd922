/* Stand-in helpers shared by the simulated devices in stubs/ (see sim.h). */
#include "sim.h"
#include <math.h>
#include <time.h>

int64_t sim_now_us(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (int64_t)ts.tv_sec * 1000000 + ts.tv_nsec / 1000;
}

void sim_sleep_until(int64_t t_us)
{
	int64_t wait = t_us - sim_now_us();
	if (wait > 0) {
		struct timespec ts = { wait / 1000000, (wait % 1000000) * 1000 };
		nanosleep(&ts, NULL);
	}
}

double sim_noise(uint32_t *state)
{
	double sum = 0;
	for (int i = 0; i < 4; i++) {
		*state = *state * 1664525u + 1013904223u;
		sum += (*state >> 8) / 16777216.0;
	}
	return (sum - 2.0) * 1.732;
}

static double band(double x, double center, double width)
{
	double d = (x - center) / width;
	return exp(-d * d);
}

double sim_light(int p, int n)
{
	double x = (double)p / n;
	return 2000 + 500000 * band(x, 0.45, 0.06) + 200000 * band(x, 0.7, 0.02);
}

double sim_dark(int p)
{
	return 1000 + (p * 37) % 50;
}

double sim_peak_counts(int n, double t)
{
	double peak = 0;
	for (int p = 0; p < n; p++) {
		double c = sim_dark(p) + sim_light(p, n) * t;
		if (c > peak)
			peak = c;
	}
	return peak > SIM_FULL_SCALE ? SIM_FULL_SCALE : peak;
}
