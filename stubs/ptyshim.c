/*
 * LD_PRELOAD shim for Mono's SerialPort on a pseudo-terminal, such as the watch and Care
 * stand-ins' ports: SerialPort.Open reads and sets the modem lines (TIOCMGET, TIOCMSET,
 * TIOCMBIS, TIOCMBIC), which a pty has not, and fails on the ENOTTY the kernel gives. Here those
 * four requests succeed on ENOTTY instead (TIOCMGET with no line set); every other ioctl, and
 * those on a real port, are left to the C library.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;
    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
