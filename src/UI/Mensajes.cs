/*
 * Two ways to tell the user something: FormMensaje, a modal notice or Yes/No question, and
 * Tostada, a brief popup that takes no focus. When the static FormMensaje.Interceptar hook is set,
 * both hand it the text instead of showing a window. FormMensaje splits the text into a headline
 * and a body, builds its labels from measured heights and sizes itself to fit. Its Mostrar returns
 * true only for Yes or OK, and uses a MessageBox if the dialog throws. Tostada keeps at most one
 * instance in a static field; it fades in above the bottom of the source form, waits on a timer,
 * fades out and closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VentaFacil.Data;

namespace VentaFacil.UI
{
    public class FormMensaje : Dialogo
    {
        // Si está puesto, recibe cada aviso y cada pregunta en lugar de
        // mostrarlos (útil en pruebas).
        public static Func<string, string, bool> Interceptar;

        /// <summary>
        /// Kept for OnPaint, which draws the colored stripe and the icon.
        /// </summary>
        private readonly Tono _tono;
        private readonly bool _pregunta;

        private FormMensaje(string texto, string titulo, Tono tono, bool pregunta) : base(titulo, 560, 200)
        {
            _tono = tono; _pregunta = pregunta;
            // Sin ventana activa se centra en la pantalla.
            if (Form.ActiveForm == null) { StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = true; }
            // Null becomes empty, and trimming keeps blank lines at the ends out of the split
            // below.
            texto = (texto ?? "").Trim();
            // El texto es el titular y, si trae un detalle (después de una línea
            // en blanco), el detalle; si es largo, el aviso usa un título por
            // defecto y el texto va como cuerpo normal.
            string cabeza, cuerpo;
            // The split applies only when the first line break in the text starts a blank line
            // within the first 70 characters. For example, "Venta guardada\n\nTicket 12" gives the
            // headline "Venta guardada" and the body "Ticket 12". Text with "\r\n" breaks contains
            // no "\n\n", so it never takes this branch.
            int corte = texto.IndexOf("\n\n", StringComparison.Ordinal);
            if (corte > 0 && corte < 70 && texto.IndexOf('\n') == corte)
            { cabeza = texto.Substring(0, corte); cuerpo = texto.Substring(corte).Trim(); }
            else if (texto.Length < 60 && texto.IndexOf('\n') < 0)
            { cabeza = texto; cuerpo = ""; }
            else
            {
                // A long text keeps the caller's title as its headline, unless the title is empty,
                // is "VentaFácil" or the dialog is a question; otherwise a stock headline is
                // chosen by tone.
                cabeza = titulo != "" && titulo != "VentaFácil" && !pregunta ? titulo
                    : tono == Tono.Error ? "Algo no salió bien" : pregunta ? "Confirme" : tono == Tono.Cuidado ? "Atención" : "Listo";
                cuerpo = texto;
            }
            int y = 26;
            // The headline is measured wrapped at 440 px, the label width, so the label height
            // matches its lines.
            int hCab = TextRenderer.MeasureText(cabeza, Tema.Mediana, new Size(440, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
            // Un aviso de una sola línea va centrado junto al ícono.
            Controls.Add(new Label { Text = cabeza, UseMnemonic = false, Left = 92, Top = cuerpo == "" ? Math.Max(y, 26 + (48 - hCab) / 2) : y,
                Width = 440, Height = hCab + 2,
                Font = Tema.Mediana, ForeColor = Tonos.Tinta(tono), BackColor = Color.Transparent });
            y += hCab + 10;
            if (cuerpo != "")
            {
                // The body is measured the same way, with 4 px added.
                int altoC = TextRenderer.MeasureText(cuerpo, Tema.Normal, new Size(440, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 4;
                // Un detalle muy largo se lee completo con su barra de
                // desplazamiento en lugar de desbordar el cuadro.
                if (altoC > 380)
                {
                    // Newlines are normalized to "\r\n" because a multiline TextBox only breaks
                    // lines on that pair.
                    Controls.Add(new TextBox { Text = cuerpo.Replace("\r", "").Replace("\n", "\r\n"), Left = 92, Top = y, Width = 440,
                        Height = 380, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
                        BackColor = Tema.Crema, Font = Tema.Normal, TabStop = false });
                    altoC = 380;
                }
                else Controls.Add(new Label { Text = cuerpo, UseMnemonic = false, Left = 92, Top = y, Width = 440, Height = altoC,
                    Font = Tema.Normal, BackColor = Color.Transparent });
                y += altoC;
            }
            // The buttons never rise above y = 102, which keeps them clear of the icon (26 to 74)
            // even for a one-line notice.
            y = Math.Max(y, 84) + 18;
            // Client height is the button row plus the 44-pixel button and an 18-pixel margin.
            ClientSize = new Size(560, y + 62);
            if (pregunta)
            {
                Button no = Ui.Boton("No", 268, y, 126, 44, (s, e) => DialogResult = DialogResult.No, true);
                Button si = Ui.Boton("Sí", 406, y, 126, 44, (s, e) => DialogResult = DialogResult.Yes, false);
                Controls.Add(no); Controls.Add(si);
                // Focus starts on "No", so pressing Enter right away does not confirm.
                Shown += (s, e) => no.Focus();
                KeyPress += (s, e) =>
                {
                    // S and N, in either case, answer Yes and No.
                    if (Char.ToUpper(e.KeyChar) == 'S') DialogResult = DialogResult.Yes;
                    else if (Char.ToUpper(e.KeyChar) == 'N') DialogResult = DialogResult.No;
                };
            }
            else
            {
                Button ok = Ui.Boton("Entendido", 392, y, 140, 44, (s, e) => DialogResult = DialogResult.OK, true);
                // Enter and Escape both close the notice with OK.
                Controls.Add(ok); AcceptButton = ok; CancelButton = ok;
                Shown += (s, e) => ok.Focus();
            }
            // Ctrl+C copia el texto entero del aviso.
            KeyDown += (s, e) =>
            {
                // Copies the whole trimmed text, headline included; clipboard failures are
                // ignored.
                if (e.KeyData == (Keys.C | Keys.Control)) try { Clipboard.SetText(texto); } catch (Exception) { }
            };
        }

        // Franja superior del tono e ícono del aviso.
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (SolidBrush b = new SolidBrush(Tonos.Fuerte(_tono))) e.Graphics.FillRectangle(b, 0, 0, ClientSize.Width, 5);
            Tonos.Icono(e.Graphics, new Rectangle(26, 26, 48, 48), _tono, _pregunta);
        }

        public static bool Mostrar(string texto, string titulo, Tono tono, bool pregunta)
        {
            // The interceptor's own result is returned, and no window is shown.
            if (Interceptar != null) return Interceptar(texto, titulo);
            try
            {
                using (FormMensaje f = new FormMensaje(texto, titulo, tono, pregunta))
                {
                    DialogResult r = f.ShowDialog();
                    // Closing the window any other way gives false.
                    return r == DialogResult.Yes || r == DialogResult.OK;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Mensaje");
                // The fallback keeps the tone as a system icon, and a question defaults to the
                // second button (No), like the dialog.
                MessageBoxIcon ic = tono == Tono.Error ? MessageBoxIcon.Error : pregunta ? MessageBoxIcon.Question : tono == Tono.Cuidado ? MessageBoxIcon.Warning : MessageBoxIcon.Information;
                DialogResult r = MessageBox.Show(texto, titulo, pregunta ? MessageBoxButtons.YesNo : MessageBoxButtons.OK, ic, pregunta ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1);
                return r == DialogResult.Yes || r == DialogResult.OK;
            }
        }
    }

    public class Tostada : Form
    {
        /// <summary>
        /// The toast currently on screen; FormClosed clears it only if it still points to the
        /// instance being closed.
        /// </summary>
        private static Tostada _actual;
        private readonly string _texto;
        private readonly Tono _tono;
        protected override bool ShowWithoutActivation { get { return true; } }

        // Sin ventana en la barra ni foco: la lista del Alt + Tab muestra los
        // programas reales.
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= unchecked((int)0x08000080L) /* WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW */;
                return cp;
            }
        }

        /// <summary>
        /// How long the toast stays fully visible before it fades out.
        /// </summary>
        private readonly Timer _t = new Timer { Interval = 2400 };

        private Tostada(string texto, Tono tono)
        {
            _texto = texto; _tono = tono;
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false; DoubleBuffered = true;
            BackColor = Tonos.Fondo(tono);
            // Width fits the text plus 84 px for the icon and margins, up to 560; longer text is
            // cut with an ellipsis.
            int w = Math.Min(560, TextRenderer.MeasureText(texto, Tema.Normal).Width + 84);
            ClientSize = new Size(w, 52);
            // The Region clips the borderless window to the rounded shape.
            using (GraphicsPath p = Tonos.Redondo(new RectangleF(0, 0, w, 52), 12)) Region = new Region(p);
            // When the timer fires once, opacity runs from 1 to 0 over 180 ms and the form then
            // closes; errors from setting Opacity are ignored.
            _t.Tick += (s, e) => { _t.Stop(); Animacion.Ejecutar(this, "ver", 180, p => { try { Opacity = 1 - p; } catch (Exception) { } }, Close); };
            // Frees the timer with the form.
            FormClosed += (s, e) => { _t.Dispose(); if (_actual == this) _actual = null; };
            Click += (s, e) => Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Tonos.Icono(e.Graphics, new Rectangle(16, 14, 24, 24), _tono, false);
            TextRenderer.DrawText(e.Graphics, _texto, Tema.Normal, new Rectangle(52, 0, Width - 62, Height), Tonos.Tinta(_tono),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        public static void Mostrar(string texto, Tono tono = Tono.Bien)
        {
            // The interceptor gets "tostada" as the title, and its result is ignored.
            if (FormMensaje.Interceptar != null) { FormMensaje.Interceptar(texto, "tostada"); return; }
            try
            {
                // La tostada nace sobre quien avisa: la ventana activa y, si
                // ninguna tiene el foco, la última abierta que se ve.
                Form centro = Form.ActiveForm ?? System.Linq.Enumerable.LastOrDefault(System.Linq.Enumerable.Cast<Form>(Application.OpenForms),
                    f => f.Visible && !(f is Tostada));
                if (centro == null) return; // sin ventana visible no hay dónde mostrarlo
                // Closes any earlier toast first, so only one is on screen.
                if (_actual != null && !_actual.IsDisposed) _actual.Close();
                Tostada t = _actual = new Tostada(texto, tono);
                // Centered horizontally and 64 px above the bottom of the source form; for
                // example, Left 100, Width 800 and a toast 300 wide give x = 350.
                int y = centro.Bottom - t.Height - 64;
                int x = centro.Left + (centro.Width - t.Width) / 2;
                // With animations active, the toast starts transparent and 16 px low, then slides
                // up while fading in. The display timer starts from the animation's completion
                // callback.
                t.Opacity = Animacion.Activas ? 0 : 1; t.Location = new Point(x, y + (Animacion.Activas ? 16 : 0));
                t.Show(centro);
                Animacion.Ejecutar(t, "ver", 200, p => { t.Opacity = p; t.Top = y + (int)(16 * (1 - p)); }, () => t._t.Start());
            }
            catch (Exception e) { Log.Error(e, "Aviso breve"); }
        }
    }
}
