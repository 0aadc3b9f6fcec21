using System;
using System.Collections.Generic;

namespace VentaFacil.Printing {
    // Conversion de mapa de bits a datos ESC/POS (comando GS v 0, "Print Raster Bit Image").
    public static class RasterEscPos {
        public const int FilasPorBanda = 128;
        /// <summary>
        /// Rows are padded to whole bytes: 100 px gives (100 + 7) / 8 = 13 bytes.
        /// </summary>
        public static int BytesPorFila(int anchoPx) { return (anchoPx + 7) / 8; }
        // MSB = pixel de la izquierda. 'oscuro(x, y)' devuelve true si el pixel debe imprimirse.
        public static byte[] Empaquetar(Func<int, int, bool> oscuro, int ancho, int alto) {
            int bpf = BytesPorFila(ancho);
            byte[] datos = new byte[bpf * alto];
            for (int y = 0; y < alto; y++)
                for (int x = 0; x < ancho; x++)
                    if (oscuro(x, y)) datos[y * bpf + (x >> 3)] |= (byte)(0x80 >> (x & 7));
            return datos;
        }
        // Construye el/los bloque(s) GS v 0 completos para estos datos, partiendo en bandas de
        // hasta 128 lineas.
        public static byte[] Comandos(byte[] datos, int anchoPx, int alto) {
            int bpf = BytesPorFila(anchoPx);
            if (datos.Length != bpf * alto) throw new ArgumentException("Los datos no corresponden a la imagen.");
            var lista = new List<byte>();
            // Each band gets its own header with little-endian width and height; 300 rows become
            // bands of 128, 128 and 44.
            for (int inicio = 0; inicio < alto; inicio += FilasPorBanda) {
                int filas = Math.Min(FilasPorBanda, alto - inicio);
                lista.AddRange(new byte[] { 0x1D, 0x76, 0x30, 0x00, (byte)(bpf & 0xFF), (byte)(bpf >> 8), (byte)(filas & 0xFF), (byte)(filas >> 8) });
                // Rows are stored one after another, so a band is a contiguous copy starting at
                // inicio * bpf.
                byte[] banda = new byte[bpf * filas]; Array.Copy(datos, inicio * bpf, banda, 0, banda.Length);
                lista.AddRange(banda);
            }
            return lista.ToArray();
        }
    }
}
