/*
 * Stand-in for the firmware of a Qstick spectrometer, as the MelnoDex Qstick driver talks to it:
 * 64-byte frames (byte 0 frame type, byte 1 frames still to follow, byte 3 command, payload from
 * byte 4), computed spectra, temperatures, settings, I/O ports and 4096-byte calibration pages.
 * Its firmware version picks what it offers: on-board processing from 5.0.0, device averaging
 * from 1.3.0, host averaging below.
 */
#include "stubs.h"

#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FRAME 64
#define PAYLOAD 60
#define PAGE_SIZE 4096
#define NUM_PAGES 127
#define NUM_SETTINGS 14
#define SETTINGS_PASSCODE 0x67cf
#define STEP_ADJUST_OFFSET 0x0001
/* the steps the driver assumes after power-up: offset, nonlinearity, dark, exposure time */
#define DEFAULT_STEPS 0x004B

enum
{
	ERR_UNKNOWN_COMMAND = 1, ERR_INVALID_PARAMETER = 2, ERR_CODE_INVALID = 5
};

struct qstick
{
	char version_text[32];
	int version, model;
	detector_t detector;
	int exposure_us, min_exposure_us, max_exposure_us;
	int averaging, max_averaging;
	int processing, port_config, num_ports, debug_value;
	int settings[NUM_SETTINGS];
	uint8_t pages[NUM_PAGES][PAGE_SIZE];
	/* exposure: started at start_time, finished after duration, result ready to be read */
	int exposing, ready, exposures;
	double start_time, duration;
	int64_t *sums;
	double min_level, max_level;
	/* a command arriving in several frames */
	uint8_t incoming[PAGE_SIZE + 2 * FRAME];
	size_t incoming_len;
	int incoming_param;
};

static int version_code(const char *text)
{
	int major = 0, minor = 0, patch = 0;
	sscanf(text, "%d.%d.%d", &major, &minor, &patch);
	return (major << 16) + (minor << 8) + patch;
}

qstick_t *qstick_create(void)
{
	qstick_t *q = calloc(1, sizeof(qstick_t));
	/* erased flash: every page fails its checksum until written */
	memset(q->pages, 0xFF, sizeof(q->pages));
	for (int i = 0; i < NUM_SETTINGS; i++) q->settings[i] = i * 16;
	qstick_reset(q, "1.4.5", 203);
	return q;
}

void qstick_reset(qstick_t *q, const char *version, int model)
{
	if (version != q->version_text) snprintf(q->version_text, sizeof(q->version_text), "%s", version);
	q->version = version_code(version);
	q->model = model;
	q->detector = (detector_t){ .num_values = 2080, .first_dark = 4, .num_dark = 12,
		.first_real = 32, .num_real = 2048, .max_value = 65535 };
	free(q->sums);
	q->sums = calloc(q->detector.num_values, sizeof(int64_t));
	q->exposure_us = 100000;
	q->min_exposure_us = 10;
	q->max_exposure_us = 60000000;
	q->averaging = 1;
	/* firmware before 1.3.0 has no averaging of its own */
	q->max_averaging = q->version >= 0x010300 ? 10000 : 1;
	q->processing = DEFAULT_STEPS;
	q->port_config = 0;
	q->num_ports = 4;
	q->debug_value = 0;
	q->exposing = q->ready = 0;
	q->exposures = 1;
	q->incoming_len = 0;
}

static void send_frames(queue_t *out, int command, const uint8_t *payload, size_t len)
{
	size_t frames = len == 0 ? 1 : (len + PAYLOAD - 1) / PAYLOAD;
	for (size_t i = 0; i < frames; i++)
	{
		uint8_t frame[FRAME] = { 0 };
		frame[0] = 1;
		frame[1] = (uint8_t)(frames - 1 - i);
		frame[3] = (uint8_t)command;
		size_t n = len - i * PAYLOAD < PAYLOAD ? len - i * PAYLOAD : PAYLOAD;
		if (len > 0) memcpy(frame + 4, payload + i * PAYLOAD, n);
		queue_put(out, frame, FRAME);
	}
}

static void send_error(queue_t *out, int command, int code)
{
	uint8_t frame[FRAME] = { 0 };
	frame[0] = 2;
	frame[3] = (uint8_t)command;
	frame[4] = (uint8_t)code;
	queue_put(out, frame, FRAME);
}

static void send_int(queue_t *out, int command, int32_t value)
{
	send_frames(out, command, (uint8_t *)&value, 4);
}

static void send_text(queue_t *out, int command, const char *text)
{
	send_frames(out, command, (const uint8_t *)text, strlen(text) + 1);
}

/* Runs the exposures whose time has passed; the device averages when it can. */
static void update_exposure(qstick_t *q)
{
	if (!q->exposing || now_seconds() < q->start_time + q->duration) return;
	int n = q->exposures;
	uint16_t *values = malloc(q->detector.num_values * sizeof(uint16_t));
	memset(q->sums, 0, q->detector.num_values * sizeof(int64_t));
	q->min_level = 1e30;
	q->max_level = 0;
	for (int e = 0; e < n; e++)
	{
		detector_expose(&q->detector, q->exposure_us * 1e-6, values);
		for (int i = 0; i < q->detector.num_values; i++) q->sums[i] += values[i];
	}
	for (int i = 0; i < q->detector.num_values; i++)
	{
		double level = (double)q->sums[i] / n;
		if (level < q->min_level) q->min_level = level;
		if (level > q->max_level) q->max_level = level;
	}
	free(values);
	q->exposing = 0;
	q->ready = 1;
}

static double temperature(void)
{
	return 25.3 + 0.05 * random_normal();
}

/* The on-board processed record: 32-byte header, then the pixels. */
static void send_spectrum_record(qstick_t *q, queue_t *out, int command)
{
	const detector_t *d = &q->detector;
	int offset_adjusted = (q->processing & STEP_ADJUST_OFFSET) != 0;
	int npix = offset_adjusted ? d->num_real : d->num_values;
	size_t len = 32 + (size_t)npix * 4;
	uint8_t *record = calloc(1, len);
	double offset = 0;
	for (int i = d->first_dark; i < d->first_dark + d->num_dark; i++) offset += (double)q->sums[i] / q->exposures;
	offset /= d->num_dark;
	int32_t exposure = q->exposure_us, averaging = q->exposures;
	float load = (float)((q->max_level - q->min_level) / (d->max_value - q->min_level));
	float temp = (float)temperature();
	int16_t count = (int16_t)npix;
	int32_t steps = offset_adjusted ? STEP_ADJUST_OFFSET : 0;
	float saturation = (float)(d->max_value - (offset_adjusted ? offset : 0));
	memcpy(record + 0, &exposure, 4);
	memcpy(record + 4, &averaging, 4);
	memcpy(record + 12, &load, 4);
	memcpy(record + 16, &temp, 4);
	memcpy(record + 20, &count, 2);
	record[23] = offset_adjusted ? 0 : 2;
	memcpy(record + 24, &steps, 4);
	memcpy(record + 28, &saturation, 4);
	for (int px = 0; px < npix; px++)
	{
		if (offset_adjusted)
		{
			float v = (float)((double)q->sums[px + d->first_real] / q->exposures - offset);
			memcpy(record + 32 + px * 4, &v, 4);
		}
		else
		{
			int32_t v = (int32_t)q->sums[px];
			memcpy(record + 32 + px * 4, &v, 4);
		}
	}
	send_frames(out, command, record, len);
	free(record);
}

static void send_spectrum(qstick_t *q, queue_t *out, int command, int bytes_per_value)
{
	int n = q->detector.num_values;
	uint8_t *data = malloc((size_t)n * bytes_per_value);
	for (int i = 0; i < n; i++)
	{
		uint32_t v = bytes_per_value == 2 ? (uint32_t)(q->sums[i] / q->exposures) : (uint32_t)q->sums[i];
		memcpy(data + i * bytes_per_value, &v, bytes_per_value);
	}
	send_frames(out, command, data, (size_t)n * bytes_per_value);
	free(data);
}

static void execute(qstick_t *q, int command, int param, const uint8_t *data, queue_t *out)
{
	char text[64];
	update_exposure(q);
	switch (command)
	{
	case 0x01: /* GetModelID */
		snprintf(text, sizeof(text), "ID%04d", q->model);
		send_text(out, command, text);
		break;
	case 0x10: /* Reset */
	case 0x16: /* CancelExposure */
		q->exposing = 0;
		send_frames(out, command, NULL, 0);
		break;
	case 0x12: /* SetExposureTime */
		if (param < q->min_exposure_us || param > q->max_exposure_us) { send_error(out, command, ERR_INVALID_PARAMETER); break; }
		q->exposure_us = param;
		send_frames(out, command, NULL, 0);
		break;
	case 0x13: send_int(out, command, q->exposure_us); break;
	case 0x14: /* StartExposure */
		q->exposures = q->max_averaging > 1 ? q->averaging : 1;
		q->start_time = now_seconds();
		q->duration = q->exposure_us * 1e-6 * q->exposures;
		q->exposing = 1;
		q->ready = 0;
		send_frames(out, command, NULL, 0);
		break;
	case 0x19: send_int(out, command, q->exposing ? 1 : q->ready ? 3 : 0); break; /* GetStatus */
	case 0x1B: /* Get16BitSpectrum */
	case 0x1D: /* Get32BitSpectrum */
	case 0x1F: /* GetSpectrumData */
		/* the last spectrum stays readable, also after a cancel */
		if (command == 0x1F && q->version < 0x050000) { send_error(out, command, ERR_UNKNOWN_COMMAND); break; }
		if (command == 0x1F) send_spectrum_record(q, out, command);
		else send_spectrum(q, out, command, command == 0x1B ? 2 : 4);
		break;
	case 0x21: send_int(out, command, q->min_exposure_us); break;
	case 0x23: send_int(out, command, q->max_exposure_us); break;
	case 0x25: send_int(out, command, q->detector.num_values); break;
	case 0x27: send_int(out, command, q->detector.max_value); break;
	case 0x30: send_frames(out, command, NULL, 0); break; /* Bye */
	case 0x33: send_int(out, command, ntc_adc_value(temperature())); break;
	case 0x34: /* SetAveraging */
	case 0x37: /* GetMaxAveraging */
		if (q->max_averaging == 1) { send_error(out, command, ERR_UNKNOWN_COMMAND); break; }
		if (command == 0x37) { send_int(out, command, q->max_averaging); break; }
		if (param < 1 || param > q->max_averaging) { send_error(out, command, ERR_INVALID_PARAMETER); break; }
		q->averaging = param;
		send_frames(out, command, NULL, 0);
		break;
	case 0x40: q->port_config = param; send_frames(out, command, NULL, 0); break;
	case 0x41: send_int(out, command, q->port_config); break;
	case 0x49: send_int(out, command, q->num_ports); break;
	case 0x4A: q->processing = param; send_frames(out, command, NULL, 0); break;
	case 0x4B: send_int(out, command, q->processing); break;
	case 0x51: send_text(out, command, "2.1.0"); break;
	case 0x53: send_text(out, command, q->version_text); break;
	case 0x55: send_int(out, command, q->detector.num_real); break;
	case 0x57: send_int(out, command, q->detector.first_real); break;
	case 0x59: send_int(out, command, q->detector.first_dark); break;
	case 0x5B: send_int(out, command, q->detector.num_dark); break;
	case 0x5D: send_int(out, command, 0); break;
	case 0x70: /* SetDeviceSettings: 4 reserved bytes, then the words */
	case 0x71: /* GetDeviceSettings */
		if (param != SETTINGS_PASSCODE) { send_error(out, command, ERR_CODE_INVALID); break; }
		if (command == 0x70)
		{
			memcpy(q->settings, data + 4, sizeof(q->settings));
			send_frames(out, command, NULL, 0);
		}
		else
		{
			uint8_t reply[4 + sizeof(q->settings)] = { 0 };
			memcpy(reply + 4, q->settings, sizeof(q->settings));
			send_frames(out, command, reply, sizeof(reply));
		}
		break;
	case 0x80: /* SetCalibrationData */
	case 0x81: /* GetCalibrationData */
		if (param < 0 || param >= NUM_PAGES) { send_error(out, command, ERR_INVALID_PARAMETER); break; }
		if (command == 0x80)
		{
			memcpy(q->pages[param], data, PAGE_SIZE);
			send_frames(out, command, NULL, 0);
		}
		else send_frames(out, command, q->pages[param], PAGE_SIZE);
		break;
	case 0x90: /* GetSampleTemperature, in 0.02 K */
		send_int(out, command, (int)((21.5 + 0.1 * random_normal() + 273.15) / 0.02));
		break;
	case 0xF2: /* StartFirmwareUpdate: the device restarts after the update */
	case 0xF4: /* SystemReset */
		qstick_reset(q, q->version_text, q->model);
		send_frames(out, command, NULL, 0);
		break;
	case 0xF8: q->debug_value = param; send_frames(out, command, NULL, 0); break;
	case 0xF9: send_int(out, command, q->debug_value); break;
	default: send_error(out, command, ERR_UNKNOWN_COMMAND); break;
	}
}

void qstick_receive(qstick_t *q, const uint8_t *frame, size_t len, queue_t *out)
{
	for (; len >= FRAME; frame += FRAME, len -= FRAME)
	{
		/* the first frame carries the parameter before its data, later frames only data */
		if (q->incoming_len == 0)
		{
			memcpy(&q->incoming_param, frame + 4, 4);
			memcpy(q->incoming, frame + 8, FRAME - 8);
			q->incoming_len = FRAME - 8;
		}
		else if (q->incoming_len + PAYLOAD <= sizeof(q->incoming))
		{
			memcpy(q->incoming + q->incoming_len, frame + 4, PAYLOAD);
			q->incoming_len += PAYLOAD;
		}
		if (frame[1] == 0)
		{
			execute(q, frame[3], q->incoming_param, q->incoming, out);
			q->incoming_len = 0;
		}
	}
}
