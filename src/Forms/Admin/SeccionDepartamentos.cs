using System;
using System.Windows.Forms;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    public class SeccionDepartamentos : UserControl
    {
        private readonly DataGridView _grid;

        public SeccionDepartamentos()
        {
            BackColor = Tema.Crema;
            _grid = AdminUtil.Grid();
            _grid.Dock = DockStyle.Left;
            _grid.Width = 480;
            _grid.Columns.Add(Ui.Columna("nombre", "Grupo", 100));
            // Double-clicking a data row renames the current department; a header cell gives
            // RowIndex -1 and is ignored.
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) Renombrar(); };
            Controls.Add(_grid);

            var bar = AdminUtil.Barra();
            bar.Controls.Add(AdminUtil.BotonBarra("Nuevo", delegate { Nuevo(); }, principal: true));
            bar.Controls.Add(AdminUtil.BotonBarra("Renombrar", delegate { Renombrar(); }));
            bar.Controls.Add(AdminUtil.BotonBarra("Eliminar", delegate { Eliminar(); }));
            Controls.Add(bar);

            // Focusing the grid after the first load sends keyboard input to the list from the
            // start.
            Load += delegate { Cargar(); _grid.Focus(); };
        }

        /// <summary>
        /// Ctrl+M (rename), Ctrl+E (delete) and Ctrl+N (new) are caught here before the focused
        /// child control sees them, and returning true marks them handled; any other key falls
        /// through to the base handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.M | Keys.Control: Renombrar(); return true;
                case Keys.E | Keys.Control: Eliminar(); return true;
            }
            if (keyData == (Keys.N | Keys.Control)) { Nuevo(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Cargar()
        {
            try
            {
                // Clearing first lets Cargar be called after every change without duplicating
                // rows.
                _grid.Rows.Clear();
                foreach (Departamento d in DepartamentoRepo.Todos())
                {
                    int i = _grid.Rows.Add(d.Nombre);
                    _grid.Rows[i].Tag = d;
                }
                return;
            }
            catch (Exception e) { Ui.Error(e, "Cargar departamentos"); }
        }

        /// <summary>
        /// Gives null when there is no current row or its Tag is not a Departamento, so every
        /// action can stop with a single null check.
        /// </summary>
        private Departamento Sel() { return _grid.CurrentRow == null ? null : _grid.CurrentRow.Tag as Departamento; }

        private void Nuevo()
        {
            string nombre = Ui.PedirTexto("Nuevo departamento", "Nombre:", "");
            // An empty or whitespace-only answer creates nothing.
            if (string.IsNullOrWhiteSpace(nombre)) return;
            // The grid is reloaded only when the save succeeds; a failure is shown with a hint
            // that the name may already exist.
            try { DepartamentoRepo.Guardar(new Departamento { Nombre = nombre }); Cargar(); }
            catch (Exception e) { Ui.Error(e, "No se pudo crear (¿ya existe?)"); }
        }

        private void Renombrar()
        {
            Departamento d = Sel();
            if (d == null) return;
            // The prompt starts filled with the current name.
            string nombre = Ui.PedirTexto("Renombrar departamento", "Nuevo nombre:", d.Nombre);
            if (string.IsNullOrWhiteSpace(nombre)) return;
            // The name is changed on the object from the grid before saving, and Cargar rebuilds
            // the rows from the repository either way, so a refused name does not stay on the row.
            try { d.Nombre = nombre; DepartamentoRepo.Guardar(d); Cargar(); }
            catch (Exception e) { Ui.Error(e, "No se pudo renombrar (¿ya existe?)"); Cargar(); }
        }

        private void Eliminar()
        {
            Departamento d = Sel();
            if (d == null) return;
            if (!Ui.Confirmar("¿Eliminar el departamento \"" + d.Nombre + "\"?", "VentaFácil")) return;
            try
            {
                // A false result means the repository refused the delete, which the message puts
                // down to assigned products; the grid is reloaded in both cases.
                if (!DepartamentoRepo.Eliminar(d.Id))
                    Ui.Aviso("No se puede eliminar: tiene productos asignados.\nCámbielos de departamento primero.", "VentaFácil");
                Cargar();
                return;
            }
            catch (Exception e) { Ui.Error(e, "Eliminar departamento"); }
        }
    }
}
