/* BARKOD OKUYUCU VEKİLİ (ioctl ara katmanı) — gerçek seri portun modem hatlarının yerini tutar.
   Mono'nun SerialPort'u (libMonoPosixHelper.so) portu açarken TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC
   çağırır; socat'ın pty'si bunlara ENOTTY döner ve Open düşer. LD_PRELOAD ile yüklenen bu katman,
   yalnız /dev/pts altındaki uçlarda bu çağrıları başarıyla yanıtlar; gerisini libc'ye geçirir. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <string.h>
#include <unistd.h>
#include <sys/ioctl.h>

static int hatlar = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long istek, ...)
{
    static int (*asil)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, istek);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!asil) asil = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    if (istek == TIOCMGET || istek == TIOCMSET || istek == TIOCMBIS || istek == TIOCMBIC) {
        char *ad = ttyname(fd);
        if (ad && strncmp(ad, "/dev/pts/", 9) == 0) {
            int *d = arg;
            if (istek == TIOCMGET) *d = hatlar;
            else if (istek == TIOCMSET) hatlar = *d;
            else if (istek == TIOCMBIS) hatlar |= *d;
            else hatlar &= ~*d;
            return 0;
        }
    }
    return asil(fd, istek, arg);
}
