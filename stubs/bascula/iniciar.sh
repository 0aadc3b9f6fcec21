#!/bin/bash
# Stand-in de la báscula serie: compila ptyserial.so (LD_PRELOAD para que Mono abra un pty como
# SerialPort) y arranca en segundo plano
#   socat pty,raw,echo=0,link=<puerto> EXEC:"responder.sh <peso o archivo>"
# En Ajustes > Equipos > Báscula el puerto es <puerto> (p. ej. /dev/ttyUSB90) y el comando "P".
#
# Uso (como root):  eval "$(bash stubs/bascula/iniciar.sh /dev/ttyUSB90 1.250)"
#   o con un archivo: ... iniciar.sh /dev/ttyUSB90 /tmp/vf-bascula/peso.txt  (sin el archivo,
#   la báscula está apagada: el puerto existe y nadie responde)
# Imprime la línea  export LD_PRELOAD=...  que el programa necesita. Se puede repetir: vuelve a
# arrancar socat con el peso nuevo. Carpeta de trabajo: $VF_BASCULA (por omisión /tmp/vf-bascula);
# para detenerla: kill $(cat /tmp/vf-bascula/socat.pid)
# Un cajón por puerto serie se simula con el mismo .so y un pty que guarda lo que recibe:
#   socat -u pty,raw,echo=0,link=/dev/ttyUSB91 OPEN:/tmp/vf-bascula/cajon.bin,creat,append &
set -e
puerto=${1:-/dev/ttyUSB90}
peso=${2:-1.250}
aqui=$(cd "$(dirname "$0")" && pwd)
carpeta=${VF_BASCULA:-/tmp/vf-bascula}
so=$carpeta/ptyserial.so

command -v socat >/dev/null && command -v gcc >/dev/null ||
    apt-get -o DPkg::Lock::Timeout=600 install -y socat gcc libc6-dev >&2
mkdir -p "$carpeta"
[ "$so" -nt "$aqui/ptyserial.c" ] || gcc -shared -fPIC -O2 -o "$so" "$aqui/ptyserial.c" -ldl

# Una socat anterior (la de socat.pid, si sigue viva) se detiene para arrancar con el peso nuevo.
anterior=$(cat "$carpeta/socat.pid" 2>/dev/null || true)
if [ -n "$anterior" ] && [ "$(ps -o comm= -p "$anterior")" = socat ]; then
    kill "$anterior"
    for i in $(seq 50); do [ -e "$puerto" ] || break; sleep 0.1; done
fi
socat pty,raw,echo=0,link="$puerto" EXEC:"bash $aqui/responder.sh $peso" </dev/null >>"$carpeta/socat.log" 2>&1 &
echo $! > "$carpeta/socat.pid"
for i in $(seq 50); do [ -e "$puerto" ] && break; sleep 0.1; done
[ -e "$puerto" ] || { echo "socat no creó $puerto; vea $carpeta/socat.log" >&2; exit 1; }
echo "export LD_PRELOAD=$so"
