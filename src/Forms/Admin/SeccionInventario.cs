/*
 * Builds the inventory screens of the admin area. Each public factory gives one panel the shared
 * cream background and normal font and returns it as a plain Control. The entry panel collects
 * scanned lines in memory and writes them all in one database transaction. The adjustment panel
 * sets a single product's stock to a counted value, and the counting panel hands spreadsheet
 * export and import to ConteoFisico. The kardex and report panels load a DataTable into a grid
 * that can be exported to Excel, and PanelReporte also reruns its query on demand and sums the
 * named money columns into a summary label.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    /// <summary>
    /// Entradas, conteo físico, ajustes, faltantes, kardex y valor del inventario.
    /// </summary>
    public static class SeccionInventario
    {
        /// <summary>
        /// Changes and returns the same control instance, so each factory below stays a single
        /// expression.
        /// </summary>
        private static Control Vista(Control c) { c.BackColor = Tema.Crema; c.Font = Tema.Normal; return c; }

        public static Control Entrada()
            => Vista(new PanelEntrada());

        public static Control Conteo()
            => Vista(new PanelConteo());

        public static Control Ajuste()
            => Vista(new PanelAjuste());

        /// <summary>
        /// No money columns are passed here, so the summary loop in Cargar never runs and the label
        /// shows only the row count.
        /// </summary>
        public static Control Faltantes()
            => Vista(new PanelReporte(() => AdminConsultas.BajosDeExistencia(), "faltantes"));

        public static Control Kardex()
            => Vista(new PanelKardex());

        /// <summary>
        /// Passes two money columns and leaves SoloSumar null, so the summary shows the row count
        /// plus a separate total for each column.
        /// </summary>
        public static Control Valor()
            => Vista(new PanelReporte(() => AdminConsultas.ValorInventario(), "valor_inventario",
                "ValorCosto", "ValorVenta"));

        /// <summary>Registra entradas por código: cantidad al llegar la mercancía, costo nuevo si cambió.</summary>
        private class PanelEntrada : UserControl
        {
            /// <summary>
            /// One pending entry line; a null Costo means the product keeps its current cost, both
            /// in the grid display and when the entry is applied.
            /// </summary>
            private class Renglon { public Producto P; public decimal Cantidad; public decimal? Costo; }

            private readonly TextBox _codigo, _cantidad, _costo, _referencia;
            private readonly DataGridView _grid;
            private readonly Label _total;
            /// <summary>
            /// The list is the source of truth: Pintar rebuilds the grid from it, and each grid
            /// row's Tag points back to its Renglon so Quitar can find it.
            /// </summary>
            private readonly List<Renglon> _lista = new List<Renglon>();

            public PanelEntrada()
            {
                var arriba = new Panel { Dock = DockStyle.Top, Height = 100 };
                arriba.Controls.Add(Ui.Etiqueta("Código:", 10, 10, Tema.Negrita));
                _codigo = Ui.Caja(10, 32, 220, Tema.Mediana);
                arriba.Controls.Add(_codigo);

                arriba.Controls.Add(Ui.Etiqueta("Cantidad:", 240, 10, Tema.Negrita));
                _cantidad = Ui.Caja(240, 32, 100, Tema.Mediana);
                _cantidad.TextAlign = HorizontalAlignment.Right;
                _cantidad.Text = "1";
                arriba.Controls.Add(_cantidad);

                arriba.Controls.Add(Ui.Etiqueta("Costo nuevo (opcional):", 350, 10));
                _costo = Ui.Caja(350, 32, 120, Tema.Mediana);
                _costo.TextAlign = HorizontalAlignment.Right;
                arriba.Controls.Add(_costo);

                arriba.Controls.Add(Ui.Boton("Agregar (Enter)", 486, 30, 150, 36, (s, e) => Agregar(), true));
                arriba.Controls.Add(Ui.Boton("Buscar (Ctrl+B)", 644, 30, 150, 36, (s, e) => Buscar()));

                arriba.Controls.Add(Ui.Etiqueta(
                    "Escanee el código, escriba la cantidad y presione Enter. Al terminar presione \"Aplicar entrada\".",
                    10, 74, null, Tema.Humo));
                Controls.Add(arriba);

                _grid = AdminUtil.Grid();
                _grid.Columns.Add(Ui.Columna("codigo", "Código", 18, false));
                _grid.Columns.Add(Ui.Columna("descripcion", "Descripción", 40, false));
                _grid.Columns.Add(Ui.Columna("existencia", "Existencia actual", 14, true));
                _grid.Columns.Add(Ui.Columna("cantidad", "Entra", 12, true));
                _grid.Columns.Add(Ui.Columna("costo", "Costo", 12, true));
                // Delete removes the selected line and marks the key handled so the grid does not
                // process it further.
                _grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) { Quitar(); e.Handled = true; } };

                var abajo = new Panel { Dock = DockStyle.Bottom, Height = 56 };
                abajo.Controls.Add(Ui.Etiqueta("Referencia (factura / proveedor):", 10, 18));
                _referencia = Ui.Caja(264, 14, 240);
                abajo.Controls.Add(_referencia);
                abajo.Controls.Add(Ui.Boton("Quitar (Supr)", 516, 8, 140, 40, (s, e) => Quitar()));
                var aplicar = Ui.Boton("Aplicar entrada", 664, 8, 160, 40, (s, e) => Aplicar(), true);
                abajo.Controls.Add(aplicar);
                _total = Ui.Etiqueta("", 840, 18, Tema.Negrita);
                abajo.Controls.Add(_total);

                Controls.Add(_grid);
                Controls.Add(abajo);
                // Bringing the grid to the front changes its z-order, which WinForms uses to
                // decide the order in which docked controls are laid out.
                _grid.BringToFront();

                _codigo.KeyDown += (s, e) =>
                {
                    // Enter in the code box only moves focus to the quantity box; a line is added
                    // only by Enter in the quantity or cost box, or by the Agregar button.
                    if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _cantidad.Focus(); _cantidad.SelectAll(); }
                    else if (e.KeyData == (Keys.B | Keys.Control)) { e.SuppressKeyPress = true; Buscar(); }
                };
                _cantidad.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Agregar(); } };
                _costo.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Agregar(); } };
            }

            private void Buscar()
            {
                // An empty search text opens the picker unfiltered; the chosen product only fills
                // the code box and is not added yet.
                var p = FormElegirProducto.Pedir(FindForm(), "");
                if (p != null) { _codigo.Text = p.Codigo; _cantidad.Focus(); _cantidad.SelectAll(); }
            }

            private void Agregar()
            {
                if (_codigo.Text.Trim() == "") { _codigo.Focus(); return; }
                // The typed code is resolved through the same picker; a null result returns focus
                // to the code box with its text selected for retyping.
                var p = FormElegirProducto.Pedir(FindForm(), _codigo.Text);
                if (p == null) { _codigo.Focus(); _codigo.SelectAll(); return; }
                if (!p.UsaInventario)
                {
                    Ui.Aviso("\"" + p.Descripcion + "\" no controla existencia.\nActívelo en el producto si quiere llevar inventario.", "VentaFácil");
                    return;
                }
                // The quantity must parse and be above zero. A blank cost stays null, while a
                // typed cost must parse and be zero or more.
                if (!Fmt.TryDec(_cantidad.Text, out decimal cant) || cant <= 0)
                {
                    Ui.Aviso("Cantidad inválida.", "VentaFácil"); _cantidad.Focus(); _cantidad.SelectAll(); return;
                }
                decimal? costo = null;
                if (_costo.Text.Trim() != "")
                {
                    if (!Fmt.TryDec(_costo.Text, out decimal c) || c < 0)
                    {
                        Ui.Aviso("Costo inválido.", "VentaFácil"); _costo.Focus(); return;
                    }
                    costo = c;
                }

                // Lines are merged by product Id. For example, scanning one product with 2 and
                // then 3 leaves a single line of 5; a later cost replaces the earlier one, but a
                // blank cost keeps it.
                var existente = _lista.FirstOrDefault(r => r.P.Id == p.Id);
                if (existente != null)
                {
                    existente.Cantidad += cant;
                    if (costo.HasValue) existente.Costo = costo;
                }
                else
                    _lista.Add(new Renglon { P = p, Cantidad = cant, Costo = costo });

                Pintar();
                // Inputs are reset to a blank code, quantity 1 and no cost, ready for the next
                // scan.
                _codigo.Text = "";
                _cantidad.Text = "1";
                _costo.Text = "";
                _codigo.Focus();
            }

            private void Quitar()
            {
                if (_grid.CurrentRow == null) return;
                // If the current row's Tag is not a Renglon, the cast yields null, nothing is
                // removed and the grid is simply redrawn.
                _lista.Remove(_grid.CurrentRow.Tag as Renglon);
                Pintar();
            }

            private void Pintar()
            {
                _grid.Rows.Clear();
                foreach (var r in _lista)
                {
                    // The stock column shows the stock read when the product was picked, without
                    // the pending quantity; the cost column shows the new cost, or the product's
                    // own cost if none was typed.
                    int i = _grid.Rows.Add(r.P.Codigo, r.P.Descripcion,
                        Fmt.Cant(r.P.Existencia, r.P.Granel), Fmt.Cant(r.Cantidad, r.P.Granel),
                        Fmt.Dinero(r.Costo ?? r.P.Costo));
                    _grid.Rows[i].Tag = r;
                }
                // Total is quantity times effective cost over all lines; for example, 5 at 12.50
                // and 2 at 30 give 122.50.
                _total.Text = _lista.Count + " productos · " + Fmt.Dinero(_lista.Sum(r => r.Cantidad * (r.Costo ?? r.P.Costo)));
            }

            private void Aplicar()
            {
                if (_lista.Count == 0)
                {
                    Ui.Aviso("No hay productos en la entrada.", "VentaFácil"); return;
                }
                if (!Ui.Confirmar("¿Aplicar la entrada de " + _lista.Count + " productos al inventario?", "VentaFácil"))
                    return;

                // A typed reference is prefixed with "Entrada: "; a blank one gives a generic
                // reason recorded with every stock move.
                string motivo = _referencia.Text.Trim() == "" ? "Entrada de mercancía" : "Entrada: " + _referencia.Text.Trim();
                // User id 0 is recorded when no session user is present.
                long usr = Sesion.Usuario != null ? Sesion.Usuario.Id : 0;
                try
                {
                    // Every stock move and cost update shares one connection and one transaction,
                    // and the commit comes only after all lines succeed, so an exception skips the
                    // commit.
                    using (var cn = Db.Abrir())
                    using (var tx = cn.BeginTransaction())
                    {
                        foreach (var r in _lista)
                        {
                            // Each line adds its quantity as an ENTRADA movement, tagged with the
                            // shared reason and the user.
                            ProductoRepo.MoverExistencia(cn, tx, r.P.Id, r.Cantidad, "ENTRADA", motivo, usr);
                            // The product's cost and its update time are written only when a new
                            // cost was typed for that line.
                            if (r.Costo.HasValue)
                                Db.Exec(cn, tx, "UPDATE productos SET costo=@p0, actualizado=@p1 WHERE id=@p2",
                                    r.Costo.Value, Db.Ahora(), r.P.Id);
                        }
                        tx.Commit();
                    }
                    Ui.Listo("Entrada aplicada");
                    // The list is cleared only after a successful commit, so after an error the
                    // lines stay on screen to be applied again.
                    _lista.Clear();
                    _referencia.Text = "";
                    Pintar();
                    _codigo.Focus();
                }
                catch (Exception ex) { Ui.Error(ex, "Aplicar entrada (no se guardó nada)"); }
            }
        }

        /// <summary>
        /// Conteo físico con Excel: se exporta la hoja de toda la tienda o de un proveedor, se
        /// cuenta en piso y se importa. Antes de afectar el inventario muestra las diferencias
        /// (faltantes con su valor, sobrantes, y las que se quedaron sin tocar por no traer
        /// cantidad o porque el producto no controla inventario). Cada ajuste queda anotado en
        /// el kardex del producto como "Conteo físico".
        /// </summary>
        private class PanelConteo : UserControl
        {
            /// <summary>
            /// Index 0 is the whole-store option; any other item is a group name passed to the
            /// export.
            /// </summary>
            private readonly ComboBox _grupo;

            public PanelConteo()
            {
                BackColor = Tema.Crema;

                Controls.Add(Ui.Etiqueta("Conteo de inventario con Excel", 16, 14, Tema.Mediana, Tema.Azul));

                Controls.Add(Ui.Etiqueta(
                    "1.  Genere la hoja de conteo (de todo, o de un solo proveedor/grupo para ir por partes):",
                    16, 62, Tema.Negrita));

                _grupo = new ComboBox
                {
                    Left = 40, Top = 96, Width = 320,
                    DropDownStyle = ComboBoxStyle.DropDownList, Font = Tema.Normal
                };
                _grupo.Items.Add("(Todos los productos)");
                // Groups come from applying ConteoFisico.Grupo to each product returned by
                // ProductosConteo, without duplicates and sorted; the list is read once, when the
                // panel is built.
                foreach (string g in ConteoFisico.ProductosConteo().Select(ConteoFisico.Grupo).Distinct()
                                                 .OrderBy(x => x))
                    _grupo.Items.Add(g);
                _grupo.SelectedIndex = 0;
                Controls.Add(_grupo);

                // Passing null asks for every product; otherwise the selected group's text
                // restricts the sheet.
                Controls.Add(Ui.Boton("Exportar hoja de conteo", 376, 92, 260, 40,
                    (s, e) => ConteoFisico.Exportar(FindForm(),
                        _grupo.SelectedIndex <= 0 ? null : _grupo.SelectedItem.ToString())));

                Controls.Add(Ui.Etiqueta(
                    "2.  Cuente en el negocio y escriba lo contado en la columna CONTADO. Lo que deje en blanco no se toca.",
                    16, 156, Tema.Negrita));

                Controls.Add(Ui.Etiqueta(
                    "3.  Importe el Excel: verá las diferencias (faltantes y sobrantes, con su valor) y solo entonces se aplican.",
                    16, 200, Tema.Negrita));

                // Import, the preview of differences and the final application are all left to
                // ConteoFisico.Importar.
                var importar = Ui.Boton("Importar conteo", 40, 240, 260, 48,
                    (s, e) => ConteoFisico.Importar(FindForm()));
                Tema.Pastilla(importar, true);
                Controls.Add(importar);

                Controls.Add(Ui.Etiqueta(
                    "Solo se cuentan los productos con control de existencia. Cada ajuste queda en el kardex del producto como \"Conteo físico\".",
                    16, 316, null, Tema.Humo));
                Controls.Add(Ui.Etiqueta(
                    "Consejo: cuente con el negocio cerrado, o genere la hoja por partes (un proveedor por vez).",
                    16, 342, null, Tema.Humo));
            }
        }

        /// <summary>
        /// Sets one product's stock to an absolute counted quantity, picked by code or through the
        /// search dialog.
        /// </summary>
        private class PanelAjuste : UserControl
        {
            private readonly TextBox _codigo, _contado, _motivo;
            private readonly Label _info;
            /// <summary>
            /// Product being adjusted; it is null until Elegir succeeds and is cleared again after
            /// each save.
            /// </summary>
            private Producto _p;

            public PanelAjuste()
            {
                Controls.Add(Ui.Etiqueta("1. Escanee o escriba el código (Ctrl+B para buscar):", 16, 16, Tema.Negrita));
                _codigo = Ui.Caja(16, 42, 260, Tema.Mediana);
                Controls.Add(_codigo);
                Controls.Add(Ui.Boton("Buscar (Ctrl+B)", 286, 38, 150, 38, (s, e) => Elegir("")));

                _info = Ui.Etiqueta("", 16, 86, Tema.Mediana, Tema.Azul);
                Controls.Add(_info);

                Controls.Add(Ui.Etiqueta("2. Existencia contada físicamente:", 16, 150, Tema.Negrita));
                _contado = Ui.Caja(16, 176, 160, Tema.Mediana);
                _contado.TextAlign = HorizontalAlignment.Right;
                Controls.Add(_contado);

                Controls.Add(Ui.Etiqueta("Motivo (opcional):", 16, 220));
                _motivo = Ui.Caja(16, 244, 380);
                Controls.Add(_motivo);

                var ok = Ui.Boton("Guardar ajuste", 16, 288, 180, 40, (s, e) => Guardar(), true);
                Controls.Add(ok);

                _codigo.KeyDown += (s, e) =>
                {
                    // Enter searches with the typed text; Ctrl+B opens the picker unfiltered.
                    if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Elegir(_codigo.Text); }
                    else if (e.KeyData == (Keys.B | Keys.Control)) { e.SuppressKeyPress = true; Elegir(""); }
                };
                _contado.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _motivo.Focus(); } };
                _motivo.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Guardar(); } };
            }

            private void Elegir(string texto)
            {
                // Cancelling the picker leaves any earlier selection and its info text as they
                // were.
                var p = FormElegirProducto.Pedir(FindForm(), texto);
                if (p == null) return;
                _p = p;
                _codigo.Text = p.Codigo;
                // A product without inventory control can still be selected, with a note shown,
                // but Guardar refuses to adjust it.
                _info.Text = p.Descripcion + "\nExistencia en sistema: " + Fmt.Cant(p.Existencia, p.Granel) +
                    (p.UsaInventario ? "" : "   (no controla inventario)");
                _contado.Text = "";
                _contado.Focus();
            }

            private void Guardar()
            {
                if (_p == null)
                {
                    Ui.Aviso("Primero elija el producto.", "VentaFácil"); _codigo.Focus(); return;
                }
                // The count must parse and be zero or more; zero is accepted and sets the stock to
                // nothing.
                if (!Fmt.TryDec(_contado.Text, out decimal cont) || cont < 0)
                {
                    Ui.Aviso("Escriba la cantidad contada.", "VentaFácil"); _contado.Focus(); return;
                }
                if (!_p.UsaInventario)
                {
                    Ui.Aviso("El producto no controla inventario.", "VentaFácil"); return;
                }
                try
                {
                    // The counted value is passed as the new stock, not as a difference. A blank
                    // reason becomes "Conteo físico".
                    ProductoRepo.AjustarExistencia(_p.Id, cont,
                        _motivo.Text.Trim() == "" ? "Conteo físico" : _motivo.Text.Trim(),
                        Sesion.Usuario != null ? Sesion.Usuario.Id : 0);
                    // "Antes" is the stock read when the product was picked. For example, 12 in
                    // the system and 9 counted shows Antes 12 and Ahora 9.
                    Ui.Info("Existencia ajustada: " + _p.Descripcion + "\nAntes: " + Fmt.Dec(_p.Existencia) +
                        "   Ahora: " + Fmt.Dec(cont), "VentaFácil");
                    // The selection is cleared, so the next adjustment requires picking a product
                    // again.
                    _p = null;
                    _info.Text = "";
                    _codigo.Text = "";
                    _contado.Text = "";
                    _motivo.Text = "";
                    _codigo.Focus();
                }
                catch (Exception ex) { Ui.Error(ex, "Ajustar existencia"); }
            }
        }

        private class PanelKardex : UserControl
        {
            private readonly DataGridView _grid;
            private readonly Label _titulo;
            /// <summary>
            /// The table stays null until a product is chosen, and each choice replaces it; the
            /// export button uses whatever it currently holds.
            /// </summary>
            private DataTable _dt;

            public PanelKardex()
            {
                _grid = AdminUtil.Grid();
                Controls.Add(_grid);

                var bar = new Panel { Dock = DockStyle.Top, Height = 54 };
                bar.Controls.Add(Ui.Boton("Elegir producto…", 10, 10, 160, 36, (s, e) => Elegir()));
                bar.Controls.Add(Ui.Boton("Exportar a Excel", 176, 10, 130, 36, (s, e) => ExcelSemillera.ExportarTabla(_dt, "kardex")));
                _titulo = Ui.Etiqueta("", 320, 18, Tema.Negrita, Tema.Azul);
                bar.Controls.Add(_titulo);
                Controls.Add(bar);
            }

            private void Elegir()
            {
                var p = FormElegirProducto.Pedir(FindForm(), "");
                if (p == null) return;
                try
                {
                    // The title is updated only after the query succeeds, so on an error the
                    // previous title and grid remain.
                    _dt = AdminConsultas.Kardex(p.Id);
                    AdminUtil.Mostrar(_grid, _dt);
                    _titulo.Text = p.Codigo + "  " + p.Descripcion + "   ·   Existencia: " + Fmt.Cant(p.Existencia, p.Granel);
                }
                catch (Exception ex) { Ui.Error(ex, "Kardex"); }
            }
        }
    }

    /// <summary>
    /// Tabla de solo lectura que se pregunta al cargar y se re-pregunta con "Actualizar".
    /// </summary>
    internal class PanelReporte : UserControl
    {
        /// <summary>
        /// The query runs again on every load and every press of "Actualizar".
        /// </summary>
        private readonly Func<DataTable> _consulta;
        private readonly string _nombre;
        /// <summary>
        /// Names of columns that are formatted as money and totalled in the summary.
        /// </summary>
        private readonly string[] _dinero;
        private readonly DataGridView _grid;
        private readonly Label _resumen;
        private DataTable _dt;

        /// <summary>Si se llena (p. ej. "VentaTotal"), el resumen muestra su suma. Si no, suma todo.</summary>
        public string SoloSumar;

        public PanelReporte(Func<DataTable> consulta, string nombre, params string[] dinero)
        {
            _consulta = consulta; _nombre = nombre; _dinero = dinero;
            _grid = AdminUtil.Grid();
            Controls.Add(_grid);

            var bar = new Panel { Dock = DockStyle.Top, Height = 54 };
            bar.Controls.Add(Ui.Boton("Actualizar", 10, 10, 120, 36, (s, e) => Cargar()));
            bar.Controls.Add(Ui.Boton("Exportar a Excel", 136, 10, 130, 36, (s, e) => ExcelSemillera.ExportarTabla(_dt, _nombre)));
            _resumen = Ui.Etiqueta("", 280, 18, Tema.Negrita, Tema.Azul);
            bar.Controls.Add(_resumen);
            Controls.Add(bar);

            // The first query runs when the control loads, not in the constructor.
            Load += (s, e) => Cargar();
        }

        private void Cargar()
        {
            try
            {
                // Each call replaces the table that the export button uses.
                _dt = _consulta();
                AdminUtil.Mostrar(_grid, _dt, _dinero);
                string res = _dt.Rows.Count + " renglones";
                foreach (var d in _dinero)
                {
                    // Only columns listed as money are candidates; if SoloSumar names a column not
                    // in that list, no total is shown.
                    if (SoloSumar != null && d != SoloSumar) continue;
                    decimal s = 0;
                    // Each cell goes through AdminUtil.ValorDec before being added. For example,
                    // rows of 10, 20.5 and 5 give 35.50.
                    foreach (DataRow r in _dt.Rows) s += AdminUtil.ValorDec(r[d]);
                    // The label uses the header of the grid column with the same name as the data
                    // column.
                    res += "   ·   " + _grid.Columns[d].HeaderText + ": " + Fmt.Dinero(s);
                }
                _resumen.Text = res;
            }
            catch (Exception ex) { Ui.Error(ex, "Consulta"); }
        }
    }
}
