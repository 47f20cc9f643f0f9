/*
 * Stand-in for the modem lines of a real serial port (test and example support, not part of the
 * library). Mono's SerialPort.Open() reads and sets the modem lines with ioctl TIOCMGET and
 * TIOCMSET, which a pseudo-terminal refuses with ENOTTY. Loaded with LD_PRELOAD, this ioctl()
 * answers exactly those two requests with success when the real call fails with ENOTTY
 * (TIOCMGET reporting no lines set) and passes everything else through.
 * Build: gcc -shared -fPIC -o stubs/ptyfix.so stubs/ptyfix.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
