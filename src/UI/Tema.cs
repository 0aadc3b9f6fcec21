/*
 * Holds the app's shared palette and fonts, and turns standard buttons into flat rounded "pills".
 * Pastilla and BotonPeligro register resting, hover and pressed colors with FundidoBoton and
 * attach one shared Paint handler. That handler redraws the whole button: the parent's background,
 * a rounded fill, and either a small key label above a name (BotonF) or centered wrapped text.
 * VentanaModerna asks DWM for rounded corners and a dark caption. Animaciones reads the loaded
 * configuration.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VentaFacil.UI
{
    // Colores y tipografía, en un sitio: azul marino como ancla,
    // fondo claro, fuente de sistema pura y sin adornos.
    public static class Tema
    {
        public static readonly Color Azul = Color.FromArgb(0, 70, 160);       // azul del logo
        public static readonly Color AzulOscuro = Color.FromArgb(0, 46, 112); // líneas, texto de marca
        public static readonly Color AzulClaro2 = Color.FromArgb(200, 218, 242);
        public static readonly Color Crema = Color.FromArgb(253, 252, 252);   // fondo
        public static readonly Color Taupe = Color.FromArgb(240, 244, 250);
        public static readonly Color Piedra = Color.FromArgb(190, 206, 230);
        /// <summary>
        /// Grafito, Gris, AzulClaro and AzulFondo are aliases, so changing AzulOscuro, Taupe or
        /// Piedra also changes them.
        /// </summary>
        public static readonly Color Grafito = AzulOscuro;
        public static readonly Color Humo = Color.FromArgb(70, 80, 96);
        public static readonly Color Ceniza = Color.FromArgb(120, 130, 145);
        public static readonly Color Texto = Color.FromArgb(10, 12, 18);
        public static readonly Color Rojo = Color.FromArgb(190, 20, 20);
        public static readonly Color Verde = Color.FromArgb(20, 120, 50);
        public static readonly Color Gris = Taupe;
        public static readonly Color AzulClaro = Piedra;
        public static readonly Color AzulFondo = Taupe;

        /// <summary>
        /// Fuente is a const, so its value is fixed at compile time and these initializers can use
        /// it even though it is declared further down.
        /// </summary>
        public static readonly Font Normal = new Font(Fuente, 11f, FontStyle.Bold);
        public static readonly Font Negrita = new Font(Fuente, 11f, FontStyle.Bold);
        public static readonly Font Mediana = new Font(Fuente, 14f, FontStyle.Bold);
        public static readonly Font Grande = new Font(Fuente, 22f, FontStyle.Bold);
        public static readonly Font Enorme = new Font(Fuente, 42f, FontStyle.Bold);
        public static readonly Font Captura = new Font(Fuente, 20f, FontStyle.Bold);
        public static readonly Font Mono = new Font("Consolas", 12f, FontStyle.Bold);

        private const string Fuente = "Segoe UI";

        public static readonly Color Suave = Color.FromArgb(214, 227, 246);   // pastilla quieta
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr h, int atributo, ref int valor, int tam);

        // ¿Se mueven las cosas? Lo decide la configuración.
        public static bool Animaciones
        {
            // Animations count as on while no configuration has been loaded.
            get { return Core.Config.Actual == null || Core.Config.Actual.Animaciones; }
        }

        // Las pastillas: sin bordes, sin rellenito de Windows; sus colores se funden.
        public static void Pastilla(Button b, bool principal = false)
        {
            // The main pill uses dark blues, so Dibujar gives it white text. The other pill uses
            // light blues and gets AzulOscuro text.
            if (principal) Plano(b, Azul, AzulOscuro, Color.FromArgb(0, 34, 84));
            else Plano(b, Suave, Color.FromArgb(196, 214, 241), Color.FromArgb(176, 200, 234));
        }

        public static void BotonPeligro(Button b)
        {
            Plano(b, Rojo, Color.FromArgb(160, 15, 15), Color.FromArgb(130, 10, 10));
        }

        private static void Plano(Button b, Color reposo, Color hover, Color abajo)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.UseVisualStyleBackColor = false;
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.Cursor = Cursors.Hand;
            FundidoBoton.De(b).Definir(reposo, hover, abajo);
            // Removing the handler before adding it means repeated styling calls, such as
            // ModuloVista restyling its buttons on every view switch, attach Dibujar only once.
            b.Paint -= Dibujar;
            b.Paint += Dibujar;
        }

        // Ventanitas modernas (Windows 11: DWM) - discretas, con bordes suaves.
        public static void VentanaModerna(Form f)
        {
            try
            {
                // DWM attributes 33, 35 and 36 set corner rounding, caption colour and caption text
                // colour. The value 2 requests rounded corners.
                int redondo = 2, barra = ColorTranslator.ToWin32(AzulOscuro);
                int letra = ColorTranslator.ToWin32(Color.White);
                // Reading f.Handle creates the window handle if it does not exist yet. The return
                // codes are ignored.
                DwmSetWindowAttribute(f.Handle, 33, ref redondo, 4);    // esquinas
                DwmSetWindowAttribute(f.Handle, 35, ref barra, 4);
                DwmSetWindowAttribute(f.Handle, 36, ref letra, 4);      // letra del título
            }
            catch (DllNotFoundException) { } // Windows 7 y más viejos: no hacen nada
            catch (EntryPointNotFoundException) { }
        }

        // El fondo que se funde atrás de una pastilla: el primer ancestro con color propio.
        public static Color FondoDe(Control c)
        {
            // Only fully opaque ancestors count, so semi-transparent parents are skipped. Crema is
            // the fallback when there is no such ancestor.
            for (Control p = c.Parent; p != null; p = p.Parent)
                if (p.BackColor.A == 255) return p.BackColor;
            return Crema;
        }

        private static void Dibujar(object sender, PaintEventArgs e)
        {
            Button b = (Button)sender;
            FundidoBoton f = FundidoBoton.Buscar(b);
            // Buttons that are not registered with FundidoBoton, or are smaller than 4 px, get no
            // custom drawing.
            if (f == null || b.Width < 4 || b.Height < 4) return;
            Graphics g = e.Graphics;
            Color tono = b.Enabled ? f.Actual : Color.FromArgb(228, 232, 238);
            // Keyboard focus is shown by blending the color 45% toward the pressed color, but only
            // on tabbable buttons that are not being pressed.
            if (b.Enabled && b.Focused && b.TabStop && !f.Oprimido) tono = FundidoBoton.Mezcla(tono, f.Abajo, 0.45f);
            // Text color depends on how bright the fill is. Azul (0, 70, 160) has brightness (160
            // + 0) / 2 / 255 ≈ 0.31, so its text is white. Suave (214, 227, 246) has (246 + 214) /
            // 2 / 255 ≈ 0.90, so its text is AzulOscuro.
            Color letra = !b.Enabled ? Color.FromArgb(140, 148, 160)
                : tono.GetBrightness() < 0.5f ? Color.White : AzulOscuro;
            // Clearing with the ancestor's color makes the corners outside the rounded shape match
            // whatever is behind the button.
            g.Clear(FondoDe(b));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush relleno = new SolidBrush(tono))
            using (GraphicsPath p = Forma(b.Width, b.Height, 8))
                g.FillPath(relleno, p);
            // A pressed button's text drops 1 px, but only when animations are on.
            int abajo = (f.Oprimido && Animaciones) ? 1 : 0;
            // Los botones propios (BotonF) llevan la TECLA escrita en chiquito arriba, y abajo su
            // nombre; los demás centran su texto.
            BotonF bf = b as BotonF;
            if (bf != null && !string.IsNullOrEmpty(bf.Tecla))
            {
                Size ts = TextRenderer.MeasureText(bf.Tecla, BotonF.LetraTecla, Size.Empty,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                Size ns = TextRenderer.MeasureText(bf.Nombre, b.Font, Size.Empty,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                // The key line and the name line are stacked and centered as a block. For example,
                // height 52 with a 15 px key and a 20 px name gives y = (52 - 15 - 20) / 2 = 8.
                int y = (b.Height - ts.Height - ns.Height) / 2 + abajo;
                TextFormatFlags tf = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                                     TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                                     TextFormatFlags.NoPadding;
                TextRenderer.DrawText(g, bf.Tecla, BotonF.LetraTecla,
                    new Rectangle(0, y, b.Width, ts.Height),
                    FundidoBoton.Mezcla(letra, tono, 0.30f), tf);
                TextRenderer.DrawText(g, bf.Nombre, b.Font,
                    new Rectangle(2, y + ts.Height, b.Width - 4, ns.Height), letra, tf);
            }
            else
            {
                TextFormatFlags tf = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                                     TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
                // Text is measured with the same flags and a width 8 px narrower than the button,
                // so the wrapped block can be centered vertically.
                Size dim = TextRenderer.MeasureText(b.Text, b.Font, new Size(b.Width - 8, int.MaxValue), tf);
                TextRenderer.DrawText(g, b.Text, b.Font,
                    new Rectangle(4, (b.Height - dim.Height) / 2 + abajo, b.Width - 8, dim.Height), letra, tf);
            }
        }

        // Rectángulo con esquinas redondas (radio de 8 px por omisión).
        private static GraphicsPath Forma(int ancho, int alto, int radio = 8)
        {
            // The radius is limited to half the shorter side but never below 2, then doubled to
            // get the diameter. A 190×52 button gives 16, a 20×6 button gives 6, and a 4×4 button
            // gives 4.
            int d = Math.Max(2, Math.Min(radio, Math.Min(ancho, alto) / 2)) * 2;
            GraphicsPath p = new GraphicsPath();
            // The four corner arcs go clockwise from the top-left. CloseFigure adds the straight
            // edges between them.
            p.AddArc(0, 0, d, d, 180, 90);
            p.AddArc(ancho - d, 0, d, d, 270, 90);
            p.AddArc(ancho - d, alto - d, d, d, 0, 90);
            p.AddArc(0, alto - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }
    }
}
