/* Stands in for the modem-control lines (DTR, RTS, CTS, DSR, CD) of a USB serial adapter.
 * The stand-in machine's port is a pseudo-terminal, which has none: the TIOCM* ioctls that
 * .NET's SerialPort issues when DtrEnable/RtsEnable are set fail there with ENOTTY. Preloaded
 * into the app (LD_PRELOAD), this makes those calls succeed on pseudo-terminals only (CTS, DSR
 * and CD read as up); every other ioctl is libc's own. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*libc_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!libc_ioctl)
        libc_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int rc = libc_ioctl(fd, request, arg);
    if (rc < 0 && (errno == ENOTTY || errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        struct stat st;
        /* Unix98 pseudo-terminal slaves have majors 136-143. */
        if (fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143)
        {
            if (request == TIOCMGET)
                *(int *)arg = TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;
            return 0;
        }
    }
    return rc;
}
