/*
 * Stand-in helpers shared by the simulated devices: byte queues, clock, noise, detector signal.
 */
#include "stubs.h"

#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

void queue_put(queue_t *q, const void *data, size_t len)
{
	if (q->len + len > q->cap)
	{
		q->cap = (q->len + len) * 2 + 256;
		q->data = realloc(q->data, q->cap);
	}
	memcpy(q->data + q->len, data, len);
	q->len += len;
}

size_t queue_take(queue_t *q, void *dest, size_t max)
{
	size_t n = q->len < max ? q->len : max;
	memcpy(dest, q->data, n);
	memmove(q->data, q->data + n, q->len - n);
	q->len -= n;
	return n;
}

void queue_clear(queue_t *q)
{
	q->len = 0;
}

double now_seconds(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec + ts.tv_nsec * 1e-9;
}

static uint64_t random_state = 0x9E3779B97F4A7C15ull;

static double random_uniform(void)
{
	/* xorshift64*, mapped to (0, 1] */
	random_state ^= random_state >> 12;
	random_state ^= random_state << 25;
	random_state ^= random_state >> 27;
	return ((random_state * 0x2545F4914F6CDD1Dull) >> 11) * (1.0 / 9007199254740992.0) + 1e-17;
}

double random_normal(void)
{
	return sqrt(-2.0 * log(random_uniform())) * cos(2.0 * M_PI * random_uniform());
}

void detector_expose(const detector_t *d, double exposure_s, uint16_t *values)
{
	const double dark_level = 1000.0, read_noise = 8.0;
	for (int i = 0; i < d->num_values; i++)
	{
		double signal = 0.0;
		int pixel = i - d->first_real;
		if (pixel >= 0 && pixel < d->num_real)
		{
			/* counts per second: a broad background and three lines at fixed fractions of the detector */
			double x = (double)pixel / d->num_real;
			double rate = 20000.0 * exp(-(x - 0.5) * (x - 0.5) / 0.08)
				+ 150000.0 * exp(-(x - 0.3) * (x - 0.3) / 0.00005)
				+ 80000.0 * exp(-(x - 0.62) * (x - 0.62) / 0.0002)
				+ 40000.0 * exp(-(x - 0.8) * (x - 0.8) / 0.00002);
			signal = rate * exposure_s;
		}
		double v = dark_level + signal + sqrt(signal) * random_normal() + read_noise * random_normal();
		if (v < 0) v = 0;
		if (v > d->max_value) v = d->max_value;
		values[i] = (uint16_t)v;
	}
}

int ntc_adc_value(double celsius)
{
	/* R = R0 exp(B (1/T - 1/T0)), divider 10 kOhm on 3.0 V, ADC full scale 3.3 V at 1023 */
	double r = 10000.0 * exp(3380.0 * (1.0 / (celsius + 273.15) - 1.0 / 298.15));
	double volt = 3.0 * r / (10000.0 + r);
	return (int)(volt / 3.3 * 1023.0 + 0.5);
}
