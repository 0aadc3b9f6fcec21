/*
 * Shows a product administration screen: a search bar, a product grid, and a bottom bar with edit
 * buttons and import/export menus. Typing in the search box restarts a 300 ms timer, and its tick
 * calls Cargar. Cargar queries ProductoRepo.Buscar with the text, the inactive flag and a limit of
 * 1000, then refills the grid. Each row's Tag holds its Producto, and Seleccionado reads that Tag
 * back for editing, deleting and label printing. After a dialog or import completes, the list is
 * reloaded, and Nuevo and Modificar then reselect the edited product by Id.
 */
namespace VentaFacil.Forms.Admin
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.Windows.Forms;
    using VentaFacil.Core;
    using VentaFacil.Data;
    using VentaFacil.UI;

    /// <summary>Administración de productos: buscar, agregar, modificar,
    /// eliminar, importar y exportar.</summary>
    public class SeccionProductos : UserControl
    {
        readonly TextBox _buscar;
        readonly CheckBox _inactivos;
        readonly DataGridView _grid;
        readonly Label _conteo;
        /// <summary>
        /// Debounce timer for the search box; 300 ms of no typing must pass before a query runs.
        /// </summary>
        readonly Timer _timer = new Timer { Interval = 300 };
        /// <summary>
        /// Holds the last search result; each Cargar replaces it completely.
        /// </summary>
        List<Producto> _lista = new List<Producto>();

        public SeccionProductos()
        {
            BackColor = Tema.Crema;

            _grid = AdminUtil.Grid();
            _grid.Columns.Add(Ui.Columna("codigo", "Código", 8));
            _grid.Columns.Add(Ui.Columna("barras", "Cód. barras", 18));
            _grid.Columns.Add(Ui.Columna("descripcion", "Producto", 40));
            _grid.Columns.Add(Ui.Columna("proveedor", "Proveedor", 17));
            _grid.Columns.Add(Ui.Columna("costo", "Costo", 10, true));
            _grid.Columns.Add(Ui.Columna("mayoreo", "Mayoreo", 18, true));
            _grid.Columns.Add(Ui.Columna("medio", "Med. may.", 18, true));
            _grid.Columns.Add(Ui.Columna("precio", "Menudeo", 10, true));
            _grid.Columns.Add(Ui.Columna("existencia", "Stock", 8, true));
            _grid.Columns.Add(Ui.Columna("minimo", "Mín.", 7, true));
            // When Envios.EsOficina is true, the stock column stays hidden for the whole life of
            // the control.
            if (Envios.EsOficina) _grid.Columns["existencia"].Visible = false;
            // RowIndex is -1 for the column header, so double-clicking a header does not open the
            // editor.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Modificar(); };
            _grid.KeyDown += (s, e) =>
            {
                // Enter opens the editor for the current row, and the key press is suppressed so
                // it is not handled further.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Modificar(); }
            };
            // Con ventana chica, se ocultan proveedor y minimo para que
            // no se corten los precios.
            SizeChanged += (s, e) =>
            {
                // The threshold is 1150 pixels: a width of 1000 hides proveedor and minimo, and
                // 1200 shows them again.
                bool ancho = Width >= 1150;
                // Widths of 200 or less are ignored so a minimized or not-yet-laid-out control
                // does not hide columns; only proveedor's state is compared, so minimo always
                // follows it.
                if (Width > 200 && _grid.Columns["proveedor"].Visible != ancho)
                {
                    _grid.Columns["proveedor"].Visible = ancho;
                    _grid.Columns["minimo"].Visible = ancho;
                }
            };
            Controls.Add(_grid);

            // Busqueda arriba.
            Panel arriba = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Tema.Crema };
            arriba.Controls.Add(Ui.Etiqueta("Buscar:", 12, 15, Tema.Negrita));
            _buscar = Ui.Caja(84, 9, 320, Tema.Mediana);
            arriba.Controls.Add(_buscar);
            _inactivos = new CheckBox
            {
                Text = "Ver desactivados",
                Left = 424,
                Top = 13,
                AutoSize = true,
                Font = Tema.Normal
            };
            arriba.Controls.Add(_inactivos);
            // Stays empty until the first Cargar fills in the count.
            _conteo = Ui.Etiqueta("", 600, 15, null, Tema.Humo);
            arriba.Controls.Add(_conteo);
            Controls.Add(arriba);

            // Botones abajo.
            FlowLayoutPanel bot = AdminUtil.Barra();
            bot.Controls.Add(AdminUtil.BotonBarra("Nuevo", (s, e) => Nuevo(), 100, true));
            bot.Controls.Add(AdminUtil.BotonBarra("Modificar", (s, e) => Modificar(), 100));
            bot.Controls.Add(AdminUtil.BotonBarra("Eliminar", (s, e) => Eliminar(), 100));
            bot.Controls.Add(AdminUtil.Separador());
            bot.Controls.Add(AdminUtil.BotonBarra("Imprimir etiqueta", (s, e) =>
            {
                Producto p = Seleccionado();
                if (p == null) { Ui.Aviso("Elija un producto de la lista."); return; }
                FormVistaEtiqueta.Mostrar(p);
            }, 90));
            bot.Controls.Add(AdminUtil.Separador());
            bot.Controls.Add(AdminUtil.BotonMenu("Importar",
                AdminUtil.Opcion("Lista de costos de la semillera (Excel)…",
                    () => { if (ExcelSemillera.Importar(FindForm())) Cargar(); }),
                AdminUtil.Opcion("Archivo CSV…", Importar),
                AdminUtil.Opcion("Eldatro: SQL Server, respaldo .BK o Excel…", ImportarEldatro)));
            bot.Controls.Add(AdminUtil.BotonMenu("Exportar",
                AdminUtil.Opcion("Lista de costos (Excel)…", () => ExcelSemillera.ExportarLista(FindForm())),
                AdminUtil.Opcion("Archivo CSV…", Exportar)));
            Controls.Add(bot);

            // La busqueda se aplica con una breve pausa, para que escribir
            // no dispare una consulta por cada letra.
            _timer.Tick += (s, e) => { _timer.Stop(); Cargar(); };
            _buscar.TextChanged += (s, e) =>
            {
                // Stop followed by Start restarts the countdown: four letters typed 100 ms apart
                // cause one load, 300 ms after the last letter.
                _timer.Stop();
                _timer.Start();
            };
            _buscar.KeyDown += (s, e) =>
            {
                // Down or Enter skips the wait: the pending tick is cancelled, results load at
                // once and focus moves to the grid.
                if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    _timer.Stop();
                    Cargar();
                    _grid.Focus();
                }
            };
            // Toggling inactive products reloads immediately without the debounce.
            _inactivos.CheckedChanged += (s, e) => Cargar();
            Load += (s, e) => { Cargar(); _buscar.Focus(); };
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+N, Ctrl+M and Ctrl+E work from any child control; returning true consumes the
            // key so the focused control does not receive it.
            switch (keyData)
            {
                case Keys.Control | Keys.N: Nuevo(); return true;
                case Keys.Control | Keys.M: Modificar(); return true;
                case Keys.Control | Keys.E: Eliminar(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        protected override void Dispose(bool disposing)
        {
            // The timer is not in Controls, so it has to be disposed here explicitly.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }

        void Cargar()
        {
            try
            {
                // At most 1000 products come back; the count label below relies on this limit.
                _lista = ProductoRepo.Buscar(_buscar.Text, _inactivos.Checked, 1000);
                _grid.Rows.Clear();
                foreach (Producto p in _lista)
                {
                    // Sufijo de venta a granel en presentacion.
                    string suf = p.Granel ? "kg" : "pz";
                    // Values follow the column order. A tier cell shows the formatted price, ≥,
                    // the formatted threshold and the unit; a tier price of zero or less leaves
                    // the cell empty. Products without inventory show "-" as stock and a blank
                    // minimum.
                    int i = _grid.Rows.Add(p.Codigo, p.Codigo2,
                        p.Descripcion + (p.Granel ? "" : "  (pz)"), p.Proveedor,
                        Fmt.Dinero(p.Costo),
                        p.PrecioMayoreo > 0 ? Fmt.Dinero(p.PrecioMayoreo) + " \u2265" + Fmt.Dec(p.MayoreoDesde) + suf : "",
                        p.PrecioMedio > 0 ? Fmt.Dinero(p.PrecioMedio) + " \u2265" + Fmt.Dec(p.MedioDesde) + suf : "",
                        Fmt.Dinero(p.Precio),
                        !p.UsaInventario ? "-" : Fmt.Dec(p.Existencia),
                        !p.UsaInventario ? "" : Fmt.Dec(p.Minimo));
                    // The row keeps its Producto so Seleccionado and Seleccionar can map rows back
                    // to products.
                    _grid.Rows[i].Tag = p;
                    // Inactive rows are greyed entirely and skip the stock check; otherwise stock
                    // at or below the minimum turns red, e.g. existence 3 with minimum 3.
                    if (!p.Activo)
                        _grid.Rows[i].DefaultCellStyle.ForeColor = Tema.Humo;
                    else if (p.UsaInventario && p.Existencia <= p.Minimo)
                        _grid.Rows[i].Cells["existencia"].Style.ForeColor = Tema.Rojo;
                }
                // Reaching exactly 1000 means the result was probably cut off by the limit, so the
                // label asks for a narrower search.
                _conteo.Text = _lista.Count >= 1000
                    ? "Mostrando los primeros 1000; escriba para filtrar."
                    : _lista.Count + " productos";
            }
            catch (Exception ex) { Ui.Error(ex, "Cargar productos"); }
        }
        /// <summary>
        /// Reloads after the dialog closes, whatever it returned.
        /// </summary>
        public void ImportarEldatro()
        {
            using (FormImportarEldatro f = new FormImportarEldatro())
                f.ShowDialog(FindForm());
            Cargar();
        }

        Producto Seleccionado()
        {
            // CurrentRow is null when the grid is empty, so callers must handle null.
            if (_grid.CurrentRow == null) return null;
            return _grid.CurrentRow.Tag as Producto;
        }
        void Nuevo()
        {
            // Passing null opens the form for a new product.
            using (FormProducto f = new FormProducto(null))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    Cargar();
                    // Selection uses the saved Id; if the new product is filtered out or beyond
                    // the first 1000, nothing gets selected.
                    Seleccionar(f.Producto.Id);
                }
            }
        }
        void Modificar()
        {
            Producto p = Seleccionado();
            if (p == null) return;
            // Rereads the product from the repository instead of editing the row's cached copy; if
            // the read fails, the editor is not opened.
            try { p = ProductoRepo.Obtener(p.Id); } catch (Exception ex) { Ui.Error(ex, "Leer producto"); return; }
            using (FormProducto f = new FormProducto(p))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    Cargar();
                    Seleccionar(p.Id);
                }
            }
        }
        void Seleccionar(long id)
        {
            foreach (DataGridViewRow r in _grid.Rows)
            {
                Producto p = r.Tag as Producto;
                // Setting CurrentCell moves the selection and scrolls to the row; the first
                // matching Id wins.
                if (p != null && p.Id == id) { _grid.CurrentCell = r.Cells[0]; break; }
            }
            _grid.Focus();
        }
        void Eliminar()
        {
            Producto p = Seleccionado();
            if (p == null) return;
            // The message warns the user, but whether the product is deleted or only deactivated
            // is decided by ProductoRepo.Eliminar.
            if (!Ui.Confirmar("¿Eliminar el producto?\n\n" + p.Codigo + "  " + p.Descripcion +
                "\n\nSi ya tiene ventas, solo se desactivará."))
                return;
            // The list reloads only if the deletion did not throw.
            try { ProductoRepo.Eliminar(p.Id); Cargar(); }
            catch (Exception ex) { Ui.Error(ex, "Eliminar producto"); }
        }
        void Importar()
        {
            using (OpenFileDialog f = new OpenFileDialog
            {
                Filter = "Archivo CSV|*.csv;*.txt|Todos|*.*",
                Title = "Importar productos"
            })
            {
                // No owner is passed, so the dialog is not tied to the admin form.
                if (f.ShowDialog() != DialogResult.OK) return;
                // The columns listed here are the same ones Exportar writes.
                if (!Ui.Confirmar("Se importarán los productos del archivo.\n\n" +
                    "Columnas: codigo, descripcion, departamento, precio, costo, existencia, minimo, granel, codigo2\n\n" +
                    "Los productos con código existente se actualizarán (incluida su existencia, si viene en el archivo).\n\n¿Continuar?"))
                    return;
                try
                {
                    // The wait cursor is reset on both the success path and the error path.
                    Cursor = Cursors.WaitCursor;
                    ImportarCsv.Resultado r = ImportarCsv.Importar(f.FileName,
                        Sesion.Usuario != null ? Sesion.Usuario.Id : 0);
                    Cursor = Cursors.Default;
                    string msg = "Importación terminada.\n\nNuevos: " + r.Nuevos + "\nActualizados: " + r.Actualizados +
                                 "\nCon error: " + r.Errores.Count;
                    if (r.Errores.Count > 0)
                    {
                        msg += "\n\nPrimeros errores:\n";
                        // At most the first 10 error messages are shown; the total count is
                        // already in the summary.
                        for (int i = 0; i < Math.Min(10, r.Errores.Count); i++) msg += r.Errores[i] + "\n";
                    }
                    Ui.Info(msg);
                    Cargar();
                }
                catch (Exception ex) { Cursor = Cursors.Default; Ui.Error(ex, "Importar productos (no se guardó nada)"); }
            }
        }
        void Exportar()
        {
            try
            {
                DataTable t = new DataTable();
                // Column names and order match the import format, so an exported file can be
                // imported again.
                foreach (string c in new[] { "codigo", "descripcion", "departamento", "precio", "costo",
                                             "existencia", "minimo", "granel", "codigo2" })
                    t.Columns.Add(c);
                // Exports the full catalog from AdminConsultas rather than the current search or
                // the 1000-row grid, skipping inactive products.
                foreach (Producto p in AdminConsultas.TodosLosProductos())
                {
                    if (!p.Activo) continue;
                    // Bulk products are written as "1" and all others as "0".
                    t.Rows.Add(p.Codigo, p.Descripcion, p.Departamento, Fmt.Dec(p.Precio), Fmt.Dec(p.Costo),
                        Fmt.Dec(p.Existencia), Fmt.Dec(p.Minimo), p.Granel ? "1" : "0", p.Codigo2);
                }
                AdminUtil.ExportarCsv(t, "productos");
            }
            catch (Exception ex) { Ui.Error(ex, "Exportar productos"); }
        }
    }
}
