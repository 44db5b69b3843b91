/* Stand-in for a serial cable's modem-control lines, preloaded into mono
 * (LD_PRELOAD) so that Mono's SerialPort can open the pseudo-terminal that
 * stands in for the serial line. A pty has no modem lines: where the real
 * ioctl answers ENOTTY for TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC, this
 * answers success, with no line set for TIOCMGET. Every other call goes to
 * the real ioctl. */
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
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
