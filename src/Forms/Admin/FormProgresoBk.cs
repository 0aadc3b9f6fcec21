using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    /// <summary>
    /// Ventana que muestra el avance de un trabajo largo, como una copia o una
    /// restauración, para que no parezca que el programa se colgó.
    ///
    /// El trabajo corre en un HILO y esta ventana redibuja con un temporizador: si se
    /// hiciera todo en el hilo de la interfaz, Windows pintaría "no responde" aunque
    /// el trabajo siguiera avanzando.
    /// </summary>
    public class FormProgresoBk : Form
    {
        readonly ProgressBar _barra;
        readonly Label _mensaje;
        readonly Label _tiempo;
        /// <summary>
        /// Windows Forms timer: Tick runs on the UI thread, so it may change labels directly.
        /// </summary>
        readonly System.Windows.Forms.Timer _reloj = new System.Windows.Forms.Timer { Interval = 1000 };
        readonly DateTime _inicio = DateTime.Now;
        readonly Action<Action<int, string>> _trabajo;
        /// <summary>
        /// volatile because the worker thread sets it and OnFormClosing reads it on the UI thread.
        /// </summary>
        volatile bool _terminado;
        Exception _error;

        FormProgresoBk(string titulo, Action<Action<int, string>> trabajo)
        {
            _trabajo = trabajo;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = titulo;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ControlBox = false;       // que nadie cierre la copia a la mitad
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 170);
            Font = Tema.Normal;
            BackColor = Tema.Crema;

            Controls.Add(Ui.Etiqueta(titulo, 16, 14, Tema.Mediana, Tema.Azul));

            // Anima mientras el trabajo todavía no dice cuánto lleva hecho.
            _barra = new ProgressBar
            {
                Left = 16, Top = 58, Width = 528, Height = 26,
                Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30,
                Minimum = 0, Maximum = 100
            };
            Controls.Add(_barra);

            _mensaje = new Label
            {
                Left = 16, Top = 94, Width = 528, Height = 24,
                Font = Tema.Normal, ForeColor = Tema.Humo, AutoEllipsis = true,
                Text = "Preparando…"
            };
            Controls.Add(_mensaje);

            _tiempo = new Label
            {
                Left = 16, Top = 124, Width = 528, Height = 34,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Tema.Ceniza,
                Text = "Puede tardar varios minutos. No apague la computadora."
            };
            Controls.Add(_tiempo);

            _reloj.Tick += (s, e) =>
            {
                TimeSpan t = DateTime.Now - _inicio;
                _tiempo.Text = "Transcurrido: " + ((int)t.TotalMinutes).ToString("00") + ":" +
                               t.Seconds.ToString("00") + "   ·   no cierre el programa ni apague la computadora.";
            };

            // Starting on Shown, not in the constructor, means the handle exists for the
            // BeginInvoke calls made by the work.
            Shown += (s, e) => Empezar();
        }

        void Empezar()
        {
            _reloj.Start();
            new Thread(() =>
            {
                // Errors are kept in _error and handed back by Ejecutar instead of ending the
                // background thread.
                try { _trabajo(Avance); }
                catch (Exception ex) { _error = ex; Log.Error(ex, "Trabajo largo del importador"); }
                // Must be set before the close request, otherwise OnFormClosing would cancel that
                // same Close.
                _terminado = true;
                // BeginInvoke throws if the handle is already gone; that is ignored on this
                // thread.
                try { BeginInvoke((Action)(() => Close())); } catch { }
            }) { IsBackground = true }.Start();
        }

        void Avance(int porciento, string mensaje)
        {
            // Progress reported before the window has a handle, or after it is disposed, is
            // dropped.
            if (!IsHandleCreated || IsDisposed) return;
            try
            {
                BeginInvoke((Action)(() =>
                {
                    // A negative percentage means "unknown": the bar keeps its state and only the
                    // text changes, keeping the old text if the new one is blank.
                    if (porciento >= 0)
                    {
                        if (_barra.Style != ProgressBarStyle.Continuous) _barra.Style = ProgressBarStyle.Continuous;
                        // The first known percentage switches the bar from marquee to filled;
                        // values above 100 are capped.
                        _barra.Value = Math.Min(100, porciento);
                    }
                    string m = (mensaje ?? "").Trim();
                    _mensaje.Text = porciento >= 0 ? porciento + " %" : (m == "" ? _mensaje.Text : m);
                }));
            }
            catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Close requests from the user are ignored until the work thread has finished.
            if (!_terminado) { e.Cancel = true; return; }   // no se cierra a media copia
            _reloj.Stop();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _reloj.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>Corre el trabajo con la ventana encima y devuelve el error si lo hubo.</summary>
        public static Exception Ejecutar(IWin32Window dueno, string titulo, Action<Action<int, string>> trabajo)
        {
            // ShowDialog blocks until the work closes the window; _error is read before the form
            // is disposed.
            using (var f = new FormProgresoBk(titulo, trabajo))
            {
                f.ShowDialog(dueno);
                return f._error;
            }
        }
    }
}
