/* Stand-in for a PridaZo-protocol device on a serial port: opens a pseudo-terminal, links it under the
   name given (such as COM7) in the working folder, and answers the PridaZo UART framing as
   PridaZoUartInterface speaks it. Host: the bytes 2, 0xF1, 0, 0, a 4-byte length, the message; device:
   a 4-byte interface error code, a 4-byte length, the reply of the simulated device (pridazo.c).
   Runs until it is stopped. Not part of the library; never built or run on Windows. */
#define _GNU_SOURCE
#include "pridazo.h"
#include "sim.h"
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <termios.h>
#include <unistd.h>

#define MAX_MESSAGE 4096
enum { ERR_INTERFACE_COMMAND = 1, ERR_LENGTH = 2 };

static const char *link_name;

static void stop(int sig)
{
	unlink(link_name);
	_exit(0);
}

static void write_all(int fd, const uint8_t *data, uint32_t len)
{
	while (len) {
		ssize_t n = write(fd, data, len);
		if (n < 0 && errno == EINTR)
			continue;
		if (n <= 0)
			return;
		data += n;
		len -= n;
	}
}

int main(int argc, char **argv)
{
	static pz_device device;
	static uint8_t input[8 + MAX_MESSAGE], reply[8 + PZ_MAX_REPLY];
	uint32_t have = 0;
	if (argc != 2) {
		fprintf(stderr, "usage: %s PORTNAME\n", argv[0]);
		return 2;
	}
	link_name = argv[1];
	int master = posix_openpt(O_RDWR | O_NOCTTY);
	if (master < 0 || grantpt(master) || unlockpt(master))
		return 1;
	/* hold the terminal side open, raw, so that the pseudo-terminal lives while hosts come and go */
	int terminal = open(ptsname(master), O_RDWR | O_NOCTTY);
	struct termios raw;
	tcgetattr(terminal, &raw);
	cfmakeraw(&raw);
	tcsetattr(terminal, TCSANOW, &raw);
	unlink(link_name);
	if (symlink(ptsname(master), link_name))
		return 1;
	signal(SIGTERM, stop);
	signal(SIGINT, stop);
	pz_init(&device, 0, 0x04010200, "PridaZo", "PZ UART", "PZU0001");

	for (;;) {
		ssize_t n = read(master, input + have, sizeof(input) - have);
		if (n <= 0) {
			if (n < 0 && errno != EINTR && errno != EIO && errno != EAGAIN)
				return 1;
			continue;
		}
		have += n;
		while (have >= 8) {
			static const uint8_t write_command[4] = { 2, 0xF1, 0, 0 };
			uint32_t len = get_u32(input + 4), error = 0, reply_len = 0;
			if (memcmp(input, write_command, 4) != 0)
				error = ERR_INTERFACE_COMMAND;
			else if (len == 0 || len > MAX_MESSAGE)
				error = ERR_LENGTH;
			else if (have < 8 + len)
				break; /* the rest of the message is still on its way */
			else
				reply_len = pz_message(&device, input + 8, len, reply + 8);
			put_u32(reply, error);
			put_u32(reply + 4, reply_len);
			write_all(master, reply, 8 + reply_len);
			uint32_t used = error ? have : 8 + len; /* after an error the input is dropped */
			memmove(input, input + used, have - used);
			have -= used;
		}
	}
}
