using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using VentaFacil.Core;
using VentaFacil.Data;

namespace VentaFacil.Printing
{
    /// <summary>
    /// Imprime etiquetas de precio y código de barras con las mismas impresoras de ticket.
    /// Reutiliza el código de barras Code128 para poder leerlo con el lector de siempre.
    /// </summary>
    public static class Etiquetas
    {
        /// <summary>Ancho útil en puntos según el papel configurado: 58 mm ≈ 384, 80 mm ≈ 576.</summary>
        public static int AnchoPx(Config c) { return c.AnchoTicket > 58 ? 576 : 384; }

        /// <summary>Dibuja una etiqueta como bitmap. Expuesto para la vista previa y las pruebas.</summary>
        public static Bitmap Dibujar(Producto p, Config c)
        {
            string codigo = p.Codigo;
            if (!Code128.Soporta(codigo))
                throw new InvalidOperationException(
                    "El código «" + codigo + "» no se puede convertir en código de barras (solo letras sin acentos, números y signos, " +
                    "hasta " + Code128.MaxCaracteres + " caracteres).");

            bool[] barras = Code128.Modulos(codigo);
            int ancho = AnchoPx(c);
            int margen = 10;
            // Module width in dots is clamped to 1..4 and leaves room for about 20 extra modules
            // of quiet zone; for example, 384 dots wide with 100 modules gives (384-20)/120 = 3.
            int modulo = Math.Max(1, Math.Min(4, (ancho - 2 * margen) / (barras.Length + 20)));

            // Bulk products are priced per kilogram, the rest per piece.
            string precioTxt = Fmt.Dinero(p.Precio) + (p.Granel ? " /kg" : " /pz");

            using (var fDesc = new Font("Segoe UI", ancho / 13f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var fPrec = LetraQueCabe(precioTxt, ancho / 7f, ancho - 2 * margen))
            using (var fCod = new Font("Consolas", ancho / 15f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var medidor = new Bitmap(1, 1))
            using (var gm = Graphics.FromImage(medidor))
            {
                // Two lines high so the description can wrap. Measured as DrawString lays the text
                // out: with LineLimit a line taller than its box is dropped (under Mono, the font
                // height alone leaves the price and the code out).
                int hDesc = (int)Math.Ceiling(gm.MeasureString("A\nA", fDesc).Height);
                int hPrec = (int)Math.Ceiling(gm.MeasureString("A", fPrec).Height);
                int hCod = (int)Math.Ceiling(gm.MeasureString("A", fCod).Height);
                int altoBarras = 96;
                // The vertical spacing here must match the y increments below, or the code text is
                // cut off at the bottom.
                int alto = margen + hDesc + 4 + hPrec + 6 + altoBarras + 4 + hCod + margen + 14;

                var bmp = new Bitmap(ancho, alto, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    // Antialiasing and grid-fit text are off so every pixel is pure black or
                    // white, since the raster conversion thresholds each pixel.
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.None;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;

                    var sf = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center,
                        Trimming = StringTrimming.EllipsisWord,
                        FormatFlags = StringFormatFlags.LineLimit
                    };

                    int y = margen;

                    // Descripción en hasta dos líneas, centrada
                    g.DrawString(p.Descripcion, fDesc, Brushes.Black, new RectangleF(margen, y, ancho - 2 * margen, hDesc), sf);
                    y += hDesc + 4;

                    g.DrawString(precioTxt, fPrec, Brushes.Black, new RectangleF(margen, y, ancho - 2 * margen, hPrec), sf);
                    y += hPrec + 6;

                    // Centers the barcode; runs of consecutive black modules are filled as one
                    // rectangle.
                    int xBarras = (ancho - barras.Length * modulo) / 2;
                    for (int i = 0; i < barras.Length; i++)
                    {
                        if (!barras[i]) continue;
                        int j = i;
                        while (j < barras.Length && barras[j]) j++;
                        g.FillRectangle(Brushes.Black, xBarras + i * modulo, y, (j - i) * modulo, altoBarras);
                        // Skips past the run that was just drawn; the loop increment moves to the
                        // first white module.
                        i = j - 1;
                    }
                    y += altoBarras + 4;

                    g.DrawString(codigo, fCod, Brushes.Black, new RectangleF(margen, y, ancho - 2 * margen, hCod), sf);
                }
                return bmp;
            }
        }

        static Font LetraQueCabe(string texto, float tam, int ancho)
        {
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
            {
                Font f;
                while (true)
                {
                    f = new Font("Segoe UI", tam, FontStyle.Bold, GraphicsUnit.Pixel);
                    // Below 16 px it stops shrinking and returns that font even if the text still
                    // does not fit.
                    if (tam <= 16) break;
                    SizeF m = g.MeasureString(texto, f);
                    if (m.Width <= ancho - 4) break;
                    f.Dispose();
                    tam -= 2;
                }
                return f;
            }
        }

        /// <summary>Convierte varias etiquetas en un flujo ESC/POS (una etiqueta por página, con corte entre ellas).</summary>
        public static byte[] ComoEscPos(IList<Bitmap> etiquetas, Config c)
        {
            var salida = new List<byte>();
            salida.AddRange(new byte[] { 0x1B, 0x40 }); // inicializar
            foreach (Bitmap bmp in etiquetas)
            {
                byte[] paquete = RasterEscPos.Empaquetar(delegate(int x, int y)
                {
                    Color px = bmp.GetPixel(x, y);
                    // Luma with 0.299/0.587/0.114 weights; anything darker than mid-grey prints as
                    // a dot.
                    return (px.R * 299 + px.G * 587 + px.B * 114) / 1000 < 128;
                }, bmp.Width, bmp.Height);
                salida.AddRange(new byte[] { 0x1B, 0x61, 1 }); // centrar
                salida.AddRange(RasterEscPos.Comandos(paquete, bmp.Width, bmp.Height));
                // At least two line feeds before the cut so the label clears the cutter.
                for (int i = 0; i < Math.Max(2, c.LineasAvance); i++) salida.Add(0x0A);
                if (c.Cortar) salida.AddRange(new byte[] { 0x1D, 0x56, 0x42, 0x00 });
            }
            return salida.ToArray();
        }

        static void ImprimirWindows(IList<Bitmap> etiquetas, Config c)
        {
            // 1 pulgada = 100 unidades del PrintDocument
            int anchoCentesimas = (int)(c.AnchoTicket / 25.4 * 100);
            int indice = 0;
            using (var pd = new PrintDocument())
            {
                if (!string.IsNullOrEmpty(c.Impresora)) pd.PrinterSettings.PrinterName = c.Impresora;
                if (!pd.PrinterSettings.IsValid) throw new InvalidOperationException("La impresora \"" + c.Impresora + "\" no está instalada.");
                pd.DocumentName = "Etiquetas VentaFacil";
                pd.PrintController = new StandardPrintController(); // sin ventanas
                pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

                // Tamaño de página acotado a una etiqueta para no desperdiciar rollo
                int altoMax = 0;
                foreach (Bitmap b in etiquetas) altoMax = Math.Max(altoMax, b.Height);
                try
                {
                    // Page height is the tallest label at the scale it is drawn with below (the
                    // paper width over the label width), plus 20 of slack; drivers that reject
                    // custom sizes keep their own.
                    pd.DefaultPageSettings.PaperSize = new PaperSize("Etiqueta", anchoCentesimas, (int)(altoMax * (double)anchoCentesimas / AnchoPx(c)) + 20);
                }
                catch { }

                pd.PrintPage += delegate(object s, PrintPageEventArgs e)
                {
                    // indice is shared with the handler and advanced on each page, so pages print
                    // the labels in list order.
                    Bitmap bmp = etiquetas[indice];
                    // El ancho físico manda: el contenido ya se diseñó con el mismo ancho del papel.
                    float ancho = e.PageSettings.PrintableArea.Width > 0
                        ? Math.Min(e.PageSettings.PrintableArea.Width, anchoCentesimas)
                        : anchoCentesimas;
                    // Scales the bitmap to the physical paper width in hundredths of an inch, with
                    // nearest-neighbour sampling so bars keep sharp edges.
                    float escala = ancho / bmp.Width;
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    e.Graphics.DrawImage(bmp, new RectangleF(0, 0, bmp.Width * escala, bmp.Height * escala));
                    e.HasMorePages = ++indice < etiquetas.Count;
                };

                pd.Print();
            }
        }

        /// <summary>
        /// Imprime una etiqueta por cada unidad de cada producto.
        /// En impresoras de ticket usa el comando nativo (sin ventanas); si no, GDI.
        /// </summary>
        public static void Imprimir(IList<Producto> productos, int copias, Config c = null)
        {
            if (productos == null || productos.Count == 0) throw new ArgumentException("No hay productos para etiquetar.");
            c = Impresora.Resuelta(c ?? Config.Actual);
            // Fails before drawing anything if Windows reports the printer as offline.
            if (Detector.EstaDesconectada(c.Impresora))
                throw new InvalidOperationException("Windows marca la impresora \"" + c.Impresora + "\" como SIN CONEXIÓN.\nRevise el cable y que esté encendida.");

            var lista = new List<Bitmap>();
            try
            {
                foreach (Producto p in productos)
                    for (int i = 0; i < Math.Max(1, copias); i++) lista.Add(Dibujar(p, c));

                if (c.ModoImpresion == "ESCPOS")
                    RawPrinter.Enviar(c.Impresora, ComoEscPos(lista, c), "Etiquetas VentaFacil");
                else
                    ImprimirWindows(lista, c);
            }
            finally
            {
                // The bitmaps are released even when drawing or printing throws.
                foreach (Bitmap b in lista) b.Dispose();
            }
        }
    }
}
