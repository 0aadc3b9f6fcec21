/*
 * Shows a sign-in or authorization dialog and checks a user name and password pair through
 * UsuarioRepo.Validar. On success it keeps the matching user in UsuarioValido and closes with OK.
 * The constructor stacks its controls top to bottom with a running y offset, and the heading's
 * height follows its wrapped text. Entrar runs from the accept button or Enter. On a failed check
 * it warns, clears only the password and leaves the dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VentaFacil.Data;

namespace VentaFacil.UI
{
    /// <summary>
    /// Usuario y contraseña. Sólo valida el par: la sesión y los permisos los ven quienes la
    /// abren (Ui.Autorizar, el cambio de usuario, el inicio).
    /// </summary>
    public class FormLogin : Dialogo
    {
        /// <summary>
        /// Kept as fields so Entrar can read the typed values.
        /// </summary>
        private readonly TextBox _usuario, _clave;
        /// <summary>
        /// Stays null until Entrar succeeds, so callers should read it only after DialogResult.OK.
        /// </summary>
        public Usuario UsuarioValido { get; private set; }

        /// <summary>
        /// The autorizar flag picks the window title and the default prompt; a non-empty motivo
        /// replaces the prompt. The base height of 0 is replaced by the ClientSize set at the end.
        /// </summary>
        public FormLogin(bool autorizar, string motivo)
            : base(autorizar ? "Autorización" : "Entrar a VentaFácil", 420, 0)
        {
            // With no active form, as when nothing else is open yet, the dialog centers itself on
            // screen and gets a taskbar button so it can be found.
            if (Form.ActiveForm == null) { StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = true; }
            int y = 16;
            string titulo = !string.IsNullOrEmpty(motivo) ? motivo
                : autorizar ? "Un usuario con permiso escribe su contraseña." : "Escriba su usuario y contraseña.";
            // Measures the wrapped prompt at 388 pixels, the 420 width less two 16-pixel margins,
            // so a long motivo takes several lines and pushes later controls down.
            int alto = TextRenderer.MeasureText(titulo, Tema.Negrita, new Size(388, int.MaxValue), TextFormatFlags.WordBreak).Height;
            Controls.Add(new Label { Text = titulo, Left = 16, Top = y, Width = 388, Height = alto + 2, Font = Tema.Negrita,
                                     ForeColor = Tema.AzulOscuro, BackColor = Color.Transparent, UseMnemonic = false });
            y += alto + 12;
            Controls.Add(Ui.Etiqueta("Usuario", 16, y + 4));
            _usuario = Ui.Caja(136, y, 268, Tema.Mediana);
            Controls.Add(_usuario);
            y += _usuario.PreferredHeight + 10;
            Controls.Add(Ui.Etiqueta("Contraseña", 16, y + 4));
            _clave = Ui.Caja(136, y, 268, Tema.Mediana);
            _clave.UseSystemPasswordChar = true;
            Controls.Add(_clave);
            y += _clave.PreferredHeight + 18;
            // Entrar closes the dialog only on success; Cancel sets DialogResult directly.
            var ok = Ui.Boton("Entrar (Enter)", 112, y, 148, 40, (s, e) => Entrar(), true);
            var no = Ui.Boton("Cancelar (Esc)", 268, y, 136, 40, (s, e) => DialogResult = DialogResult.Cancel);
            Controls.Add(ok); Controls.Add(no);
            AcceptButton = ok; CancelButton = no;
            // The 56 pixels cover the 40-pixel buttons plus a bottom margin.
            ClientSize = new Size(420, y + 56);
            // Focus is set once the window is shown, so typing starts in the user box.
            Shown += (s, e) => _usuario.Focus();
        }

        private void Entrar()
        {
            // A blank or all-space user short-circuits to null without calling Validar. Otherwise
            // the untrimmed text is what gets validated.
            Usuario u = _usuario.Text.Trim() == "" ? null : UsuarioRepo.Validar(_usuario.Text, _clave.Text);
            if (u == null)
            {
                Ui.Aviso("Usuario o contraseña incorrectos.");
                // DialogResult is not set here, so the dialog stays open with the user name kept
                // for a retry.
                _clave.Clear(); _clave.Focus();
                return;
            }
            UsuarioValido = u;
            DialogResult = DialogResult.OK;
        }
    }
}
