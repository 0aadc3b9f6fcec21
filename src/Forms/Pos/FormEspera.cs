/*
 * Lists the sales on hold and, when a sale is on screen, offers to put it on hold with a note. The
 * held sales are read once from SuspendidaRepo when the form is built. They are added to the grid
 * in that same order, so a row's index points into `_items`. Every way of recovering a sale goes
 * through Recuperar: the button, F3, Enter in the list, or a double-click on a row. Recuperar
 * stores the chosen Id in Elegida and closes with OK. The caller checks DialogResult first, then
 * reads Nota or Elegida.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Pos
{
    /// <summary>
    /// Ventas en espera. Con venta en pantalla, Yes = ponerla en espera con su <see cref="Nota"/>;
    /// OK = recuperar la venta <see cref="Elegida"/>.
    /// </summary>
    public class FormEspera : Dialogo
    {
        /// <summary>
        /// This runs as a field initializer, before the constructor body, so the list is ready when
        /// the grid is filled; Recuperar relies on its order matching the rows.
        /// </summary>
        private readonly List<SuspendidaRepo.Item> _items = SuspendidaRepo.Todas();
        private readonly DataGridView _grid;
        private readonly TextBox _nota;
        /// <summary>
        /// The note box only exists when there is a sale to hold; without it this gives an empty
        /// string, never null.
        /// </summary>
        public string Nota { get { return _nota == null ? "" : _nota.Text.Trim(); } }
        public long Elegida { get; private set; }

        /// <summary>
        /// The extra 70 pixels of height hold the note label and box shown only with a sale on
        /// screen.
        /// </summary>
        public FormEspera(bool hayVenta) : base("Ventas en espera", 720, hayVenta ? 450 : 380)
        {
            Controls.Add(Ui.Etiqueta("Ventas en espera", 16, 12, Tema.Mediana, Tema.Azul));
            _grid = new DataGridView { Left = 16, Top = 48, Width = 688, Height = 260 };
            Ui.EstiloGrid(_grid, "No hay ventas en espera");
            _grid.Columns.Add(Ui.Columna("numero", "Número", 12, true));
            _grid.Columns.Add(Ui.Columna("hora", "Hora", 16));
            _grid.Columns.Add(Ui.Columna("cajero", "Cajero", 20));
            _grid.Columns.Add(Ui.Columna("nota", "Nota", 36));
            _grid.Columns.Add(Ui.Columna("total", "Total", 16, true));
            // A sale held today shows only the time; an older one also shows day and month, e.g.
            // "03/05 18:05".
            foreach (SuspendidaRepo.Item i in _items)
                _grid.Rows.Add(i.Id, i.Fecha.ToString(i.Fecha.Date == DateTime.Today ? "HH:mm" : "dd/MM HH:mm"),
                               i.Usuario, i.Nota, Fmt.Dinero(i.Total));
            Controls.Add(_grid);

            // 320 is just below the grid (48 + 260 = 308); with a sale the buttons move 70 lower
            // to clear the note box.
            int y = 320;
            Button poner = null;
            if (hayVenta)
            {
                Controls.Add(Ui.Etiqueta("Nota para la venta actual (nombre del cliente, etc.):", 16, y, Tema.Negrita));
                _nota = Ui.Caja(16, y + 24, 688);
                Controls.Add(_nota);
                y += 70;
                poner = Ui.Boton("Poner en espera (F2)", 16, y, 220, 44, delegate { DialogResult = DialogResult.Yes; }, true);
                Controls.Add(poner);
            }
            Button recuperar = Ui.Boton(hayVenta ? "Recuperar (F3)" : "Recuperar (Enter)", hayVenta ? 244 : 16, y, 180, 44, delegate { Recuperar(); }, !hayVenta);
            Button no = Ui.Boton("Cancelar (Esc)", 564, y, 140, 44, delegate { DialogResult = DialogResult.Cancel; });
            Controls.Add(recuperar);
            Controls.Add(no);
            // Enter in the note box puts the sale on hold; Enter in the list recovers the row.
            AcceptButton = hayVenta ? poner : recuperar;
            CancelButton = no;

            _grid.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // SuppressKeyPress stops the grid from moving to the next row first, so Recuperar
                // reads the row the cashier was on.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Recuperar(); }
            };
            // RowIndex is -1 for the column headers, so double-clicking a header does nothing.
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) Recuperar(); };
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                // F2 is ignored when there is no sale to hold; F3 works either way.
                if (e.KeyCode == Keys.F2 && hayVenta) { e.Handled = true; DialogResult = DialogResult.Yes; }
                if (e.KeyCode == Keys.F3) { e.Handled = true; Recuperar(); }
            };
            Shown += delegate { if (hayVenta) _nota.Focus(); else _grid.Focus(); };
        }

        private void Recuperar()
        {
            // CurrentRow is null when the list is empty; the index check also rejects any row
            // beyond the loaded items.
            if (_grid.CurrentRow == null || _grid.CurrentRow.Index >= _items.Count)
            {
                Ui.Aviso("No hay ventas en espera.", "VentaFácil");
                return;
            }
            // The sale's Id is returned, not the row index.
            Elegida = _items[_grid.CurrentRow.Index].Id;
            DialogResult = DialogResult.OK;
        }
    }
}
