/*
 * Stand-in for the firmware of a RENVORA laser, as the MelnoDex RenvoraLaser driver talks to it
 * over the FTDI chip: text lines "CMD?", "CMD=value" or "CMD" ending in CR LF, answered by
 * "0 value" or an error digit. It keeps its output state, power, modulation mode, a temperature
 * that moves toward its target, errors and operating time.
 */
#include "stubs.h"

#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define TURN_ON_DELAY 0.3       /* seconds from enabling to emission */
#define TEMPERATURE_RATE 10.0   /* degrees per second toward the target */

struct laser
{
	char version[16], features[32], line[256];
	size_t line_len;
	int enabled;
	char mode;
	double power, max_power, default_temperature, target_offset, temperature;
	double enabled_since, operating_seconds, last_update;
};

laser_t *laser_create(void)
{
	laser_t *l = calloc(1, sizeof(laser_t));
	laser_reset(l, "2.10", "RTMAC");
	return l;
}

void laser_reset(laser_t *l, const char *version, const char *features)
{
	snprintf(l->version, sizeof(l->version), "%s", version);
	snprintf(l->features, sizeof(l->features), "%s", features);
	l->line_len = 0;
	l->enabled = 0;
	l->mode = 'C';
	l->power = 10.0;
	l->max_power = 100.0;
	l->default_temperature = 40.0;
	l->target_offset = 0.0;
	l->temperature = 40.0;
	l->operating_seconds = (12 * 60 + 34) * 60.0;
	l->last_update = now_seconds();
}

static int has_feature(const laser_t *l, char feature)
{
	return strchr(l->features, feature) != NULL;
}

/* Moves the temperature toward the target and counts the time with output on. */
static void update(laser_t *l)
{
	double now = now_seconds(), step = (now - l->last_update) * TEMPERATURE_RATE;
	double target = l->default_temperature + l->target_offset;
	if (fabs(target - l->temperature) <= step) l->temperature = target;
	else l->temperature += target > l->temperature ? step : -step;
	if (l->enabled) l->operating_seconds += now - l->last_update;
	l->last_update = now;
}

static int error_codes(const laser_t *l)
{
	double target = l->default_temperature + l->target_offset;
	if (!l->enabled) return 0;
	if (l->temperature > target + 3) return 0x01;
	if (l->temperature < target - 3) return 0x02;
	return 0;
}

static int mode_available(const laser_t *l, char mode)
{
	int external = has_feature(l, 'M') || strcmp(l->version, "1.11") == 0;
	return mode == 'C' || (external && (mode == 'A' || mode == 'T')) || (external && mode == 'M' && has_feature(l, 'A'));
}

static void execute(laser_t *l, char *line, emit_fn emit, void *context)
{
	char reply[128] = "0";
	char *value = strchr(line, '=');
	int query = line[0] != '\0' && line[strlen(line) - 1] == '?';
	if (value) *value++ = '\0';
	if (query) line[strlen(line) - 1] = '\0';
	update(l);
	double target = l->default_temperature + l->target_offset;

#define IS(name) (strcmp(line, name) == 0)
	if (IS("BYE")) return;
	if (IS("SYNCHRONIZE") && !query && !value) { }
	else if (IS("INIT") && !query) { if (atof(l->version) < 2.05) strcpy(reply, "6"); }
	else if (query && IS("DM")) strcpy(reply, "0 RENVORA LASERSYSTEME");
	else if (query && IS("DS")) strcpy(reply, "0 532100123");
	else if (query && IS("DT")) strcpy(reply, "0 NovaPro 532-100");
	else if (query && IS("DW")) strcpy(reply, "0 532.0");
	else if (query && IS("DI")) strcpy(reply, "0 ID0101");
	else if (query && IS("DO")) snprintf(reply, sizeof(reply), "0 %s", l->version);
	else if (query && IS("DH")) strcpy(reply, "0 1.2");
	else if (query && IS("DF")) snprintf(reply, sizeof(reply), "0 %s", l->features);
	else if (IS("O") && (query || value))
	{
		if (query) snprintf(reply, sizeof(reply), "0 %d", l->enabled);
		else if (strcmp(value, "0") && strcmp(value, "1")) strcpy(reply, "3");
		else
		{
			if (!l->enabled && value[0] == '1') l->enabled_since = now_seconds();
			l->enabled = value[0] == '1';
		}
	}
	else if (IS("P") && (query || value))
	{
		if (query) snprintf(reply, sizeof(reply), "0 %.1f", l->power);
		else if (atof(value) < 0 || atof(value) > l->max_power) strcpy(reply, "3");
		else l->power = atof(value);
	}
	else if (query && IS("LP")) snprintf(reply, sizeof(reply), "0 %.1f", l->max_power);
	else if (query && IS("TD")) snprintf(reply, sizeof(reply), "0 %.1f", l->default_temperature);
	else if ((IS("LTN") || IS("LTP") || IS("TO")) && !has_feature(l, 'T')) strcpy(reply, "6");
	else if (query && IS("LTN")) snprintf(reply, sizeof(reply), "0 %.1f", l->default_temperature - 10);
	else if (query && IS("LTP")) snprintf(reply, sizeof(reply), "0 %.1f", l->default_temperature + 10);
	else if (IS("TO") && (query || value))
	{
		if (query) snprintf(reply, sizeof(reply), "0 %.1f", l->target_offset);
		else if (fabs(atof(value)) > 10.0001) strcpy(reply, "3");
		else l->target_offset = atof(value);
	}
	else if (query && IS("T")) snprintf(reply, sizeof(reply), "0 %.2f", l->temperature);
	else if (IS("M") && (query || value))
	{
		if (query) snprintf(reply, sizeof(reply), "0 %c", l->mode);
		else if (strlen(value) != 1 || !mode_available(l, value[0])) strcpy(reply, "3");
		else l->mode = value[0];
	}
	else if (query && IS("S"))
	{
		int status = 0;
		if (l->enabled && now_seconds() - l->enabled_since >= TURN_ON_DELAY) status |= 0x01;
		if (error_codes(l)) status |= 0x08;
		if (fabs(l->temperature - target) < 0.5) status |= 0x10;
		snprintf(reply, sizeof(reply), "0 0x%02X", status);
	}
	else if (query && IS("E")) snprintf(reply, sizeof(reply), "0 0x%04X", error_codes(l));
	else if (query && IS("R"))
	{
		int minutes = (int)(l->operating_seconds / 60);
		snprintf(reply, sizeof(reply), "0 %d:%02d", minutes / 60, minutes % 60);
	}
	else if (IS("UPDATE") && value) { if (atoi(value) == 0) strcpy(reply, "4"); }
	else strcpy(reply, "1");
#undef IS
	strcat(reply, "\r\n");
	emit(context, (const uint8_t *)reply, strlen(reply));
}

void laser_receive(laser_t *l, const uint8_t *data, size_t len, emit_fn emit, void *context)
{
	for (size_t i = 0; i < len; i++)
	{
		if (data[i] == '\n')
		{
			if (l->line_len > 0 && l->line[l->line_len - 1] == '\r') l->line_len--;
			l->line[l->line_len] = '\0';
			execute(l, l->line, emit, context);
			l->line_len = 0;
		}
		else if (l->line_len < sizeof(l->line) - 1) l->line[l->line_len++] = (char)data[i];
	}
}
