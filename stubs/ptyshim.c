/* Stand-in for the modem lines of a real serial port: an LD_PRELOAD shim for the mono
 * processes that open the virtual serial line (a socat pty pair). Since Linux 5.13 a pty
 * answers the modem-line ioctls with ENOTTY, and Mono's SerialPort.Open then fails. Only
 * TIOCMGET (no lines set), TIOCMSET, TIOCMBIS and TIOCMBIC are answered here, and only when
 * the kernel says ENOTTY; every other call passes through unchanged.
 * Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return ret;
}
