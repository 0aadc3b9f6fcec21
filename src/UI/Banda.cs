/*
 * A rounded band, filled with the tone's background colour, with the tone's icon on the left and
 * wrapping text on the right. Its height is worked out once, in the constructor, from the text
 * measured at the control's width minus 56 pixels (44 on the left for the icon, 12 on the right).
 * Setting Text later does not resize it. It cannot be selected or reached with Tab.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VentaFacil.UI
{
    /// <summary>Franja redonda con el ícono del tono y un texto; su alto se ajusta al texto.</summary>
    public class Banda : Control
    {
        private readonly Tono _tono;
        /// <summary>
        /// The same flags are used to measure and to draw, so the drawn text fits the measured
        /// height; NoPrefix shows "&amp;" as it is.
        /// </summary>
        private const TextFormatFlags Formato = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;

        public Banda(Tono tono, string texto, int x, int y, int ancho)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            _tono = tono;
            Font = Tema.Normal;
            Text = texto;
            // El alto se fija aquí: quien la agrega lee Bottom enseguida.
            int alto = TextRenderer.MeasureText(texto, Font, new Size(Math.Max(20, ancho - 56), int.MaxValue), Formato).Height;
            // Ten pixels of padding above and below with a minimum of 40, e.g. one 17-pixel line
            // gives 37, raised to 40.
            SetBounds(x, y, ancho, Math.Max(40, alto + 20));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Tema.FondoDe(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Width - 1 and Height - 1 keep the right and bottom edges of the outline inside the
            // control.
            using (GraphicsPath p = Tonos.Redondo(new RectangleF(0, 0, Width - 1, Height - 1), 10))
            using (SolidBrush b = new SolidBrush(Tonos.Fondo(_tono))) g.FillPath(b, p);
            // For a 40-pixel band the icon's top is (40 - 22) / 2 = 9; taller bands keep it at 10,
            // next to the first line of text.
            Tonos.Icono(g, new Rectangle(12, Math.Min(10, (Height - 22) / 2), 22, 22), _tono, false);
            // The text box is Width - 56 wide, the same width used when measuring in the
            // constructor.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(44, 10, Width - 56, Height - 20), Tonos.Tinta(_tono),
                Formato | TextFormatFlags.VerticalCenter);
        }
    }
}
