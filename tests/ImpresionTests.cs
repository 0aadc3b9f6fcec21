/*
 * Checks printed output at the byte level: a cash-sale ticket sent as ESC/POS to the POS80 queue,
 * its reprint, a two-copy print, a label's raster barcode, and the scale reader. Ticketera
 * prepares a saved configuration for the ticket printer. Datos.Trabajo returns the bytes of the
 * job an action prints, and Buscar finds command sequences inside those bytes. The label test
 * turns the raster image, row by row, into bar and space widths and compares them with the Code
 * 128 widths of "12345678".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.Printing;
using Xunit;

namespace VentaFacil.Tests
{
    /// <summary>Ticket, etiqueta y báscula contra los sustitutos que arranca tests/correr: la cola
    /// POS80 de stubs/impresora (cada trabajo queda en VF_IMPRESORA_SALIDA) y el pty de stubs/bascula.</summary>
    public class ImpresionTests
    {
        static Config Ticketera()
        {
            // Works on a copy of the current configuration, saves it, and returns the copy so a
            // test can pass it on or change it further.
            Config c = Config.Actual.Copia();
            c.Impresora = "POS80"; c.ModoImpresion = "ESCPOS";
            c.Guardar();
            return c;
        }

        static int Buscar(byte[] datos, params byte[] que)
        {
            // Returns the index where que first appears in datos, or -1 if it never does. For
            // datos {1,2,3} and que {2,3} it returns 1, and an empty que matches at 0.
            for (int i = 0; i + que.Length <= datos.Length; i++)
                if (datos.Skip(i).Take(que.Length).SequenceEqual(que)) return i;
            return -1;
        }

        // JOBS.md 17
        [Fact]
        public void ElTicketDeUnaVentaEnEfectivoLlegaEnEscPosConElPulsoDelCajon()
        {
            Datos.Nueva();
            Config c = Ticketera();
            Producto jabon = Datos.Producto("77", "JABÓN ZOTE", 15.5m);
            Turno t = TurnoRepo.Abrir(c.Caja, Sesion.Usuario.Id, 0);
            var v = new Venta { TurnoId = t.Id, Caja = c.Caja, UsuarioId = Sesion.Usuario.Id, Cajero = "Admin",
                Lineas = new List<LineaVenta> { Datos.Linea(jabon, 2) }, Articulos = 2, Subtotal = 31m, Total = 31m, PagoCon = 50m, Cambio = 19m };
            VentaRepo.Guardar(v, Sesion.Usuario.Id);

            // Como FormVenta.Cobrar: el ticket lleva el cajón si se pagó en efectivo.
            byte[] trabajo = Datos.Trabajo(() =>
            {
                Ticket ticket = Tickets.Venta(v, c);
                ticket.AbrirCajon = c.AbrirCajon && v.FormaPago == "EFECTIVO";
                Impresora.Imprimir(ticket);
            });
            // The job must begin with ESC @, the printer reset.
            Assert.Equal(new byte[] { 0x1B, 0x40 }, trabajo.Take(2));
            string texto = Encoding.GetEncoding(850).GetString(trabajo);
            Assert.Contains("JABÓN ZOTE", texto);
            Assert.Matches(@"Su cambio:\s+\$19\.00", texto);
            // GS V 66 0 is the cut. The drawer pulse ESC p 0 must come right after its four bytes,
            // and the change of 19 is the 50 paid less the 31 total.
            int corte = Buscar(trabajo, 0x1D, 0x56, 0x42, 0x00);
            Assert.True(corte > 0);
            Assert.Equal(new byte[] { 0x1B, 0x70, 0x00 }, trabajo.Skip(corte + 4).Take(3));

            byte[] copia = Datos.Trabajo(() => Impresora.Imprimir(Tickets.Venta(VentaRepo.Obtener(VentaRepo.UltimoTicket(c.Caja)), c, true)));
            Assert.Contains("*** REIMPRESION ***", Encoding.GetEncoding(850).GetString(copia));
            // A reprint carries the REIMPRESION mark and no ESC p, so printing a copy does not
            // open the drawer.
            Assert.Equal(-1, Buscar(copia, 0x1B, 0x70));

            // Con dos copias, el cajón se abre con la primera nada más.
            string salida = Environment.GetEnvironmentVariable("VF_IMPRESORA_SALIDA");
            int antes = Directory.GetFiles(salida, "*.prn").Length;
            c.Copias = 2;
            Ticket dos = Tickets.Venta(v, c);
            dos.AbrirCajon = true;
            Impresora.Imprimir(dos, c);
            Assert.True(Pantalla.Hasta(() => Directory.GetFiles(salida, "*.prn").Length == antes + 2));
            // Sorts the files by the number after the first eight characters of the name, so job
            // 10 follows job 9, then skips the files that were there before.
            var trabajos = Directory.GetFiles(salida, "*.prn").OrderBy(x => int.Parse(Path.GetFileNameWithoutExtension(x).Substring(8))).Skip(antes).ToList();
            Assert.Equal(new[] { true, false }, trabajos.Select(x => Buscar(File.ReadAllBytes(x), 0x1B, 0x70) >= 0));
        }

        // Code 128 (anchos barra/espacio): START C, 12, 34, 56, 78, verificador 47, STOP.
        static readonly string[] Simbolos12345678 = { "211232", "112232", "131123", "331121", "241112", "133121", "2331112" };

        // JOBS.md 32
        [Fact]
        public void LaEtiquetaLlevaLasBarrasCode128DeSuCodigo()
        {
            Datos.Nueva();
            Config c = Ticketera();
            Producto p = Datos.Producto("12345678", "AZÚCAR MORENA", 28m);
            byte[] trabajo = Datos.Trabajo(() => Etiquetas.Imprimir(new List<Producto> { p }, 1, c));

            // GS v 0: la imagen de la etiqueta en bandas, fila por fila, un bit por punto.
            string esperado = string.Concat(Simbolos12345678);
            int filasConBarras = 0;
            int anchoBytes, alto;
            // Walks the GS v 0 bands. Bytes 4 and 5 give the width in bytes and bytes 6 and 7 the
            // height, each as low byte plus 256 times high byte. The next band starts after the
            // 8-byte header plus width times height bytes, and the loop ends at the first byte
            // that does not open another band.
            for (int i = Buscar(trabajo, 0x1D, 0x76, 0x30); trabajo[i] == 0x1D && trabajo[i + 1] == 0x76; i += 8 + anchoBytes * alto)
            {
                anchoBytes = trabajo[i + 4] + 256 * trabajo[i + 5]; alto = trabajo[i + 6] + 256 * trabajo[i + 7];
                for (int y = 0; y < alto; y++)
                {
                    // Anchos de las barras y los espacios, de la primera barra a la última.
                    var corridas = new List<int>();
                    bool antes = false;
                    for (int x = 0; x < anchoBytes * 8; x++)
                    {
                        // Bit 7 of each byte is its leftmost dot, so dot x is tested with 0x80
                        // shifted right by x mod 8.
                        bool negro = (trabajo[i + 8 + y * anchoBytes + x / 8] & (0x80 >> (x % 8))) != 0;
                        // A new run starts at each change of colour, but leading white is skipped
                        // until the first black dot, and trailing white is dropped after the row.
                        // For example, dots 0000111100110000 give the runs 4, 2, 2.
                        if (negro != antes && (negro || corridas.Count > 0)) corridas.Add(0);
                        if (corridas.Count > 0) corridas[corridas.Count - 1]++;
                        antes = negro;
                    }
                    if (!antes && corridas.Count > 0) corridas.RemoveAt(corridas.Count - 1);
                    if (corridas.Count != esperado.Length) continue;
                    // The narrowest run counts as one module, so runs 4, 2, 2 become "211". A run
                    // that is not a multiple of it becomes "?", and then the row cannot match.
                    int modulo = corridas.Min();
                    if (string.Concat(corridas.Select(n => n % modulo == 0 ? (n / modulo).ToString() : "?")) == esperado) filasConBarras++;
                }
            }
            // Exactly 96 image rows must have widths that spell the full sequence of symbols.
            Assert.Equal(96, filasConBarras);
        }

        // JOBS.md 9 y 60
        [Fact]
        public void LaBasculaDaElPesoYAvisaCuandoNoResponde()
        {
            Datos.Nueva();
            Config c = Config.Actual.Copia();
            c.BasculaActiva = true;
            c.BasculaPuerto = Environment.GetEnvironmentVariable("VF_BASCULA_PUERTO");
            string peso = Environment.GetEnvironmentVariable("VF_BASCULA_PESO");
            File.WriteAllText(peso, "1.250");
            // The scale reads whatever text the file holds, and both a point and a comma must work
            // as the decimal separator.
            Assert.Equal(1.250m, Bascula.LeerPeso(c));
            File.WriteAllText(peso, "0,835");
            Assert.Equal(0.835m, Bascula.LeerPeso(c));
            File.Delete(peso);
            // With the file gone the scale gives no answer, and LeerPeso must throw with the
            // no-response message.
            var ex = Assert.Throws<InvalidOperationException>(() => Bascula.LeerPeso(c));
            Assert.StartsWith("La báscula no respondió.", ex.Message);
        }
    }
}
