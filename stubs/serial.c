/*
 * Stand-in for what a Windows PC with a serial port gives CommPort, preloaded
 * with LD_PRELOAD under Mono. Not the real thing:
 * - ioctl: a pseudo-terminal refuses the modem-control ioctls that Mono's
 *   SerialPort uses for DTR/RTS (ENOTTY); here they succeed on a set of lines
 *   kept in memory, as the serial hardware's lines would.
 * - Beep: kernel32's Beep, which Mono looks up in the process itself; it
 *   tells on standard error what it would sound and takes that long.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    int *arg = va_arg(ap, int *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result != -1 || errno != ENOTTY)
        return result;

    switch (request)
    {
    case TIOCMGET: *arg = lines; return 0;
    case TIOCMSET: lines = *arg; return 0;
    case TIOCMBIS: lines |= *arg; return 0;
    case TIOCMBIC: lines &= ~*arg; return 0;
    default: return result;
    }
}

void Beep(int freq, int dur)
{
    fprintf(stderr, "Beep: %d Hz for %d ms\n", freq, dur);
    usleep(dur * 1000);
}
