/* Stand-in for the ESP32's USB serial modem lines: a pty has no DTR/RTS, so the TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC
   ioctls Mono's SerialPort.Open issues fail with ENOTTY. Preloaded (LD_PRELOAD) into the client, this makes them
   succeed on a pty (no lines up); every other ioctl and every real serial port is untouched. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int r = real_ioctl(fd, request, arg);
    if (r == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}
