using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using VentaFacil.Core;
using VentaFacil.Data;

namespace VentaFacil.UI
{
    /// <summary>
    /// Fundido del color de fondo de un botón entre reposo, encima y oprimido,
    /// y entre un estilo y otro cuando se cambian sus colores.
    /// </summary>
    public class FundidoBoton
    {
        private readonly Button _b;
        private float _encima;            // 0 reposo, 1 encima
        private Color _antes;             // el color del que venimos, para el cambio del estilo
        private bool _abajo;

        public Color Actual { get; private set; }
        public bool Oprimido { get { return _abajo; } }

        public static FundidoBoton Buscar(Control c)
        {
            FundidoBoton f;
            return Tabla.TryGetValue(c, out f) ? f : null;
        }

        /// <summary>
        /// With weak keys, an entry never keeps its button alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, FundidoBoton> Tabla =
            new ConditionalWeakTable<Control, FundidoBoton>();

        public static FundidoBoton De(Button b)
        {
            FundidoBoton f;
            // There is only one FundidoBoton per button, so the mouse and focus handlers are
            // hooked just once.
            if (!Tabla.TryGetValue(b, out f)) { f = new FundidoBoton(b); Tabla.Add(b, f); }
            return f;
        }

        public Color Reposo = Tema.Crema;
        public Color Hover = Color.FromArgb(230, 240, 252);
        public Color Abajo = Tema.Piedra;

        // Avance del cambio de estilo: 1 = del todo el color nuevo.
        private float _cambio = 1f;

        private FundidoBoton(Button b)
        {
            _b = b;
            b.MouseEnter += (s, e) => Hacia(1f, 120);
            // Leaving clears the pressed state, so dragging off the button does not leave it in
            // the pressed colour.
            b.MouseLeave += (s, e) => { _abajo = false; Hacia(0f, 180); };
            b.MouseDown += (s, e) => { _abajo = true; Aplicar(); };
            b.MouseUp += (s, e) => { _abajo = false; Aplicar(); };
            // Se repinta al ganar o perder el foco para que el borde del botón se actualice.
            b.GotFocus += (s, e) => b.Invalidate();
            b.LostFocus += (s, e) => b.Invalidate();
        }

        /// <summary>Cambio de color con fundido; sin handle o sin color previo se aplica de inmediato.</summary>
        public void Definir(Color reposo, Color hover, Color abajo)
        {
            // This is checked before _antes is overwritten. A button the fade never painted, or
            // one without a window handle, takes the new colours at once instead of animating.
            bool nada = Actual.IsEmpty || !_b.IsHandleCreated;
            _antes = Actual;
            Reposo = reposo; Hover = hover; Abajo = abajo;
            _b.FlatAppearance.MouseDownBackColor = abajo;
            if (nada) { _cambio = 1f; Aplicar(); return; }
            // _cambio runs from 0 to 1, blending from the colour shown at the call into the new
            // style.
            Animacion.Ejecutar(_b, "estilo", 160, p => { _cambio = p; Aplicar(); }, null);
        }

        private void Hacia(float destino, int ms)
        {
            // Starting from the current _encima lets a reversal mid-fade continue from where it is,
            // with no jump.
            float desde = _encima;
            Animacion.Ejecutar(_b, "encima", ms, p => { _encima = Animacion.Entre(desde, destino, p); Aplicar(); }, null);
        }

        private void Aplicar()
        {
            Color c = _abajo ? Abajo : Mezcla(Reposo, Hover, _encima);

            // Mientras dura el cambio de estilo, se mezcla con el color anterior.
            if (_cambio < 1f && !_antes.IsEmpty) c = Mezcla(_antes, c, _cambio);

            if (c == Actual) return;
            Actual = c;
            _b.BackColor = c;
            // This is kept equal to the faded colour so the flat button's own hover colour does
            // not override it.
            _b.FlatAppearance.MouseOverBackColor = c;
            _b.Invalidate();
        }

        /// <summary>
        /// A linear blend per channel, truncated, with alpha dropped. t 0 gives a and t 1 gives b;
        /// R from 0 to 200 at t 0.5 gives 100.
        /// </summary>
        public static Color Mezcla(Color a, Color b, float t)
        {
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t),
                                  (int)(a.G + (b.G - a.G) * t),
                                  (int)(a.B + (b.B - a.B) * t));
        }

    }

    /// <summary>
    /// Encabezado de la ventana: la marca a la izquierda, el título y, si hay, un subtítulo al lado.
    /// </summary>
    public class PanelTitulo : Panel
    {
        public bool ConLogo = true;
        public string Titulo = "", Subtitulo = "";

        public PanelTitulo()
        {
            DoubleBuffered = true;
            Height = 64;
            Dock = DockStyle.Top;
            BackColor = Tema.Azul;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Width <= 0 || Height <= 0) return;
            e.Graphics.Clear(Tema.Azul);
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            Font fuente = Height >= 60 ? Tema.Grande : Tema.Mediana;
            Size medida = TextRenderer.MeasureText(Titulo, fuente);
            int y = (Height - medida.Height) / 2;
            int x = 16;
            if (ConLogo && Iconos.Billete != null)
            {
                int lado = Height >= 60 ? 56 : 40;
                // The logo is centred on a height of lado*5/8. At 64 px high, lado 56 gives 35,
                // and the top is (64 - 35) / 2 = 14.
                Marca.Blanco(e.Graphics, 14, (Height - lado * 5 / 8) / 2, lado);
                x += lado + 4;
            }
            TextRenderer.DrawText(e.Graphics, Titulo, fuente, new Point(x, y), Color.White);
            if (!string.IsNullOrEmpty(Subtitulo))
            {
                Font sub = Height >= 60 ? Tema.Mediana : Tema.Normal;
                Size medidaSub = TextRenderer.MeasureText(Subtitulo, sub);
                // The subtitle sits 8 px after the title with bottoms aligned, raised 4 px with
                // Tema.Grande and 1 px otherwise.
                TextRenderer.DrawText(e.Graphics, Subtitulo, sub,
                    new Point(x + 8 + medida.Width, y + medida.Height - medidaSub.Height - (fuente == Tema.Grande ? 4 : 1)),
                    Color.FromArgb(220, 235, 255));
            }
        }

        /// <summary>
        /// Font, logo size and positions depend on Height, so any resize repaints.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }
    }

    /// <summary>
    /// Botón del pie en forma de tecla: la tecla arriba y el nombre abajo.
    /// </summary>
    public class BotonF : Button
    {
        public string Tecla;
        public string Nombre;
        public BotonF(string tecla, string texto, EventHandler click)
        {
            Tecla = tecla; Nombre = texto;
            // The key goes on the first line and the name on the second. With no key, only the
            // name shows.
            Text = (string.IsNullOrEmpty(tecla) ? "" : tecla + "\n") + texto;
            Font = new Font("Segoe UI", 11, FontStyle.Bold);
            Tema.Pastilla(this, false);
            TabStop = false;
            if (click != null) Click += click;
        }
        public static readonly Font LetraTecla = new Font("Segoe UI", 8.5f, FontStyle.Bold);
    }
}
