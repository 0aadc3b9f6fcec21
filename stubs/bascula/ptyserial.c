/*
 * Stand-in de un puerto serie real para la báscula (y el cajón por puerto serie): biblioteca
 * para LD_PRELOAD que deja pasar en un pseudo-terminal las ioctl de las líneas del módem
 * (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC). Un pty no tiene esas líneas y responde ENOTTY,
 * con lo que SerialPort.Open() de Mono falla con "Inappropriate ioctl for device".
 * La compila iniciar.sh (gcc -shared -fPIC ... -ldl); el programa corre con
 * LD_PRELOAD=<ruta del .so> (la línea export la imprime iniciar.sh).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long pedido, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, pedido);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int r = real(fd, pedido, arg);
    int modem = pedido == TIOCMGET || pedido == TIOCMSET || pedido == TIOCMBIS || pedido == TIOCMBIC;
    if (r == -1 && errno == ENOTTY && modem && isatty(fd)) {
        /* Como un equipo conectado: DSR, CTS y portadora presentes. */
        if (pedido == TIOCMGET) *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CAR;
        return 0;
    }
    return r;
}
