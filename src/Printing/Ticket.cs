/*
 * Builds a receipt as a list of width-limited rows and renders it as plain text, as an ESC/POS
 * byte stream or as a page drawn through the Windows print system. The builders wrap text to the
 * column width as rows are added, so each renderer lays out rows that already fit. Big rows are
 * wrapped at half width, and the AbrirCajon flag is read only by the ESC/POS renderer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using System.IO.Ports;
using VentaFacil.Core;

namespace VentaFacil.Printing {
    public class Ticket {
        public class Renglon { public string Texto; public Estilo Estilo; public bool Centrado; }
        public enum Estilo { Normal, Negrita, Grande }
        public readonly int Ancho; public bool AbrirCajon;
        public readonly List<Renglon> Renglones = new List<Renglon>();
        public Ticket(int columnas) { Ancho = Math.Max(24, columnas); }
        public Ticket Linea(string t = "", Estilo e = Estilo.Normal) { foreach (var p in Partir(t ?? "", Ancho)) Renglones.Add(new Renglon { Texto = p, Estilo = e }); return this; }
        public Ticket Centro(string t, Estilo e = Estilo.Normal) { int an = e == Estilo.Grande ? Ancho / 2 : Ancho; foreach (var p in Partir(t ?? "", an)) Renglones.Add(new Renglon { Texto = p, Estilo = e, Centrado = true }); return this; }
        public Ticket Separador(char c = '-') { Renglones.Add(new Renglon { Texto = new string(c, Ancho) }); return this; }
        /// <summary>
        /// Puts der flush right by padding izq to Ancho minus der's length. With Ancho 32 and
        /// "$10.00", izq may have up to 25 characters; longer text is wrapped onto its own rows and
        /// the pair row keeps only the amount.
        /// </summary>
        public Ticket Par(string izq, string der, Estilo e = Estilo.Normal) {
            izq = izq ?? ""; der = der ?? ""; int an = Ancho - der.Length - 1;
            if (izq.Length > an) { Linea(izq, e); izq = ""; }
            Renglones.Add(new Renglon { Texto = izq.PadRight(Ancho - der.Length) + der, Estilo = e }); return this;
        }
        /// <summary>
        /// Splits on line breaks, then cuts each line at the last space at or before ancho, or hard
        /// at ancho when there is none. With ancho 10, "hola mundo cruel" gives "hola mundo" and
        /// "cruel". Empty text yields one empty row, which is how Linea() adds a blank line.
        /// </summary>
        static IEnumerable<string> Partir(string texto, int ancho) {
            if (texto.Length == 0) { yield return ""; yield break; }
            foreach (var l in texto.Replace("\r", "").Split('\n')) {
                string resto = l;
                while (resto.Length > ancho) { int corte = resto.LastIndexOf(' ', ancho); if (corte <= 0) corte = ancho; yield return resto.Substring(0, corte).TrimEnd(); resto = resto.Substring(corte).TrimStart(); }
                yield return resto;
            }
        }
        // ---- Como texto plano ----
        public string ComoTexto() {
            var sb = new StringBuilder();
            // Centered big rows use half the width, the same width Centro wrapped them to.
            foreach (var r in Renglones) sb.AppendLine(r.Centrado ? Centrar(r.Texto, r.Estilo == Estilo.Grande ? Ancho / 2 : Ancho) : r.Texto);
            return sb.ToString();
        }
        /// <summary>
        /// Only left padding is added; with width 32, "Firma" gets 13 spaces.
        /// </summary>
        static string Centrar(string t, int ancho) { return t.Length >= ancho ? t : new string(' ', (ancho - t.Length) / 2) + t; }
        // ---- Comandos ESC/POS ----
        public byte[] ComoEscPos(Config c) {
            var b = new List<byte>();
            Action<byte[]> add = x => b.AddRange(x);
            // Text is encoded with code page 850 so the bytes match the table the printer is told
            // to use just below.
            var cp = Encoding.GetEncoding(850);
            add(new byte[] { 0x1B, 0x40 });                       // inicializar
            add(new byte[] { 0x1B, 0x74, 2 });                    // codepage 850
            foreach (var r in Renglones) {
                add(new byte[] { 0x1B, 0x61, (byte)(r.Centrado ? 1 : 0) });            // alineacion
                // Normal keeps mode 0; Negrita and Grande each set their own print-mode byte.
                byte mods = 0;
                if (r.Estilo == Estilo.Negrita) mods = 0x08;
                if (r.Estilo == Estilo.Grande) mods = 0x38;
                add(new byte[] { 0x1B, 0x21, mods });                                  // modo de texto
                add(cp.GetBytes(r.Texto));
                add(new byte[] { 0x0A });
            }
            // Mode and alignment go back to defaults so the feed lines and the cut that follow are
            // not affected by the last row's style.
            add(new byte[] { 0x1B, 0x21, 0, 0x1B, 0x61, 0 });                          // restaura
            for (int i = 0; i < c.LineasAvance; i++) b.Add(0x0A);                      // avance antes del corte
            if (c.Cortar) add(new byte[] { 0x1D, 0x56, 0x42, 0x00 });                  // corte parcial
            // Pulse bytes come last, after the cut, and only when AbrirCajon is set.
            if (AbrirCajon) add(Cajon.Pulso(c));
            return b.ToArray();
        }
        // ---- Impresion Windows (respaldo) ----
        public void ImprimirWindows(Config c) {
            using (Font normal = new Font(c.Fuente, c.TamanoFuente, FontStyle.Regular))
            using (Font negrita = new Font(c.Fuente, c.TamanoFuente, FontStyle.Bold))
            using (Font grande = new Font(c.Fuente, c.TamanoFuente * 1.8f, FontStyle.Bold)) {
                // indice lives outside the PrintPage handler, so each new page resumes at the
                // first row not yet drawn.
                int indice = 0;
                using (var pd = new PrintDocument()) {
                    if (!string.IsNullOrEmpty(c.Impresora)) pd.PrinterSettings.PrinterName = c.Impresora;
                    if (!pd.PrinterSettings.IsValid) throw new InvalidOperationException("La impresora \"" + c.Impresora + "\" no está instalada.");
                    pd.DocumentName = "Ticket VentaFacil";
                    pd.PrintController = new StandardPrintController();
                    pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                    // AnchoTicket is in millimetres, converted to hundredths of an inch for
                    // PaperSize; 80 mm gives 314.
                    int anchoCentesimas = (int)(c.AnchoTicket / 25.4 * 100);
                    // Page height is estimated from the row count, with 300 as the minimum; 40
                    // rows at size 9 give 912.
                    try { int altoEstimado = Math.Max(300, (int)(Renglones.Count * c.TamanoFuente * 2.2) + 120); pd.DefaultPageSettings.PaperSize = new PaperSize("Ticket", anchoCentesimas, altoEstimado); }
                    catch { /* si el driver no admite el tamaño personalizado, se conserva el del spool */ }
                    pd.PrintPage += (s, e) => {
                        Graphics g = e.Graphics;
                        float anchoPaginaPt = e.PageSettings.PrintableArea.Width > 0 ? Math.Min(e.PageSettings.PrintableArea.Width, anchoCentesimas) : anchoCentesimas;
                        float x = Math.Max(0, e.PageSettings.PrintableArea.Left > 0 ? 0 : 4);
                        float y = 2;
                        // Si el renglon completo no cabe en el area utilizable, se reduce la fuente lo necesario.
                        float anchoDisponible = anchoPaginaPt - 4;
                        float escala = 1f;
                        // A full row of M characters in the normal font sets the widest case; if
                        // it exceeds the available space, every style is shrunk by the same ratio.
                        float anchoTexto = g.MeasureString(new string('M', Ancho), normal, int.MaxValue, StringFormat.GenericTypographic).Width;
                        if (anchoTexto > anchoDisponible) escala = anchoDisponible / anchoTexto;
                        using (StringFormat centrado = new StringFormat { Alignment = StringAlignment.Center })
                        using (Font normalEscalada = new Font(normal.FontFamily, normal.Size * escala, FontStyle.Regular))
                        using (Font negritaEscalada = new Font(normal.FontFamily, normal.Size * escala, FontStyle.Bold))
                        using (Font grandeEscalada = new Font(normal.FontFamily, grande.Size * escala, FontStyle.Bold)) {
                            while (indice < Renglones.Count) {
                                var r = Renglones[indice];
                                Font f = r.Estilo == Estilo.Grande ? grandeEscalada : r.Estilo == Estilo.Negrita ? negritaEscalada : normalEscalada;
                                float alto = f.GetHeight(g);
                                // Breaks the page when the next row would pass the bottom, but
                                // never before drawing at least one row, so a row taller than the
                                // page cannot loop forever.
                                if (e.PageBounds.Height > 0 && y + alto > e.PageBounds.Height - 4 && y > 2) { e.HasMorePages = true; return; }
                                if (r.Centrado) g.DrawString(r.Texto, f, Brushes.Black, new RectangleF(x, y, anchoPaginaPt - x, alto), centrado);
                                else g.DrawString(r.Texto, f, Brushes.Black, x, y, StringFormat.GenericTypographic);
                                y += alto;
                                indice++;
                            }
                            e.HasMorePages = false;
                        }
                    };
                    pd.Print();
                }
            }
        }
    }
}
