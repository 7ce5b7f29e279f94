/*
 * Stand-ins for the Windows USB stack, the FTDI D2XX driver and the devices behind them
 * (Qstick, RENVORA spectrometer, RENVORA laser), for running MelnoDex on Linux.
 * Shared declarations of the stand-in host library and the simulated firmware.
 */
#ifndef MELNODEX_STUBS_H
#define MELNODEX_STUBS_H

#include <stddef.h>
#include <stdint.h>

/* A growing byte queue: what a device has sent and the host has not read yet. */
typedef struct
{
	uint8_t *data;
	size_t len, cap;
} queue_t;

void queue_put(queue_t *q, const void *data, size_t len);
size_t queue_take(queue_t *q, void *dest, size_t max);
void queue_clear(queue_t *q);

/* Seconds since an arbitrary start, from the monotonic clock. */
double now_seconds(void);
/* A normally distributed random number with mean 0 and deviation 1. */
double random_normal(void);

/* Pixel layout and signal of a simulated detector. */
typedef struct
{
	int num_values;      /* all values read out */
	int first_dark;      /* first covered (dark) pixel */
	int num_dark;        /* number of dark pixels */
	int first_real;      /* first light-sensitive pixel */
	int num_real;        /* number of light-sensitive pixels */
	int max_value;       /* clipping level */
} detector_t;

/* One exposure: dark level, three peaks growing with the exposure time, shot and read noise, clipping. */
void detector_expose(const detector_t *d, double exposure_s, uint16_t *values);
/* The 10-bit ADC reading of the 10 kOhm NTC divider at a temperature in degrees C. */
int ntc_adc_value(double celsius);

/* Firmware of a Qstick spectrometer: 64-byte frames in, 64-byte frames out. */
typedef struct qstick qstick_t;
qstick_t *qstick_create(void);
void qstick_reset(qstick_t *q, const char *version, int model);
void qstick_receive(qstick_t *q, const uint8_t *frame, size_t len, queue_t *out);

/* Where a text firmware sends its replies; each call is one whole reply. */
typedef void (*emit_fn)(void *context, const uint8_t *data, size_t len);

/* Firmware of a RENVORA spectrometer: text commands ending in CR LF, and binary blocks. */
typedef struct renvora renvora_t;
renvora_t *renvora_create(void);
void renvora_reset(renvora_t *r, const char *version);
void renvora_receive(renvora_t *r, const uint8_t *data, size_t len, emit_fn emit, void *context);

/* Firmware of a RENVORA laser: text commands ending in CR LF. */
typedef struct laser laser_t;
laser_t *laser_create(void);
void laser_reset(laser_t *l, const char *version, const char *features);
void laser_receive(laser_t *l, const uint8_t *data, size_t len, emit_fn emit, void *context);

#endif
