/* Stand-in for a serial port's carrier-detect line, part of the cash drawer's stand-in: a
 * pseudo-terminal has no modem lines, so an LD_PRELOAD library answers TIOCMGET for it. The line
 * is high (the drawer's lid closed) when the file named by CARRIER_DETECT_FILE begins with '1'.
 * Every other ioctl goes to the real one.
 * Build: cc -shared -fPIC -o carrier-detect.so stubs/carrier-detect.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *argument;
    int result;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY && request == TIOCMGET)
    {
        const char *name = getenv("CARRIER_DETECT_FILE");
        FILE *file = name != NULL ? fopen(name, "r") : NULL;
        int closed = file != NULL && fgetc(file) == '1';

        if (file != NULL)
            fclose(file);
        *(int *)argument = closed ? TIOCM_CD : 0;
        return 0;
    }
    return result;
}
