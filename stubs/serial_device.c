/*
 * Stand-in for a RENVORA spectrometer on a serial port: runs the simulated RENVORA firmware on a
 * pseudo-terminal and links the terminal under a COM name in the current folder, which
 * System.IO.Ports on Linux opens as a path.
 *
 * Usage: renvora_serial_device COMNAME [FIRMWARE_VERSION]
 * Prints "ready" when the link exists; removes it on SIGTERM or SIGINT.
 */
#define _XOPEN_SOURCE 600
#define _DEFAULT_SOURCE
#include "stubs.h"

#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <termios.h>
#include <unistd.h>

static volatile sig_atomic_t stopping = 0;

static void stop(int signal_number)
{
	stopping = 1;
}

static void write_all(void *context, const uint8_t *data, size_t len)
{
	int fd = *(int *)context;
	while (len > 0)
	{
		ssize_t n = write(fd, data, len);
		if (n < 0 && errno != EINTR && errno != EAGAIN) return;
		if (n > 0) { data += n; len -= (size_t)n; }
	}
}

int main(int argc, char **argv)
{
	if (argc < 2)
	{
		fprintf(stderr, "usage: %s COMNAME [FIRMWARE_VERSION]\n", argv[0]);
		return 2;
	}
	int master = posix_openpt(O_RDWR | O_NOCTTY);
	if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) { perror("pseudo-terminal"); return 1; }
	const char *slave_name = ptsname(master);

	/* raw bytes in both directions, until the port's user sets its own mode */
	int slave = open(slave_name, O_RDWR | O_NOCTTY);
	struct termios mode;
	tcgetattr(slave, &mode);
	cfmakeraw(&mode);
	tcsetattr(slave, TCSANOW, &mode);
	close(slave);

	unlink(argv[1]);
	if (symlink(slave_name, argv[1]) != 0) { perror("symlink"); return 1; }
	signal(SIGTERM, stop);
	signal(SIGINT, stop);

	renvora_t *firmware = renvora_create();
	if (argc > 2) renvora_reset(firmware, argv[2]);
	printf("ready\n");
	fflush(stdout);

	uint8_t buffer[4096];
	while (!stopping)
	{
		struct pollfd p = { master, POLLIN, 0 };
		if (poll(&p, 1, 50) <= 0) continue;
		ssize_t n = read(master, buffer, sizeof(buffer));
		/* EIO while no program has the port open */
		if (n <= 0) { usleep(10000); continue; }
		renvora_receive(firmware, buffer, (size_t)n, write_all, &master);
	}
	unlink(argv[1]);
	return 0;
}
