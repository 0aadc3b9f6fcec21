#!/bin/bash
# Stand-in de la báscula: responde a cada comando "P" (el de fábrica en Ajustes > Equipos >
# Báscula) con una línea de peso como "1.250 kg". El peso es el argumento, o el contenido del
# archivo que el argumento nombra (se relee en cada lectura, para que una prueba lo cambie);
# sin ese archivo, o vacío, la báscula está apagada: el puerto sigue ahí pero nadie responde.
# No se arranca a mano: iniciar.sh lo conecta a un pty con socat.
fuente=${1:-1.250}
while IFS= read -r -N1 c; do
    [ "$c" = "P" ] || continue
    if [[ $fuente =~ ^[0-9]+([.,][0-9]+)?$ ]]; then peso=$fuente
    else peso=$(tr -d ' \r\n' < "$fuente" 2>/dev/null); fi
    [ -n "$peso" ] || continue
    printf '%s kg\r\n' "$peso"
done
