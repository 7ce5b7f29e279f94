/*
 * Stand-in for the firmware of a RENVORA spectrometer, as the MelnoDex RenvoraSpectrometer
 * driver talks to it over a serial port or an FT232H bridge: text lines "CMD?", "CMD=value" or
 * "CMD" ending in CR LF, answered by "0 value" or an error digit, and binary blocks framed as
 * "0 " + data + CR LF. It keeps its settings, I/O pins, trigger, 1024-byte calibration pages and
 * one I2C peripheral, and computes spectra from the exposure time. Its firmware version picks
 * the acquisition protocol: ST, S, R before 1.3.8; STX, SX, RX, TK, RE from 1.3.8 on.
 */
#include "stubs.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PAGE_SIZE 1024
#define NUM_PAGES 128
#define BUFFERED 16
#define I2C_ADDRESS 0x50

struct renvora
{
	char version_text[16], line[1024];
	size_t line_len;
	int version;
	detector_t detector;
	int exposure_us, min_exposure_us, max_exposure_us, processing, pins, trigger_config, trigger_enabled;
	uint8_t pages[NUM_PAGES][PAGE_SIZE];
	uint8_t i2c_memory[256], i2c_pointer;
	/* binary block of a CDW command still to come */
	int receiving_page;
	size_t received;
	uint8_t block[PAGE_SIZE];
	/* acquisition: remaining single exposures (-1 without end), the next one ends at next_end */
	int running, remaining, dropped;
	double boot_time, next_end;
	int buffered;
	uint16_t *spectra[BUFFERED];
	uint32_t ticks[BUFFERED];
};

renvora_t *renvora_create(void)
{
	renvora_t *r = calloc(1, sizeof(renvora_t));
	memset(r->pages, 0xFF, sizeof(r->pages));
	r->boot_time = now_seconds();
	renvora_reset(r, "1.5.1");
	for (int i = 0; i < BUFFERED; i++) r->spectra[i] = calloc(r->detector.num_values, sizeof(uint16_t));
	return r;
}

void renvora_reset(renvora_t *r, const char *version)
{
	int major = 0, minor = 0, build = 0;
	if (version != r->version_text) snprintf(r->version_text, sizeof(r->version_text), "%s", version);
	sscanf(version, "%d.%d.%d", &major, &minor, &build);
	r->version = (major << 16) + (minor << 8) + build;
	r->detector = (detector_t){ .num_values = 2560, .first_dark = 1, .num_dark = 8,
		.first_real = 10, .num_real = 2500, .max_value = 65535 };
	r->line_len = 0;
	r->exposure_us = 10000;
	r->min_exposure_us = 10;
	r->max_exposure_us = 10000000;
	r->processing = 0;
	r->pins = 0;
	r->trigger_config = 0;
	r->trigger_enabled = 0;
	r->receiving_page = -1;
	r->running = r->buffered = r->dropped = 0;
}

static uint32_t ticks_at(const renvora_t *r, double time)
{
	return (uint32_t)((time - r->boot_time) * 100.0);
}

/* Takes the exposures whose time has passed into the buffer, dropping the oldest when full. */
static void advance(renvora_t *r)
{
	double exposure = r->exposure_us * 1e-6, now = now_seconds();
	if (!r->running || r->trigger_enabled) return;
	while (r->remaining != 0 && now >= r->next_end)
	{
		if (r->buffered == BUFFERED)
		{
			uint16_t *oldest = r->spectra[0];
			memmove(r->spectra, r->spectra + 1, (BUFFERED - 1) * sizeof(uint16_t *));
			memmove(r->ticks, r->ticks + 1, (BUFFERED - 1) * sizeof(uint32_t));
			r->spectra[BUFFERED - 1] = oldest;
			r->buffered--;
			r->dropped = 1;
		}
		/* far behind: only the newest exposures are worth computing */
		if (now - r->next_end > BUFFERED * exposure) r->next_end = now - BUFFERED * exposure;
		detector_expose(&r->detector, exposure, r->spectra[r->buffered]);
		r->ticks[r->buffered++] = ticks_at(r, r->next_end - exposure);
		r->next_end += exposure;
		if (r->remaining > 0) r->remaining--;
	}
	if (r->remaining == 0) r->running = 0;
}

static void start(renvora_t *r, int exposures)
{
	r->running = 1;
	r->remaining = exposures;
	r->buffered = 0;
	r->dropped = 0;
	r->next_end = now_seconds() + r->exposure_us * 1e-6;
}

/* Sends "0 " + header + spectrum + checksum of the spectrum bytes + CR LF, and frees its slot. */
static void send_spectrum(renvora_t *r, int header_size, emit_fn emit, void *context)
{
	size_t data_len = (size_t)r->detector.num_values * 2;
	size_t len = 2 + header_size + data_len + 1 + 2;
	uint8_t *reply = calloc(1, len);
	uint8_t *header = reply + 2, *data = header + header_size, checksum = 0;
	reply[0] = '0';
	reply[1] = ' ';
	if (header_size > 0)
	{
		int32_t count = r->buffered - 1, adc = ntc_adc_value(26.0 + 0.05 * random_normal());
		memcpy(header + 4, &count, 4);
		memcpy(header + 8, &r->ticks[0], 4);
		memcpy(header + 16, &adc, 4);
		header[28] = (uint8_t)r->dropped;
		r->dropped = 0;
	}
	memcpy(data, r->spectra[0], data_len);
	for (size_t i = 0; i < data_len; i++) checksum += data[i];
	data[data_len] = checksum;
	reply[len - 2] = '\r';
	reply[len - 1] = '\n';
	emit(context, reply, len);
	free(reply);
	uint16_t *first = r->spectra[0];
	memmove(r->spectra, r->spectra + 1, (BUFFERED - 1) * sizeof(uint16_t *));
	memmove(r->ticks, r->ticks + 1, (BUFFERED - 1) * sizeof(uint32_t));
	r->spectra[BUFFERED - 1] = first;
	r->buffered--;
}

static int hex_byte(const char *text)
{
	unsigned int value = 0;
	sscanf(text, "%2x", &value);
	return (int)value;
}

/* "s" + address byte + data in hex + "p"; bit 0 of the address byte asks to read. */
static void i2c_transfer(renvora_t *r, const char *value, char *reply, size_t size)
{
	size_t n = strlen(value);
	if (n < 5 || value[0] != 's' || value[n - 1] != 'p') { snprintf(reply, size, "2"); return; }
	int address = hex_byte(value + 1);
	if (address >> 1 != I2C_ADDRESS) { snprintf(reply, size, "E"); return; }
	if (address & 1)
	{
		int count = hex_byte(value + 3);
		snprintf(reply, size, "0 ");
		for (int i = 0; i < count && strlen(reply) + 3 < size; i++)
			snprintf(reply + strlen(reply), size - strlen(reply), "%02X", r->i2c_memory[r->i2c_pointer++]);
		return;
	}
	/* a write: the first byte sets the register pointer, the others are stored from there */
	for (size_t i = 3; i + 2 < n; i += 2)
	{
		if (i == 3) r->i2c_pointer = (uint8_t)hex_byte(value + i);
		else r->i2c_memory[r->i2c_pointer++] = (uint8_t)hex_byte(value + i);
	}
	snprintf(reply, size, "0");
}

static void execute(renvora_t *r, char *line, emit_fn emit, void *context)
{
	char reply[1024] = "0";
	char *value = strchr(line, '=');
	int query = line[0] != '\0' && line[strlen(line) - 1] == '?';
	int buffering = r->version >= 0x010308;
	if (value) *value++ = '\0';
	if (query) line[strlen(line) - 1] = '\0';
	int number = value ? atoi(value) : 0;
	advance(r);

#define IS(name) (strcmp(line, name) == 0)
#define INT_REPLY(v) snprintf(reply, sizeof(reply), "0 %d", (int)(v))
	if (query && IS("DI")) strcpy(reply, "0 ID0202");
	else if (query && IS("DT")) strcpy(reply, "0 Qmini");
	else if (query && IS("DS")) strcpy(reply, "0 99");
	else if (query && IS("DM")) strcpy(reply, "0 RENVORA Selbetor");
	else if (query && IS("DO")) snprintf(reply, sizeof(reply), "0 %s", r->version_text);
	else if (query && IS("DH")) strcpy(reply, "0 1.3");
	else if (query && IS("DP")) INT_REPLY(r->detector.num_real);
	else if (query && IS("DC")) INT_REPLY(r->detector.num_values);
	else if (query && IS("DDD")) INT_REPLY(r->detector.first_dark);
	else if (query && IS("DDN")) INT_REPLY(r->detector.num_dark);
	else if (query && IS("DDF")) INT_REPLY(r->detector.first_real);
	else if (query && IS("DR")) INT_REPLY(0);
	else if (query && IS("DV")) INT_REPLY(r->detector.max_value);
	else if (query && IS("LTN")) INT_REPLY(r->min_exposure_us);
	else if (query && IS("LTP")) INT_REPLY(r->max_exposure_us);
	else if (query && IS("TMP")) INT_REPLY(ntc_adc_value(26.0 + 0.05 * random_normal()));
	else if (IS("T") && query) INT_REPLY(r->exposure_us);
	else if (IS("T") && value)
	{
		if (number < r->min_exposure_us || number > r->max_exposure_us) strcpy(reply, "3");
		else r->exposure_us = number;
	}
	else if (IS("GP") && query) INT_REPLY(r->processing);
	else if (IS("GP") && value) r->processing = number;
	else if (IS("PC") && query) INT_REPLY(r->pins);
	else if (IS("PC") && value) r->pins = number;
	else if (IS("GC") && query) INT_REPLY(r->trigger_config);
	else if (IS("GC") && value) r->trigger_config = number;
	else if (IS("G") && query) INT_REPLY(r->trigger_enabled);
	else if (IS("G") && value) r->trigger_enabled = number != 0;
	else if (IS("P") && query)
	{
		/* outputs at constant high (2), and pulsed outputs (3) while an exposure runs, read 1 */
		int states = 0;
		for (int pin = 0; pin < 4; pin++)
		{
			int config = (r->pins >> (8 * pin)) & 0xFF;
			if (config == 2 || (config == 3 && r->running)) states |= 1 << pin;
		}
		INT_REPLY(states);
	}
	else if (IS("BDR") && value) { }
	else if (IS("RES") || IS("RST") || (IS("RSTX") && r->version >= 0x010501) || IS("CL"))
	{
		r->running = r->buffered = 0;
		r->receiving_page = -1;
	}
	else if (IS("SRES")) renvora_reset(r, r->version_text);
	else if (IS("BYE")) { }
	else if (IS("UPDT") && value) { if (number == 0) strcpy(reply, "4"); }
	else if (IS("ST") && !buffering) start(r, 1);
	else if (IS("S") && query && !buffering)
	{
		if (r->running && r->trigger_enabled) INT_REPLY(1);
		else if (r->running) INT_REPLY(2);
		else INT_REPLY(r->buffered > 0 ? 3 : 0);
	}
	else if (IS("R") && query && !buffering)
	{
		if (r->buffered == 0) { strcpy(reply, "3"); }
		else { send_spectrum(r, 0, emit, context); return; }
	}
	else if (IS("STX") && value && buffering) start(r, number);
	else if (IS("SX") && query && buffering)
		INT_REPLY((r->buffered << 8) | (r->running ? (r->trigger_enabled ? 1 : 2) : 0));
	else if (IS("RX") && query && buffering)
	{
		if (r->buffered == 0) { strcpy(reply, "3"); }
		else { send_spectrum(r, 32, emit, context); return; }
	}
	else if (IS("TK") && query && buffering) INT_REPLY(ticks_at(r, now_seconds()));
	else if (IS("RE") && query && buffering) INT_REPLY(r->remaining);
	else if ((IS("CDR") || IS("CDW")) && value)
	{
		if (number < 0 || number >= NUM_PAGES) strcpy(reply, "3");
		else if (IS("CDW")) { r->receiving_page = number; r->received = 0; }
		else
		{
			uint8_t block[2 + PAGE_SIZE + 2] = { '0', ' ' };
			memcpy(block + 2, r->pages[number], PAGE_SIZE);
			block[2 + PAGE_SIZE] = '\r';
			block[3 + PAGE_SIZE] = '\n';
			emit(context, block, sizeof(block));
			return;
		}
	}
	else if (IS("IT") && value) i2c_transfer(r, value, reply, sizeof(reply));
	else if (IS("IS") && value) strcpy(reply, strtol(value, NULL, 16) >> 1 == I2C_ADDRESS ? "0" : "E");
	else if (IS("IM") && value) { if (number <= 0) strcpy(reply, "3"); }
	else strcpy(reply, "1");
#undef IS
#undef INT_REPLY
	strcat(reply, "\r\n");
	emit(context, (const uint8_t *)reply, strlen(reply));
}

void renvora_receive(renvora_t *r, const uint8_t *data, size_t len, emit_fn emit, void *context)
{
	for (size_t i = 0; i < len; i++)
	{
		if (r->receiving_page >= 0)
		{
			/* the data block of CDW, acknowledged when complete */
			r->block[r->received++] = data[i];
			if (r->received == PAGE_SIZE)
			{
				memcpy(r->pages[r->receiving_page], r->block, PAGE_SIZE);
				r->receiving_page = -1;
				emit(context, (const uint8_t *)"0\r\n", 3);
			}
		}
		else if (data[i] == '\n')
		{
			if (r->line_len > 0 && r->line[r->line_len - 1] == '\r') r->line_len--;
			r->line[r->line_len] = '\0';
			if (r->line_len > 0) execute(r, r->line, emit, context);
			r->line_len = 0;
		}
		else if (r->line_len < sizeof(r->line) - 1) r->line[r->line_len++] = (char)data[i];
	}
}
