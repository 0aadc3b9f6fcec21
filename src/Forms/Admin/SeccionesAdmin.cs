/*
 * Admin screens for reports, backups and store data. SeccionReportes builds one view per entry of
 * its static report table. The quick-range buttons and date pickers lead to Consultar, which fills
 * a shared DataTable. The grid, the summary bar, Excel export, printing and the detail dialogs all
 * read that table afterward. SeccionRespaldos makes backups through Db and copies a chosen .db
 * file over the live one, after which the program exits. The store sections query ReporteTienda,
 * and TiendaUtil puts the date of the last received store report into each title.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    /// <summary>Reportes por rango de fechas, exportables a Excel.</summary>
    public class SeccionReportes : UserControl
    {
        /// <summary>
        /// Inclusive date range of the query; only the Date part of each picker is used.
        /// </summary>
        readonly DateTimePicker _desde, _hasta;
        readonly DataGridView _grid;
        readonly Label _resumen;
        readonly Label _ayuda;
        /// <summary>
        /// Result of the last query, read by the grid, totals, export, printing and Detalle; null
        /// until the first successful query.
        /// </summary>
        DataTable _dt;

        /// <summary>
        /// One report definition: display name, query over a date range, columns shown and totaled
        /// as money, and the base file name for Excel export. Archivo also selects per-report
        /// behavior in Consultar, Detalle and ImprimirTicket.
        /// </summary>
        class Rep
        {
            public string Nombre;
            public Func<DateTime, DateTime, DataTable> Consulta;
            public string[] Dinero;
            public string Archivo;
            public override string ToString() { return Nombre; }
        }
        readonly Rep _rep;

        /// <summary>
        /// The order of this array is the order in which AgregarVistas registers the views.
        /// </summary>
        static readonly Rep[] Todos = new[]
        {
            new Rep { Nombre="Ventas por día", Consulta=AdminConsultas.VentasPorDia, Dinero=new[]{"Total","Costo","Ganancia"}, Archivo="ventas_por_dia" },
            new Rep { Nombre="Tickets", Consulta=AdminConsultas.Tickets, Dinero=new[]{"Total"}, Archivo="tickets" },
            new Rep { Nombre="Más vendidos", Consulta=AdminConsultas.ProductosMasVendidos, Dinero=new[]{"Importe","Ganancia"}, Archivo="productos_vendidos" },
            new Rep { Nombre="Por cajero", Consulta=AdminConsultas.VentasPorCajero, Dinero=new[]{"Total"}, Archivo="ventas_por_cajero" },
            new Rep { Nombre="Forma de pago", Consulta=AdminConsultas.VentasPorFormaPago, Dinero=new[]{"Total"}, Archivo="ventas_por_forma_pago" },
            new Rep { Nombre="Por grupo", Consulta=AdminConsultas.VentasPorDepartamento, Dinero=new[]{"Importe","Ganancia"}, Archivo="ventas_por_grupo" },
            new Rep { Nombre="Cortes de caja", Consulta=AdminConsultas.Turnos, Dinero=new[]{"Fondo","Declarado"}, Archivo="cortes" },
            new Rep { Nombre="Movimientos", Consulta=AdminConsultas.MovimientosCaja, Dinero=new[]{"Monto"}, Archivo="movimientos_caja" },
        };

        public static void AgregarVistas(ModuloVista m)
        {
            foreach (Rep r in Todos)
            {
                Rep actual = r;
                // The factory builds a new control bound to this report each time the module asks
                // for the view.
                m.AgregarVista(actual.Nombre, delegate { return new SeccionReportes(actual); });
            }
        }

        SeccionReportes(Rep rep)
        {
            _rep = rep;
            BackColor = Tema.Crema;

            _grid = AdminUtil.Grid();
            // RowIndex -1 is the header row, so double clicks on headers are ignored.
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) Detalle(); };
            // Enter normally moves the grid to the next row; suppressing it keeps CurrentRow on
            // the row the user picked before Detalle reads it.
            _grid.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Detalle(); } };
            Controls.Add(_grid);

            Panel resumen = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = Tema.AzulFondo };
            _resumen = Ui.Etiqueta("", 12, 10, Tema.Negrita, Tema.Azul);
            resumen.Controls.Add(_resumen);
            _ayuda = new Label { Dock = DockStyle.Right, Width = 300, TextAlign = ContentAlignment.MiddleRight, Font = Tema.Normal, ForeColor = Tema.Humo, Padding = new Padding(0, 0, 12, 0) };
            resumen.Controls.Add(_ayuda);
            Controls.Add(resumen);

            Panel filtros = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Tema.Crema };
            filtros.Controls.Add(Ui.Boton("Hoy", 12, 10, 64, 40, delegate { Rango(DateTime.Today, DateTime.Today); }));
            filtros.Controls.Add(Ui.Boton("Ayer", 84, 10, 68, 40, delegate { Rango(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1)); }));
            filtros.Controls.Add(Ui.Boton("Semana", 160, 10, 88, 40, delegate
            {
                DateTime d = DateTime.Today;
                // Goes back to Monday. DayOfWeek counts Sunday as 0, so (day + 6) % 7 is 0 on
                // Monday and 6 on Sunday; on a Wednesday (3) the range starts 2 days back.
                Rango(d.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7)), DateTime.Today);
            }));
            filtros.Controls.Add(Ui.Boton("Mes", 256, 10, 64, 40, delegate { Rango(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today); }));
            filtros.Controls.Add(Ui.Etiqueta("Del:", 336, 20, Tema.Negrita));
            _desde = new DateTimePicker { Left = 376, Top = 17, Width = 130, Format = DateTimePickerFormat.Short, Font = Tema.Normal };
            filtros.Controls.Add(_desde);
            filtros.Controls.Add(Ui.Etiqueta("al:", 518, 20, Tema.Negrita));
            _hasta = new DateTimePicker { Left = 548, Top = 17, Width = 130, Format = DateTimePickerFormat.Short, Font = Tema.Normal };
            filtros.Controls.Add(_hasta);
            // Exports whatever the last query left in _dt, under the report's file name.
            filtros.Controls.Add(Ui.Boton("Exportar a Excel", 702, 10, 160, 40, delegate { ExcelSemillera.ExportarTabla(_dt, _rep.Archivo); }));
            filtros.Controls.Add(Ui.Boton("Imprimir", 870, 10, 104, 40, delegate { ImprimirTicket(); }));
            Controls.Add(filtros);

            // Either picker requeries on change, except while Rango is writing them.
            EventHandler recargar = delegate { if (!_cambiando) Consultar(); };
            _desde.ValueChanged += recargar;
            _hasta.ValueChanged += recargar;
            // The view opens showing today's data.
            Load += delegate { Rango(DateTime.Today, DateTime.Today); };
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+R alone (no Shift or Alt) reruns the query with the current dates; returning
            // true stops the key from reaching child controls.
            if (keyData == (Keys.R | Keys.Control)) { Consultar(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// True while Rango writes both pickers, so their ValueChanged events don't start a query
        /// with only one date updated.
        /// </summary>
        bool _cambiando;
        /// <summary>
        /// Sets both dates and then queries exactly once. Without the flag, each picker change
        /// could start its own query, the first one with the old end date. The finally block clears
        /// the flag even if a picker rejects a value.
        /// </summary>
        void Rango(DateTime d, DateTime h)
        {
            _cambiando = true;
            try { _desde.Value = d; _hasta.Value = h; }
            finally { _cambiando = false; }
            Consultar();
        }

        void Consultar()
        {
            // A reversed range is only reported in the summary bar; the grid keeps its previous
            // rows and _dt is unchanged.
            if (_hasta.Value.Date < _desde.Value.Date)
            {
                _resumen.Text = "La segunda fecha es anterior a la primera.";
                return;
            }
            try
            {
                Cursor = Cursors.WaitCursor;
                // Both bounds are passed as midnight dates; how the end date is included is up to
                // the query.
                _dt = _rep.Consulta(_desde.Value.Date, _hasta.Value.Date);
                // Ventas por día gets Ganancia computed here as Total minus Costo per row, e.g.
                // 150.00 - 90.00 = 60.00, stored as double. It is added before Mostrar because
                // Ganancia is listed among this report's money columns.
                if (_rep.Archivo == "ventas_por_dia")
                {
                    _dt.Columns.Add("Ganancia", typeof(double));
                    foreach (DataRow r in _dt.Rows) r["Ganancia"] = (double)(AdminUtil.ValorDec(r["Total"]) - AdminUtil.ValorDec(r["Costo"]));
                }
                AdminUtil.Mostrar(_grid, _dt, _rep.Dinero);

                // tickets cancelados en rojo
                if (_rep.Archivo == "tickets")
                {
                    // Runs after Mostrar so the grid rows exist; the tickets query must return an
                    // Estado column.
                    foreach (DataGridViewRow row in _grid.Rows)
                        if (Convert.ToString(row.Cells["Estado"].Value) == "CANCELADA")
                            row.DefaultCellStyle.ForeColor = Tema.Rojo;
                }

                // The summary starts with the row count, then adds one total per money column,
                // each separated by a dot.
                string txt = _dt.Rows.Count + " renglones";
                foreach (string columna in _rep.Dinero)
                {
                    if (_rep.Archivo == "cortes") break; // Fondo y Declarado no se suman
                    decimal suma = 0;
                    // When the table has an Estado column, rows marked CANCELADA are left out of
                    // the totals; tables without it sum every row.
                    foreach (DataRow r in _dt.Rows) if (!_dt.Columns.Contains("Estado") || Convert.ToString(r["Estado"]) != "CANCELADA") suma += AdminUtil.ValorDec(r[columna]);
                    txt += "   ·   " + columna + ": " + Fmt.Dinero(suma);
                }
                _resumen.Text = txt;
                // The hint appears only for the two reports that Detalle can open.
                _ayuda.Text = _rep.Archivo == "tickets" ? "Doble clic: ver ticket" : _rep.Archivo == "cortes" ? "Doble clic: ver corte" : "";
            }
            catch (Exception ex) { Ui.Error(ex, "Consultar reporte"); }
            finally { Cursor = Cursors.Default; }
        }

        void Detalle()
        {
            // Nothing happens without a report, a selected row and loaded data.
            if (_rep == null || _grid.CurrentRow == null || _dt == null) return;
            // Reads the bound DataRowView so Folio or Turno is looked up by column name in the
            // data rather than through grid cells.
            DataRowView fila = _grid.CurrentRow.DataBoundItem as DataRowView;
            if (fila == null) return;
            try
            {
                // If the ticket dialog returns OK, the report is queried again so the grid and
                // totals reflect it. The result of the shift dialog is ignored.
                if (_rep.Archivo == "tickets")
                    using (FormDetalleTicket d = new FormDetalleTicket(Convert.ToInt64(fila["Folio"])))
                    { if (d.ShowDialog(this) == DialogResult.OK) Consultar(); }
                else if (_rep.Archivo == "cortes")
                    using (FormDetalleCorte d = new FormDetalleCorte(Convert.ToInt64(fila["Turno"]))) d.ShowDialog(this);
            }
            catch (Exception ex) { Ui.Error(ex, "Detalle"); }
        }

        /// <summary>Imprime en la impresora del negocio los renglones que se están viendo (rango de fechas aplicado).</summary>
        void ImprimirTicket()
        {
            // Nothing prints until a query has returned at least one row.
            if (_rep == null || _dt == null || _dt.Rows.Count == 0)
            {
                Ui.Aviso("Primero consulte un reporte con datos.");
                return;
            }
            try
            {
                // Copias is set on the object Copia returns, not on Config.Actual directly, so the
                // report prints once.
                Config c = Config.Actual.Copia(); c.Copias = 1;
                // The ticket width in characters comes from the configuration; the same width
                // limits each line below.
                Printing.Ticket t = new Printing.Ticket(c.Columnas);
                t.Centro(c.NegocioNombre, Printing.Ticket.Estilo.Negrita);
                t.Centro(_rep.Nombre.ToUpper(), Printing.Ticket.Estilo.Negrita);
                t.Centro(_desde.Value.ToString("dd/MM/yyyy") + " al " + _hasta.Value.ToString("dd/MM/yyyy"), Printing.Ticket.Estilo.Normal);
                t.Separador();

                // The amount on each line comes from the first money column; a report with no
                // money columns would use its last column.
                string dinero = _rep.Dinero.Length > 0 ? _rep.Dinero[0] : _dt.Columns[_dt.Columns.Count - 1].ColumnName;
                foreach (DataRow r in _dt.Rows)
                {
                    // Primera columna de texto + la segunda si hay espacio; el monto alinea a la derecha.
                    string izq = "";
                    // Left text takes values in column order, skipping money columns and empty
                    // values. It stops after the first value taken from column 1 or later, or once
                    // the text reaches the ticket width. With columns Fecha, Tickets, Total
                    // holding A, 7 and an amount, izq becomes "A 7".
                    for (int i = 0; i < _dt.Columns.Count && izq.Length < c.Columnas; i++)
                    {
                        string col = _dt.Columns[i].ColumnName;
                        if (col == dinero || Array.IndexOf(_rep.Dinero, col) >= 0) continue;
                        string v = Texto(r[i]);
                        if (v == "") continue;
                        izq += (izq == "" ? "" : " ") + v;
                        if (i >= 1) break;
                    }
                    string monto = Fmt.Dinero(AdminUtil.ValorDec(r[dinero]));
                    // Leaves one space between text and amount: with 32 columns and a 9-character
                    // amount, the text is cut to 22 characters. Math.Max avoids a negative length
                    // when the amount alone is wider than the ticket.
                    int ancho = c.Columnas - monto.Length - 1;
                    if (izq.Length > ancho) izq = izq.Substring(0, Math.Max(0, ancho));
                    t.Par(izq, monto);
                }
                t.Separador();
                // Same totals as the summary bar: CANCELADA rows are excluded, and the cortes
                // report gets no totals.
                foreach (string d in _rep.Dinero)
                {
                    if (_rep.Archivo == "cortes") break;
                    decimal s = 0;
                    foreach (DataRow r in _dt.Rows) if (!_dt.Columns.Contains("Estado") || Convert.ToString(r["Estado"]) != "CANCELADA") s += AdminUtil.ValorDec(r[d]);
                    t.Par("Total " + d + ":", Fmt.Dinero(s), Printing.Ticket.Estilo.Negrita);
                }
                t.Linea("Impreso: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
                Printing.Impresora.Imprimir(t, c);
            }
            catch (Exception ex) { Ui.Error(ex, "Imprimir reporte"); }
        }

        /// <summary>
        /// Turns a cell into print text. Null and DBNull become empty, and the caller then skips
        /// them. Numbers get up to three decimals with a dot, so 2.50 prints as 2.5 and 3.0 as 3.
        /// </summary>
        static string Texto(object v)
        {
            if (v == null || v == DBNull.Value) return "";
            if (v is double || v is decimal) return Db.Dec(v).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            return Convert.ToString(v);
        }
    }

    /// <summary>Respaldo y restauración de la base de datos.</summary>
    public class SeccionRespaldos : UserControl
    {
        /// <summary>
        /// Controls are placed top to bottom by advancing y by hand inside a scrolling panel.
        /// </summary>
        public SeccionRespaldos()
        {
            BackColor = Tema.Crema;
            Panel cont = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            Controls.Add(cont);

            int y = 16;
            cont.Controls.Add(Ui.Etiqueta("Carpeta de datos:", 16, y, Tema.Negrita));
            TextBox ruta = Ui.Caja(16, y + 24, 620); ruta.ReadOnly = true; ruta.Text = Db.Carpeta;
            cont.Controls.Add(ruta);
            y += 64;
            cont.Controls.Add(Ui.Etiqueta("El sistema hace un respaldo automático al iniciar cada día y guarda los últimos 30 en la carpeta \"respaldos\".\nRecomendación: una vez por semana respalde también a una memoria USB.", 16, y, null, Tema.Humo));
            y += 50;
            cont.Controls.Add(Ui.Boton("Respaldar ahora", 16, y, 180, 42, delegate { Respaldar(null); }, true));
            cont.Controls.Add(Ui.Boton("Respaldar a USB…", 206, y, 180, 42, delegate { RespaldarA(); }));
            cont.Controls.Add(Ui.Boton("Carpeta de datos", 396, y, 170, 42, delegate { AbrirCarpeta(); }));

            y += 66;
            cont.Controls.Add(Ui.Etiqueta("Restaurar", 16, y, Tema.Mediana, Tema.Azul));
            y += 28;
            // The warning band's height isn't fixed here, so the next row is placed from its
            // Bottom.
            Banda peligro = new Banda(Tono.Cuidado, "Reemplaza TODOS los datos actuales por los de un respaldo. Úselo sólo si se dañó la información o cambió de computadora.", 16, y + 4, 720);
            cont.Controls.Add(peligro);
            y = peligro.Bottom + 14;
            // A true result from Restaurar closes the application at once.
            Button rest = Ui.Boton("Restaurar respaldo…", 16, y, 200, 42, delegate { if (Restaurar()) Application.Exit(); });
            Tema.BotonPeligro(rest);
            cont.Controls.Add(rest);
        }

        /// <summary>
        /// The "Respaldar ahora" button passes null and RespaldarA passes the chosen folder. The
        /// cursor is reset before the message so the dialog isn't shown with the wait cursor.
        /// </summary>
        void Respaldar(string destino)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                string n = Db.Respaldar(destino);
                Cursor = Cursors.Default;
                Ui.Info("Respaldo creado:\n" + n);
            }
            catch (Exception ex) { Cursor = Cursors.Default; Ui.Error(ex, "Respaldar"); }
        }

        void RespaldarA()
        {
            using (FolderBrowserDialog fb = new FolderBrowserDialog())
            {
                fb.Description = "Elija la memoria USB o carpeta donde guardar el respaldo";
                // Cancelling the folder dialog does nothing.
                if (fb.ShowDialog() == DialogResult.OK) Respaldar(fb.SelectedPath);
            }
        }

        void AbrirCarpeta()
        {
            // The path is quoted so a folder with spaces reaches the explorer as one argument.
            try { Process.Start("explorer.exe", "\"" + Db.Carpeta + "\""); }
            catch (Exception ex) { Ui.Error(ex, "Abrir carpeta"); }
        }

        /// <summary>Restaura un .db elegido por el usuario. Devuelve true si se restauró (hay que cerrar el programa).</summary>
        public static bool Restaurar()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Respaldo VentaFácil|*.db";
                ofd.Title = "Elija el respaldo a restaurar";
                // A new dialog starts with an empty InitialDirectory, so it opens in the respaldos
                // subfolder of the data folder.
                if (ofd.InitialDirectory == "") ofd.InitialDirectory = Path.Combine(Db.Carpeta, "respaldos");
                if (ofd.ShowDialog() != DialogResult.OK) return false;
                // Full paths are compared case-insensitively, so a relative or differently cased
                // path to the live file is still caught before it could be copied onto itself.
                if (string.Equals(Path.GetFullPath(ofd.FileName), Path.GetFullPath(Db.Archivo), StringComparison.OrdinalIgnoreCase))
                { Ui.Aviso("Ese es el archivo de datos actual."); return false; }
                // Two confirmations are required, a yes/no prompt and then the typed word;
                // cancelling either returns false without touching any file.
                if (!Ui.Confirmar("ATENCIÓN: se reemplazarán TODOS los datos actuales (ventas, productos, usuarios) por los del respaldo:\n\n" + ofd.FileName + "\n\nAntes se guardará una copia de los datos actuales.\n¿Continuar?")) return false;
                if (Ui.PedirTexto("Confirmar", "Escriba RESTAURAR para confirmar:") != "RESTAURAR") return false;

                try
                {
                    // The steps run in order. First the live data is backed up. Then pooled SQLite
                    // connections are released and dropped objects are finalized so the file is no
                    // longer held open. The -wal and -shm side files are deleted so SQLite won't
                    // apply the old write-ahead log to the restored database. Finally the live
                    // file is overwritten. Any exception returns false and the program keeps
                    // running.
                    Db.Respaldar(null);
                    System.Data.SQLite.SQLiteConnection.ClearAllPools();
                    GC.Collect(); GC.WaitForPendingFinalizers();
                    string[] wal = { Db.Archivo + "-wal", Db.Archivo + "-shm" };
                    foreach (string w in wal) if (File.Exists(w)) File.Delete(w);
                    File.Copy(ofd.FileName, Db.Archivo, true);
                    Ui.Info("Respaldo restaurado.\n\nEl programa se cerrará. Vuelva a abrirlo.");
                    return true;
                }
                catch (Exception ex) { Ui.Error(ex, "No se pudo restaurar. Cierre y abra el programa e intente de nuevo"); return false; }
            }
        }
    }

    /// <summary>Título de las secciones de la tienda con la fecha del último reporte recibido.</summary>
    static class TiendaUtil
    {
        public static Label Titulo(string texto)
        {
            // An empty Fecha means no store report has arrived yet.
            string f = ReporteTienda.Fecha;
            return AdminUtil.TituloSeccion(texto + (f == "" ? "  ·  todavía no llega ningún reporte de la tienda" : "  ·  datos de la tienda al " + f));
        }
    }

    /// <summary>Listado por rango de fechas leído del reporte de la tienda.</summary>
    public class SeccionTiendaRango : UserControl
    {
        /// <summary>
        /// Query over a date range, the columns shown as money, and the one column summed in the
        /// summary bar.
        /// </summary>
        readonly Func<DateTime, DateTime, DataTable> _consulta;
        readonly string[] _dinero;
        readonly string _suma;
        readonly DateTimePicker _desde, _hasta;
        readonly DataGridView _grid;
        readonly Label _resumen;
        DataTable _dt;

        /// <summary>
        /// archivo is used only by the export button; any number of money column names can follow
        /// the summed column.
        /// </summary>
        public SeccionTiendaRango(string titulo, string archivo, Func<DateTime, DateTime, DataTable> consulta, string suma, params string[] dinero)
        {
            BackColor = Tema.Crema;
            _consulta = consulta; _dinero = dinero; _suma = suma;

            _grid = AdminUtil.Grid();
            Controls.Add(_grid);
            Panel res = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = Tema.AzulFondo };
            _resumen = Ui.Etiqueta("", 10, 8, Tema.Negrita, Tema.Azul);
            res.Controls.Add(_resumen);
            Controls.Add(res);

            Panel f = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Tema.Crema };
            f.Controls.Add(Ui.Etiqueta("Desde:", 10, 16, Tema.Negrita));
            _desde = new DateTimePicker { Left = 70, Top = 12, Width = 130, Format = DateTimePickerFormat.Short, Font = Tema.Normal };
            f.Controls.Add(_desde);
            f.Controls.Add(Ui.Etiqueta("Hasta:", 210, 16, Tema.Negrita));
            _hasta = new DateTimePicker { Left = 266, Top = 12, Width = 130, Format = DateTimePickerFormat.Short, Font = Tema.Normal };
            f.Controls.Add(_hasta);
            // Semana here means the last seven days including today, not the calendar week used in
            // SeccionReportes.
            f.Controls.Add(Ui.Boton("Semana", 408, 9, 85, 36, delegate { Rango(DateTime.Today.AddDays(-6)); }));
            f.Controls.Add(Ui.Boton("Mes", 498, 9, 70, 36, delegate { Rango(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)); }));
            f.Controls.Add(Ui.Boton("Consultar", 573, 9, 110, 36, delegate { Cargar(); }, true));
            f.Controls.Add(Ui.Boton("Exportar Excel", 688, 9, 130, 36, delegate { ExcelSemillera.ExportarTabla(_dt, archivo); }));
            Controls.Add(f);
            Controls.Add(TiendaUtil.Titulo(titulo));

            Load += delegate { Rango(DateTime.Today.AddDays(-6)); };
        }

        /// <summary>
        /// The pickers have no change handlers in this control, so setting them doesn't query; only
        /// the explicit Cargar does.
        /// </summary>
        void Rango(DateTime desde) { _desde.Value = desde; _hasta.Value = DateTime.Today; Cargar(); }

        void Cargar()
        {
            try
            {
                _dt = _consulta(_desde.Value.Date, _hasta.Value.Date);
                AdminUtil.Mostrar(_grid, _dt, _dinero);
                // The sum is shown only when there are rows, and every row counts, with no Estado
                // filter.
                _resumen.Text = _dt.Rows.Count + " renglones" + (_dt.Rows.Count == 0 ? "" : "   ·   " + _suma + ": " + Fmt.Dinero(_dt.Rows.Cast<DataRow>().Sum(r => AdminUtil.ValorDec(r[_suma]))));
            }
            catch (Exception ex) { Ui.Error(ex, "Consulta"); }
        }
    }

    /// <summary>Existencias en la tienda: todas y las bajas de existencia.</summary>
    public class SeccionTiendaExistencias : UserControl
    {
        public SeccionTiendaExistencias()
        {
            BackColor = Tema.Crema;
            TabControl tabs = new TabControl { Dock = DockStyle.Fill, Font = Tema.Negrita, Padding = new Point(14, 6) };
            // One tab per filter value: false lists every product, true only those low in stock.
            foreach (bool bajos in new[] { false, true })
            {
                // Each tab's delegate captures its own b, so the two panels query different lists
                // and export under different file names.
                bool b = bajos;
                TabPage p = new TabPage(b ? "Bajos de existencia" : "Todas") { BackColor = Tema.Crema };
                // The panel receives the query as a delegate and runs it itself; ValorCosto,
                // Precio and Costo follow the export name, and SoloSumar is set to ValorCosto
                // alone.
                p.Controls.Add(new PanelReporte(delegate { return ReporteTienda.Existencias(b); }, b ? "tienda_faltantes" : "tienda_existencias", "ValorCosto", "Precio", "Costo")
                {
                    Dock = DockStyle.Fill, Font = Tema.Normal, SoloSumar = "ValorCosto"
                });
                tabs.TabPages.Add(p);
            }
            Controls.Add(tabs);
            Controls.Add(TiendaUtil.Titulo("Existencias en la tienda"));
        }
    }
}
