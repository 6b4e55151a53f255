/* Stand-in for the modem control lines (DTR, RTS, CTS, DSR, CD) of a real serial port, which a
 * pseudo-terminal lacks: there TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC fail with ENOTTY, so
 * opening the SerialDongle port with DtrEnable/RtsEnable (Weptech Vireo) throws. Preloaded
 * (LD_PRELOAD) into the test process, this ioctl answers those four from a per-process line state
 * when the real call fails with ENOTTY; every other call passes through unchanged.
 * Build: gcc -shared -fPIC -o libptylines.so ptylines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real)(int, unsigned long, void *);
	va_list ap;
	va_start(ap, request);
	void *arg = va_arg(ap, void *);
	va_end(ap);
	if (!real)
		real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	int rc = real(fd, request, arg);
	if (rc != -1 || errno != ENOTTY)
		return rc;
	switch (request) {
	case TIOCMGET: *(int *)arg = lines; return 0;
	case TIOCMSET: lines = *(int *)arg; return 0;
	case TIOCMBIS: lines |= *(int *)arg; return 0;
	case TIOCMBIC: lines &= ~*(int *)arg; return 0;
	}
	return rc;
}
