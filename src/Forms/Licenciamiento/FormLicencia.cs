/*
 * Shows the license state, the code that identifies this machine for the provider, and a box for
 * typing the activation key. Comprobar evaluates the license at startup and opens the dialog only
 * when needed; Mostrar builds the dialog, shows it modally and returns Continuar. Continuar is set
 * by a successful activation, by the trial button or by the close button, and Comprobar's result
 * tells the caller whether the program may go on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.UI;

namespace VentaFacil.Forms.Licenciamiento
{
    /// <summary>
    /// Activación de la licencia.
    ///
    /// El código sirve para poder ayudar a distancia: el proveedor, que tiene el programa que genera
    /// las claves, necesita saber para qué equipo va. Si no, entregar una licencia sería adivinar -o
    /// entregársela a quien no es.
    /// </summary>
    public class FormLicencia : Dialogo
    {
        private readonly TextBox _clave;

        public bool Continuar { get; private set; }

        private FormLicencia(InfoLicencia info, bool puedeContinuar) : base("Licencia de VentaFácil", 720, 470)
        {
            // Continuar starts as puedeContinuar, so closing the window without pressing any
            // button keeps that value: when called from Comprobar, that is true only during a
            // trial.
            Continuar = puedeContinuar;

            Controls.Add(Ui.Etiqueta("Licencia de VentaFácil", 16, 12, Tema.Grande, Tema.Azul));

            string linea;
            if (info.Estado == EstadoLicencia.Activa)
                linea = "Activada en este equipo." + (info.Vence.HasValue
                    ? " Vence el " + info.Vence.Value.ToString("dd/MM/yyyy") + "."
                    : " No vence.");
            else if (info.Estado == EstadoLicencia.Prueba)
                linea = "Período de prueba: le quedan " + info.DiasRestantes
                    + (info.DiasRestantes == 1 ? " día." : " días.");
            else
                linea = info.Motivo;
            // Band tone: Bien when active; during a trial, Cuidado with 7 or fewer days left (for
            // example 3) and Info with more; Error for any other state, shown with info.Motivo as
            // its text.
            Controls.Add(new Banda(
                info.Estado == EstadoLicencia.Activa ? Tono.Bien
                    : info.Estado == EstadoLicencia.Prueba
                        ? (info.DiasRestantes <= 7 ? Tono.Cuidado : Tono.Info)
                        : Tono.Error,
                linea, 16, 64, 688));

            Controls.Add(Ui.Etiqueta("Código de este equipo (envíeselo a su proveedor):", 16, 126));
            var codigo = new TextBox { Left = 16, Top = 156, Width = 380, ReadOnly = true,
                                       Font = Tema.Mono, Text = Licencia.CodigoInstalacion(),
                                       BackColor = Tema.Crema };
            Controls.Add(codigo);
            Controls.Add(Ui.Boton("Copiar código", 408, 152, 200, 40, delegate
            {
                // Clipboard errors are ignored; the code is still visible in the read-only box and
                // can be copied by hand.
                try { Clipboard.SetText(codigo.Text); } catch (Exception) { }
            }));

            Controls.Add(Ui.Etiqueta("Clave de activación (16 letras y números; se activa por internet):", 16, 214));
            // Both fonts are created once and reused, so the ReferenceEquals check in TextChanged
            // skips reassigning the font on every keystroke.
            var grande = new Font("Consolas", 22, FontStyle.Bold);
            var chica = new Font("Consolas", 10, FontStyle.Bold);
            _clave = new TextBox
            {
                Left = 16, Top = 244, Width = 688, Height = 44, Multiline = true,
                Font = grande, BackColor = Color.White,
                CharacterCasing = CharacterCasing.Upper, MaxLength = 200
            };
            // Una clave de más de 24 caracteres no cabe con la letra grande: entonces la letra se
            // achica para que se lea entera.
            _clave.TextChanged += (s, e) =>
            {
                // With 25 characters the box switches to the 10 pt font; deleting back to 24
                // restores the 22 pt one.
                var f = _clave.Text.Length > 24 ? chica : grande;
                if (!ReferenceEquals(_clave.Font, f)) { _clave.Font = f; }
            };
            _clave.KeyDown += (s, e) =>
            {
                // SuppressKeyPress stops Enter from adding a line break to the multiline box
                // before activating.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Activar(); }
            };
            Controls.Add(_clave);

            var btnActivar = Ui.Boton("Activar", 16, 316, 200, 52, delegate { Activar(); });
            Tema.Pastilla(btnActivar, true); Controls.Add(btnActivar);

            // The trial button appears only when the caller allows continuing and the license is
            // not yet active.
            if (puedeContinuar && info.Estado != EstadoLicencia.Activa)
            {
                Controls.Add(Ui.Boton("Continuar con la prueba", 232, 316, 280, 52, delegate
                {
                    Continuar = true; Close();
                }));
            }
            Controls.Add(Ui.Boton(
                info.Estado == EstadoLicencia.Activa ? "Cerrar" : "Salir",
                528, 316, 176, 52, delegate
            {
                // Cerrar on an active license returns true; Salir in any other state returns
                // false.
                Continuar = info.Estado == EstadoLicencia.Activa;
                Close();
            }));

            Controls.Add(Ui.Etiqueta(
                "La licencia es permanente y sirve solo en esta computadora. Si reinstala VentaFácil, vuelva\na escribir la misma clave. Sin internet: pegue el «código sin internet» que le dio su proveedor.",
                16, 392, null, Tema.Humo));
        }

        private void Activar()
        {
            Cursor = Cursors.WaitCursor;
            string res;
            try
            {
                // Activar returns null on success or a message on failure; the finally block
                // restores the cursor even if the call throws.
                res = Licencia.Activar(_clave.Text);
            }
            finally { Cursor = Cursors.Default; }
            // On failure the dialog stays open so the key can be corrected and tried again.
            if (res != null) { Ui.Aviso(res, "Licencia"); return; }
            Ui.Info("VentaFácil quedó activado en esta computadora. Ya no necesita volver a hacerlo.",
                    "Licencia");
            Continuar = true;
            Close();
        }

        public static bool Mostrar(InfoLicencia info, bool puedeContinuar)
        {
            // Continuar is read after ShowDialog returns and before the form is disposed.
            using (var f = new FormLicencia(info, puedeContinuar)) { f.ShowDialog(); return f.Continuar; }
        }

        /// <summary>
        /// Debe llamarse al arrancar. Devuelve false si el programa no puede seguir.
        /// </summary>
        public static bool Comprobar()
        {
            InfoLicencia info = Core.Licencia.Evaluar();
            if (info.Estado == EstadoLicencia.Activa) { return true; }
            // With 7 or fewer trial days the dialog appears with the option to continue; other
            // non-active states pass false, so they continue only after a successful activation.
            if (info.Estado == EstadoLicencia.Prueba && info.DiasRestantes > 7) { return true; }
            return Mostrar(info, info.Estado == EstadoLicencia.Prueba);
        }
    }
}
