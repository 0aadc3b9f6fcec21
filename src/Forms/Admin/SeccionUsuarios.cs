/*
 * Lists every user with login, name, the profile Permisos.PerfilDe derives for them, and whether
 * they are active. FormUsuario opens to create or edit a user, and the list reloads only when that
 * dialog returns OK. The logged-in user can also change their own password after confirming the
 * current one.
 */
using System;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    /// <summary>Lista de usuarios con su perfil: alta, cambios y cambio de la propia contraseña.</summary>
    public class SeccionUsuarios : UserControl
    {
        private readonly DataGridView _grid;

        public SeccionUsuarios()
        {
            BackColor = Tema.Crema;

            _grid = AdminUtil.Grid();
            _grid.Columns.Add(Ui.Columna("usuario", "Usuario", 25));
            _grid.Columns.Add(Ui.Columna("nombre", "Nombre", 45));
            _grid.Columns.Add(Ui.Columna("rol", "Perfil", 20));
            _grid.Columns.Add(Ui.Columna("activo", "Activo", 10));
            // A double-click on the header has RowIndex -1 and is ignored.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Modificar(); };
            // Enter opens the editor for the current row, and SuppressKeyPress marks the key as
            // handled.
            _grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Modificar(); } };
            Controls.Add(_grid);

            FlowLayoutPanel barra = AdminUtil.Barra();
            barra.Controls.Add(AdminUtil.BotonBarra("Nuevo", (s, e) => Nuevo(), 100, true));
            barra.Controls.Add(AdminUtil.BotonBarra("Modificar", (s, e) => Modificar(), 100));
            barra.Controls.Add(AdminUtil.BotonBarra("Mi contraseña", (s, e) => MiClave(), 90));
            Controls.Add(barra);

            Load += (s, e) => { Cargar(); _grid.Focus(); };
        }

        /// <summary>
        /// Ctrl+N and Ctrl+M are caught here so they work whichever child control has focus.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.N)) { Nuevo(); return true; }
            if (keyData == (Keys.Control | Keys.M)) { Modificar(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Cargar()
        {
            try
            {
                _grid.Rows.Clear();
                foreach (Usuario u in UsuarioRepo.Todos())
                {
                    // The profile is recomputed on each load from the stored role and permissions,
                    // using the current cajero-can-cancel setting.
                    int i = _grid.Rows.Add(u.Login, u.Nombre, Permisos.PerfilDe(u, Config.Actual.CajeroPuedeCancelar), u.Activo ? "Sí" : "No");
                    // The Usuario is kept in Tag so Modificar can hand it to the editor.
                    _grid.Rows[i].Tag = u;
                    if (!u.Activo) _grid.Rows[i].DefaultCellStyle.ForeColor = Tema.Humo;
                }
            }
            catch (Exception e) { Ui.Error(e, "Cargar usuarios"); }
        }

        private void Nuevo()
        {
            using (var f = new FormUsuario(null)) { if (f.ShowDialog(this) == DialogResult.OK) Cargar(); }
        }

        private void Modificar()
        {
            // With no current row, or no user in its Tag, nothing opens.
            if (_grid.CurrentRow == null) return;
            var u = _grid.CurrentRow.Tag as Usuario;
            if (u == null) return;
            using (var f = new FormUsuario(u)) { if (f.ShowDialog(this) == DialogResult.OK) Cargar(); }
        }

        private void MiClave()
        {
            Usuario u = Sesion.Usuario;
            if (u == null) return;
            // PedirTexto returns null when cancelled, which ends the change silently. An empty new
            // password also ends it.
            string actual = Ui.PedirTexto("Cambiar contraseña", "Contraseña actual:", "", true);
            if (actual == null) return;
            // The current password is checked by attempting a login validation with it.
            if (UsuarioRepo.Validar(u.Login, actual) == null) { Ui.Aviso("La contraseña actual no es correcta."); return; }
            string nueva = Ui.PedirTexto("Cambiar contraseña", "Contraseña nueva:", "", true);
            if (string.IsNullOrEmpty(nueva)) return;
            string rep = Ui.PedirTexto("Cambiar contraseña", "Repita la contraseña nueva:", "", true);
            if (nueva != rep) { Ui.Aviso("Las contraseñas no coinciden."); return; }
            try
            {
                // The record is re-read by Id before saving, so the new password is stored with
                // the repository's copy rather than the session object.
                UsuarioRepo.Guardar(UsuarioRepo.Obtener(u.Id), nueva);
                Ui.Listo("Contraseña cambiada");
            }
            catch (Exception e) { Ui.Error(e, "Cambiar contraseña"); }
        }
    }
}
