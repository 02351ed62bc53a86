/*
 * Stand-in for a serial port's modem lines, loaded with LD_PRELOAD into the program and the tests.
 * Mono's SerialPort.Open sets RTS and DTR with ioctls that a pty does not have ("Inappropriate
 * ioctl for device"). Where such a call fails on a terminal, this answers it as a quiet serial
 * port would: the lines keep what was set, and nothing else changes. Every other call is left alone.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FD 4096

static int lines[MAX_FD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    int *arg = va_arg(args, int *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    int modem = request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET;
    if (result != -1 || !modem || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= MAX_FD || !isatty(fd) || !arg)
        return result;

    switch (request) {
    case TIOCMBIS: lines[fd] |= *arg; break;
    case TIOCMBIC: lines[fd] &= ~*arg; break;
    case TIOCMSET: lines[fd] = *arg; break;
    default: *arg = lines[fd]; break;
    }
    errno = 0;
    return 0;
}
