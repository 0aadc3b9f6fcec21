/*
 * Product search dialog with two modes: picking an item to sell, or only checking its price. Each
 * keystroke restarts a 250 ms timer, and when it fires Llenar queries ProductoRepo.Buscar and
 * Pintar redraws the grid from _datos. Grid rows and _datos share the same indexes, which Aceptar
 * and MostrarDetalle depend on. Enter in the text box goes through EnterEnTexto, which tries an
 * exact code match before falling back to the name filter. Elegir shows the dialog modally and
 * returns the chosen product, or null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Pos
{
    public class FormBuscar : Dialogo
    {
        private readonly TextBox _txt;
        private readonly DataGridView _grid;
        private readonly Label _detalle;
        /// <summary>
        /// True in price-consult mode: the detail label is visible, the grid is shorter and Enter
        /// needs a second press to accept.
        /// </summary>
        private readonly bool _consulta;
        /// <summary>
        /// Trimmed text of the last Enter in consult mode; a second Enter with the same text
        /// accepts the row.
        /// </summary>
        private string _ultimoConsultado;
        public Producto Elegido { get; private set; }

        /// <summary>
        /// Returns null when the dialog closes without OK, for example on Esc.
        /// </summary>
        public static Producto Elegir(IWin32Window dueno, string texto, bool consulta = false)
        {
            using (FormBuscar f = new FormBuscar(texto, consulta))
            {
                return f.ShowDialog(dueno) == DialogResult.OK ? f.Elegido : null;
            }
        }

        private FormBuscar(string texto, bool consulta)
            : base(consulta ? "Consultar precio" : "Buscar artículo", 820, 540)
        {
            _consulta = consulta;

            Controls.Add(Ui.Etiqueta(consulta ? "Escanee el artículo o escriba parte del nombre:"
                : "Escriba parte del nombre o código (varias palabras sirven):", 12, 10, Tema.Negrita, Tema.Azul));
            _txt = Ui.Caja(12, 34, 796, Tema.Captura);
            _txt.Text = texto;
            Controls.Add(_txt);

            // In consult mode the grid is 300 high, so it ends at 378, just above the detail label
            // at 386.
            _grid = new DataGridView { Left = 12, Top = 78, Width = 796, Height = consulta ? 300 : 390 };
            Ui.EstiloGrid(_grid, "No hay nada que mostrar");
            _grid.Columns.Add(Ui.Columna("codigo", "Código", 22));
            _grid.Columns.Add(Ui.Columna("descripcion", "Descripción", 50));
            _grid.Columns.Add(Ui.Columna("precio", "Precio", 14, true));
            _grid.Columns.Add(Ui.Columna("existencia", "Existencia", 14, true));
            Controls.Add(_grid);

            _detalle = new Label
            {
                Left = 12, Top = 386, Width = 796, Height = 100,
                Font = Tema.Mediana, ForeColor = Tema.Azul, Visible = consulta
            };
            Controls.Add(_detalle);

            Controls.Add(Ui.Etiqueta(consulta
                    ? "Enter = vender   ·   Esc = solo consultar / salir"
                    : "↑↓ = moverse   ·   Enter = vender   ·   Esc = salir",
                12, ClientSize.Height - 34, Tema.Negrita, Tema.Humo));

            // Debounce: each keystroke restarts the timer, so the list is refilled only after 250
            // ms without typing.
            _demora.Tick += delegate { _demora.Stop(); Llenar(); };
            _txt.TextChanged += delegate { _demora.Stop(); _demora.Start(); };
            _txt.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Arrow keys move the grid selection while focus stays in the text box, so the
                // operator can keep typing.
                if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)
                {
                    e.SuppressKeyPress = true;
                    if (_grid.Rows.Count == 0) return;
                    // With no current row the move starts at row 0; otherwise Down from row 3
                    // gives 4, and the clamp keeps Up on row 0 at 0 and Down on the last row where
                    // it is.
                    int dest = _grid.CurrentRow == null ? 0 : _grid.CurrentRow.Index + (e.KeyCode == Keys.Down ? 1 : -1);
                    dest = Math.Max(0, Math.Min(_grid.Rows.Count - 1, dest));
                    // Setting CurrentCell on the description column also moves CurrentRow, which
                    // Aceptar reads.
                    _grid.CurrentCell = _grid.Rows[dest].Cells[1];
                }
                else if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    EnterEnTexto();
                }
            };
            _grid.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Aceptar(); }
            };
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0) Aceptar();
            };
            _grid.SelectionChanged += delegate { MostrarDetalle(); };

            // Puts the caret after the prefilled text and fills the list at once instead of
            // waiting for the timer.
            Shown += delegate { _txt.Focus(); _txt.SelectionStart = _txt.Text.Length; Llenar(); };
            // The timer is a field and is not in Controls, so it is disposed here when the form
            // closes.
            FormClosed += delegate { _demora.Dispose(); };
        }

        /// <summary>Lo que hay que hacer cuando el operador pulsa Enter (en vender o consultar).</summary>
        private void EnterEnTexto()
        {
            // Stops a pending refill so the timer cannot repaint over the result of this Enter.
            _demora.Stop();
            string txt = _txt.Text.Trim();

            // Segundo Enter en consulta con el mismo código: acepta el artículo.
            if (_consulta && txt != "" && txt == _ultimoConsultado && _grid.Rows.Count > 0)
            {
                Aceptar();
                return;
            }

            // An exact code match wins over the name search, so a scanned barcode shows only that
            // product.
            Producto exacto = ProductoRepo.PorCodigo(txt);
            if (exacto != null)
            {
                _datos = new List<Producto> { exacto };
                Pintar();
                if (_consulta)
                {
                    _ultimoConsultado = txt;
                    _txt.SelectAll(); // Listo para escanear el siguiente artículo.
                }
                else
                {
                    // In sell mode an exact code closes the dialog at once with that product.
                    Elegido = exacto;
                    DialogResult = DialogResult.OK;
                }
                return;
            }

            // Código que no existe, o un nombre: lo manda el filtro de escritura. Si la lista ya
            // es la de este texto no se vuelve a llenar, para no perder la fila elegida con ↑↓.
            if (txt != _filtrado) Llenar();
            // In sell mode Enter on a name takes the highlighted row (the first one of a fresh
            // list). In consult mode it only marks the text, so a second Enter accepts.
            if (_consulta)
            {
                _ultimoConsultado = txt;
                _txt.SelectAll();
            }
            else if (_grid.Rows.Count > 0)
            {
                Aceptar();
            }
        }

        /// <summary>
        /// Same order as the grid rows, so the index of the current row is the index into this
        /// list.
        /// </summary>
        private List<Producto> _datos = new List<Producto>();
        private string _filtrado;   // el texto con el que se llenó la lista

        /// <summary>
        /// Its Tick handler is attached in the constructor.
        /// </summary>
        private readonly Timer _demora = new Timer { Interval = 250 };

        private void Llenar()
        {
            try
            {
                // Recorded before the query so EnterEnTexto can tell whether the list on screen
                // already matches the text.
                _filtrado = _txt.Text.Trim();
                // Empty text passes 200 as the last argument; any filter text passes 500.
                _datos = _txt.Text.Trim() == ""
                    ? ProductoRepo.Buscar("", false, 200)
                    : ProductoRepo.Buscar(_txt.Text.Trim(), false, 500);
                Pintar();
            }
            catch (Exception ex)
            {
                // The error is shown and the dialog stays open.
                Ui.Error(ex, "Búsqueda");
            }
        }

        private void Pintar()
        {
            _grid.Rows.Clear();
            foreach (Producto p in _datos)
            {
                // Bulk items get a "(kg)" suffix, and products without inventory show "-" as
                // stock.
                _grid.Rows.Add(p.Codigo, p.Descripcion + (p.Granel ? "  (kg)" : ""),
                    Fmt.Dinero(p.Precio), p.UsaInventario ? Fmt.Dec(p.Existencia) : "-");
            }
            // Selects the first row so Enter takes the top match; this also fires
            // SelectionChanged.
            if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[0].Cells[1];
            // Called directly so the detail is cleared when the list is empty and no selection
            // event fires.
            MostrarDetalle();
        }

        private void MostrarDetalle()
        {
            // The detail label is visible only in consult mode, so sell mode skips the work.
            if (!_consulta) return;
            // The index check keeps the grid and _datos in step while rows are being cleared and
            // re-added.
            if (_grid.CurrentRow == null || _grid.CurrentRow.Index >= _datos.Count)
            {
                _detalle.Text = "";
                return;
            }
            Producto p = _datos[_grid.CurrentRow.Index];
            string unidad = p.Granel ? " kg" : " pz";
            _detalle.Text = p.Descripcion
                + "\nMenudeo: " + Fmt.Dinero(p.Precio) + (p.Granel ? " /kg" : "")
                + (p.PrecioMedio > 0 && p.MedioDesde > 0 ? "   Medio: " + Fmt.Dinero(p.PrecioMedio) + " (" + Fmt.Dec(p.MedioDesde) + unidad + "+)" : "")
                + (p.PrecioMayoreo > 0 && p.MayoreoDesde > 0 ? "   Mayoreo: " + Fmt.Dinero(p.PrecioMayoreo) + " (" + Fmt.Dec(p.MayoreoDesde) + unidad + "+)" : "");
        }

        private void Aceptar()
        {
            // With no current row or a stale index nothing is chosen and the dialog stays open.
            if (_grid.CurrentRow == null || _grid.CurrentRow.Index >= _datos.Count) return;
            Elegido = _datos[_grid.CurrentRow.Index];
            DialogResult = DialogResult.OK;
        }
    }
}
