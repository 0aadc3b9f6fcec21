/*
 * Lets an administrator walk the product list and attach a scanned barcode to each product in
 * turn, plus a preview dialog for printing a product's label and a notice shown after an update.
 * SeccionCodigos loads the products once into _todos, and Filtrar rebuilds the grid from that
 * in-memory list using the search text, group and two checkbox filters. The assign, mark and
 * remove actions write through ProductoRepo, then Refrescar re-reads only the touched product and
 * repaints its row. After a save or mark, Siguiente moves the selection to the next pending row,
 * so scanning can go on without touching the mouse. The _llenando flag is shared by Cargar,
 * Filtrar and Refrescar to mute the selection and filter handlers while the combo or grid is being
 * rebuilt.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.Printing;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    /// <summary>
    /// Codificar en serie sobre la lista de conteo (ver <see cref="ConteoFisico"/>): asignar a un producto
    /// el código de barras que se escanea y pasar al siguiente.
    /// </summary>
    public class SeccionCodigos : UserControl
    {
        readonly DataGridView _grid = AdminUtil.Grid();
        readonly TextBox _buscar = Ui.Caja(84, 11, 240);
        /// <summary>
        /// The barcode reader types into this box and ends with Enter, which the KeyDown handler
        /// turns into a call to Asignar; MaxLength caps a runaway scan at 40 characters.
        /// </summary>
        readonly TextBox _escaner = new TextBox { Left = 12, Top = 52, Width = 480, Font = Tema.Captura, MaxLength = 40, BorderStyle = BorderStyle.FixedSingle };
        readonly ComboBox _grupo = new ComboBox
        {
            Left = 406, Top = 11, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList, Font = Tema.Normal
        };
        // Por defecto se ocultan los que ya tienen código, así que hay que poder volver a verlos.
        readonly CheckBox _conCodigo = new CheckBox { Text = "Incluir con código", Left = 644, Top = 13, AutoSize = true, Font = Tema.Normal };
        /// <summary>
        /// Shows products flagged SinBarras that have no Codigo2; with this unchecked they are
        /// hidden like the ones already coded.
        /// </summary>
        readonly CheckBox _marcados = new CheckBox { Text = "Incluir «sin código»", Left = 826, Top = 13, AutoSize = true, Font = Tema.Normal };
        readonly Label _producto = new Label
        {
            Left = 112, Top = 12, Width = 900, Height = 30, AutoEllipsis = true,
            Font = Tema.Mediana, ForeColor = Tema.Azul,
            BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        readonly Label _resumen = new Label
        {
            Left = 600, Top = 100, Width = 390, Height = 24,
            TextAlign = ContentAlignment.MiddleLeft, Font = Tema.Normal, ForeColor = Tema.Azul,
            BackColor = Color.Transparent
        };
        /// <summary>
        /// Status line under the scanner; Aviso switches its colour between green and red, and
        /// Mover clears it.
        /// </summary>
        readonly Label _mensaje = new EtiquetaEstado
        {
            Left = 508, Top = 52, Width = 480, Height = 43, AutoEllipsis = true,
            Font = Tema.Negrita, ForeColor = Tema.Verde,
            BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft
        };
        /// <summary>
        /// Reentrancy guard: while true, Filtrar returns at once and the SelectionChanged handler
        /// does nothing, so filling the combo, clearing and adding rows, or repainting a row cannot
        /// trigger a nested rebuild.
        /// </summary>
        bool _llenando;
        /// <summary>
        /// Cache of the loaded products, sorted by group, Orden and Descripcion; filters run
        /// against this list, and Refrescar swaps in fresh copies so later filters see saved
        /// changes.
        /// </summary>
        List<Producto> _todos = new List<Producto>();

        public SeccionCodigos()
        {
            BackColor = Tema.Crema;
            _grid.Columns.Add(Ui.Columna("producto", "Producto", 40));
            _grid.Columns.Add(Ui.Columna("grupo",    "Grupo", 22));
            _grid.Columns.Add(Ui.Columna("corto",    "Cód. corto", 12));
            _grid.Columns.Add(Ui.Columna("barras",   "Código de barras", 22));
            _grid.Columns.Add(Ui.Columna("estado",   "Estado", 14));
            Controls.Add(_grid);

            var escaneo = new Panel { Dock = DockStyle.Bottom, Height = 128, BackColor = Tema.AzulFondo };
            escaneo.Controls.Add(Ui.Etiqueta("Escanee:", 12, 14, Tema.Mediana));
            escaneo.Controls.Add(_producto);
            escaneo.Controls.Add(_escaner);
            escaneo.Controls.Add(_mensaje);
            escaneo.Controls.Add(Ui.Etiqueta(
                "Pase el lector: se guarda solo y sigue con el siguiente (↑ ↓ para moverse).", 12, 102, null, Tema.Humo));
            escaneo.Controls.Add(_resumen);
            Controls.Add(escaneo);

            var filtros = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Tema.Crema };
            filtros.Controls.Add(Ui.Etiqueta("Buscar:", 12, 15, Tema.Negrita));
            filtros.Controls.Add(_buscar);
            filtros.Controls.Add(Ui.Etiqueta("Grupo:", 340, 15, Tema.Negrita));
            filtros.Controls.Add(_grupo);
            filtros.Controls.Add(_conCodigo);
            filtros.Controls.Add(_marcados);
            Controls.Add(filtros);

            var barra = AdminUtil.Barra();
            // Each toolbar button calls the same method as its Ctrl shortcut in ProcessCmdKey.
            barra.Controls.Add(AdminUtil.BotonBarra("Saltar  (Ctrl+S)", (s, e) => Siguiente(), 90));
            barra.Controls.Add(AdminUtil.BotonBarra("Sin código de barras  (Ctrl+K)", (s, e) => SinBarras(), 90));
            barra.Controls.Add(AdminUtil.BotonBarra("Quitar código  (Ctrl+Q)", (s, e) => Quitar(), 90));
            barra.Controls.Add(AdminUtil.BotonBarra("Imprimir etiqueta  (Ctrl+T)", (s, e) => Etiqueta(), 90));
            Controls.Add(barra);

            _buscar.TextChanged += (s, e) => Filtrar();
            _grupo.SelectedIndexChanged += (s, e) => Filtrar();
            _conCodigo.CheckedChanged += (s, e) => Filtrar();
            _marcados.CheckedChanged += (s, e) => Filtrar();

            // After a selection change the label is updated and focus returns to the scanner once
            // the event finishes (BeginInvoke), unless the user is typing in the search box. The
            // handle check is needed because BeginInvoke requires a window handle.
            _grid.SelectionChanged += (s, e) =>
            {
                if (_llenando || !IsHandleCreated) return;
                MostrarActual();
                BeginInvoke(new Action(() => { if (!_buscar.Focused) _escaner.Focus(); }));
            };
            // Clicking a cell sends focus back to the scanner so the next scan does not land in
            // the grid.
            _grid.CellClick += (s, e) => _escaner.Focus();

            // Up and Down move the grid selection while focus stays in the scanner box;
            // SuppressKeyPress keeps the text box from also handling Enter or the arrows.
            _escaner.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Asignar(); }
                else if (e.KeyCode == Keys.Down) { e.SuppressKeyPress = true; Mover(1); }
                else if (e.KeyCode == Keys.Up) { e.SuppressKeyPress = true; Mover(-1); }
            };

            // Products are loaded when the control is first loaded, and focus is deferred until
            // the form has finished showing.
            Load += (s, e) => { Cargar(); BeginInvoke(new Action(() => _escaner.Focus())); };
        }

        /// <summary>
        /// Runs before the focused control sees the keys, so the Ctrl shortcuts work even while the
        /// scanner box has focus; unhandled keys go to the base class.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Control | Keys.S: Siguiente(); return true;
                case Keys.Control | Keys.K: SinBarras(); return true;
                case Keys.Control | Keys.Q: Quitar(); return true;
                case Keys.Control | Keys.T: Etiqueta(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void Cargar()
        {
            try
            {
                // Loads up to 5000 products with an empty search; the sort keeps each group
                // together in the grid.
                _todos = ProductoRepo.Buscar("", false, 5000)
                    .OrderBy(p => ConteoFisico.Grupo(p)).ThenBy(p => p.Orden).ThenBy(p => p.Descripcion).ToList();
                // The guard stops the SelectedIndex assignment below from firing Filtrar on a
                // half-built combo; Filtrar is then called once explicitly. The catch also resets
                // it so a failed load does not block later filtering.
                _llenando = true;
                _grupo.Items.Clear();
                _grupo.Items.Add("(Todos)");
                foreach (var g in _todos.Select(ConteoFisico.Grupo).Distinct().OrderBy(x => x)) _grupo.Items.Add(g);
                _grupo.SelectedIndex = 0;
                _llenando = false;
                Filtrar();
            }
            catch (Exception ex) { _llenando = false; Ui.Error(ex, "Cargar productos"); }
        }

        /// <summary>
        /// A product is pending when it has no barcode and has not been flagged as having none;
        /// Siguiente only stops on these.
        /// </summary>
        static bool Pendiente(Producto p) { return p.Codigo2 == "" && !p.SinBarras; }

        /// <summary>
        /// seleccionar is an optional product id to reselect after the rebuild; if it is not among
        /// the visible rows, the first row is selected.
        /// </summary>
        void Filtrar(long? seleccionar = null)
        {
            if (_llenando) return;
            _llenando = true;
            // Case-insensitive substring match on the description or the short code, both
            // lowercased with the invariant culture and compared ordinally; for example "cola"
            // matches "Coca Cola 600".
            var texto = (_buscar.Text ?? "").Trim().ToLowerInvariant();
            var grupo = _grupo.SelectedIndex > 0 ? _grupo.SelectedItem.ToString() : null;
            _grid.Rows.Clear();
            foreach (var p in _todos)
            {
                // Three states: with code (Codigo2 not empty), marked (no code but SinBarras),
                // otherwise pending. Pending rows always pass this check; the other two only when
                // their checkbox is ticked.
                var conCodigo = p.Codigo2 != "";
                var marcado = !conCodigo && p.SinBarras;
                if (conCodigo && !_conCodigo.Checked) continue;
                if (marcado && !_marcados.Checked) continue;
                if (grupo != null && ConteoFisico.Grupo(p) != grupo) continue;
                if (texto != "" && p.Descripcion.ToLowerInvariant().IndexOf(texto, StringComparison.Ordinal) < 0
                    && p.Codigo.ToLowerInvariant().IndexOf(texto, StringComparison.Ordinal) < 0) continue;
                PintarFila(_grid.Rows[_grid.Rows.Add()], p);
            }
            // Cleared before setting CurrentCell so the SelectionChanged handler runs for the new
            // row; MostrarActual is still called below to cover an empty grid, where no row gets
            // selected.
            _llenando = false;
            if (_grid.Rows.Count > 0)
            {
                var fila = 0;
                if (seleccionar != null)
                    for (var i = 0; i < _grid.Rows.Count; i++)
                        if (((Producto)_grid.Rows[i].Tag).Id == seleccionar.Value) { fila = i; break; }
                _grid.CurrentCell = _grid.Rows[fila].Cells[0];
            }
            MostrarActual();
            Resumen();
        }

        void PintarFila(DataGridViewRow fila, Producto p)
        {
            fila.Tag = p;
            fila.Cells[0].Value = p.Descripcion;
            fila.Cells[1].Value = ConteoFisico.Grupo(p);
            fila.Cells[2].Value = p.Codigo;
            fila.Cells[3].Value = p.Codigo2;
            var conCodigo = p.Codigo2 != "";
            // Codigo2 takes precedence: a product with a code shows "Listo" in green even if
            // SinBarras is also set.
            fila.Cells[4].Value = conCodigo ? "Listo" : p.SinBarras ? "Sin código" : "Pendiente";
            fila.DefaultCellStyle.ForeColor = conCodigo ? Tema.Verde : p.SinBarras ? Tema.Humo : Tema.Texto;
        }

        void Resumen()
        {
            try
            {
                int con, pend, sinb;
                // Counts come from the repository, so they cover all products regardless of the
                // current filters; any error is ignored and the label keeps its previous text.
                ProductoRepo.ResumenBarras(out con, out pend, out sinb);
                _resumen.Text = "Con código: " + con + "   ·   Pendientes: " + pend + "   ·   Sin código: " + sinb;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Null when the grid is empty or has no current row; the row's Tag holds the Producto set
        /// by PintarFila.
        /// </summary>
        Producto Actual() { return _grid.CurrentRow != null ? _grid.CurrentRow.Tag as Producto : null; }

        void MostrarActual()
        {
            var p = Actual();
            // Shows any existing code so the user sees what a new scan would replace.
            _producto.Text = p == null ? "(no hay productos con estos filtros)"
                : p.Descripcion + (p.Codigo2 != "" ? "      ya tiene: " + p.Codigo2 : "");
        }

        void Mover(int paso)
        {
            if (_grid.Rows.Count == 0 || _grid.CurrentRow == null) return;
            // Clamped to the grid's range: with 10 rows and the current row at index 9, Mover(1)
            // gives Min(9, 10) = 9 and the selection stays put.
            var i = Math.Max(0, Math.Min(_grid.Rows.Count - 1, _grid.CurrentRow.Index + paso));
            _grid.CurrentCell = _grid.Rows[i].Cells[0];
            _mensaje.Text = "";
        }

        void Siguiente()
        {
            if (_grid.Rows.Count == 0) return;
            // Starts after the current row and wraps around; with no current row the start is -1,
            // so row 0 is checked first. With 5 rows and current index 3 the order is 4, 0, 1, 2,
            // 3.
            var inicio = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            for (var paso = 1; paso <= _grid.Rows.Count; paso++)
            {
                var i = (inicio + paso) % _grid.Rows.Count;
                if (!Pendiente((Producto)_grid.Rows[i].Tag)) continue;
                _grid.CurrentCell = _grid.Rows[i].Cells[0];
                return;
            }
            // Only visible rows are searched, so pending products hidden by the filters are not
            // reached.
            Aviso("No quedan productos pendientes en esta lista.", false);
        }

        void Aviso(string texto, bool error)
        {
            _mensaje.ForeColor = error ? Tema.Rojo : Tema.Verde;
            _mensaje.Text = texto;
        }

        /// Releer el producto y repintar su fila.
        void Refrescar(long id)
        {
            // If the repository returns null, the cache and grid are left as they were.
            var fresco = ProductoRepo.Obtener(id);
            if (fresco == null) return;
            for (var i = 0; i < _todos.Count; i++) if (_todos[i].Id == id) _todos[i] = fresco;
            foreach (DataGridViewRow r in _grid.Rows)
                if (((Producto)r.Tag).Id == id) { _llenando = true; PintarFila(r, fresco); _llenando = false; }
            MostrarActual();
            Resumen();
        }

        void Asignar()
        {
            // The box is cleared before any check, so the next scan starts empty even when this
            // one is rejected or cancelled.
            var codigo = (_escaner.Text ?? "").Trim();
            _escaner.Clear();
            if (codigo == "") return;
            var p = Actual();
            if (p == null) { Aviso("Elija primero un producto de la lista.", true); return; }
            try
            {
                // A 13-digit, all-digit code starting with '2' is confirmed first, because
                // checkout would read it as a scale label; declining discards the scan.
                if (codigo.Length == 13 && codigo[0] == '2' && codigo.All(char.IsDigit)
                    && !Ui.Confirmar("Ese código empieza con 2: el cobro lo tomaría como etiqueta de BÁSCULA y no encontraría el producto.\n\n¿Guardarlo de todos modos?", "VentaFácil"))
                    return;
                // A non-null result is treated as another product already using this code; it is
                // then either taken as its barcode or, failing that, as its short code.
                var otro = ProductoRepo.AsignarCodigoBarras(p.Id, codigo);
                if (otro != null)
                {
                    // The code is that product's barcode: on confirmation it is removed there,
                    // assigned here again, and the other product's row is repainted too.
                    if (otro.Codigo2 == codigo)
                    {
                        if (!Ui.Confirmar("El código " + codigo + " ya es de:\n\n   «" + otro.Descripcion + "»\n\n"
                                          + "¿Quitárselo y pasarlo a «" + p.Descripcion + "»?", "VentaFácil"))
                        {
                            Aviso("No se cambió nada.", true);
                            return;
                        }
                        ProductoRepo.QuitarCodigoBarras(otro.Id);
                        ProductoRepo.AsignarCodigoBarras(p.Id, codigo);
                        Refrescar(otro.Id);
                    }
                    else
                    {
                        // The code matches the other product's short code, which cannot be moved,
                        // so nothing is saved.
                        Ui.Aviso("Ese código ya es el CÓDIGO CORTO de «" + otro.Descripcion + "».\nUn código no puede ser de dos productos.", "VentaFácil");
                        Aviso("No se guardó: código repetido.", true);
                        return;
                    }
                }
                // On success the row is repainted and the selection advances to the next pending
                // product, ready for the next scan.
                Refrescar(p.Id);
                Aviso("✔ Guardado: " + codigo, false);
                Siguiente();
            }
            catch (Exception ex) { Ui.Error(ex, "Asignar código de barras"); }
        }

        void SinBarras()
        {
            var p = Actual();
            if (p == null) return;
            try
            {
                // Only the flag is set; an existing Codigo2 is left alone, so such a row still
                // shows "Listo".
                ProductoRepo.MarcarSinBarras(p.Id, true);
                Refrescar(p.Id);
                Aviso("Marcado sin código de barras: " + p.Descripcion, false);
                Siguiente();
            }
            catch (Exception ex) { Ui.Error(ex, "Marcar producto"); }
        }

        void Quitar()
        {
            var p = Actual();
            if (p == null) return;
            // Nothing to undo when the product has neither a code nor the flag.
            if (p.Codigo2 == "" && !p.SinBarras) { Aviso("Este producto no tiene código de barras.", true); return; }
            if (!Ui.Confirmar("¿Quitar el código de barras de «" + p.Descripcion + "»?"
                              + (p.Codigo2 != "" ? "\n\n(" + p.Codigo2 + ")" : ""), "VentaFácil")) return;
            try
            {
                // Clears both the code and the flag so the product returns to "Pendiente"; the
                // selection stays on it.
                ProductoRepo.QuitarCodigoBarras(p.Id);
                ProductoRepo.MarcarSinBarras(p.Id, false);
                Refrescar(p.Id);
                Aviso("Quedó pendiente otra vez.", false);
            }
            catch (Exception ex) { Ui.Error(ex, "Quitar código"); }
        }

        void Etiqueta()
        {
            var p = Actual();
            if (p == null) return;
            // The preview is modal; focus goes back to the scanner once it closes.
            FormVistaEtiqueta.Mostrar(p);
            _escaner.Focus();
        }
    }

    /// <summary>Ver cómo sale la etiqueta de un producto antes de imprimirla.</summary>
    public class FormVistaEtiqueta : Dialogo
    {
        readonly Producto _p;
        readonly NumericUpDown _copias;

        /// <summary>
        /// The constructor is private; Mostrar draws the bitmap and passes it in.
        /// </summary>
        FormVistaEtiqueta(Producto p, Bitmap vista)
            : base("Etiqueta de " + p.Descripcion, 520, 640)
        {
            _p = p;
            Controls.Add(Ui.Etiqueta("Así sale la etiqueta (código corto " + p.Codigo + "):", 16, 12, Tema.Negrita));
            var marco = new Panel { Left = 16, Top = 44, Width = 488, Height = 460, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(8) };
            marco.Controls.Add(new PictureBox { Image = vista, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill });
            Controls.Add(marco);
            Controls.Add(Ui.Etiqueta("Copias:", 16, 524, Tema.Negrita));
            _copias = AdminUtil.Numero(100, 520, 80, 1m, 99m);
            _copias.Value = 1;
            Controls.Add(_copias);
            var imprimir = Ui.Boton("Imprimir", 216, 512, 150, 48, (s, e) => Imprimir());
            Tema.Pastilla(imprimir, true);
            Controls.Add(imprimir);
            Controls.Add(Ui.Boton("Cerrar (Esc)", 376, 512, 128, 48, (s, e) => Close()));
            Controls.Add(new Label
            {
                Text = "Sale por la impresora de tickets. Pegue la etiqueta en el producto o su bolsa.",
                Left = 16, Top = 574, Width = 488, Height = 46, Font = Tema.Normal, ForeColor = Tema.Humo,
                BackColor = Color.Transparent
            });
        }

        void Imprimir()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // The cursor is reset on success and inside the catch, so a failed print does not
                // leave the wait cursor showing.
                Etiquetas.Imprimir(new List<Producto> { _p }, (int)_copias.Value);
                Cursor = Cursors.Default;
                Ui.Listo("Etiqueta enviada a la impresora");
            }
            catch (Exception ex) { Cursor = Cursors.Default; Ui.Error(ex, "No se pudo imprimir la etiqueta"); }
        }

        /// <summary>
        /// The label is drawn with the current configuration before any dialog opens; if drawing
        /// fails, an error is shown and no dialog appears.
        /// </summary>
        public static void Mostrar(Producto p)
        {
            Bitmap vista;
            try { vista = Etiquetas.Dibujar(p, Config.Actual); }
            catch (Exception ex) { Ui.Error(ex, "No se pudo preparar la etiqueta"); return; }
            // This method owns the bitmap: it and the form are both disposed once the dialog
            // closes.
            using (vista)
            using (var f = new FormVistaEtiqueta(p, vista)) f.ShowDialog();
        }
    }

    /// <summary>
    /// Aviso de que la instalación nueva ya se corrió y encontró la base del usuario.
    /// </summary>
    public class FormActualizado : Dialogo
    {
        public FormActualizado(string version)
            : base("VentaFácil " + version, 660, 300)
        {
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            Controls.Add(new PanelTitulo { Titulo = "VentaFácil " + version, Subtitulo = "actualizado", Height = 64 });
            var aviso = new Banda(Tono.Bien,
                "Sus productos, ventas, usuarios y configuración se conservaron. Puede entrar así, o revisar la configuración.", 20, 82, 620);
            Controls.Add(aviso);
            var y = aviso.Bottom + 14;
            // Lists up to five failing checks from PrimeraVez.Revision; when none fail, the
            // section is omitted.
            var puntos = PrimeraVez.Revision(false).Where(p => !p.Bien).Take(5).ToArray();
            if (puntos.Length > 0)
            {
                Controls.Add(Ui.Etiqueta("Conviene revisar:", 20, y, Tema.Negrita, Tema.Humo));
                y += 30;
                // Each check row takes 46 pixels, and y carries the running height down to the
                // buttons.
                foreach (var p in puntos) { Controls.Add(new FilaRevision(false, p.Texto, 20, y, 620)); y += 46; }
            }
            y += 8;
            // The caller reads DialogResult: No means enter without configuring, Yes means open
            // the configuration.
            var entrar = Ui.Boton("No configurar, entrar", 20, y, 300, 48, (s, e) => DialogResult = DialogResult.No, true);
            var conf = Ui.Boton("Configurar", 340, y, 300, 48, (s, e) => DialogResult = DialogResult.Yes);
            Controls.Add(entrar);
            Controls.Add(conf);
            // The height is fitted to however many check rows were added.
            ClientSize = new Size(660, y + 66);
            // Enter picks "No configurar, entrar".
            AcceptButton = entrar;
        }
    }
}
