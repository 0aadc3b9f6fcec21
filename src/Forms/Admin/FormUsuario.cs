/*
 * Shows a dialog for creating or editing a user, with login, name, profile, password, active flag
 * and one checkbox per permission. Picking a profile in the combo fills the checkboxes from
 * Permisos.DePerfil, and ticking a box by hand recomputes the profile through Permisos.PerfilDe.
 * The _llenando flag stops these two handlers from triggering each other. Guardar validates the
 * input, refuses to demote or deactivate the last active administrator, saves through UsuarioRepo
 * and refreshes the session user when it was the one edited.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    public class FormUsuario : Dialogo
    {
        /// <summary>
        /// The user being edited; a fresh Usuario when creating, and the code treats Id 0 as not
        /// yet saved.
        /// </summary>
        private readonly Usuario _u;
        private readonly TextBox _login;
        private readonly TextBox _nombre;
        private readonly TextBox _clave;
        private readonly TextBox _clave2;
        private readonly ComboBox _rol;
        private readonly CheckBox _activo;

        // Lo que ese perfil puede, en casillas que se pueden cambiar caso por caso.
        private readonly Dictionary<string, CheckBox> _casillas = new Dictionary<string, CheckBox>();
        /// <summary>
        /// True while code, rather than the user, is changing checkboxes or the combo, so the
        /// change handlers ignore those changes.
        /// </summary>
        private bool _llenando;
        private Label _nota;

        /// <summary>
        /// A null user means a new one, which picks the dialog title.
        /// </summary>
        public FormUsuario(Usuario u) : base(u == null ? "Nuevo usuario" : "Modificar usuario", 760, 476)
        {
            _u = u ?? new Usuario();
            int x = 188;
            int y = 16;

            Controls.Add(Ui.Etiqueta("Usuario (para entrar):", 16, y + 4, Tema.Negrita));
            _login = Ui.Caja(x, y, 250); _login.Text = _u.Login; Controls.Add(_login);
            y += 40;

            Controls.Add(Ui.Etiqueta("Nombre completo:", 16, y + 4));
            _nombre = Ui.Caja(x, y, 250); _nombre.Text = _u.Nombre; Controls.Add(_nombre);
            y += 40;

            Controls.Add(Ui.Etiqueta("Perfil:", 16, y + 4));
            _rol = new ComboBox { Left = x, Top = y, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList, Font = Tema.Normal };
            foreach (string p in new[] { "Cajero", "Encargado", "Personalizado", "Administrador" }) _rol.Items.Add(p);
            Controls.Add(_rol);
            y += 40;

            Controls.Add(Ui.Etiqueta("Contraseña:", 16, y + 4));
            _clave = Ui.Caja(x, y, 250); _clave.UseSystemPasswordChar = true; Controls.Add(_clave);
            y += 40;
            Controls.Add(Ui.Etiqueta("Repetir contraseña:", 16, y + 4));
            _clave2 = Ui.Caja(x, y, 250); _clave2.UseSystemPasswordChar = true; Controls.Add(_clave2);
            y += 36;
            // Only existing users may leave the password blank; Guardar then passes null so the
            // stored password stays.
            if (_u.Id != 0) Controls.Add(Ui.Etiqueta("(deje vacío para no cambiarla)", x, y - 6, null, Tema.Humo));

            // New users start active; existing users show their stored state.
            _activo = new CheckBox { Text = "Activo", Left = 16, Top = y + 12, AutoSize = true, Checked = _u.Id == 0 || _u.Activo };
            Controls.Add(_activo);

            // --- Lo que puede este usuario.
            var caja = new GroupBox
            {
                Text = "Puede usar",
                Left = 456, Top = 10, Width = 288, Height = 396,
                Font = Tema.Negrita, BackColor = Color.Transparent,
            };
            int cy = 26;
            foreach (Permisos.Info p in Permisos.Todos)
            {
                var k = new CheckBox { Text = p.Nombre, Left = 14, Top = cy, Width = 264, Height = 26, Font = Tema.Normal };
                _casillas[p.Clave] = k;
                k.CheckedChanged += (s, e) => AlCambiarCasilla();
                caja.Controls.Add(k);
                cy += 28;
            }
            Controls.Add(caja);

            _nota = new Label
            {
                Left = 16, Top = 318, Width = 426, Height = 92,
                Font = Tema.Normal, ForeColor = Tema.Humo, BackColor = Color.Transparent,
            };
            Controls.Add(_nota);

            // Al empezar, las casillas muestran lo que el perfil ya da (o lo guardado).
            var inicial = new Usuario { Rol = "CAJERO", Permisos = _u.Permisos };
            Marcar(_u.EsAdmin ? Permisos.DePerfil("Administrador", CajeroPuedeCancelar)
                              : Permisos.Todos.Where(p => Permisos.Tiene(inicial, p.Clave, CajeroPuedeCancelar)).Select(p => p.Clave).ToList());
            // This runs before the SelectedIndexChanged handler is attached, so showing the
            // computed profile does not overwrite the boxes just marked.
            _rol.SelectedItem = Permisos.PerfilDe(_u, CajeroPuedeCancelar);
            MostrarPerfil();

            _rol.SelectedIndexChanged += (s, e) =>
            {
                // When AlCambiarCasilla sets the profile from the boxes, this is skipped so the
                // boxes keep the hand-made choice.
                if (!_llenando)
                {
                    List<string> casillas = Permisos.DePerfil(Perfil, CajeroPuedeCancelar);
                    // A null list from DePerfil leaves the boxes as they are and only updates the
                    // note.
                    if (casillas != null) Marcar(casillas);
                    MostrarPerfil();
                }
            };

            // Buttons are placed 50 pixels above the bottom of the client area.
            var guardar = Ui.Boton("Guardar", 486, ClientSize.Height - 50, 130, 38, (s, e) => Guardar());
            var cancelar = Ui.Boton("Cancelar", 622, ClientSize.Height - 50, 120, 38, (s, e) => { DialogResult = DialogResult.Cancel; });
            Controls.Add(guardar); Controls.Add(cancelar);
            AcceptButton = guardar; CancelButton = cancelar;
            Shown += (s, e) => _login.Focus();
        }

        /// <summary>
        /// Read on each use, so the current configuration decides what the cashier profile
        /// includes.
        /// </summary>
        private static bool CajeroPuedeCancelar { get { return Config.Actual.CajeroPuedeCancelar; } }
        /// <summary>
        /// With nothing selected this yields an empty string, which matches no profile name.
        /// </summary>
        private string Perfil { get { return Convert.ToString(_rol.SelectedItem); } }

        private List<string> Marcadas()
        {
            return _casillas.Where(k => k.Value.Checked).Select(k => k.Key).ToList();
        }

        /// <summary>
        /// Setting Checked fires CheckedChanged for each box, so _llenando is raised for the whole
        /// loop and reset in finally even if an assignment throws.
        /// </summary>
        private void Marcar(ICollection<string> claves)
        {
            _llenando = true;
            try
            {
                foreach (KeyValuePair<string, CheckBox> k in _casillas) k.Value.Checked = claves.Contains(k.Key);
            }
            finally { _llenando = false; }
        }

        /// <summary>Tocar una casilla a mano deja el perfil en Personalizado,
        /// salvo que el resultado siga siendo uno de los predefinidos.</summary>
        private void AlCambiarCasilla()
        {
            // Under Administrador the boxes are disabled, and the profile must not drop to another
            // one from a box change.
            if (_llenando || Perfil == "Administrador") return;
            _llenando = true;
            try { _rol.SelectedItem = Permisos.PerfilDe(Marcadas(), CajeroPuedeCancelar); }
            finally { _llenando = false; }
            MostrarPerfil();
        }

        /// <summary>Perfil Administrador: no se le puede quitar nada, porque el único
        /// del módulo tiene que poder entrar a todo siempre.</summary>
        private void MostrarPerfil()
        {
            bool esAdmin = Perfil == "Administrador";
            foreach (KeyValuePair<string, CheckBox> k in _casillas) k.Value.Enabled = !esAdmin;
            _nota.Text =
                esAdmin ? "Puede todo, siempre. Es el único que entra a Usuarios, Respaldos y el enlace de Envíos." :
                Perfil == "Encargado" ? "Todos los módulos y acciones, menos Usuarios, Respaldos y el enlace de Envíos." :
                Perfil == "Cajero" ? "Lo básico para cobrar. Puede marcarle más casillas." :
                "Solo lo que esté marcado.\nCobrar y su propio corte siempre puede.";
        }

        private void Guardar()
        {
            if (_login.Text.Trim() == "") { Ui.Aviso("Escriba el nombre de usuario."); _login.Focus(); return; }
            if (_nombre.Text.Trim() == "") { Ui.Aviso("Escriba el nombre completo."); _nombre.Focus(); return; }
            if (_u.Id == 0 && _clave.Text == "") { Ui.Aviso("Escriba una contraseña."); _clave.Focus(); return; }
            if (_clave.Text != _clave2.Text) { Ui.Aviso("Las contraseñas no coinciden."); _clave2.Focus(); return; }

            // Only two roles are stored: Encargado, Cajero and Personalizado all become CAJERO and
            // differ only in their saved Permisos.
            string rol = Perfil == "Administrador" ? "ADMIN" : "CAJERO";
            try
            {
                // No se puede dejar al sistema sin ningún administrador activo.
                if (_u.Id != 0 && _u.EsAdmin && _u.Activo && (rol != "ADMIN" || !_activo.Checked))
                {
                    if (UsuarioRepo.AdminsActivos() <= 1)
                    { Ui.Aviso("Este es el único administrador activo.\nNo se puede desactivar ni cambiar a otro perfil."); return; }
                }

                _u.Login = _login.Text.Trim();
                _u.Nombre = _nombre.Text.Trim();
                _u.Rol = rol;
                // Solo las casillas: el perfil se calcula al leer (Permisos.PerfilDe).
                if (rol != "ADMIN") _u.Permisos = Permisos.Guardar(Marcadas(), CajeroPuedeCancelar);
                _u.Activo = _activo.Checked;
                UsuarioRepo.Guardar(_u, _clave.Text == "" ? null : _clave.Text);

                // Si te cambian a ti, que se refleje al tiro en la sesión.
                if (Sesion.Usuario != null && Sesion.Usuario.Id == _u.Id)
                {
                    Sesion.Usuario.Nombre = _u.Nombre;
                    Sesion.Usuario.Login = _u.Login;
                    Sesion.Usuario.Rol = _u.Rol;
                    Sesion.Usuario.Permisos = _u.Permisos;
                    Sesion.Usuario.Activo = _u.Activo;
                }
                // Closing with OK only after a successful save; on any error the dialog stays
                // open.
                DialogResult = DialogResult.OK;
            }
            catch (Exception e) { Ui.Error(e, "Guardar usuario (¿el usuario ya existe?)"); }
        }
    }
}
