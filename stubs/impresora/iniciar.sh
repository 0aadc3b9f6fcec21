#!/bin/bash
# Stand-in de la impresora de tickets: un cupsd privado (no el del sistema) con la cola RAW
# "POS80" (Detector la toma por impresora de ticket de 80 mm) cuyo backend (vfarchivo) deja
# los bytes de cada trabajo en <carpeta>/salida/trabajo-<n>.prn: ESC/POS tal cual se envió, y
# en modo Windows el PostScript que genera Mono.
#
# Uso (como root):  eval "$(bash stubs/impresora/iniciar.sh /tmp/vf-cups)"
# Imprime en la salida estándar la línea  export CUPS_SERVER=<carpeta>/cups.sock  que el
# programa, lp y lpstat necesitan. Se puede repetir: si ya está en marcha, solo lo revisa.
# Para detenerlo: kill $(cat <carpeta>/cupsd.pid)
set -e
PATH=$PATH:/usr/sbin:/sbin
carpeta=$(realpath -m "${1:-/tmp/vf-cups}")
aqui=$(cd "$(dirname "$0")" && pwd)
socket=$carpeta/cups.sock
backend=/usr/lib/cups/backend/vfarchivo

if ! command -v cupsd >/dev/null || ! command -v lpadmin >/dev/null; then
    apt-get -o DPkg::Lock::Timeout=600 install -y cups-daemon cups-client >&2
fi

mkdir -p "$carpeta"/{etc,estado,cache,spool,tmp,log,salida}
chmod 755 "$carpeta"
cat > "$carpeta/etc/cupsd.conf" <<CONF
Listen $socket
Browsing No
WebInterface No
LogLevel warn
<Location />
  Order allow,deny
  Allow all
</Location>
CONF
cat > "$carpeta/etc/cups-files.conf" <<CONF
ServerRoot $carpeta/etc
StateDir $carpeta/estado
CacheDir $carpeta/cache
RequestRoot $carpeta/spool
TempDir $carpeta/tmp
ErrorLog $carpeta/log/error_log
AccessLog $carpeta/log/access_log
PageLog $carpeta/log/page_log
Printcap $carpeta/printcap
SystemGroup root
CONF

# CUPS solo ejecuta backends de su propia carpeta, de root y sin permiso de escritura ajeno.
install -m 0700 -o root -g root "$aqui/vfarchivo" "$backend"

export CUPS_SERVER=$socket
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    cupsd -f -c "$carpeta/etc/cupsd.conf" -s "$carpeta/etc/cups-files.conf" </dev/null >>"$carpeta/log/cupsd.out" 2>&1 &
    echo $! > "$carpeta/cupsd.pid"
    for i in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
    lpstat -r | grep -q "is running" || { echo "cupsd no arrancó; vea $carpeta/log" >&2; exit 1; }
fi

if ! lpstat -v POS80 2>/dev/null | grep -q "vfarchivo:$carpeta/salida"; then
    lpadmin -p POS80 -E -v "vfarchivo:$carpeta/salida" -m raw
fi
lpadmin -d POS80
echo "export CUPS_SERVER=$socket"
