/*
 * Stand-in shim, not part of the program: an LD_PRELOAD library that lets Mono's SerialPort open a
 * pseudo-terminal (the socat link that plays the HART line in development and tests).
 * Mono's native helper sets and reads the modem lines (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC), which a
 * pty refuses with ENOTTY, and sets odd parity, which tcsetattr on a pty refuses with EINVAL. This
 * library keeps the modem lines in a variable of its own where the real call says ENOTTY, and retries
 * tcsetattr without parity where the real call says EINVAL. Every other call goes to the real one.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

static int modem_lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, argument);
    if (result != -1 || errno != ENOTTY)
        return result;

    switch (request) {
    case TIOCMGET:
        *(int *)argument = modem_lines;
        return 0;
    case TIOCMSET:
        modem_lines = *(int *)argument;
        return 0;
    case TIOCMBIS:
        modem_lines |= *(int *)argument;
        return 0;
    case TIOCMBIC:
        modem_lines &= ~*(int *)argument;
        return 0;
    default:
        return result;
    }
}

int tcsetattr(int fd, int actions, const struct termios *settings)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");

    int result = real_tcsetattr(fd, actions, settings);
    if (result == -1 && errno == EINVAL && (settings->c_cflag & PARENB)) {
        struct termios without_parity = *settings;
        without_parity.c_cflag &= ~(PARENB | PARODD);
        result = real_tcsetattr(fd, actions, &without_parity);
    }
    return result;
}
