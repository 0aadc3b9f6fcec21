/*
 * Captures incoming merchandise as a list of product lines and saves that list for a later
 * shipment. Agregar, the Excel import and Sumar all feed the static list _lista, and lines for the
 * same product are merged by adding their quantities. Pintar rebuilds the grid from the list after
 * every change. Guardar passes the lines to Envios.RegistrarMercancia and empties the list only if
 * that call succeeds. Because the list is static, every instance of the control shares the same
 * pending lines, and other code can read or discard them through SinGuardar and Olvidar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    /// <summary>
    /// Mercancía que llega a la tienda:  código + cantidad (+ costo opcional) y se
    /// SUMA a lo que haya.
    /// </summary>
    public class SeccionMercancia : UserControl
    {
        readonly TextBox _codigo;
        readonly TextBox _cantidad;
        readonly TextBox _costo;
        readonly TextBox _referencia;
        readonly DataGridView _grid;
        readonly Label _total;

        // Los renglones capturados se recuerdan mientras dure la sesión del programa:
        // no se pierden si la factura tarda en llegar o si se cambió de sección.
        static readonly List<Renglon> _lista = new List<Renglon>();
        /// <summary>
        /// Hay is the store stock read when the product first enters the list. Later merges into
        /// the same line do not refresh it, and a null Hay shows as an empty cell.
        /// </summary>
        class Renglon { public Producto P; public decimal Cantidad; public decimal? Costo; public decimal? Hay; }

        /// <summary>
        /// Counts the product lines not yet saved, not the units. It stays above zero until Guardar
        /// succeeds or Olvidar is called.
        /// </summary>
        public static int SinGuardar => _lista.Count;
        public static void Olvidar() { _lista.Clear(); }

        public SeccionMercancia()
        {
            BackColor = Tema.Crema;

            _grid = AdminUtil.Grid();
            _grid.Columns.Add(Ui.Columna("codigo", "Código", 18));
            _grid.Columns.Add(Ui.Columna("descripcion", "Producto", 40));
            _grid.Columns.Add(Ui.Columna("hay", "Había en tienda", 14, derecha: true));
            _grid.Columns.Add(Ui.Columna("cantidad", "Cantidad", 14, derecha: true));
            _grid.Columns.Add(Ui.Columna("costo", "Costo nuevo", 14, derecha: true));
            // Delete removes the selected line and marks the key as handled, so the grid does not
            // act on it as well.
            _grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) { Quitar(); e.Handled = true; } };
            Controls.Add(_grid);

            var bot = new Panel { Dock = DockStyle.Bottom, Height = 56 };
            bot.Controls.Add(Ui.Etiqueta("Factura / proveedor:", 10, 18));
            _referencia = Ui.Caja(170, 14, 230);
            bot.Controls.Add(_referencia);
            bot.Controls.Add(Ui.Boton("Quitar (Supr)", 410, 10, 120, 38, (s, e) => Quitar()));
            bot.Controls.Add(Ui.Boton("Guardar para el envío", 538, 10, 210, 38, (s, e) => Guardar(), true));
            _total = Ui.Etiqueta("", 758, 18, Tema.Negrita);
            bot.Controls.Add(_total);
            Controls.Add(bot);

            var captura = new Panel { Dock = DockStyle.Top, Height = 92 };
            captura.Controls.Add(Ui.Etiqueta("Código:", 10, 10, Tema.Negrita));
            _codigo = Ui.Caja(10, 32, 220, Tema.Mediana);
            captura.Controls.Add(_codigo);
            captura.Controls.Add(Ui.Etiqueta("Cantidad:", 240, 10, Tema.Negrita));
            _cantidad = Ui.Caja(240, 32, 100, Tema.Mediana);
            _cantidad.TextAlign = HorizontalAlignment.Right;
            _cantidad.Text = "1";
            captura.Controls.Add(_cantidad);
            captura.Controls.Add(Ui.Etiqueta("Costo nuevo (opcional):", 350, 10));
            _costo = Ui.Caja(350, 32, 120, Tema.Mediana);
            _costo.TextAlign = HorizontalAlignment.Right;
            captura.Controls.Add(_costo);
            captura.Controls.Add(Ui.Boton("Agregar (Enter)", 480, 30, 130, 34, (s, e) => Agregar(), true));
            captura.Controls.Add(Ui.Boton("Buscar (Ctrl+B)", 616, 30, 130, 34, (s, e) => Buscar()));
            captura.Controls.Add(Ui.Boton("Cargar Excel…", 752, 30, 130, 34, (s, e) => Excel()));
            captura.Controls.Add(Ui.Etiqueta("En la tienda se SUMA a lo que haya. Para corregir o dar salida, escriba la cantidad con signo menos.", 10, 70, null, Tema.Humo));
            Controls.Add(captura);

            // Paints at construction so a new instance shows lines captured earlier in the session
            // through the shared static list.
            Pintar();

            // With Enter in Código the focus moves to Cantidad. Enter in Cantidad or Costo then
            // adds the line, so a full entry needs no mouse.
            _codigo.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; _cantidad.Focus(); _cantidad.SelectAll(); }
                else if (e.KeyData == (Keys.Control | Keys.B)) { e.SuppressKeyPress = true; Buscar(); }
            };
            _cantidad.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Agregar(); } };
            _costo.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Agregar(); } };
        }

        void Buscar()
        {
            var p = FormElegirProducto.Pedir(FindForm(), "");
            if (p != null) { _codigo.Text = p.Codigo; _cantidad.Focus(); _cantidad.SelectAll(); }
        }

        /// <summary>Agrega el producto del código (o lo busca). Si ya está en la lista, le suma.</summary>
        void Agregar()
        {
            if (_codigo.Text.Trim() == "") { _codigo.Focus(); return; }
            // The typed text goes to FormElegirProducto.Pedir, and a null result means no product
            // was chosen. In that case the code is selected so it can be retyped.
            Producto p = FormElegirProducto.Pedir(FindForm(), _codigo.Text);
            if (p == null) { _codigo.Focus(); _codigo.SelectAll(); return; }
            if (!p.UsaInventario) { Ui.Aviso("\"" + p.Descripcion + "\" no controla existencia.\nActívelo en el producto si quiere llevar inventario.", "VentaFácil"); return; }
            decimal cant;
            // Zero is rejected, but negative quantities are allowed, because a negative line
            // records a correction or removal of stock.
            if (!Fmt.TryDec(_cantidad.Text, out cant) || cant == 0m) { Ui.Aviso("Cantidad inválida.", "VentaFácil"); _cantidad.Focus(); _cantidad.SelectAll(); return; }
            decimal? costo = null;
            // A blank cost means no new cost. Any non-blank value must parse and be zero or more.
            if (_costo.Text.Trim() != "")
            {
                decimal c;
                if (!Fmt.TryDec(_costo.Text, out c) || c < 0) { Ui.Aviso("Costo inválido.", "VentaFácil"); _costo.Focus(); return; }
                costo = c;
            }
            Sumar(p, cant, costo);
            Pintar();
            // The fields are reset only after a line is accepted. Quantity goes back to 1 so the
            // next scan can be added with Enter at once.
            _codigo.Text = "";
            _cantidad.Text = "1";
            _costo.Text = "";
            _codigo.Focus();
        }

        /// <summary>
        /// Lines are merged by product Id. For example, +5 then -2 of the same product leaves a
        /// single line of 3. A merge replaces the cost only when a new cost is given, and
        /// quantities that cancel to 0 leave a line that stays in the list.
        /// </summary>
        void Sumar(Producto p, decimal cant, decimal? costo)
        {
            Renglon r = _lista.FirstOrDefault(x => x.P.Id == p.Id);
            if (r != null)
            {
                r.Cantidad += cant;
                if (costo != null) r.Costo = costo;
            }
            else _lista.Add(new Renglon { P = p, Cantidad = cant, Costo = costo, Hay = ReporteTienda.Existencia(p.Id) });
        }

        void Quitar()
        {
            if (_grid.CurrentRow == null) return;
            // Uses the line stored in the row's Tag by Pintar, so the grid row and the list entry
            // must stay linked.
            _lista.Remove(_grid.CurrentRow.Tag as Renglon);
            Pintar();
        }

        void Pintar()
        {
            // The grid is cleared and rebuilt from _lista on every call, which keeps the displayed
            // order equal to the list order.
            _grid.Rows.Clear();
            foreach (var r in _lista)
            {
                int i = _grid.Rows.Add(r.P.Codigo, r.P.Descripcion,
                    r.Hay != null ? Fmt.Dec(r.Hay.Value) : "",
                    (r.Cantidad > 0 ? "+" : "") + Fmt.Cant(r.Cantidad, r.P.Granel),
                    r.Costo != null ? Fmt.Dinero(r.Costo.Value) : "");
                _grid.Rows[i].Tag = r;
                if (r.Cantidad < 0) _grid.Rows[i].DefaultCellStyle.ForeColor = Tema.Rojo;
            }
            _total.Text = _lista.Count + " productos";
        }

        // ---------------------------------------------------------------- Excel
        void Excel()
        {
            string ruta = null;
            using (var d = new OpenFileDialog { Title = "Excel con las columnas CÓDIGO y CANTIDAD (COSTO es opcional)", Filter = "Excel o CSV|*.xlsx;*.csv" })
                if (d.ShowDialog(FindForm()) == DialogResult.OK) ruta = d.FileName;
            if (ruta == null) return;
            try
            {
                DataTable t = TablaArchivo.Leer(ruta);
                // Column lookup is by header name. The quantity column also matches three other
                // headers, and the cost column is optional (-1 when missing).
                int colCodigo = Col(t, "codigo"), colCantidad = Col(t, "cantidad", "entra", "entrada", "piezas"), colCosto = Col(t, "costo");
                if (colCodigo < 0 || colCantidad < 0) { Ui.Aviso("El archivo debe tener las columnas CÓDIGO y CANTIDAD.", "VentaFácil"); return; }
                int n = 0; var malos = new List<string>();
                foreach (DataRow r in t.Rows)
                {
                    // A code cell read as a double is rounded and written without decimals, so
                    // 7501234.0 becomes "7501234" and matches a text code.
                    string cod = r[colCodigo] is double ? Math.Round((double)r[colCodigo]).ToString("0", Fmt.Inv) : Convert.ToString(r[colCodigo], Fmt.Inv).Trim();
                    // A row with a blank code or a blank quantity is skipped without counting as
                    // an error.
                    if (cod == "" || Convert.ToString(r[colCantidad], Fmt.Inv).Trim() == "") continue;
                    Producto p = ProductoRepo.PorCodigo(cod);
                    // Rejected rows are collected with their reason and do not stop the import.
                    if (p == null) { malos.Add(cod + " (no existe)"); continue; }
                    if (!p.UsaInventario) { malos.Add(cod + " (no controla existencia)"); continue; }
                    decimal cant;
                    if (!Num(r[colCantidad], out cant) || cant == 0m) { malos.Add(cod + " (cantidad)"); continue; }
                    decimal? costo = null;
                    if (colCosto >= 0 && Convert.ToString(r[colCosto], Fmt.Inv).Trim() != "")
                    {
                        decimal c;
                        if (!Num(r[colCosto], out c) || c < 0) { malos.Add(cod + " (costo)"); continue; }
                        costo = c;
                    }
                    // Imported rows merge with lines already in the list, just like manual entry.
                    // Rows summed before an exception is caught stay in the list.
                    Sumar(p, cant, costo);
                    n++;
                }
                Pintar();
                // The message lists at most the first 15 rejected codes and adds "…" when there
                // are more.
                Ui.Info(n + " renglones cargados. Revíselos y presione «Guardar para el envío»."
                    + (malos.Count == 0 ? "" : "\n\nNo se cargaron " + malos.Count + ":\n" + string.Join(", ", malos.Take(15).ToArray()) + (malos.Count > 15 ? "…" : "")), "VentaFácil");
            }
            catch (Exception ex) { Ui.Error(ex, "Cargar Excel"); }
        }

        /// <summary>La cantidad puede venir como 5, "5", 5.5 o con signo: -3.</summary>
        static bool Num(object o, out decimal v)
        {
            // Double cells are converted with Dinero.Leer. Any other cell is turned into text and
            // parsed.
            if (o is double) { v = Dinero.Leer(o); return true; }
            return Fmt.TryDec(Convert.ToString(o, Fmt.Inv), out v);
        }

        /// <summary>
        /// Returns the index of the first column whose header, after EldatroMapeo.Norm, equals one
        /// of the given names, or -1 if none matches.
        /// </summary>
        static int Col(DataTable t, params string[] nombres)
        {
            for (int i = 0; i < t.Columns.Count; i++)
                if (nombres.Contains(EldatroMapeo.Norm(t.Columns[i].ColumnName))) return i;
            return -1;
        }

        // ---------------------------------------------------------------- guardar
        /// <summary>Guarda la lista para el próximo envío.</summary>
        bool GuardarLista(List<Renglon> renglones)
        {
            try
            {
                // Each line becomes a RenglonMercancia with product Id, quantity and optional
                // cost. The trimmed invoice or supplier text is sent with all of them.
                Envios.RegistrarMercancia(renglones.Select(r => new RenglonMercancia { ProductoId = r.P.Id, Cantidad = r.Cantidad, Costo = r.Costo }).ToList(), _referencia.Text.Trim());
                return true;
            }
            catch (Exception ex) { Ui.Error(ex, "No se guardó la mercancía"); return false; }
        }

        void Guardar()
        {
            if (_lista.Count == 0) { Ui.Aviso("No hay productos capturados.", "VentaFácil"); return; }
            // If the save fails, the method stops here, so the list, the reference and the grid
            // stay intact for another attempt.
            if (!GuardarLista(_lista)) return;
            Ui.Info(_lista.Count + " productos guardados para el próximo envío."
                + "\n\nCuando termine, vaya a «Envíos» (Ctrl+F2) y presione «Crear envío».", "VentaFácil");
            // Clearing the list here also resets SinGuardar to zero.
            _lista.Clear();
            _referencia.Text = "";
            Pintar();
            _codigo.Focus();
        }
    }
}
