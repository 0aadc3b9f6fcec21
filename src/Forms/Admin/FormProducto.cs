/*
 * Shows a dialog that creates or edits a Producto. The constructor lays out the controls, wires
 * their change handlers, loads the group and supplier lists and fills the boxes from the product.
 * While the user types, bulk cost ÷ units gives the unit cost, and each price tier's price and
 * markup percentage recompute each other; the `_calculando` flag and the `Focused` checks keep one
 * recalculation from setting off another. Guardar validates every box, checks that both codes are
 * unused in the database, and copies the values into the same Producto instance. It then saves it
 * through ProductoRepo and closes with OK.
 */
using System;
using System.Data.SQLite;
using System.Drawing;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    /// <summary>
    /// Ficha de un producto, para darlo de alta o modificarlo: el costo del bulto / trae
    /// y el % de ganancia se calculan solos.
    /// </summary>
    public class FormProducto : Dialogo
    {
        /// <summary>
        /// For a new product this is a fresh instance with Granel on; Guardar writes into this same
        /// object, so the caller can read the saved values from it after DialogResult.OK.
        /// </summary>
        public Producto Producto { get; private set; }
        /// <summary>
        /// True only when the constructor got null; it decides the suggested code, whether stock
        /// can be typed, and which box gets the first focus.
        /// </summary>
        private readonly bool _nuevo;

        /// <summary>
        /// Row indexes into the three-element arrays below; row Menudeo has no "from quantity" box,
        /// so index 0 of `_desde` and `_unidad` stays null.
        /// </summary>
        private const int Menudeo = 0;
        private const int Medio = 1;
        private const int Mayoreo = 2;

        private readonly TextBox _codigo, _codigo2, _descripcion, _bulto, _trae, _costo;
        private readonly TextBox[] _precio = new TextBox[3];
        private readonly TextBox[] _porc = new TextBox[3];
        private readonly TextBox[] _desde = new TextBox[3];
        private readonly Label[] _unidad = new Label[3];
        private readonly TextBox _existencia, _minimo;
        private readonly ComboBox _depto, _proveedor;
        private readonly CheckBox _granel, _inventario, _activo, _mantener;

        /// <summary>
        /// Re-entrancy guard: while true, CostoDesdeBulto, CambioCosto, PrecioDe and PorcentajeDe
        /// return at once, so writing one box from code never recalculates another.
        /// </summary>
        private bool _calculando;

        public FormProducto(Producto p)
            : base(p == null ? "Nuevo producto" : "Modificar producto", 740, 620)
        {
            _nuevo = p == null;
            Producto = p ?? new Producto { Granel = true };

            // x is the label column, vx the value column, y the running top and esp the row step.
            int x = 20, vx = 170, y = 14, esp = 38;

            Controls.Add(Ui.Etiqueta("Código:", x, y + 4, Tema.Negrita));
            _codigo = Ui.Caja(vx, y, 200);
            Controls.Add(_codigo);
            Controls.Add(Ui.Etiqueta("Cód. de barras:", vx + 220, y + 4));
            _codigo2 = Ui.Caja(vx + 340, y, 210);
            Controls.Add(_codigo2);
            y += esp + 2;

            Controls.Add(Ui.Etiqueta("Producto:", x, y + 4, Tema.Negrita));
            _descripcion = Ui.Caja(vx, y, 550);
            _descripcion.MaxLength = 120;
            _descripcion.CharacterCasing = CharacterCasing.Upper;
            Controls.Add(_descripcion);
            y += esp + 2;

            Controls.Add(Ui.Etiqueta("Proveedor:", x, y + 4));
            // DropDown, not DropDownList, so a supplier not yet in the list can be typed; Guardar
            // stores it upper-cased.
            _proveedor = new ComboBox { Left = vx, Top = y, Width = 200, DropDownStyle = ComboBoxStyle.DropDown,
                Font = Tema.Normal, AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems };
            Controls.Add(_proveedor);
            Controls.Add(Ui.Etiqueta("Grupo:", vx + 220, y + 4));
            // DropDownList only allows existing groups; new ones come from the button beside it.
            _depto = new ComboBox { Left = vx + 280, Top = y, Width = 164, DropDownStyle = ComboBoxStyle.DropDownList, Font = Tema.Normal };
            Controls.Add(_depto);
            Controls.Add(Ui.Boton("Nuevo…", vx + 452, y - 2, 98, 32, (s, e) => NuevoDepartamento()));
            y += esp + 8;

            // ---------------- costo ----------------
            var gb = new GroupBox { Text = "Costo", Left = x, Top = y, Width = 700, Height = 92, Font = Tema.Negrita };
            gb.Controls.Add(Ui.Etiqueta("Costo del bulto / caja:", 12, 28, Tema.Normal));
            _bulto = Num(180, 24, 120);
            gb.Controls.Add(_bulto);
            gb.Controls.Add(Ui.Etiqueta("÷  trae:", 304, 28, Tema.Normal));
            _trae = Num(370, 24, 66);
            gb.Controls.Add(_trae);
            gb.Controls.Add(Ui.Etiqueta("=  costo por kg/pz:", 442, 28, Tema.Normal));
            _costo = Num(590, 24, 98);
            _costo.Font = Tema.Negrita;
            gb.Controls.Add(_costo);
            // Checked by default; CambioCosto reads it to choose whether prices follow the cost or
            // percentages follow the prices.
            _mantener = new CheckBox { Text = "Al cambiar el costo, mantener el % de ganancia (los precios se actualizan solos)", Left = 12, Top = 58, Width = 670, Checked = true, Font = Tema.Normal };
            gb.Controls.Add(_mantener);
            Controls.Add(gb);
            y += 102;

            // ---------------- precios ----------------
            var gp = new GroupBox { Text = "Precios", Left = x, Top = y, Width = 700, Height = 150, Font = Tema.Negrita };
            gp.Controls.Add(Ui.Etiqueta("Precio", 200, 22, Tema.Negrita, Tema.Azul));
            gp.Controls.Add(Ui.Etiqueta("% ganancia", 340, 22, Tema.Negrita, Tema.Azul));
            gp.Controls.Add(Ui.Etiqueta("A partir de", 480, 22, Tema.Negrita, Tema.Azul));
            string[] nombres = { "Menudeo:", "Medio mayoreo:", "Mayoreo:" };
            for (int i = 0; i < 3; i++)
            {
                // Rows sit at 46, 78 and 110 inside the group box.
                int fila = 46 + i * 32;
                gp.Controls.Add(Ui.Etiqueta(nombres[i], 12, fila + 4, i == 0 ? Tema.Negrita : Tema.Normal));
                _precio[i] = Num(170, fila, 130);
                gp.Controls.Add(_precio[i]);
                _porc[i] = Num(330, fila, 100);
                gp.Controls.Add(_porc[i]);
                // The retail price has no threshold, so this row gets a plain label instead of a
                // `_desde` box and unit label.
                if (i == 0)
                    gp.Controls.Add(Ui.Etiqueta("cualquier cantidad", 470, fila + 4, Tema.Normal, Tema.Humo));
                else
                {
                    _desde[i] = Num(470, fila, 80);
                    gp.Controls.Add(_desde[i]);
                    _unidad[i] = Ui.Etiqueta("pz", 556, fila + 4, Tema.Normal);
                    gp.Controls.Add(_unidad[i]);
                }
            }
            Controls.Add(gp);
            y += 160;

            // ---------------- conceptos ----------------
            _granel = new CheckBox { Text = "Se vende por kilo / a granel (pide peso)", Left = x, Top = y, AutoSize = true, Font = Tema.Negrita };
            Controls.Add(_granel);
            _inventario = new CheckBox { Text = "Controlar existencia", Left = 380, Top = y, AutoSize = true, Checked = true };
            Controls.Add(_inventario);
            _activo = new CheckBox { Text = "Activo", Left = 580, Top = y, AutoSize = true, Checked = true };
            Controls.Add(_activo);
            y += 34;

            Controls.Add(Ui.Etiqueta(_nuevo ? "Existencia inicial:" : "Existencia actual:", x, y + 4));
            _existencia = Num(vx, y, 120);
            Controls.Add(_existencia);
            // When editing, stock cannot be typed here; Guardar neither reads nor writes it for
            // existing products.
            if (!_nuevo)
            {
                _existencia.ReadOnly = true;
                _existencia.BackColor = Tema.Gris;
                Controls.Add(Ui.Etiqueta(
                    Envios.EsOficina ? "(la real: F5 Resultados)" : "(se cambia en F4 Almacén)",
                    vx, y + 28, null, Tema.Humo));
            }
            Controls.Add(Ui.Etiqueta("Stock mínimo:", 380, y + 4));
            _minimo = Num(490, y, 120);
            Controls.Add(_minimo);

            // Buttons are placed from ClientSize, so they follow the height set by the Dialogo
            // base constructor.
            var ok = Ui.Boton("Guardar (Enter)", 430, ClientSize.Height - 52, 150, 40, (s, e) => Guardar());
            var cancel = Ui.Boton("Cancelar (Esc)", 590, ClientSize.Height - 52, 130, 40, (s, e) => DialogResult = DialogResult.Cancel);
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter presses Guardar, except in the two code boxes, where ProcessDialogKey turns it
            // into a move to the next field.
            AcceptButton = ok;
            CancelButton = cancel;

            // The Focused checks mean only the user's own typing starts a recalculation; text
            // written by Llenar or by the calculations lands in unfocused boxes and is ignored.
            _bulto.TextChanged += (s, e) => { if (_bulto.Focused) CostoDesdeBulto(); };
            _trae.TextChanged += (s, e) => { if (_trae.Focused) CostoDesdeBulto(); };
            _costo.TextChanged += (s, e) => { if (_costo.Focused) CambioCosto(); };
            for (int i = 0; i < 3; i++)
            {
                // A copy per iteration is needed because the lambdas capture the variable, and a
                // `for` loop shares one; without it every handler would see i == 3 and index past
                // the arrays.
                int j = i;
                _precio[i].TextChanged += (s, e) => { if (_precio[j].Focused) PorcentajeDe(j); };
                _porc[i].TextChanged += (s, e) => { if (_porc[j].Focused) PrecioDe(j); };
            }
            // Index 0 of `_unidad` is null, hence the null check.
            _granel.CheckedChanged += (s, e) => { foreach (var u in _unidad) if (u != null) u.Text = _granel.Checked ? "kg" : "pz"; };
            // Turning off stock control disables the minimum, and for a new product also the
            // initial stock, which Guardar then saves as 0.
            _inventario.CheckedChanged += (s, e) => { _minimo.Enabled = _inventario.Checked; if (_nuevo) _existencia.Enabled = _inventario.Checked; };

            // The lists are loaded before Llenar so the group can be selected from
            // Producto.DepartamentoId and the supplier text is set over a filled combo.
            CargarListas();
            Llenar();
            Shown += (s, e) => (_nuevo ? _codigo : _descripcion).Focus();
        }

        /// <summary>
        /// Enter ends a scanner read in the code boxes; returning true stops the form from also
        /// firing AcceptButton.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Enter en un campo de código (el escáner terminó) pasa al siguiente campo
            // en lugar de guardar el producto.
            if (keyData == Keys.Return && (ActiveControl == _codigo || ActiveControl == _codigo2))
            {
                SelectNextControl(ActiveControl, true, true, true, true);
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        static TextBox Num(int x, int y, int ancho = 120) => new TextBox
        {
            Left = x, Top = y, Width = ancho, Font = Tema.Normal,
            TextAlign = HorizontalAlignment.Right
        };

        /// <summary>
        /// Zero or negative shows as an empty box, e.g. a product with no bulk cost gets a blank
        /// field rather than "0".
        /// </summary>
        static string D(decimal v) => v > 0 ? Fmt.Dec(v) : "";
        /// <summary>
        /// Null boxes (index 0 of `_desde`) and unparsable text both read as 0.
        /// </summary>
        static decimal V(TextBox t) { decimal v; return t != null && Fmt.TryDec(t.Text, out v) ? v : 0m; }

        void Llenar()
        {
            var p = Producto;
            // The guard stays up while every box is filled, then the percentages are derived from
            // the loaded cost and prices: cost 20 and price 25 give (25/20 − 1)·100 = 25.0.
            _calculando = true;
            _codigo.Text = _nuevo ? SiguienteCodigo() : p.Codigo;
            _codigo2.Text = p.Codigo2;
            _descripcion.Text = p.Descripcion;
            _proveedor.Text = p.Proveedor;
            _bulto.Text = D(p.CostoBulto);
            _trae.Text = D(p.CantBulto);
            _costo.Text = D(p.Costo);
            _precio[Menudeo].Text = D(p.Precio);
            _precio[Medio].Text = D(p.PrecioMedio); _desde[Medio].Text = D(p.MedioDesde);
            _precio[Mayoreo].Text = D(p.PrecioMayoreo); _desde[Mayoreo].Text = D(p.MayoreoDesde);
            _granel.Checked = p.Granel;
            _inventario.Checked = p.UsaInventario;
            _activo.Checked = p.Activo;
            // Stock is shown with Fmt.Dec, not D, so an existing zero or negative stock is still
            // displayed.
            _existencia.Text = _nuevo ? "0" : Fmt.Dec(p.Existencia);
            _minimo.Text = Fmt.Dec(p.Minimo);
            _calculando = false;
            for (int i = 0; i < 3; i++) PorcentajeDe(i);
        }

        /// <summary>
        /// Siguiente código numérico libre: el mayor que haya, +1.
        /// Solo los números de hasta 6 cifras cuentan — los de 13 son códigos de barras pegados
        /// por el escáner en el propio campo y contaminarían la secuencia.
        /// </summary>
        static string SiguienteCodigo()
        {
            // GLOB only requires a leading digit and CAST keeps the leading digits; with codes
            // "7", "120" and a 13-digit barcode, the barcode is skipped and "121" is suggested.
            // Any failure leaves the code box empty for the user to fill.
            try
            {
                object o = Db.Scalar(
                    @"SELECT MAX(CAST(codigo AS INTEGER)) FROM productos
                       WHERE codigo GLOB '[0-9]*' AND LENGTH(codigo) <= 6");
                // An empty table gives NULL, which Db.Scalar returns as null, so the first code
                // suggested is "1".
                long mayor = o == null ? 0 : Convert.ToInt64(o);
                return (mayor + 1).ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Selects the product's group by Id; a product with no group (0) gets the first group
        /// named "General"; failing both, the first item. It is called again after a new group is
        /// created.
        /// </summary>
        void CargarListas()
        {
            try
            {
                _depto.Items.Clear();
                long dep = Producto.DepartamentoId;
                foreach (Departamento d in DepartamentoRepo.Todos())
                {
                    _depto.Items.Add(d);
                    if (d.Id == dep || (dep == 0 && _depto.SelectedIndex < 0 && d.Nombre == "General"))
                        _depto.SelectedItem = d;
                }
                if (_depto.SelectedIndex < 0 && _depto.Items.Count > 0)
                    _depto.SelectedIndex = 0;

                // The suppliers are added once; a new group reloads only the groups.
                if (_proveedor.Items.Count == 0)
                    foreach (string pr in ProductoRepo.Proveedores())
                        _proveedor.Items.Add(pr);
            }
            catch (Exception ex) { Ui.Error(ex, "Listas"); }
        }

        /// <summary>
        /// Crea un departamento NUEVO y lo deja seleccionado.
        /// </summary>
        void NuevoDepartamento()
        {
            // A cancelled or blank answer does nothing.
            string nombre = Ui.PedirTexto("Nuevo grupo", "Nombre del grupo / departamento:", "", false);
            if (string.IsNullOrWhiteSpace(nombre)) return;
            try
            {
                long id;
                using (SQLiteConnection cn = Db.Abrir()) id = DepartamentoRepo.ObtenerOCrear(cn, null, nombre);
                // Storing the id on the product is how the reload below selects the new group.
                Producto.DepartamentoId = id;
                CargarListas();
            }
            catch (Exception ex) { Ui.Error(ex, "Crear grupo"); }
        }

        /// <summary>
        /// Needs both values positive: 250 per case ÷ 12 pieces = 20.8333 after rounding to four
        /// decimals. The new cost is then pushed to the price rows as if typed.
        /// </summary>
        void CostoDesdeBulto()
        {
            if (_calculando) return;
            decimal bulto = V(_bulto), trae = V(_trae);
            if (bulto <= 0 || trae <= 0) return;
            _calculando = true;
            _costo.Text = Fmt.Dec(Math.Round(bulto / trae, 4));
            _calculando = false;
            CambioCosto();
        }

        /// <summary>
        /// Si el costo cambia (factura nueva, otro bulto), los precios no pueden quedarse de
        /// ayer: se recalcula desde el % de ganancia que ya estaba escrito. En los productos
        /// capturados sin porcentaje, al revés: se saca el porcentaje de lo que dice el precio.
        /// </summary>
        void CambioCosto()
        {
            if (_calculando) return;
            // Per row: with the box checked and a non-zero percentage the price follows the cost
            // (cost 20, 30 % → 26.00); otherwise the price stays and the percentage is recomputed
            // from it.
            for (int i = 0; i < 3; i++)
            {
                if (_mantener.Checked && V(_porc[i]) != 0) PrecioDe(i);
                else PorcentajeDe(i);
            }
        }

        /// <summary>
        /// Parses the percentage directly, so an empty box leaves the price untouched while a
        /// negative one still applies; nothing happens without a positive cost.
        /// </summary>
        void PrecioDe(int i)
        {
            if (_calculando) return;
            decimal costo = V(_costo);
            decimal porc;
            if (costo <= 0 || !Fmt.TryDec(_porc[i].Text, out porc)) return;
            _calculando = true;
            _precio[i].Text = Fmt.Dec(Fmt.R2(costo * (1m + porc / 100m)));
            _calculando = false;
        }

        /// <summary>
        /// Empties the percentage when cost or price is missing; cost 20 and price 26 give 30.0,
        /// rounded to one decimal.
        /// </summary>
        void PorcentajeDe(int i)
        {
            if (_calculando) return;
            decimal costo = V(_costo), precio = V(_precio[i]);
            _calculando = true;
            _porc[i].Text = costo > 0 && precio > 0
                ? Fmt.Dec(Math.Round((precio / costo - 1m) * 100m, 1))
                : "";
            _calculando = false;
        }

        /// <summary>Lee un numérico: vacío = 0 si no es obligatorio.</summary>
        bool Leer(TextBox t, string nombre, out decimal valor, bool obligatorio = false)
        {
            // An optional blank box counts as 0; a required one goes on to parsing. Negatives are
            // rejected, and on error the box is focused and selected so the user can retype.
            valor = 0;
            if (t.Text.Trim() == "" && !obligatorio) return true;
            if (!Fmt.TryDec(t.Text, out valor) || valor < 0)
            {
                Ui.Aviso("Revise el campo \"" + nombre + "\": debe ser un número.", "VentaFácil");
                t.Focus(); t.SelectAll();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks run cheapest first: required text, number parsing, confirmations, tier rules,
        /// then the database lookups; any failure returns with the dialog still open and the
        /// product untouched.
        /// </summary>
        void Guardar()
        {
            string codigo = _codigo.Text.Trim();
            if (codigo == "") { Ui.Aviso("Escriba o escanee el código del producto.", "VentaFácil"); _codigo.Focus(); return; }
            if (_descripcion.Text.Trim() == "") { Ui.Aviso("Escriba el nombre del producto.", "VentaFácil"); _descripcion.Focus(); return; }

            decimal precio, costo, bulto, trae, pMedio, medDesde, pMay, mayDesde, exist = 0, minimo;
            if (!Leer(_precio[Menudeo], "Precio menudeo", out precio, true)) return;
            if (!Leer(_costo, "Costo por kg/pz", out costo)) return;
            if (!Leer(_bulto, "Costo del bulto", out bulto)) return;
            if (!Leer(_trae, "Trae", out trae)) return;
            if (!Leer(_precio[Medio], "Precio medio mayoreo", out pMedio)) return;
            if (!Leer(_desde[Medio], "Medio mayoreo a partir de", out medDesde)) return;
            if (!Leer(_precio[Mayoreo], "Precio mayoreo", out pMay)) return;
            if (!Leer(_desde[Mayoreo], "Mayoreo a partir de", out mayDesde)) return;
            // When editing, the stock box is read-only and may hold a negative stock: it is not read.
            if (_nuevo && !Leer(_existencia, "Existencia", out exist)) return;
            if (!Leer(_minimo, "Stock mínimo", out minimo)) return;

            // Both cases only ask; answering yes keeps saving.
            if (precio == 0 && !Ui.Confirmar("El precio de menudeo es $0.00. ¿Guardar así?", "VentaFácil")) return;
            if (costo > 0 && precio > 0 && precio < costo &&
                !Ui.Confirmar("El precio de menudeo es MENOR que el costo. ¿Guardar así?", "VentaFácil")) return;

            // Si hay precio de medio o mayoreo, tiene que decir desde qué cantidad aplica.
            if (pMedio > 0 && medDesde <= 0) { Ui.Aviso("Indique a partir de cuánto aplica el medio mayoreo.", "VentaFácil"); _desde[Medio].Focus(); return; }
            if (pMay > 0 && mayDesde <= 0) { Ui.Aviso("Indique a partir de cuánto aplica el mayoreo.", "VentaFácil"); _desde[Mayoreo].Focus(); return; }
            // Thresholds must rise: medium from 5 and wholesale from 5 is refused, from 6
            // accepted.
            if (pMedio > 0 && pMay > 0 && mayDesde <= medDesde)
            {
                Ui.Aviso("El mayoreo debe empezar en una cantidad MAYOR que el medio mayoreo.", "VentaFácil");
                _desde[Mayoreo].Focus(); return;
            }

            try
            {
                // The product's own Id is passed along with the code, and the message speaks of
                // another product holding it.
                if (ProductoRepo.CodigoExiste(codigo, Producto.Id))
                {
                    Ui.Aviso("Ya existe otro producto con el código \"" + codigo + "\".", "VentaFácil");
                    _codigo.Focus(); _codigo.SelectAll(); return;
                }
                string cod2 = _codigo2.Text.Trim();
                // The barcode may be blank, but if given it must differ from the main code,
                // ignoring case, and not be in use.
                if (cod2 != "" && (cod2.Equals(codigo, StringComparison.OrdinalIgnoreCase) || ProductoRepo.CodigoExiste(cod2, Producto.Id)))
                {
                    Ui.Aviso("Ese código de barras \"" + cod2 + "\" ya está en uso.", "VentaFácil");
                    _codigo2.Focus(); return;
                }

                Producto p = Producto;
                p.Codigo = codigo;
                p.Codigo2 = cod2;
                p.Descripcion = _descripcion.Text.Trim();
                p.Proveedor = _proveedor.Text.Trim().ToUpperInvariant();
                // No group selected stores 0.
                p.DepartamentoId = _depto.SelectedItem is Departamento d ? d.Id : 0;
                p.CostoBulto = bulto;
                p.CantBulto = trae;
                p.Costo = costo;
                p.Precio = precio;
                p.PrecioMedio = pMedio;
                // A tier without a price keeps no threshold, so a leftover quantity is not saved.
                p.MedioDesde = pMedio > 0 ? medDesde : 0;
                p.PrecioMayoreo = pMay;
                p.MayoreoDesde = pMay > 0 ? mayDesde : 0;
                p.Granel = _granel.Checked;
                p.UsaInventario = _inventario.Checked;
                p.Activo = _activo.Checked;
                p.Minimo = minimo;
                // La existencia se captura UNA sola vez, al dar de alta el producto. En edición
                // no se toca aquí.
                if (_nuevo) p.Existencia = _inventario.Checked ? exist : 0;

                // Without a logged-in user the id sent is 0.
                ProductoRepo.Guardar(p, Sesion.Usuario != null ? Sesion.Usuario.Id : 0);
                // Setting DialogResult closes the modal dialog; the caller then uses Producto.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { Ui.Error(ex, "Guardar producto"); }
        }
    }
}
