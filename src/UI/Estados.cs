/*
 * Three custom-painted WinForms status widgets that share rounded shapes, colors and icons from
 * Tonos and Tema. EtiquetaEstado is a Label that turns into an icon pill when it has text and its
 * ForeColor equals Tema.Rojo, Tema.Verde or Tema.Azul; otherwise it paints as a plain label.
 * FilaRevision draws a 40-pixel row with an icon, one line of text and a "Listo" or "Falta" badge,
 * all chosen by its constructor flag. Tarjeta draws a card with a title, a large value and a note,
 * and neither it nor FilaRevision can take focus.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VentaFacil.UI
{
    // Estado visible, no solo coloreado: Verde/Rojo/Azul significan cosas muy
    // distintas en el negocio. La etiqueta pinta una pastilla con ícono.
    public class EtiquetaEstado : Label
    {
        /// <summary>
        /// The pill only appears when ForeColor equals one of the three theme colors and Text is
        /// not empty; any other color, even a close shade, falls back to ordinary Label painting.
        /// </summary>
        private bool ConPastilla { get { return Text != "" && (ForeColor == Tema.Rojo || ForeColor == Tema.Verde || ForeColor == Tema.Azul); } }
        /// <summary>
        /// Rojo maps to Error and Verde to Bien, and everything else maps to Info, so Azul gives
        /// Info; the value only matters while ConPastilla is true.
        /// </summary>
        private Tono Tono { get { return ForeColor == Tema.Rojo ? Tono.Error : ForeColor == Tema.Verde ? Tono.Bien : Tono.Info; } }
        private readonly Padding _normal = Padding.Empty;

        public EtiquetaEstado()
        {
            BackColor = Color.Transparent;
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            // With mnemonics off, an ampersand shows as typed, which matches the NoPrefix flag
            // used in OnPaint.
            UseMnemonic = false;
        }

        private void Ajustar()
        {
            // The 36-pixel left padding keeps room for the icon inside the base Label's own
            // layout. The comparison means Padding is only assigned when it actually changes.
            Padding p = ConPastilla ? new Padding(36, 4, 10, 4) : _normal;
            if (Padding != p) Padding = p;
            Invalidate();
        }

        /// <summary>
        /// Both the text and the color decide whether there is a pill, so a change to either one
        /// rechecks the padding before the base event is raised.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { Ajustar(); base.OnTextChanged(e); }
        protected override void OnForeColorChanged(EventArgs e) { Ajustar(); base.OnForeColorChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!ConPastilla) { base.OnPaint(e); return; }
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Text is measured at the wrap width left after the icon and margins, never less than
            // 20; for example, Width 300 gives 254.
            Size tam = TextRenderer.MeasureText(Text, Font, new Size(Math.Max(20, Width - 46), int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            // Pill height is the text height plus 10, at least 28 and never more than the control;
            // one line of 17 px gives 28, and three lines of 51 px give 61 unless Height is
            // smaller.
            int h = Math.Min(Height, Math.Max(28, tam.Height + 10));
            int w = Math.Min(Width, tam.Width + 48);
            // Only MiddleLeft centers the pill vertically; any other TextAlign draws it at the
            // top.
            int baseY = TextAlign == ContentAlignment.MiddleLeft ? (Height - h) / 2 : 0;
            using (GraphicsPath p = Tonos.Redondo(new RectangleF(0, baseY, w - 1, h - 1), 8))
            using (SolidBrush b = new SolidBrush(Tonos.Fondo(Tono))) g.FillPath(b, p);
            // When the text is taller than 30 px (several lines), the 18-pixel icon sits 8 px from
            // the top of the pill instead of centered.
            Tonos.Icono(g, new Rectangle(9, tam.Height > 30 ? baseY + 8 : baseY + (h - 18) / 2, 18, 18), Tono, false);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(34, baseY, w - 38, h), Tonos.Tinta(Tono),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }

    // Aviso o pendiente: no solo Verde/Rojo; también tiene forma e ícono.
    public class FilaRevision : Control
    {
        /// <summary>
        /// Picks the tone, the background, the text color and the badge word.
        /// </summary>
        private readonly bool _bien;

        public FilaRevision(bool bien, string texto, int x, int y, int ancho)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Together with TabStop false, this keeps keyboard focus off the row.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            _bien = bien;
            Font = Tema.Normal;
            Text = texto;
            // The height is fixed at 40; the icon offsets (9 to 31) and the badge offsets (8 to
            // 32) assume it.
            SetBounds(x, y, ancho, 40);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Tono tono = _bien ? Tono.Bien : Tono.Error;
            // Clearing with the parent's background makes the corners outside the rounded shape
            // blend in.
            g.Clear(Tema.FondoDe(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = Tonos.Redondo(new RectangleF(0, 0, Width - 1, Height - 1), 10))
            using (SolidBrush b = new SolidBrush(_bien ? Tema.Taupe : Tonos.Fondo(tono))) g.FillPath(b, p);
            Tonos.Icono(g, new Rectangle(12, 9, 22, 22), tono, false);
            // The text box starts after the icon at 44, and its width leaves the right-hand 84 px
            // to the badge plus a small gap.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(44, 0, Width - 136, Height), _bien ? Tema.Texto : Tonos.Tinta(tono),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // The 72×24 badge sits 12 px from the right edge.
            Rectangle r = new Rectangle(Width - 84, 8, 72, 24);
            using (GraphicsPath p = Tonos.Redondo(r, 12))
            using (SolidBrush b = new SolidBrush(Tonos.Fuerte(tono))) g.FillPath(b, p);
            TextRenderer.DrawText(g, _bien ? "Listo" : "Falta", Font, r, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    // Tarjeta de dato: título, valor y nota como control individual.
    public class Tarjeta : Control
    {
        private readonly string _titulo, _dato, _nota;

        public Tarjeta(string titulo, string dato, string nota, int x = 0, int y = 0, int ancho = 200, int alto = 112)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            _titulo = titulo; _dato = dato; _nota = nota;
            // Text holds "title: value", but painting uses only the three fields, so setting Text
            // later does not change what is drawn.
            Text = titulo + ": " + dato;
            SetBounds(x, y, ancho, alto);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Tema.FondoDe(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = Tonos.Redondo(new RectangleF(0, 0, Width - 1, Height - 1), 12))
            using (SolidBrush b = new SolidBrush(Tema.Taupe)) g.FillPath(b, p);
            // A 5-pixel accent bar on the left, inset 16 px from the top and bottom.
            using (GraphicsPath p = Tonos.Redondo(new RectangleF(0, 16, 5, Height - 32), 2.5f))
            using (SolidBrush b = new SolidBrush(Tema.Azul)) g.FillPath(b, p);
            TextRenderer.DrawText(g, _titulo, Tema.Normal, new Rectangle(18, 14, Width - 30, 24), Tema.Humo,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            // The value uses Tema.Grande when it fits in Width - 30 and Tema.Mediana otherwise; if
            // it is still too wide, the ellipsis flag cuts it.
            Font fuente = TextRenderer.MeasureText(_dato, Tema.Grande).Width <= Width - 30 ? Tema.Grande : Tema.Mediana;
            TextRenderer.DrawText(g, _dato, fuente, new Rectangle(18, 38, Width - 30, 42), Tema.AzulOscuro,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, _nota, Tema.Normal, new Rectangle(18, 82, Width - 30, 24), Tema.Humo,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }
}
