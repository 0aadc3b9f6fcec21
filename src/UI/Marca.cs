using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;

namespace VentaFacil.UI
{
    // Identidad + huecos útiles: el billete aparece, muy apagado, en los huecos
    // en blanco que no contienen datos (pintado, sin tocar ninguna fuente de
    // datos). En un control va en la esquina inferior derecha; en una tabla,
    // en el hueco bajo la última fila.
    public static class Marca
    {
        /// <summary>
        /// Shared by every caller and guarded by lock in Silueta; each entry keeps its bitmap for
        /// as long as it stays in the cache.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Bitmap> _cache = new System.Collections.Generic.Dictionary<string, Bitmap>();
        private const float Alto = 0.625f; // proporción alto/ancho del billete

        // Pone el billete de fondo en el control y lo devuelve para encadenar.
        public static T ConBillete<T>(this T c) where T : Control { Fondo(c); return c; }

        // Silueta del billete teñida de un color, guardada en caché por tamaño,
        // color y opacidad.
        private static Bitmap Silueta(int ancho, Color color, float alfa)
        {
            // The key includes width, color and opacity, so every distinct combination produces
            // its own bitmap.
            string clave = ancho + "|" + color.ToArgb() + "|" + alfa;
            lock (_cache)
            {
                Bitmap viejo;
                if (_cache.TryGetValue(clave, out viejo)) return viejo;
                Image src = Iconos.Billete;
                // With no image or a width under 16 it returns null and callers draw nothing; that
                // null is not cached, so it is looked up again each time.
                if (src == null || ancho < 16) return null;
                // For example a width of 300 gives a height of 187.
                int alto = (int)(ancho * Alto);
                Bitmap bmp = new Bitmap(ancho, alto, PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(bmp))
                using (ImageAttributes attr = new ImageAttributes())
                {
                    // En una sola pasada: color RGB fijo y opacidad tomada del canal rojo.
                    ColorMatrix m = new ColorMatrix(new[] {
                        new[]{0f,0f,0f,alfa,0f}, new[]{0f,0f,0f,0f,0f}, new[]{0f,0f,0f,0f,0f}, new[]{0f,0f,0f,0f,0f},
                        new[]{color.R/255f, color.G/255f, color.B/255f, 0f, 1f}});
                    attr.SetColorMatrix(m);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    // Recorta con algo de holgura para que el cuerpo llene la celda.
                    g.DrawImage(src, new Rectangle(0, 0, ancho, alto),
                        src.Width * 0.1f, src.Height * 0.25f, src.Width * 0.8f, src.Height * 0.5f,
                        GraphicsUnit.Pixel, attr);
                }
                // Once past 40 entries the whole cache is emptied at once rather than dropping
                // single entries; bitmaps already handed out are not disposed here.
                if (_cache.Count > 40) _cache.Clear(); // nunca crece sin cota con el uso
                _cache[clave] = bmp;
                return bmp;
            }
        }

        // Silueta blanca y opaca en la posición dada.
        public static void Blanco(Graphics g, int x, int y, int ancho)
        {
            Bitmap bmp = Silueta(ancho, Color.White, 1f);
            if (bmp != null) g.DrawImageUnscaled(bmp, x, y);
        }

        // Dibuja el billete centrado en el área, ajustado a ella en múltiplos de 8.
        public static void Dibujar(Graphics g, Rectangle area, int ancho, float alfa = 0.10f)
        {
            // Limits the width to the area less 8 px, and to what fits in height at the 0.625
            // ratio, then rounds down to a multiple of 8 so repeated paints reuse the same cached
            // sizes.
            ancho = (int)Math.Min(ancho, Math.Min(area.Width - 8, (area.Height - 8) / Alto)) / 8 * 8;
            Bitmap bmp = Silueta(ancho, Tema.Azul, alfa);
            if (bmp != null)
                g.DrawImageUnscaled(bmp, area.X + (area.Width - ancho) / 2, area.Y + (area.Height - bmp.Height) / 2);
        }

        // Pinta el área bajo los controles (Paint se dispara antes que los hijos).
        public static void Fondo(Control c, int ancho = 300)
        {
            try
            {
                // DoubleBuffered is protected on Control, so it is set through reflection to avoid
                // flicker when the watermark repaints under the children.
                typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, true, null);
            }
            catch (Exception) { /* el buffer doble es una mejora; sin él el dibujo sigue igual */ }
            // The watermark's position depends on the client size, so any resize must repaint the
            // whole surface.
            c.Resize += (s, e) => c.Invalidate();
            // Al desplazarse se repinta para que el billete siga en su sitio.
            ScrollableControl sc = c as ScrollableControl;
            if (sc != null) sc.Scroll += (s, e) => c.Invalidate();
            c.Paint += (s, e) =>
            {
                // The width is held 40 px under the smaller side of the control; below 120 the
                // watermark is not drawn at all.
                int anchoBillete = Math.Min(ancho, Math.Min(c.ClientSize.Width, c.ClientSize.Height) - 40);
                if (anchoBillete < 120) return;
                int alto = (int)(anchoBillete * Alto);
                // Abajo a la derecha, lejos del trabajo.
                Dibujar(e.Graphics, new Rectangle(c.ClientSize.Width - anchoBillete - 28, c.ClientSize.Height - alto - 24, anchoBillete + 8, alto + 8), anchoBillete);
            };
        }

        // Tabla: el billete se dibuja en el hueco libre bajo la última fila y, si
        // la tabla está vacía, el mensaje "No tiene X para mostrar." va debajo de
        // él. Así no se pisan, aunque la tabla se achique.
        public static void Tabla(DataGridView g, string vacia)
        {
            g.RowsAdded += (s, e) => g.Invalidate();
            g.RowsRemoved += (s, e) => g.Invalidate();
            g.Paint += (s, e) =>
            {
                // El área debajo de las filas (hueco vacío real, nunca detrás de
                // una fila). Si además está vacía, deja sitio abajo para el
                // mensaje y el billete va arriba de él, no debajo.
                int cabeza = g.ColumnHeadersVisible ? g.ColumnHeadersHeight : 0;
                // Only the heights of displayed rows are counted, so the gap is measured below the
                // visible rows.
                int dentro = g.Rows.GetRowsHeight(DataGridViewElementStates.Displayed);
                Rectangle hueco = new Rectangle(0, cabeza + dentro, g.ClientSize.Width, g.ClientSize.Height - cabeza - dentro);
                // Gaps under 90 px high or 160 px wide show neither watermark nor message.
                if (hueco.Height < 90 || hueco.Width < 160) return;
                bool sinDatos = g.Rows.Count == 0 && !String.IsNullOrEmpty(vacia);
                // With no rows, 34 px at the bottom are reserved for the message so the note and
                // the watermark do not overlap.
                Rectangle area = sinDatos ? new Rectangle(hueco.X, hueco.Y, hueco.Width, hueco.Height - 34) : hueco;
                Dibujar(e.Graphics, area, 300);
                if (sinDatos)
                    TextRenderer.DrawText(e.Graphics, vacia, Tema.Normal,
                        new Rectangle(hueco.X, hueco.Y + (area.Height + Math.Min(187, area.Height - 8)) / 2 + 6, hueco.Width, 26), Tema.Ceniza,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
        }
    }
}
